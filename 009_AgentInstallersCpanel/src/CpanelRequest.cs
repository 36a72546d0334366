using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Agent.Installers.Cpanel;

/// <summary>
/// The WHM JSON API exchanges, pure: request form, query path, and the reading
/// of the one-envelope answers and of their data payloads. The envelope carries
/// {metadata:{result,reason}, data:{…}}; fetch_vhost_ssl_components answers
/// {components:[{servername,certificate,key,cabundle,…}]}, and the virtual-host
/// list answers under "vhosts" with their domain lists. Every reason is
/// cleaned of control characters and bounded before it can reach a message.
/// </summary>
public static class CpanelRequest
{
    /// <summary>
    /// Caps reasons and version text at 300 characters plus an ellipsis, so a panel answer cannot
    /// grow a log line or message without bound.
    /// </summary>
    private const int MaxReasonLength = 300;
    /// <summary>
    /// Stops reading one virtual host's domain list once 1000 distinct names are kept; later
    /// entries are ignored.
    /// </summary>
    private const int MaxDomainsPerVhost = 1000;

    /// <summary>The API query path for a function version 1.</summary>
    public static string PathOf(string function) => "/json-api/" + function + "?api.version=1";

    /// <summary>
    /// The post-install component query, filtered to one server name.
    /// </summary>
    public static string ComponentsPathOf(string serverName)
        => PathOf("fetch_vhost_ssl_components")
           + "&api.filter.enable=1&api.filter.a.field=servername"
           + "&api.filter.a.arg0=" + System.Uri.EscapeDataString(serverName)
           + "&api.filter.a.type=eq";

