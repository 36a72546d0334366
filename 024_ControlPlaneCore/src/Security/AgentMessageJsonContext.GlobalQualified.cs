namespace ControlPlane.Core.Security
{
    /// <summary>Source-generated JSON metadata for the <see cref="ControlPlane.Core.Commands.AgentCommand"/> hierarchy and its results.</summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = false)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.AgentCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.GenerateCsrCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.DeployCertificateCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.StoreTargetConnectionCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.ScanEndpointsCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.TestTargetConnectionCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.EnumerateTargetEndpointsCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.DiscoverTargetCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.ReleaseSiteCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.ReprofilePackageCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.EnumerateVmsCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.PublishHttpChallengeCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.IssueFromInternalCaCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.RevokeFromInternalCaCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.PingInternalCaCommand))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ControlPlane.Core.Commands.AgentCommandResult))]
    internal partial class AgentMessageJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
