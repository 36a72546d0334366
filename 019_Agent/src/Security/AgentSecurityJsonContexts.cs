using System.Text.Json.Serialization;

namespace Agent.Security;

/// <summary>El JSON del libro de entregas (<c>agent.command-ledger.v1</c> en el vault).</summary>
[JsonSerializable(typeof(AgentCommandLedgerState))]
internal sealed partial class AgentCommandLedgerJsonContext : JsonSerializerContext;

/// <summary>El JSON de la cola sin conexión (<c>agent.offline-queue.v1</c> en el vault).</summary>
[JsonSerializable(typeof(AgentOfflineQueueState))]
internal sealed partial class AgentOfflineQueueJsonContext : JsonSerializerContext;
