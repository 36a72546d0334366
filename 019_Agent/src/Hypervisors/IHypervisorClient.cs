using ControlPlane.Core.Contracts.Models;

namespace Agent.Hypervisors;

/// <summary>Lists the virtual machines of a hypervisor.</summary>
public interface IHypervisorClient
{
    /// <summary>
    /// TypeCode names the hypervisor kind this client serves; EnumerateAsync lists its machines.
    /// </summary>
    string TypeCode { get; }

    Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo connection, CancellationToken ct);
}
