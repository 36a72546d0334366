using Agent.Enrollment;
using Agent.Security;

namespace Agent.Services;

/// <summary>
/// <c>clm-agent health-check</c>: loads the enrolled identity and asks the gateway who it is,
/// over the transport the service would use. Returns 0 when the gateway names the agent, 1 otherwise.
/// </summary>
public sealed class AgentHealthCheckCoordinator(AgentIdentityStore identities, IAgentHealthClient client)
{
    public const int Healthy = 0;
    public const int Unhealthy = 1;

    public async Task<int> RunAsync(AgentOptions options, TextWriter output, TextWriter error, CancellationToken ct)
    {
        try
        {
            using var identity = await identities.LoadRequiredAsync(ct);
            var agentId = await client.CheckAsync(options, identity, ct);
            await output.WriteLineAsync($"Gateway {options.GatewayUrl}: OK, este agente es {agentId}.");
            return Healthy;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            await error.WriteLineAsync($"health-check falló contra {options.GatewayUrl}: {ex.Message}");
            return Unhealthy;
        }
    }
}
