using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Plesk;

/// <summary>
/// El <see cref="ITargetDiscoverer"/> para Plesk: lee la conexión del vault, pide al panel su versión y
/// sus hospedajes, y arma un <see cref="DiscoveredVirtualHost"/> por cada dominio con SSL cuyo nombre
/// tiene forma de dominio.
/// </summary>
public sealed class PleskTargetDiscoverer : ITargetDiscoverer
{
    // Un nombre que no tiene esta forma no se reporta como sitio.
    private static readonly Regex FormaDelDominio = new(
        @"^(?=.{1,253}\z)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\z",
        RegexOptions.CultureInvariant, matchTimeout: TimeSpan.FromMilliseconds(250));

    private readonly IPleskClient client;
    private readonly IPluginVault vault;

    public PleskTargetDiscoverer(IPleskClient client, IPluginVault vault)
    {
        this.client = client;
        this.vault = vault;
    }

    public const int MaxSitios = 2000;

    public const int MaxVersionLength = 64;

    public string TargetType => "Plesk";

    public async Task<DiscoveryReport> DiscoverAsync(TargetBinding binding, CancellationToken ct)
    {
        // The vault key is built from the site name. A failed or unparsable read propagates and no
        // report is produced.
        PleskConnection conexion = PleskConnection.FromVaultJson(await this.vault.Lease.ReadAsync($"plesk-conn:{binding.SiteName}", ct));

        // La versión es sólo informativa: si falla, se sigue sin ella.
        string? version;
        try
        {
            // Only TargetOperationFailedException is swallowed; any other failure, including
            // cancellation, still propagates.
            version = Limpia(await this.client.GetVersionAsync(conexion, ct));
        }
        catch (TargetOperationFailedException)
        {
            version = null;
        }

        // Unlike the version request, a failure here is not caught and ends discovery.
        IReadOnlyList<PleskHosting> hostings = await this.client.ListHostingsAsync(conexion, ct);
        // Only hostings with ssl exactly "true" are kept, so a missing or malformed flag excludes
        // the domain.
        var dominios = hostings.Where(h => h.Ssl == true)
            // Un mismo dominio puede aparecer más de una vez; se cuenta una sola.
            .Select(h => h.Ascii ?? h.Dominio)
            .Where(d => FormaDelDominio.IsMatch(d))
            .Select(d => d.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Cada dominio se reporta en el puerto 443.
        IReadOnlyList<string> interfaces = Array.Empty<string>();
        var sitios = new List<DiscoveredVirtualHost>();
        // Example: with 2500 distinct domains, the first 2000 are reported and Recortado is set to
        // true.
        sitios.AddRange(dominios.Take(MaxSitios).Select(d => new DiscoveredVirtualHost(d, 443, Array.Empty<string>())));

        return new DiscoveryReport(version, interfaces, sitios) { Recortado = dominios.Count > MaxSitios };
    }

    // Quita caracteres de control, recorta espacios y limita la longitud; vacío queda en null.
    private static string? Limpia(string? version)
    {
        if (version is null)
        {
            return null;
        }

        // Control characters are removed before trimming, so whitespace hidden behind them is
        // trimmed as well.
        var limpio = new string(version.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (limpio.Length > MaxVersionLength)
        {
            limpio = limpio.Substring(0, MaxVersionLength);
        }

        // A version made only of control characters or spaces is reported as null rather than an
        // empty string.
        return limpio.Length == 0 ? null : limpio;
    }
}
