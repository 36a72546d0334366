using System.Security.Cryptography.X509Certificates;

namespace Agent.Enrollment;

/// <summary>Checks the agent's standing with the control plane.</summary>
public interface IAgentHealthClient
{
    /// <summary>
    /// Takes the full options and the identity certificate, and yields a Guid.
    /// </summary>
    Task<Guid> CheckAsync(AgentOptions options, X509Certificate2 identity, CancellationToken ct);
}
