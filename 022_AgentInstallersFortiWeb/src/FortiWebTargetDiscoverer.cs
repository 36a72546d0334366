using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.FortiWeb;

/// <summary>
/// Descubridor de bindings <c>FortiWeb</c>: el target es el appliance y sus
/// sitios salen de las policies HTTPS y de sus tablas SNI. Lectura pura.
///
/// <para>
/// Cada ubicación candidata se publica solo si <see cref="UbicacionDelSitio"/>
/// no da un motivo para no comandarla.
/// </para>
/// </summary>
public sealed class FortiWebTargetDiscoverer(IFortiWebClient client, IPluginVault vault) : ITargetDiscoverer
{
    public string TargetType => "FortiWeb";

    /// <summary>
    /// Tope de sitios SSL de un appliance. Los que quedan por encima del tope
    /// no se publican.
    /// </summary>
    public const int MaxSitios = 2000;

    /// <summary>
    /// Largo máximo del campo versión que se lee de la API.
    /// </summary>
    public const int MaxVersionLength = 64;

    /// <summary>
    /// Matching is case-insensitive, so the vault JSON casing need not match the record's property
    /// names.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public async Task<DiscoveryReport> DiscoverAsync(TargetBinding binding, CancellationToken ct)
    {
        // The connection is read per site name on every run; JSON null throws instead of
        // continuing with no connection.
        var conn = JsonSerializer.Deserialize<FortiWebConnection>(
            await vault.Lease.ReadAsync($"fortiweb-conn:{binding.SiteName}", ct), JsonOpts)
            ?? throw new InvalidOperationException("Conexión FortiWeb inválida en el vault.");

        var version = Limpia(await client.GetVersionAsync(conn, ct));

        var sitios = new List<DiscoveredVirtualHost>();
        foreach (var policy in await client.ListPoliciesAsync(conn, ct))
        {
            if (!policy.Https) continue;

            // Ubicación mínima: el nombre de la policy.
            if (!policy.SniEstricto && !policy.CertificadoDeOtroLado)
                AgregaSiHayComando(null, new() { ["policy"] = policy.Nombre }, sitios); // cert por defecto: sin comando nombrado en v1

            if (policy.TablaSni is null) continue;
            // The policy-only location is checked even when strict SNI or a foreign certificate
            // kept it off the list; if it has no command, none of the policy's SNI entries are
            // read.
            if (!HayComando(new() { ["policy"] = policy.Nombre }, sitios)) continue;
            foreach (var entrada in await client.ListSniAsync(conn, policy.TablaSni, ct))
            {
                // Expression entries and entries whose certificate comes from elsewhere never
                // become sites.
                if (entrada.EsExpresion || entrada.CertificadoDeOtroLado) continue;
                AgregaSiHayComando(
                    // El comodín se queda en la ubicación, donde es información para un
                    // humano: sin FQDN concreto no hay a quién llamar.
                    entrada.Dominio.StartsWith('*') ? null : entrada.Dominio,
                    new() { ["policy"] = policy.Nombre, ["sniDomain"] = entrada.Dominio },
                    sitios);
            }
        }

        // The cap is applied only after everything is collected, in policy order and then table
        // order, so the sites past the first 2000 are the ones dropped.
        return new DiscoveryReport(version, [], [.. sitios.Take(MaxSitios)]);
    }

    /// <summary>
    /// La versión de la API nunca entra al modelo tal cual: quita los
    /// caracteres de control, recorta los espacios y la deja en
    /// MaxVersionLength. Vacía queda en null.
    /// </summary>
    static string? Limpia(string? version)
    {
        if (version is null) return null;
        // Example: "  v7.2\n " becomes "v7.2". A string made only of control characters or spaces
        // ends up empty and is returned as null.
        var limpia = new string(version.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (limpia.Length > MaxVersionLength) limpia = limpia[..MaxVersionLength];
        return limpia.Length > 0 ? limpia : null;
    }

    /// <summary>
    /// Every published site uses port 443 and is added only when its location passes the command
    /// check.
    /// </summary>
    void AgregaSiHayComando(string? nombre, Dictionary<string, string> ubicacion, List<DiscoveredVirtualHost> sitios)
    {
        if (HayComando(ubicacion, sitios))
            sitios.Add(new DiscoveredVirtualHost(nombre, 443, [], null, null, ubicacion));
    }

    /// <summary>
    /// A location is commandable only when no reason against it is returned.
    /// </summary>
    bool HayComando(Dictionary<string, string> ubicacion, List<DiscoveredVirtualHost> sitios)
        => UbicacionDelSitio.MotivoDelComando(TargetType, ubicacion) is null;
}
