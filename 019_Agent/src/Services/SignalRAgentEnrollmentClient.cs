using System.Security.Cryptography.X509Certificates;
using Agent.Enrollment;
using Agent.Transport;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR.Client;

namespace Agent.Services;

/// <summary>
/// Enrolls over the gateway's agent hub: the identity certificate goes as the TLS client
/// certificate, and the hub method <see cref="HubMethod"/> takes the token and the agent's name.
/// </summary>
public sealed class SignalRAgentEnrollmentClient : IAgentEnrollmentClient
{
    public const string HubMethod = "EnrollAgent";

    public async Task<AgentEnrollmentReceipt> EnrollAsync(Uri gatewayUrl, string token, string agentName,
        X509Certificate2 identity, bool trustDevServer, CancellationToken ct)
    {
        await using var connection = AgentHubConnectionFactory.Create(gatewayUrl, identity, proxy: null,
            automaticReconnect: false, trustDevServer);
        await connection.StartAsync(ct);
        return await connection.InvokeAsync<AgentEnrollmentReceipt>(HubMethod, token, agentName, ct);
    }
}
