using System.Linq;
using System.Net;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Contracts.Plugins;

namespace ControlPlane.Core.Domain;

/// <summary>
/// Chooses which stored, verified endpoints receive a target's certificate. Every rule here works
/// from stored data only, so no remote lookup happens after issuance.
/// </summary>
public static class CertificateEndpointSelection
{
    /// <summary>
    /// Selecciona los endpoints verificados que deben recibir el certificado de
    /// un objetivo, sin lecturas remotas posteriores a la emisión.
    /// </summary>
    public static IReadOnlyList<DeployEndpoint> Select(
        TargetBinding binding,
        IReadOnlyList<StoredTargetEndpoint> stored,
        IReadOnlyList<string> certificateNames,
        IReadOnlyList<(string Host, int Port)>? sitiosDeclarados = null,
        string? conexion = null)
    {
        // El campo que sitúa el sitio lo declara el manifiesto del tipo de
        // objetivo; el lugar sale de la ubicación del sitio, si no de la
        // conexión, y si no del nombre del sitio. Un tipo sin ese campo cuyo
        // sitio trae ubicación no tiene con qué separar: no se recolecta nada,
        // salvo que su único campo sea el contenedor.
        var field = PluginManifestCatalog.FindTargetType(binding.TargetType)?.Item2.ElSitioDelEndpointEs;
        // A type with no site field but a site that carries a location has no way to separate
        // places. Collecting anything then could hand the certificate to another place, so nothing
        // is returned.
        if (field is null && binding.Site?.Ubicacion is not null && !SoloElContenedor(binding.TargetType))
        {
            return [];
        }
        // A place is resolved only when the manifest names a field. The order is the site's
        // location, then the connection, then the site name. With no field, endpoints from any
        // site name qualify.
        var place = field is null
            ? null
            : binding.Site?.Ubicacion?.GetValueOrDefault(field)
              ?? UbicacionDelSitio.DeLaConexion(binding.TargetType, conexion).GetValueOrDefault(field)
              ?? binding.SiteName;

        // Lo que se recolecta de un lugar no se entrega a otro: sin esta
        // frontera el mismo certificado lo recibiría en los dos lugares.
        //
        // El host se normaliza igual que en la comparación, y el propio
        // endpoint del objetivo nunca cuenta como de otro lugar.
        var deOtroSitio = UbicacionDelSitio.LaAdmite(binding.TargetType) && sitiosDeclarados is { Count: > 0 }
            ? sitiosDeclarados
                .Where(s => s.Port != binding.Port || Normalize(s.Host) != Normalize(binding.Hostname))
                .Select(s => (Normalize(s.Host), s.Port))
                .ToHashSet()
            : new HashSet<(string Host, int Port)>();

        // An endpoint must have a host and a 1–65535 port, be covered by a certificate name,
        // belong to no other declared site, and match the place ignoring case and surrounding
        // spaces.
        var verified = stored
            .Where(e => IsUsable(e) && Covers(certificateNames, e.Hostname)
                && !deOtroSitio.Contains((Normalize(e.Hostname), e.Port))
                && (place is null || string.Equals(e.SiteName?.Trim(), place.Trim(), StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // Without any verified endpoint, not even the target's own endpoint is returned.
        if (verified.Length == 0)
            return [];

        // The capacity is one larger than the verified count, to leave room for the target's own
        // endpoint when it is not among the verified.
        var selected = new List<DeployEndpoint>(verified.Length + 1);
        // El endpoint del propio objetivo va primero, salvo que ya esté entre
        // los verificados.
        if (!verified.Any(e => IsSameEndpoint(e, binding)))
            selected.Add(new DeployEndpoint(binding.SiteName, binding.Hostname, binding.Port));

        // When a place was resolved, each endpoint takes the binding's site name. Otherwise it
        // keeps its own, falling back to the binding's when blank.
        foreach (var endpoint in verified)
            selected.Add(new DeployEndpoint(
                place is null && !string.IsNullOrWhiteSpace(endpoint.SiteName) ? endpoint.SiteName : binding.SiteName,
                endpoint.Hostname,
                endpoint.Port));

        return selected;
    }

    /// <summary>Los sitios declarados, en otros lugares, para no recolectarlos.</summary>
    public static IReadOnlyList<(string Host, int Port)> SitiosDeOtroLugar(
        TargetBinding binding, IReadOnlyList<SitioConUbicacion> sitios, string? conexion)
    {
        // A type with no location fields has no places to tell apart, so no site counts as being
        // elsewhere.
        if (UbicacionDelSitio.Campos(binding.TargetType).Count == 0)
        {
            return [];
        }
        if (!SoloElContenedor(binding.TargetType))
        {
            // Si el lugar no es sólo el contenedor, todos los sitios
            // declarados cuentan como de otro lugar.
            return sitios.Select(s => (s.Fqdn, s.Port)).ToList();
        }

        // El mismo principio que el juicio del despliegue: el propio objetivo
        // dice en qué lugar está; un sitio sin contenedor propio
        // cuenta con el de la conexión.
        var deLaConexion = UbicacionDelSitio.DeLaConexion(binding.TargetType, conexion).GetValueOrDefault("container");

        // A site without its own container takes the one from the connection. Two sites with no
        // container anywhere compare as null and so count as the same place.
        string? Lugar(IReadOnlyDictionary<string, string>? u) =>
            u?.GetValueOrDefault("container") ?? deLaConexion;

        var este = Lugar(binding.Site?.Ubicacion);
        // The container is compared case-sensitively, so names that differ only in case count as
        // different places.
        return sitios
            .Where(s => !string.Equals(Lugar(s.Ubicacion), este, StringComparison.Ordinal))
            .Select(s => (s.Fqdn, s.Port))
            .ToList();
    }

    /// <summary>
    /// True si el único campo de lugar del tipo de objetivo es el contenedor.
    /// </summary>
    private static bool SoloElContenedor(string targetType)
    {
        // An empty field set is not "only the container". Callers treat it as having no place
        // fields at all.
        var campos = UbicacionDelSitio.Campos(targetType);
        return campos is { Count: > 0 } && campos.All(f => f.Key == "container");
    }

    /// <summary>True if any certificate name (subject CN and DNS SANs) is
    /// acceptable for the host that serves it.</summary>
    public static bool Covers(IReadOnlyList<string> certificateNames, string host)
    {
        foreach (var name in certificateNames)
            if (Covers(name, host)) return true;
        return false;
    }

    /// <summary>Whether a certificate subject name is acceptable for a host.</summary>
    public static bool Covers(string? certificateName, string host)
    {
        // A trailing dot and case are dropped, so "Host.Example." matches "host.example".
        var name = Normalize(certificateName);
        var normalizedHost = Normalize(host);
        if (name.Length == 0 || normalizedHost.Length == 0) return false;

        // For a non-wildcard name this is an exact match after canonising. A name such as "*foo"
        // that does not start with "*." is compared literally.
        if (!name.StartsWith("*.", StringComparison.Ordinal))
        {
            // Una IP se compara en su forma canónica: la misma dirección puede
            // escribirse de varias formas.
            return string.Equals(DireccionIp.Canonizar(name), DireccionIp.Canonizar(normalizedHost), StringComparison.Ordinal);
        }

        var suffix = name[2..];
        if (suffix.Length == 0 || suffix.Contains('*', StringComparison.Ordinal)) return false;
        // A bare, registrable wildcard ("*.com") authorises every host under a
        // public suffix and is not a valid certificate shape. The suffix must
        // contain a dot so the wildcard covers exactly one registrable apex.
        if (!suffix.Contains('.', StringComparison.Ordinal)) return false;
        // A wildcard covers hostnames only; it never matches an IP address
        // (RFC 6125 §6.4.1, RFC 9525). Without this a "*.example.com" would be
        // accepted for an IP literal whose text merely ends in that suffix, and
        // control-plane would point Forgejo at an address it cannot verify.
        if (IPAddress.TryParse(normalizedHost, out _)) return false;
        // A wildcard covers exactly one label. For example, "*.example.com" covers "a.example.com"
        // but not "a.b.example.com" or "example.com". A host that starts with a dot is rejected.
        var dot = normalizedHost.IndexOf('.', StringComparison.Ordinal);
        if (dot <= 0) return false;
        return string.Equals(normalizedHost[(dot + 1)..], suffix, StringComparison.Ordinal);
    }

    private static bool IsUsable(StoredTargetEndpoint endpoint) =>
        !string.IsNullOrWhiteSpace(endpoint.Hostname) && endpoint.Port is > 0 and <= 65535;

    private static bool IsSameEndpoint(StoredTargetEndpoint endpoint, TargetBinding binding) =>
        endpoint.Port == binding.Port &&
        string.Equals(Normalize(endpoint.Hostname), Normalize(binding.Hostname), StringComparison.Ordinal);

    /// <summary>
    /// Null becomes an empty string, so callers never need a null check.
    /// </summary>
    public static string Normalize(string? value) => value?.Trim().TrimEnd('.').ToLowerInvariant() ?? string.Empty;
}
