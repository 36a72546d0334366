using Agent.Services;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Security;

/// <summary>
/// The registration this agent runs under (tenant, agent id, protocol, pinned command key), as
/// <c>enroll</c> kept it in the vault. One per process (a singleton): the service calls
/// <see cref="LoadAsync"/> once at start, before it takes any command; from then on
/// <see cref="GetRequired"/> answers from memory. It is not loaded lazily, so an agent that was
/// never enrolled fails at start instead of on its first command.
/// </summary>
public sealed class AgentRuntimeSecurityContext(ISecretStore vault)
{
    private volatile AgentRegistrationReceipt? _registration;

    /// <summary>Reads the registration from the vault (throws when the agent was never enrolled) and keeps it.</summary>
    public async Task<AgentRegistrationReceipt> LoadAsync(CancellationToken ct)
        => _registration = await AgentEnrollmentCoordinator.LoadRegistrationAsync(vault, ct);

    /// <summary>The registration <see cref="LoadAsync"/> kept; throws when it has not run.</summary>
    public AgentRegistrationReceipt GetRequired()
        => _registration ?? throw new InvalidOperationException("El registro del agente no está cargado: el servicio llama a LoadAsync al arrancar.");
}
