using System.Linq;
using System.Text.Json;

namespace Agent.Installers.Cpanel;

/// <summary>
/// Las llamadas a cPanel y la lectura de sus respuestas.
/// </summary>
/// <remarks>
/// Las llamadas se hacen por la forma directa de la UAPI
/// (<c>/execute/Modulo/funcion</c>). Son funciones puras para poder probarlas sin
/// un servidor cPanel delante.
/// </remarks>
public static class CpanelUapi
{
    /// <summary>Un host no lleva más dominios que estos.</summary>
    private const int MaxDomainsPerHost = 1000;

    /// <summary>Ruta directa de una función UAPI.</summary>
    public static string PathOf(string module, string function)
    {
        return $"/execute/{module}/{function}";
    }

    /// <summary>
    /// Ruta que pide la versión instalada de cPanel.
    /// </summary>
    /// <remarks><c>StatsBar::get_stats</c> con <c>display=cpanelversion</c>.</remarks>
    public static string VersionPath => PathOf("StatsBar", "get_stats") + "?display=cpanelversion";

    /// <summary>
    /// Ruta que borra el certificado instalado del dominio (<c>SSL::delete_ssl</c>).
    /// </summary>
    public static string DeleteSslPathOf(string domain)
    {
        return PathOf("SSL", "delete_ssl") + "?domain=" + Uri.EscapeDataString(domain);
    }

    /// <summary>
    /// Excluye o reintegra el dominio en AutoSSL.
    /// </summary>
    public static string AutoSslPathOf(string domain, bool excluir)
    {
        // The flag chooses add or remove; the domain is always sent in the plural domains
        // parameter, with EscapeDataString encoding any "&" or "=".
        return PathOf("SSL", excluir ? "add_autossl_excluded_domains" : "remove_autossl_excluded_domains")
            + "?domains=" + Uri.EscapeDataString(domain);
    }

