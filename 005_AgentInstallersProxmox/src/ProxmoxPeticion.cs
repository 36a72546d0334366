using System.Text.Json;
using ControlPlane.Core.Security;

namespace Agent.Installers.Proxmox;

/// <summary>
/// Las partes de una petición y de su respuesta con formato propio del medio
/// que no dependen de la red, aisladas del cliente HTTP para probarlas sin él.
/// </summary>
public static class ProxmoxPeticion
{
    /// <summary>
    /// Ruta de <c>POST /nodes/{node}/certificates/custom</c>, con el nombre del
    /// nodo escapado.
    /// </summary>
    public static string RutaDelCertificado(string node)
        => "/api2/json/nodes/" + Uri.EscapeDataString(node) + "/certificates/custom";

    /// <summary>
    /// La ruta de la prueba de la conexión: con nodo se pregunta por su
    /// versión; sin él, por los nodos del host.
    /// </summary>
    public static string RutaDeLaPruebaDeConexion(string? node)
        => string.IsNullOrWhiteSpace(node)
            ? "/api2/json/nodes"
            : "/api2/json/nodes/" + Uri.EscapeDataString(node) + "/version";

    /// <summary>
    /// Cuerpo del <c>POST</c>: <c>certificates</c> (hoja más la cadena sin
    /// raíces, en PEM), <c>key</c> (la clave PEM tal cual), <c>force=1</c> y
    /// <c>restart=1</c>.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Cuerpo(string hojaPem, string? cadenaPem, string clavePem)
    {
        // Las raíces de la cadena no se envían.
        var sinRaiz = PemDeCertificados.SinRaices(cadenaPem);

        // The leaf is trimmed and each block ends in "\n", so leaf and chain are never glued onto
        // one line.
        var certificates = string.IsNullOrEmpty(sinRaiz)
            ? hojaPem.Trim() + "\n"
            : hojaPem.Trim() + "\n" + sinRaiz + "\n";

        // The key keeps its line breaks; the form encoding escapes them, and flattening them would
        // break the PEM.
        return new[]
        {
            new KeyValuePair<string, string>("certificates", certificates),
            new KeyValuePair<string, string>("key", clavePem),   // PEM multi-línea CON sus \n
            new KeyValuePair<string, string>("force", "1"),
            new KeyValuePair<string, string>("restart", "1"),
        };
    }

    /// <summary>
    /// Huella normalizada: sin dos puntos ni espacios y en mayúsculas.
    /// <c>null</c> si viene vacía.
    /// </summary>
    public static string? NormalizarHuella(string? huella)
        => string.IsNullOrWhiteSpace(huella)
            ? null
            : huella.Replace(":", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal).Trim().ToUpperInvariant();

    /// <summary>
    /// Ruta del <c>GET /access/permissions</c> sobre <paramref name="ruta"/>,
    /// escapada como parámetro de consulta.
    /// </summary>
    public static string RutaDeLosPermisos(string ruta)
        => "/api2/json/access/permissions?path=" + Uri.EscapeDataString(ruta);

    /// <summary>
    /// Los privilegios que trae la respuesta de <c>/access/permissions</c>: los
    /// nombres de las propiedades de cada objeto bajo <c>data</c>. Un
    /// <c>{"data":{}}</c> da un conjunto vacío; <c>null</c> si el cuerpo no es
    /// el del medio.
    /// </summary>
    public static IReadOnlySet<string>? PrivilegiosDe(string json)
    {
        try
        {
            // An empty body is not valid JSON and ends in the JsonException catch, giving null.
            using var doc = JsonDocument.Parse(json ?? string.Empty);
            // A "data" that is missing or not an object means the body is not the host's, so null
            // instead of an empty set.
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return null;

            // Each path under "data" maps privilege names to values; only the names are kept, so
            // {"data":{"/":{"Sys.Modify":1}}} gives {"Sys.Modify"}, and duplicates across paths
            // collapse to one.
            return data.EnumerateObject()
                       .Where(r => r.Value.ValueKind == JsonValueKind.Object)
                       .SelectMany(r => r.Value.EnumerateObject().Select(p => p.Name))
                       .ToHashSet(StringComparer.Ordinal);
        }
        catch (JsonException) { return null; }
    }
}
