using System.Text.Json.Serialization;
using Agent.Security;
using ControlPlane.Core.Security;

namespace Agent;

/// <summary>
/// The <c>"Agent"</c> section of the runtime configuration (<c>--runtime-config</c>), which
/// <c>enroll</c> writes and the service and <c>health-check</c> read.
/// </summary>
public sealed class AgentOptions
{
    /// <summary>The vault directory; empty means the machine default (<c>AgentSecretStoreFactory.ResolveVaultDirectory</c>).</summary>
    public string? VaultDirectory { get; set; }

    /// <summary>The gateway's agent hub, e.g. <c>https://gateway.example/agents</c>.</summary>
    public string? GatewayUrl { get; set; }

    /// <summary>One of <see cref="AgentTransportModes"/>.</summary>
    public string TransportMode { get; set; } = AgentTransportModes.DirectMtls;

    /// <summary>The Orbit relays the agent may leave through when <see cref="TransportMode"/> is <see cref="AgentTransportModes.OrbitRelay"/>.</summary>
    public List<AgentRelayTarget> Relays { get; set; } = [];

    /// <summary>DEVELOPMENT ONLY: trust the self-signed certificate of a loopback gateway.</summary>
    public bool DevTrustServer { get; set; }

    /// <summary>The service's offline queue (<c>Agent:OfflineQueue</c>); absent means its defaults.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentOfflineQueueClientOptions? OfflineQueue { get; set; }

    /// <summary>How long a reprofile activation waits before its script runs, so the command's answer leaves first.</summary>
    public TimeSpan ReprofileLaunchGrace { get; set; } = TimeSpan.FromSeconds(5);
}
