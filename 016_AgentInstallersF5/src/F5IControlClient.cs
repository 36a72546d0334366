/*
 * Reads a BIG-IP's client-ssl profiles and virtual servers over iControl REST so the discoverer
 * can see them. Both list methods fetch a collection through ItemsAsync, which opens its own
 * HttpClient per call with basic authentication and a pinned management certificate, then takes
 * the collection's items array. The list methods turn each item into a full object name and, for
 * virtuals, their attached profiles and port. Every deployment operation in the interface throws
 * NotSupportedException instead of talking to the device.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.F5;

/// <summary>
/// Cliente iControl REST de un BIG-IP: HTTPS al host de gestión con autenticación básica, con el certificado de
/// gestión fijado por su huella (<see cref="ManagementTlsPinning"/>, conexión <c>f5:{host}</c>). En esta versión solo
/// lee lo que descubre el descubridor (perfiles client-ssl y virtual servers); no hay instalador de F5, así que las
/// operaciones de despliegue de la interfaz no tienen quien las llame y lo dicen.
/// </summary>
public sealed class F5IControlClient : IF5IControlClient
{
    /// <summary>
    /// The single message shared by every unsupported operation, so callers see the same reason
    /// whichever one they reach.
    /// </summary>
    private const string SinInstalador =
        "Esta versión no trae instalador de F5: el cliente iControl solo lee perfiles client-ssl y virtual servers para el descubrimiento.";

    public async Task<IReadOnlyList<F5Profile>> ListClientSslProfilesAsync(F5Connection conn, CancellationToken ct)
    {
        var perfiles = new List<F5Profile>();
        foreach (var item in await ItemsAsync(conn, "/mgmt/tm/ltm/profile/client-ssl", ct))
        {
            // Items with neither fullPath nor name are skipped rather than reported with an empty
            // name.
            if (NombreCompleto(item) is not { } nombre) continue;
            // Sin servername el BIG-IP escribe «none».
            var servername = item["serverName"]?.GetValue<string>() is { } s && s != "none" ? s : "";
            // A missing sniDefault counts as false; the comparison ignores case.
            perfiles.Add(new F5Profile(nombre, servername, string.Equals(item["sniDefault"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase)));
        }
        return perfiles;
    }

    public async Task<IReadOnlyList<F5VirtualServer>> ListVirtualServersAsync(F5Connection conn, CancellationToken ct)
    {
        var virtuales = new List<F5VirtualServer>();
        // expandSubcollections inlines each virtual's profilesReference items, so the attached
        // profiles come back in the same response without a request per virtual.
        foreach (var item in await ItemsAsync(conn, "/mgmt/tm/ltm/virtual?expandSubcollections=true", ct))
        {
            if (NombreCompleto(item) is not { } nombre) continue;
            // Attached profiles get their names the same way as top-level objects; entries without
            // a usable name are dropped, and a virtual with no profiles gets an empty list.
            var perfiles = (item["profilesReference"]?["items"]?.AsArray() ?? [])
                .OfType<JsonObject>().Select(NombreCompleto).OfType<string>().ToList();
            virtuales.Add(new F5VirtualServer(nombre, perfiles, Puerto(item["destination"]?.GetValue<string>())));
        }
        return virtuales;
    }

    /// <summary>
    /// El puerto del destino de un virtual: <c>/Common/10.0.0.1:443</c> (IPv4) o <c>/Common/2001:db8::1.443</c>
    /// (IPv6). «any» (0) o ilegible: sin puerto.
    /// </summary>
    internal static int? Puerto(string? destino)
    {
        if (string.IsNullOrEmpty(destino)) return null;
        var direccion = destino[(destino.LastIndexOf('/') + 1)..];
        var dosPuntos = direccion.LastIndexOf(':');
        var texto = dosPuntos >= 0 && int.TryParse(direccion[(dosPuntos + 1)..], out _)
            ? direccion[(dosPuntos + 1)..]
            : direccion[(direccion.LastIndexOf('.') + 1)..];
        // Zero, negative, above 65535 or unparsable text all give null rather than a port.
        return int.TryParse(texto, out var puerto) && puerto is > 0 and <= 65535 ? puerto : null;
    }

    /// <summary>
    /// fullPath wins; otherwise name is prefixed with its partition as "/partition/name", or used
    /// bare when no partition is given.
    /// </summary>
    private static string? NombreCompleto(JsonObject item)
        => item["fullPath"]?.GetValue<string>() is { Length: > 0 } completo ? completo
            : item["name"]?.GetValue<string>() is { Length: > 0 } nombre
                ? (item["partition"]?.GetValue<string>() is { Length: > 0 } p ? $"/{p}/{nombre}" : nombre)
                : null;

    /// <summary>Los <c>items</c> de una colección; una respuesta que no es 2xx es un fallo con su estado.</summary>
    private static async Task<IReadOnlyList<JsonObject>> ItemsAsync(F5Connection conn, string ruta, CancellationToken ct)
    {
        // The pinning handler checks the served certificate against the connection's thumbprint
        // under the key "f5:{host}". The host goes through HostParaUrl before being placed in the
        // URL.
        using var http = new HttpClient(ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, $"f5:{conn.Host}"))
        {
            BaseAddress = new Uri($"https://{DireccionIp.HostParaUrl(conn.Host)}"),
        };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{conn.Username}:{conn.Password}")));
        using var resp = await http.GetAsync(ruta, ct);
        // A non-2xx status throws here, before the body is read.
        resp.EnsureSuccessStatusCode();
        var cuerpo = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
        // A body without items yields an empty list, and array elements that are not objects are
        // ignored.
        return (cuerpo?["items"]?.AsArray() ?? []).OfType<JsonObject>().ToList();
    }

    /// <summary>
    /// These members are not async, so the exception is thrown at the call itself rather than
    /// stored in a returned Task.
    /// </summary>
    public Task<IReadOnlyList<F5CertKeyChainEntry>> GetProfileCertKeyChainAsync(F5Connection conn, string profile, CancellationToken ct) => throw SinDespliegue();
    public Task<F5TipoDeLlave?> GetCertKeyTypeAsync(F5Connection conn, string certName, CancellationToken ct) => throw SinDespliegue();
    public Task<F5CertKeyRef> UploadCertAndKeyAsync(F5Connection conn, string name, string certPem, string keyPem, string chainPem, CancellationToken ct) => throw SinDespliegue();
    public Task SetProfileCertKeyChainAsync(F5Connection conn, string profile, F5CertKeyRef certKey, CancellationToken ct) => throw SinDespliegue();
    public Task SetProfileCertKeyChainAsync(F5Connection conn, string profile, IReadOnlyList<F5CertKeyChainEntry> entradas, CancellationToken ct) => throw SinDespliegue();
    public Task CreateProfileAsync(F5Connection conn, string profile, string serverName, F5CertKeyRef certKey, bool respaldoSni, CancellationToken ct) => throw SinDespliegue();
    public Task AttachProfileToVirtualAsync(F5Connection conn, string virtualServer, string profile, CancellationToken ct) => throw SinDespliegue();
    public Task DetachAndDeleteProfileAsync(F5Connection conn, string profile, CancellationToken ct) => throw SinDespliegue();
    public Task<string> GetDeviceGroupAsync(F5Connection conn, CancellationToken ct) => throw SinDespliegue();
    public Task ConfigSyncAsync(F5Connection conn, string deviceGroup, CancellationToken ct) => throw SinDespliegue();
    public Task<bool> TryDeleteCertAndKeyAsync(F5Connection conn, F5CertKeyRef certKey, CancellationToken ct) => throw SinDespliegue();
    public Task<bool> ExisteObjetoDeCertificadoAsync(F5Connection conn, string certName, CancellationToken ct) => throw SinDespliegue();
    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) => throw SinDespliegue();
    public Task<string?> GetServedThumbprintAsync(string host, int port, F5TipoDeLlave tipo, CancellationToken ct) => throw SinDespliegue();
    public Task TestConnectionAsync(F5Connection conn, CancellationToken ct) => throw SinDespliegue();

    private static NotSupportedException SinDespliegue() => new(SinInstalador);
}
