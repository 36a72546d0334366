/*
 * Enrolls the agent's certificate identity and name with a gateway using a token, returning a
 * receipt.
 */
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;

namespace Agent.Enrollment;

/// <summary>Enrolls the agent identity with the gateway.</summary>
public interface IAgentEnrollmentClient
{
    Task<AgentEnrollmentReceipt> EnrollAsync(
        Uri gatewayUrl,
        string token,
        string agentName,
        X509Certificate2 identity,
        bool trustDevServer,
        CancellationToken ct);
}
