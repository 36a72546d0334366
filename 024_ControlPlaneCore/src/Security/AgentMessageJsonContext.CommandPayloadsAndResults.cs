using System.Text.Json;
using System.Text.Json.Serialization;
using ControlPlane.Core.Commands;

namespace ControlPlane.Core.Security;

/// <summary>
/// Source-generated JSON context for Agent Messages (command payloads and results).
/// </summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = false)]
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
internal partial class AgentMessageJsonContext : JsonSerializerContext
{
}