    /// <summary>
    /// The install form. Under the WHM mode the fields are «domain»/«crt»/«key» (+
    /// «cab» when a bundle remains after the roots are removed); under the
    /// cPanel ACCOUNT mode they are «domain»/«cert»/«key» (+ «cabundle»).
    /// The chain's ROOT never travels.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> InstallBody(
        string domain, string leafPem, string chainPem, string keyPem, bool cuenta = false)
    {
        // The form is ordered domain, certificate, key, then the optional bundle. Each PEM is
        // trimmed and ends in exactly one newline.
        var fields = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
        {
            new("domain", domain),
            new(cuenta ? "cert" : "crt", leafPem.Trim() + "\n"),
            new("key", keyPem.Trim() + "\n")
        };
        // The bundle is only added when something is left after roots are removed, so a chain made
        // only of a root sends no bundle field at all.
        var bundle = ControlPlane.Core.Security.PemDeCertificados.SinRaices(chainPem);
        if (!string.IsNullOrWhiteSpace(bundle))
        {
            fields.Add(new(cuenta ? "cabundle" : "cab", bundle.Trim() + "\n"));
        }

        return fields;
    }

    /// <summary>The client's state-changing guards applied to the target domain itself:
    /// not empty, <= 253 characters, a dot, and System.Uri's own DNS-name check — fail
    /// closed before anything reaches WHM.</summary>
    public static string ValidSiteDomain(string domain)
    {
        // Lower-casing and dropping one or more trailing dots make "Example.COM." and
        // "example.com" the same name before validation.
        var value = domain?.Trim().TrimEnd('.').ToLowerInvariant() ?? string.Empty;
        if (!IsDnsName(value))
        {
            throw new ControlPlane.Core.Contracts.TargetOperationFailedException(
                "cpanel-invalid-site-domain",
                "El dominio del sitio no es un nombre DNS válido (sin comodín ni espacios); no se mandó nada a WHM.",
                null);
        }

        return value;
    }

    /// <summary>True when the value is a bounded, dotted, DNS-safe name — the same shape
    /// the listed virtual-host domains are admitted in.</summary>
    public static bool IsDnsName(string? value)
        => value is { Length: > 0 and <= 253 } && value.Contains('.')
           && System.Uri.CheckHostName(value) == System.UriHostNameType.Dns;

    /// <summary>Reads the WHM JSON envelope: the result flag (WHM transports 1 as a JSON
    /// number), the sanitized reason text, and a DETACHED copy of the data payload —
    /// cloned deliberately because the element is read after the document's using scope
    /// ends, and a non-cloned element over a disposed document is unsupported.</summary>
    /// <param name="json">The response body.</param>
    /// <returns>The answer: whether WHM reported success, the cleaned reason, the data copy, and whether the envelope was recognized JSON.</returns>
    public static (bool ResultOne, string Reason, JsonElement Data, bool Parsed) ReadEnvelope(string json)
    {
        try
        {
            // The document is disposed when this scope ends, which is why the data element below
            // is cloned before it is returned.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("metadata", out var metadata) ||
                metadata.ValueKind != JsonValueKind.Object)
            {
                // Parsed=false separates an unrecognized answer from a recognized envelope that
                // reports failure.
                return (false, "respuesta sin metadata", default, false);
            }

            var result = IsOne(metadata, "result");
            var reason = metadata.TryGetProperty("reason", out var property) && property.ValueKind == JsonValueKind.String
                ? Clean(property.GetString())
                : string.Empty;
            // A missing "data" yields default (Undefined), which ReadVhosts, ReadComponents and
            // InstallSucceeded all treat as no payload.
            JsonElement data = root.TryGetProperty("data", out var dataProperty)
                ? dataProperty.Clone()
                : default;
            return (result, reason, data, true);
        }
        catch (JsonException)
        {
            return (false, "respuesta que no es JSON", default, false);
        }
    }

    /// <summary>True when the data carries status 1.</summary>
    public static bool InstallSucceeded(JsonElement data)
        => data.ValueKind == JsonValueKind.Object && IsOne(data, "status");

    /// <summary>
    /// Reads the virtual-host list's data: the virtual hosts with a well-formed server
    /// name, each with its DNS-shaped, de-duplicated, bounded domain list.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<CpanelVhost> ReadVhosts(JsonElement data)
    {
        // A payload of the wrong shape gives an empty list rather than an error, so discovery
        // publishes no hosts.
        if (data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("vhosts", out var vhosts) || vhosts.ValueKind != JsonValueKind.Array)
        {
            return System.Array.Empty<CpanelVhost>();
        }

        var result = new System.Collections.Generic.List<CpanelVhost>();
        foreach (var vhost in vhosts.EnumerateArray())
        {
            if (vhost.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var serverName = StringOf(vhost, "servername");
            // A server name that is not a dotted DNS name drops the whole virtual host, domains
            // included.
            if (serverName is null || !IsDnsName(serverName.ToLowerInvariant()))
            {
                continue;
            }

            var domains = new System.Collections.Generic.List<string>();
            if (vhost.TryGetProperty("domains", out var names) && names.ValueKind == JsonValueKind.Array)
            {
                foreach (var name in names.EnumerateArray())
                {
                    if (name.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    // GetString cannot return null here because the element was just checked to be
                    // a JSON string.
                    var candidate = name.GetString()!.Trim().ToLowerInvariant();
                    if (IsDnsName(candidate) && !domains.Contains(candidate, System.StringComparer.Ordinal))
                    {
                        domains.Add(candidate);
                    }

                    // The cap check comes after the add, so the list stops at exactly 1000
                    // entries.
                    if (domains.Count >= MaxDomainsPerVhost)
                    {
                        break;
                    }
                }
            }

            // The server name is stored lower-cased, matching the domains, so ordinal comparisons
            // downstream stay consistent.
            result.Add(new CpanelVhost(serverName.ToLowerInvariant(), domains));
        }

        return result;
    }

    /// <summary>
    /// Reads the post-install component query: the first component for the requested
    /// name, with its certificate and key required; the CA bundle is optional.
    /// </summary>
    public static CpanelComponents? ReadComponents(JsonElement data, string serverName)
    {
        if (data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("components", out var components) || components.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var component in components.EnumerateArray())
        {
            // The server-name comparison ignores case, so a caller may pass either case. The
            // returned record keeps the caller's spelling.
            if (component.ValueKind != JsonValueKind.Object ||
                !string.Equals(StringOf(component, "servername"), serverName, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var certificate = StringOf(component, "certificate");
            var key = StringOf(component, "key");
            // Only the first matching component decides the result: a match without a certificate
            // or key returns null, and later matches are never looked at.
            if (string.IsNullOrWhiteSpace(certificate) || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            return new CpanelComponents(serverName, certificate, key, StringOf(component, "cabundle"));
        }

        return null;
    }

    /// <summary>Reads the cPanel version the destination discovery publishes, as its
    /// cleaned, bounded version text.</summary>
    /// <param name="data">The version answer data.</param>
    /// <returns>The sanitized version text, or null when absent.</returns>
    public static string? ReadVersion(JsonElement data)
        => data.ValueKind == JsonValueKind.Object && StringOf(data, "version") is { } version
            ? Clean(version)
            : null;

    /// <summary>The uppercase hex SHA-256 of a PEM's first certificate's DER bytes,
    /// or null when it does not parse.</summary>
    public static string? ThumbprintOf(string? pem)
    {
        if (string.IsNullOrWhiteSpace(pem))
        {
            return null;
        }

        try
        {
            // CreateFromPem reads the first certificate in the text, so the thumbprint covers the
            // leaf when a chain is given.
            using var certificate = X509Certificate2.CreateFromPem(pem);
            return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificate.RawData));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Replaces control characters with spaces, trims, and caps (…) the text
    /// so a reason cannot carry control characters or oversized text.</summary>
    public static string Clean(string? text)
    {
        // Control characters become spaces, not deletions, so words stay apart; e.g. "bad\r\nkey"
        // becomes "bad  key".
        var value = new string((text ?? string.Empty).Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        return value.Length <= MaxReasonLength ? value : value[..MaxReasonLength] + "…";
    }

    /// <summary>True when the property is 1 either as a JSON number (the real WHM shape) or as a quoted "1".</summary>
    private static bool IsOne(JsonElement element, string name)
        => element.TryGetProperty(name, out var property) &&
           (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var number) && number == 1 ||
            property.ValueKind == JsonValueKind.String && property.GetString() == "1");

    /// <summary>The optional string property, or null when absent or not a string.</summary>
    private static string? StringOf(JsonElement element, string name)
        => element.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
}
