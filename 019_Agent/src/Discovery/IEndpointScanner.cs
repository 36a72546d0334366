using ControlPlane.Core.Contracts.Models;

namespace Agent.Discovery;

/// <summary>Reads the certificate presented by a network endpoint.</summary>
public interface IEndpointScanner
{
    /// <summary>
    /// host and port name a single endpoint; the result describes the certificate it presents.
    /// </summary>
    Task<DiscoveredCertInfo> ScanAsync(string host, int port, CancellationToken ct);
}
