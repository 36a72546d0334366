using System.Text.Json;
using Agent.Discovery;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Handlers;

/// <summary>
/// scanEndpoints: the TLS probe of each endpoint the control plane named, never others; the data is one
/// <see cref="DiscoveredCertInfo"/> per <see cref="ScanTarget"/>, in the command's order. An endpoint that does
/// not answer is a row with <c>Error</c> set, not a failed command.
/// </summary>
public sealed class ScanEndpointsHandler(IEndpointScanner scanner)
{
    public async Task<AgentCommandResult> HandleAsync(ScanEndpointsCommand cmd, CancellationToken ct)
    {
        var found = new List<DiscoveredCertInfo>();
        foreach (var target in cmd.Endpoints ?? [])
            found.Add(await scanner.ScanAsync(target.Host, target.Port, ct));
        return AgentCommandResult.Ok() with { Data = JsonSerializer.SerializeToElement(found) };
    }
}
