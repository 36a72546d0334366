using System.Security.Cryptography.X509Certificates;
using Agent.Enrollment;
using Agent.Transport;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

/// <summary>
/// Asks the gateway's agent hub (<see cref="HubMethod"/>) which agent the identity certificate
/// belongs to; the gateway answers with the agent's public id or refuses an unknown certificate.
/// </summary>
public sealed class SignalRAgentHealthClient(ILoggerFactory loggerFactory) : IAgentHealthClient
{
    public const string HubMethod = "CheckHealth";
    private readonly ILogger logger = loggerFactory.CreateLogger<SignalRAgentHealthClient>();

    public async Task<Guid> CheckAsync(AgentOptions options, X509Certificate2 identity, CancellationToken ct)
    {
        // The relay transport reaches the same hub through a relay session, which the service's
        // transport provides; this client dials the hub directly.
        if (options.TransportMode != AgentTransportModes.DirectMtls)
            throw new NotSupportedException($"health-check por {options.TransportMode} todavía no está disponible; sólo {AgentTransportModes.DirectMtls}.");
        var hubUrl = new Uri(options.GatewayUrl!);
        await using var connection = AgentHubConnectionFactory.Create(hubUrl, identity, proxy: null,
            automaticReconnect: false, options.DevTrustServer);
        await connection.StartAsync(ct);
        var agentId = await connection.InvokeAsync<Guid>(HubMethod, ct);
        logger.LogDebug("Health check against {HubUrl}: agent {AgentId}", hubUrl, agentId);
        return agentId;
    }
}
