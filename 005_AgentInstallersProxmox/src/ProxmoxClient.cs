using System.Net;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Proxmox;

/// <summary>
/// Cliente de la API REST de Proxmox VE por HTTP sobre TLS y con token de API.
/// Cada operación abre su propio <see cref="HttpClient"/> con el manejador que
/// fija la identidad TLS del management del destino.
///
/// <para><b>Endpoints usados:</b>
/// <list type="bullet">
/// <item><c>POST   /nodes/{node}/certificates/custom</c> — sube el certificado y la clave.</item>
/// <item><c>GET    /nodes/{node}/version</c> o <c>GET /nodes</c> — la prueba de conexión.</item>
/// <item><c>GET    /nodes</c> — los nodos del host.</item>
/// <item><c>GET    /access/permissions?path=…</c> — los privilegios efectivos del token.</item>
/// </list></para>
/// </summary>
public sealed class ProxmoxClient : IProxmoxClient
{
    /// <summary>
    /// Built per call so every operation gets a handler pinned to the connection it is talking to;
    /// the tests pass a fake here instead of the network.
    /// </summary>
    private readonly Func<ProxmoxConnection, HttpMessageHandler> _manejador;

    /// <summary>
    /// The pinning handler takes the stored management thumbprint and a label naming the host, so
    /// each host is pinned to its own identity.
    /// </summary>
    public ProxmoxClient() : this(conn => ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, $"proxmox:{conn.Host}")) { }

    /// <summary>Costura de los tests: un manejador falso en vez de la red.</summary>
    public ProxmoxClient(Func<ProxmoxConnection, HttpMessageHandler> manejador) => _manejador = manejador;

    /// <summary>
    /// A new client per call means the base address and pinned handler always match this
    /// connection, and disposing it also disposes that handler.
    /// </summary>
    private HttpClient ManagementClient(ProxmoxConnection conn) => new(_manejador(conn))
    {
        BaseAddress = new Uri($"https://{DireccionIp.HostParaUrl(conn.Host)}:{conn.ResolvedPort}")
    };

    /// <summary>
    /// The header value is the raw "id=secret" pair under the PVEAPIToken scheme, not a Bearer or
    /// Basic value.
    /// </summary>
    private static void Autenticar(HttpRequestMessage r, ProxmoxConnection conn)
        => r.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("PVEAPIToken", conn.CabeceraDeToken);

    // ── Contratos del cliente ────────────────────────────────────────────────

    /// <summary>
    /// <c>POST /nodes/{node}/certificates/custom</c> y la huella del certificado
    /// que el nodo devuelve al aceptarlo. Un rechazo se eleva con
    /// <see cref="TargetOperationFailedException.ElEquipoLoRechazo"/> según su
    /// código: un 401/403 o cualquier otro 4xx es un rechazo del equipo.
    /// </summary>
    public async Task<string?> UploadCertificateAsync(ProxmoxConnection conn, IReadOnlyList<KeyValuePair<string, string>> cuerpo, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        // NodoResuelto throws before any request is sent if no node was set, so nothing is written
        // to an unnamed node.
        using var req = new HttpRequestMessage(HttpMethod.Post, ProxmoxPeticion.RutaDelCertificado(conn.NodoResuelto))
        {
            Content = new FormUrlEncodedContent(cuerpo)
        };
        Autenticar(req, conn);

        using var resp = await http.SendAsync(req, ct);

        // Checked before the body is read, so a permission failure gives a fixed message naming
        // the privilege instead of the host's text.
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new TargetOperationFailedException(
                "proxmox-permission-denied",
                $"El nodo '{conn.Node}' rechazó las credenciales o el token no tiene permiso. " +
                $"Subir un certificado exige 'Sys.Modify' sobre /nodes/{{node}}.")
            { ElEquipoLoRechazo = true };

        // Read before the success check because the rejection message quotes it, cut to 400
        // characters.
        var respuesta = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            // Only 4xx counts as the device rejecting the upload; a 5xx leaves the flag false.
            throw new TargetOperationFailedException(
                "proxmox-cert-rejected",
                $"El nodo '{conn.Node}' rechazó el certificado ({(int)resp.StatusCode}): {Recortar(respuesta)}")
            { ElEquipoLoRechazo = (int)resp.StatusCode is >= 400 and < 500 };
        }

        // El medio puede no devolver huella: entonces el resultado es null.
        using var doc = System.Text.Json.JsonDocument.Parse(respuesta);
        // A missing "data", a non-object "data" or no "fingerprint" all give null rather than an
        // error.
        return doc.RootElement.TryGetProperty("data", out var data)
            && data.ValueKind == System.Text.Json.JsonValueKind.Object
            && data.TryGetProperty("fingerprint", out var huella)
            ? ProxmoxPeticion.NormalizarHuella(huella.GetString()) : null;
    }

    /// <summary>
    /// <c>GET /nodes/{node}/version</c> con nodo, <c>GET /nodes</c> sin él. Una
    /// respuesta que no sea de éxito se eleva como
    /// <see cref="HttpRequestException"/>.
    /// </summary>
    public async Task TestConnectionAsync(ProxmoxConnection conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        using var req = new HttpRequestMessage(HttpMethod.Get, ProxmoxPeticion.RutaDeLaPruebaDeConexion(conn.Node));
        Autenticar(req, conn);
        // Any non-success code, including 401, ends in an HttpRequestException; nothing is read
        // from the body.
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// <c>GET /nodes</c> y el campo <c>node</c> de cada entrada, sin vacíos y en
    /// orden ordinal.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListNodesAsync(ProxmoxConnection conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api2/json/nodes");
        Autenticar(req, conn);

        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();

        using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // A body without a "data" array gives an empty list, not an error.
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != System.Text.Json.JsonValueKind.Array)
            return Array.Empty<string>();

        // Entries with no "node" or a blank one are dropped; ordinal sorting keeps the order the
        // same on every culture.
        return data.EnumerateArray()
                   .Select(e => e.TryGetProperty("node", out var n) ? n.GetString() : null)
                   .Where(v => !string.IsNullOrWhiteSpace(v))
                   .Select(v => v!)
                   .OrderBy(v => v, StringComparer.Ordinal)
                   .ToArray();
    }

    /// <summary>
    /// <c>GET /access/permissions?path={ruta}</c>: los privilegios efectivos del
    /// token sobre ese camino. El código de estado no se comprueba; el cuerpo
    /// lo interpreta <see cref="ProxmoxPeticion.PrivilegiosDe"/>, que devuelve
    /// <c>null</c> si no es el del medio.
    /// </summary>
    public async Task<IReadOnlySet<string>> PrivilegiosDelTokenAsync(ProxmoxConnection conn, string ruta, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        using var req = new HttpRequestMessage(HttpMethod.Get, ProxmoxPeticion.RutaDeLosPermisos(ruta));
        Autenticar(req, conn);

        // The status is not checked: a 403 body that is not the expected shape comes back as null
        // from PrivilegiosDe.
        var resp = await http.SendAsync(req, ct);
        return ProxmoxPeticion.PrivilegiosDe(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <inheritdoc />
    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);

    /// <summary>
    /// Example: a 1000-character body becomes its first 400 characters plus "…".
    /// </summary>
    private static string Recortar(string texto) => texto.Length > 400 ? texto[..400] + "…" : texto;
}
