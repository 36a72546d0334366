using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Domain;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Installers.Fortinet;

/// <summary>
/// Descubre la versión de firmware del FortiGate y sus VIPs TLS, que se reportan como virtual hosts.
/// </summary>
public sealed class FortiGateTargetDiscoverer : ITargetDiscoverer
{
    /// <summary>El tope de VIPs que se reportan. Un FortiGate con miles no debe inflar el reporte.</summary>
    public const int MaxVips = 2000;

    /// <summary>El largo máximo de la versión reportada.</summary>
    public const int MaxVersionLength = 64;

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private IFortiGateClient _client;
    private IPluginVault _vault;

    /// <summary>Se construye con el cliente y el vault.</summary>
    public FortiGateTargetDiscoverer(IFortiGateClient client, IPluginVault vault)
    {
        _client = client;
        _vault = vault;
    }

    /// <inheritdoc/>
    public string TargetType => "FortiGate";

    /// <inheritdoc/>
    public async Task<DiscoveryReport> DiscoverAsync(TargetBinding binding, CancellationToken ct)
    {
        // The connection is stored per site; a vault value that deserializes to null stops
        // discovery instead of calling the API without a host or token.
        var conn = JsonSerializer.Deserialize<FortiGateConnection>(await _vault.Lease.ReadAsync("fortigate-conn:" + binding.SiteName, ct), JsonOpts)
            ?? throw new InvalidOperationException("Conexión FortiGate inválida en el vault.");

        // The firmware version comes from the appliance, so control characters are stripped and it
        // is capped at 64 characters before it goes into the report.
        var version = Limpia(await _client.GetVersionAsync(conn, ct));

        var vips = await _client.ListVipsAsync(conn, ct);

        // The filters run before the limit of 2000 is applied, so the limit counts only accepted
        // TLS VIPs and drops the rest without a warning.
        var virtualHosts = vips
            .Where(v => v.SirveTls)
            .Select(v => new
            {
                Vip = v,
                State = new Dictionary<string, string>
                {
                    ["consumer"] = FortiGateConsumidores.Vip.Codigo,
                    ["vip"] = v.Nombre,
                }
            })
            .Where(s => UbicacionDelSitio.MotivoDelComando(TargetType, s.State) is null)
            .Take(MaxVips)
            .Select(s => new DiscoveredVirtualHost(null, s.Vip.PuertoExterno ?? 443, Array.Empty<string>(), null, null, s.State))
            .ToList();

        return new DiscoveryReport(version, Array.Empty<string>(), virtualHosts);
    }

    /// <summary>Quita caracteres de control y recorta al largo máximo.</summary>
    private static string Limpia(string version)
    {
        // A version that is empty after cleaning is reported as null, the same as a missing one.
        if (version is null) return null;

        var limpia = new string(version.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (limpia.Length > MaxVersionLength) limpia = limpia[..MaxVersionLength];

        return limpia.Length == 0 ? null : limpia;
    }
}
