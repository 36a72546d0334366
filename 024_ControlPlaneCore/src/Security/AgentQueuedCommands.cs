namespace ControlPlane.Core.Security;

/// <summary>Comandos que el gateway presta al agente de su cola (<c>PullQueuedCommands</c>); versión <c>clm-agent-offline-v1</c>.</summary>
public sealed record AgentQueuedCommandBatch(string Version, IReadOnlyList<AgentQueuedCommandLease> Commands);

/// <summary>Un comando en préstamo: lo identifica <see cref="LeaseId"/> y la cola lo guarda hasta <see cref="QueueExpiresAtUnixSeconds"/>.</summary>
public sealed record AgentQueuedCommandLease(Guid LeaseId, SignedAgentCommandEnvelope Command, long QueueExpiresAtUnixSeconds);

/// <summary>El resultado firmado de un préstamo, de vuelta al gateway (<c>SubmitQueuedCommandResult</c>).</summary>
public sealed record AgentQueuedResultSubmission(string Version, Guid LeaseId, SignedAgentCommandResult Result);

/// <summary>La respuesta del gateway a un resultado; <c>AGENT_QUEUE_LEASE_STALE</c> dice que el préstamo ya venció.</summary>
public sealed record AgentQueuedResultReceipt(bool Accepted, string? ErrorCode = null);
