#nullable enable
using System.Text.Json.Serialization;
using ControlPlane.Core.Commands;

namespace ControlPlane.Core.Security;

// Explicit source-generated AOT-safe contexts for bidirectional agent envelopes.
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = false)]

// Incoming Commands from Control Plane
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

// Outbound Results returned from Agent
[JsonSerializable(typeof(AgentCommandResult))]
internal partial class AgentMessageJsonContext : JsonSerializerContext
{
}
