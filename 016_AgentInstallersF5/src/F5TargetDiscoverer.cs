using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Installers.F5;

/// <summary>
/// Descubrimiento de sitios de un BIG-IP. Un <i>sitio</i> es un <b>perfil client-ssl concreto publicado en la
/// partición del destino</b>, vinculado a un <b>virtual server</b> de esa misma partición — no un certificado
/// suelto.
/// </summary>
public sealed class F5TargetDiscoverer : ITargetDiscoverer
{
    /// <summary>Tope de sitios que devuelve un barrido.</summary>
    public const int MaxSitios = 2000;

    /// <summary>
    /// Case-insensitive names let the stored connection JSON bind regardless of how its property
    /// names are capitalized.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly IF5IControlClient _client;
    private readonly IPluginVault _vault;

    public F5TargetDiscoverer(IF5IControlClient client, IPluginVault vault)
    {
        _client = client;
        _vault = vault;
    }

    public string TargetType => "F5-BIGIP";

    public async Task<DiscoveryReport> DiscoverAsync(TargetBinding binding, CancellationToken ct)
    {
        // Each target's connection is read under its own key, derived from the binding's site
        // name.
        var json = await _vault.Lease.ReadAsync($"f5-conn:{binding.SiteName}", ct);
        var conn = JsonSerializer.Deserialize<F5Connection>(json, JsonOpts)
                   ?? throw new InvalidOperationException("Conexión F5 inválida en el vault.");
        // Solo lo de la partición de la conexión, también en los nombres que llevan barra delante.
        var particion = conn.ParticionResuelta;

        var perfiles = await _client.ListClientSslProfilesAsync(conn, ct);
        var sitios = new List<DiscoveredVirtualHost>();
        // Deduplication here ignores case, while partition and resolver matching are
        // case-sensitive.
        var ofrecidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // un perfil colgado de varios virtuales solo se ofrece una vez

        foreach (var vs in await _client.ListVirtualServersAsync(conn, ct))
        {
            var nombreVs = EnLaParticion(vs.Name, particion);
            if (nombreVs is null) continue;

            foreach (var colgado in vs.Profiles)
            {
                // La lista trae el perfil tal como lo escribió el colgante. Se casa entero, o CORTO (sin partición)
                // cuando al menos uno de los dos viene sin partición.
                var perfil = perfiles.FirstOrDefault(p =>
                    string.Equals(p.Name, colgado, StringComparison.Ordinal)
                    || ((!p.Name.Contains('/') || !colgado.Contains('/')) && F5ProfileResolver.MismoNombre(p.Name, colgado)));
                // Attached entries that are not client-ssl profiles, or that are unknown, are
                // skipped.
                if (perfil is null) continue;

                // El segmento de partición con el que se publica, NO el nombre completo: el campo del orden
                // (<c>virtualServer</c>/<c>clientSslProfile</c>) es así — la partición va aparte, en la conexión.
                var nombrePerfil = EnLaParticion(perfil.Name, particion);
                // A profile from another partition is skipped even when a virtual server in this
                // partition uses it.
                if (nombrePerfil is null) continue;

                var claves = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["virtualServer"]    = nombreVs,
                    ["clientSslProfile"] = nombrePerfil,
                };
                // Fuente única de la ubicación: no se ofrece nada cuya ubicación tenga un motivo de rechazo.
                if (UbicacionDelSitio.MotivoDelComando(TargetType, claves) is not null) continue;
                // The profile is marked as offered only after its location passes validation, so a
                // rejected pairing does not block a later valid one.
                if (!ofrecidos.Add(nombrePerfil)) continue;

                // A virtual server with no known port is offered on 443.
                var puerto = vs.Port ?? 443;
                // El nombre del sitio es el servername del perfil si vale como nombre de sitio; si no, queda en blanco.
                var nombre = NombreDeSitio.Motivo(perfil.ServerName, puerto, TargetType) is null
                    ? perfil.ServerName
                    : null;
                sitios.Add(new DiscoveredVirtualHost(nombre, puerto, Array.Empty<string>(), null, null, claves));
            }
        }

        var advertencias = Array.Empty<string>();

        var resultado = new List<DiscoveredVirtualHost>();
        // The cap keeps the first 2000 sites in listing order, and the rest are dropped without a
        // warning.
        resultado.AddRange(sitios.Take(MaxSitios));
        return new DiscoveryReport(null, advertencias, resultado);
    }

    /// <summary>
    /// Dejarlo en su nombre corto si pertenece a la partición; null si es de otra.
    /// </summary>
    private static string? EnLaParticion(string nombre, string particion)
    {
        // Examples with partition "Common": "/Common/web" gives "web", "/Other/web" gives null,
        // and "/Common/app/web" splits into four pieces, so it also gives null.
        if (!nombre.StartsWith('/')) return nombre; // sin partición: es de la del destino
        var trozos = nombre.Split('/');
        return trozos.Length == 3 && string.Equals(trozos[1], particion, StringComparison.Ordinal) ? trozos[2] : null;
    }
}
