using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Sophos;

/// <summary>
/// El descubrimiento de un firewall: las reglas que de verdad sirven
/// tráfico web (WAF con HTTPS), leídas con el cliente del firewall.
///
/// <para>Cada regla es una "ubicación" con su propio forward (las opciones
/// llevan el nombre de la regla en <c>wafRule</c>). Las que el comando del
/// destino no admite quedan fuera, y no se listan más de
/// <see cref="MaxReglas"/>.</para>
/// </summary>
public sealed class SophosTargetDiscoverer(ISophosClient client, IPluginVault vault) : ITargetDiscoverer
{
    public string TargetType => "Sophos";

    /// <summary>El techo de reglas listadas: las que pasan de aquí no se
    /// listan.</summary>
    public const int MaxReglas = 2000;

    public async Task<DiscoveryReport> DiscoverAsync(TargetBinding binding, CancellationToken ct)
    {
        // The connection record is read once per discovery; every rule listed comes from this one
        // firewall, so the site name alone picks the record.
        var conn = SophosConexion.FromVaultJson(await vault.Lease.ReadAsync($"sophos-conn:{binding.SiteName}", ct));
        var reglas = await client.LeerReglasAsync(conn, ct);
        var hosts = reglas
            .Where(r => r.EsWaf && r.Https) // WAF con HTTPS: la única regla que sirve un certificado
            .Select(r => (Regla: r, Opciones: new Dictionary<string, string> { ["wafRule"] = r.Nombre }))
            .Where(r => UbicacionDelSitio.MotivoDelComando(TargetType, r.Opciones) is null) // las que el comando no admite quedan fuera
            .Take(MaxReglas)
            .Select(r =>
            {
                // Host: el primero de los dominios válidos que protege la
                // regla. Los otros dominios viajan aparte, en `Aliases`.
                var dominios = r.Regla.Dominios.Where(n => NombreDeHost.IsMatch(n)).ToList();
                // A rule whose domains all fail the host pattern still gets listed, with a null
                // Name and empty Aliases.
                var host = dominios.FirstOrDefault();
                // With domains ["a.example.com", "b.example.com"], Name is "a.example.com" and
                // Aliases is ["b.example.com"]; a rule with no port uses 443.
                return new DiscoveredVirtualHost(
                    Name: host,
                    Port: r.Regla.Puerto ?? 443,
                    Aliases: [.. dominios.Skip(1)],
                    ConfigFile: null,
                    Tls: null,
                    Ubicacion: r.Opciones);
            })
            .ToList();
        // Rules are only listed here; discovery never writes to the firewall.
        return new DiscoveryReport(null, Array.Empty<string>(), hosts);
    }

    /// <summary>Nombre de host válido, con comodín opcional en la primera
    /// etiqueta.</summary>
    private static readonly Regex NombreDeHost = new(
        @"^(?=.{1,253}$)(\*\.)?[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)+$",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
}
