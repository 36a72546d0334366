using ControlPlane.Core.Commands;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControlPlane.Core.Security
{
    /// <summary>
    /// AOT-safe JSON serialization context for agent wire messages.
    /// </summary>
    [JsonSerializable(typeof(AgentCommand))]
    [JsonSerializable(typeof(GenerateCsrCommand))]
    [JsonSerializable(typeof(DeployCertificateCommand))]
    [JsonSerializable(typeof(StoreTargetConnectionCommand))]
    [JsonSerializable(typeof(ScanEndpointsCommand))]
    [JsonSerializable(typeof(TestTargetConnectionCommand))]
    [JsonSerializable(typeof(EnumerateTargetEndpointsCommand))]
    [JsonSerializable(typeof(DiscoverTargetCommand))]
    [JsonSerializable(typeof(ReleaseSiteCommand))]
    [JsonSerializable(typeof(ReprofilePackageCommand))]
    [JsonSerializable(typeof(EnumerateVmsCommand))]
    [JsonSerializable(typeof(PublishHttpChallengeCommand))]
    [JsonSerializable(typeof(IssueFromInternalCaCommand))]
    [JsonSerializable(typeof(RevokeFromInternalCaCommand))]
    [JsonSerializable(typeof(PingInternalCaCommand))]
    [JsonSerializable(typeof(AgentCommandResult))]
    [JsonSerializable(typeof(AgentCredentialEnvelope))]
    [JsonSerializable(typeof(AgentRelayTarget))]
    [JsonSerializable(typeof(System.Guid))]
    [JsonSerializable(typeof(IReadOnlyDictionary<string, string>))]
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = false)]
    internal partial class AgentMessageJsonContext : JsonSerializerContext { }
}