    /// <summary>
    /// Lee el sobre de una respuesta UAPI.
    /// </summary>
    /// <returns><c>ok</c>: la función se respondió sin error;
    /// <c>mensaje</c>: los errores devueltos, como mucho cinco;
    /// <c>data</c>: el valor devuelto por la función, que el llamador interpreta;
    /// <c>leido</c>: la respuesta era JSON con <c>status</c>.</returns>
    /// <remarks>
    /// Acepta el sobre directo (<c>{ "status": 1, "data": ... }</c>) y el envuelto
    /// en <c>result</c> (<c>{ "result": { "status": 1, "data": ... } }</c>).
    /// </remarks>
    public static (bool ok, string mensaje, JsonElement data, bool leido) ReadEnvelope(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var result = doc.RootElement;
            // A root whose "result" is an object is unwrapped one level, so both the direct
            // envelope and the wrapped one end up read the same way. A "result" that is not an
            // object is ignored and the root is checked for status.
            if (result.ValueKind == JsonValueKind.Object
                && result.TryGetProperty("result", out var interno)
                && interno.ValueKind == JsonValueKind.Object)
            {
                result = interno;
            }
            // A root that is not an object, such as an array or a scalar, also falls here and is
            // reported as unread.
            if (result.ValueKind != JsonValueKind.Object || !result.TryGetProperty("status", out var status))
            {
                return (false, "respuesta sin status", default, false);
            }
            // Status counts as success only when it is the number 1 or the string "1"; 0, true,
            // "ok" or a non-integer number all give false, while leido stays true.
            var ok = (status.ValueKind == JsonValueKind.Number && status.TryGetInt32(out var numero) && numero == 1)
                || (status.ValueKind == JsonValueKind.String && status.GetString() == "1");
            // Only string entries are kept and at most five are joined; numbers or objects inside
            // errors are dropped silently. With no errors array the message is empty.
            var mensaje = result.TryGetProperty("errors", out var errores) && errores.ValueKind == JsonValueKind.Array
                ? string.Join("; ", errores.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).Take(5))
                : string.Empty;
            // Clone is required because the document is disposed on return; an uncloned element
            // would point into freed memory. A missing data leaves default, whose ValueKind is
            // Undefined, so every Read method returns its empty result.
            var data = result.TryGetProperty("data", out var dato) ? dato.Clone() : default;
            return (ok, CpanelRequest.Clean(mensaje), data, true);
        }
        catch (JsonException)
        {
            return (false, "respuesta que no es JSON", default, false);
        }
    }

    /// <summary>
    /// Los hosts con certificado instalado: <c>data[]</c> con <c>servername</c>,
    /// sus <c>domains</c> y el certificado en texto (<c>certificate_text</c>).
    /// </summary>
    public static IReadOnlyList<(CpanelVhost vhost, string? cert)> ReadInstalledHosts(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<(CpanelVhost, string?)>();
        }
        var hosts = new List<(CpanelVhost, string?)>();
        foreach (var item in data.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var servername = StringOf(item, "servername")?.Trim().ToLowerInvariant();
            // An item without a valid servername is skipped whole, aliases and certificate
            // included.
            if (servername is null || !CpanelRequest.IsDnsName(servername))
            {
                continue;
            }
            var alias = new List<string>();
            if (item.TryGetProperty("domains", out var domains) && domains.ValueKind == JsonValueKind.Array)
            {
                foreach (var candidate in domains.EnumerateArray())
                {
                    if (candidate.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }
                    var host = candidate.GetString()!.Trim().ToLowerInvariant();
                    if (CpanelRequest.IsDnsName(host) && !alias.Contains(host, StringComparer.Ordinal))
                    {
                        alias.Add(host);
                    }
                    // The limit is checked after each candidate, so a host keeps at most 1000
                    // aliases and the rest of the array is not read.
                    if (alias.Count >= MaxDomainsPerHost)
                    {
                        break;
                    }
                }
            }
            // The certificate is null when certificate_text is missing or not a string; the host
            // is still listed.
            hosts.Add((new CpanelVhost(servername, alias), StringOf(item, "certificate_text")));
        }
        return hosts;
    }

    /// <summary>
    /// La clave (<c>key</c>) y la cadena de CA (<c>cab</c>) de una respuesta, o null.
    /// </summary>
    public static (string? key, string? cabundle) ReadKeyAndCabundle(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return (null, null);
        }
        return (StringOf(data, "key"), StringOf(data, "cab"));
    }

    /// <summary>
    /// Los dominios que AutoSSL deja fuera, leídos de <c>excluded_domain</c>.
    /// </summary>
    /// <remarks>Sin datos válidos devuelve una lista vacía, no null.</remarks>
    public static IReadOnlyList<string> ReadExcludedDomains(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        return [.. data.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.Object)
            .Select(x => StringOf(x, "excluded_domain")?.Trim().TrimEnd('.').ToLowerInvariant())
            .OfType<string>()
            .Where(CpanelRequest.IsDnsName)];
    }

    /// <summary>Los nombres ServerName y ServerAlias de una respuesta de
    /// <c>single_domain_data</c>.</summary>
    public static IReadOnlyList<string> ReadVhostNames(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<string>();
        }
        var names = new List<string>();
        // ServerName goes first, so when it is valid it is always names[0]. serveralias is one
        // space-separated string, split into its entries.
        foreach (var candidate in new[] { StringOf(data, "servername") }
            .Concat((StringOf(data, "serveralias") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
        {
            var nombre = candidate?.Trim().TrimEnd('.').ToLowerInvariant();
            if (nombre is not null && CpanelRequest.IsDnsName(nombre) && !names.Contains(nombre, StringComparer.Ordinal))
            {
                names.Add(nombre);
            }
            if (names.Count >= MaxDomainsPerHost)
            {
                break;
            }
        }
        return names;
    }

    /// <summary>Ruta de los datos del vhost de un dominio.</summary>
    public static string VhostDataPathOf(string domain)
    {
        // The domain is checked by ValidSiteDomain before escaping, unlike DeleteSslPathOf and
        // AutoSslPathOf, which only escape.
        return PathOf("DomainInfo", "single_domain_data") + "?domain=" + Uri.EscapeDataString(CpanelRequest.ValidSiteDomain(domain));
    }

    /// <summary>
    /// La versión de cPanel de una respuesta de <c>get_stats</c>, o null.
    /// </summary>
    public static string? ReadVersion(JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        foreach (var item in data.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object && StringOf(item, "name") == "cpanelversion")
            {
                var version = StringOf(item, "count");
                // The cleaned value must be non-empty; a count that cleans down to nothing is
                // skipped and the search goes on to later items.
                if (version is not null && CpanelRequest.Clean(version).Length > 0)
                {
                    return CpanelRequest.Clean(version);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null both for a missing property and for a non-string value, so a number such as 110
    /// is not converted to text.
    /// </summary>
    private static string? StringOf(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var propiedad) && propiedad.ValueKind == JsonValueKind.String
            ? propiedad.GetString()
            : null;
    }
}
