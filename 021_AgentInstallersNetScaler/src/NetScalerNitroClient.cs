/*
 * Drives a NetScaler appliance through its NITRO REST API. It lists SSL virtual servers and their
 * certificate bindings, uploads PEM files, creates, updates, links, unlinks and binds certkey
 * objects, and saves the configuration. Each public operation opens its own Sesion: a login over a
 * handler built from the connection's thumbprint, requests that carry the NITRO_AUTH_TOKEN cookie,
 * and a logout when the await using scope ends. Non-success responses become
 * InvalidOperationException with text built by MensajeDeNitro. A caller that chains steps, such as
 * upload, update and save, does so across separate sessions.
 */
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Http;
using ControlPlane.Core.Security;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Agent.Installers.NetScaler;

/// <summary>
/// Holds no fields. All state lives in the Sesion opened and closed inside each call.
/// </summary>
public sealed class NetScalerNitroClient : INetScalerNitroClient
{
    // Sesión NITRO: login -> token -> logout. Una operación por sesión para no dejar estado rancio.
    private sealed class Sesion : IAsyncDisposable
    {
        /// <summary>
        /// Owned by the session and disposed in DisposeAsync, so it must not outlive the Sesion.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Sent as the NITRO_AUTH_TOKEN cookie on every request, logout included.
        /// </summary>
        private readonly string _token;

        /// <summary>
        /// Private, so a Sesion only exists after AbrirAsync has obtained a token.
        /// </summary>
        private Sesion(HttpClient http, string token)
        {
            _http = http;
            _token = token;
        }

        public static async Task<Sesion> AbrirAsync(NetScalerConnection conn, CancellationToken ct)
        {
            var http = new HttpClient(ManagementTlsPinning.CreateHandler(
                conn.ManagementCertThumbprint, "netscaler:" + conn.Host))
            {
                BaseAddress = new Uri("https://" + DireccionIp.HostParaUrl(conn.Host))
            };
            // Until the Sesion is constructed, nothing else owns the HttpClient. A failed login, a
            // missing token or a cancellation must therefore dispose it here before rethrowing.
            try
            {
                var resp = await CuerpoJson.PostConLongitudAsync(http, "/nitro/v1/config/login",
                    new Dictionary<string, Dictionary<string, string>>
                    {
                        ["login"] = new(StringComparer.Ordinal)
                        {
                            ["username"] = conn.Username,
                            ["password"] = conn.Password
                        }
                    }, ct);
                // Read before the status check because both the error message and the sessionid
                // fallback need the body.
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException(MensajeDeNitro(resp.StatusCode, body));
                // Leaves setCookie null when the header is absent, which TokenDeSesion accepts.
                resp.Headers.TryGetValues("Set-Cookie", out var setCookie);
                var token = TokenDeSesion(setCookie, body)
                            ?? throw new InvalidOperationException(
                                "El NetScaler aceptó el login y no devolvió token de sesión (ni cookie NITRO_AUTH_TOKEN ni sessionid en el cuerpo).");
                return new Sesion(http, token);
            }
            catch
            {
                http.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the response without checking its status. The caller owns it and must dispose
        /// it, as every caller here does with using.
        /// </summary>
        public async Task<HttpResponseMessage> EnviarAsync(HttpMethod metodo, string ruta, string? cuerpo, CancellationToken ct)
        {
            using var req = new HttpRequestMessage(metodo, ruta);
            req.Headers.Add("Cookie", "NITRO_AUTH_TOKEN=" + _token);
            // A null body sends no content, which is how the GET and DELETE calls use it.
            if (cuerpo != null)
                req.Content = new StringContent(cuerpo, Encoding.UTF8, "application/json");
            return await _http.SendAsync(req, ct);
        }

        /// <summary>
        /// For calls that need no response body: it disposes the response and throws on any
        /// non-success status.
        /// </summary>
        public async Task ExigirAsync(HttpMethod metodo, string ruta, string? cuerpo, CancellationToken ct)
        {
            using var resp = await EnviarAsync(metodo, ruta, cuerpo, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException(MensajeDeNitro(resp.StatusCode, body));
            }
        }

        /// <summary>
        /// Posts a logout, then disposes the client. SendAsync gets no cancellation token, so the
        /// logout is still attempted after the operation itself was cancelled.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, "/nitro/v1/config/logout");
                req.Headers.Add("Cookie", "NITRO_AUTH_TOKEN=" + _token);
                req.Content = new StringContent("{\"logout\":{}}", Encoding.UTF8, "application/json");
                (await _http.SendAsync(req)).Dispose();
            }
            catch { /* el logout es best-effort; la sesión caduca sola */ }
            finally
            {
                // Runs whether the logout succeeded, failed or threw.
                _http.Dispose();
            }
        }
    }

    // Capta el token de login: cookie NITRO_AUTH_TOKEN, o el campo "sessionid" del cuerpo.
    internal static string? TokenDeSesion(IEnumerable<string>? setCookie, string cuerpo)
    {
        // Example: the cookie "NITRO_AUTH_TOKEN=abc; path=/" gives resto "abc; path=/", corte 3
        // and token "abc". An empty value after the name is skipped and the next cookie is tried.
        foreach (var cookie in setCookie ?? [])
        {
            var i = cookie.IndexOf("NITRO_AUTH_TOKEN=", StringComparison.Ordinal);
            if (i >= 0)
            {
                var resto = cookie[(i + "NITRO_AUTH_TOKEN=".Length)..];
                var corte = resto.IndexOf(';');
                var token = (corte < 0 ? resto : resto[..corte]).Trim();
                if (token.Length > 0) return token;
            }
        }
        // Reached only when no cookie yields a token. A body that is not JSON, or that has no
        // sessionid, returns null.
        try
        {
            using var doc = JsonDocument.Parse(cuerpo);
            if (doc.RootElement.TryGetProperty("sessionid", out var sid))
                return sid.GetString();
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// True only for JSON true or the string "true" in any case, such as "TRUE". A missing
    /// property, false, "false" or a number all give false.
    /// </summary>
    internal static bool Atado(JsonElement item, string nombre)
        => item.TryGetProperty(nombre, out var v)
           && (v.ValueKind == JsonValueKind.True
               || (v.ValueKind == JsonValueKind.String
                   && string.Equals(v.GetString(), "true", StringComparison.OrdinalIgnoreCase)));

    private static string? Str(JsonElement e, string nombre)
        => e.TryGetProperty(nombre, out var v) ? v.GetString() : null;

    /// <summary>
    /// Example: status 400 with body {"errorcode":5,"message":"bad"} gives "NITRO 400 [5]: bad".
    /// Without errorcode it gives "NITRO 400: bad". A blank message or a non-JSON body falls back
    /// to "NITRO 400.", so a string is always returned.
    /// </summary>
    internal static string? MensajeDeNitro(HttpStatusCode codigo, string cuerpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(cuerpo);
            var message = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
            int? code = doc.RootElement.TryGetProperty("errorcode", out var c) && c.TryGetInt32(out var n)
                ? n
                : null;
            if (!string.IsNullOrWhiteSpace(message))
                return code is null
                    ? $"NITRO {(int)codigo}: {message}"
                    : $"NITRO {(int)codigo} [{code}]: {message}";
        }
        catch (JsonException) { }
        return $"NITRO {(int)codigo}.";
    }

    /// <summary>
    /// Fetches every sslvserver and keeps only the non-empty vservername values. A response without
    /// the sslvserver array yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<NetScalerVServer>> ListarVServersAsync(NetScalerConnection conn, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        using var resp = await s.EnviarAsync(HttpMethod.Get, "/nitro/v1/config/sslvserver", null, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeDeNitro(resp.StatusCode, body));

        var lista = new List<NetScalerVServer>();
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.TryGetProperty("sslvserver", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var item in arr.EnumerateArray())
                if (item.TryGetProperty("vservername", out var nombre))
                {
                    var n = nombre.GetString();
                    if (!string.IsNullOrEmpty(n)) lista.Add(new NetScalerVServer(n));
                }
        return lista;
    }

    /// <summary>
    /// The vserver name is URL-escaped into the path. A 404 is treated as a vserver with no
    /// certificate bindings and gives an empty list instead of an error.
    /// </summary>
    public async Task<IReadOnlyList<NetScalerBinding>> AtadosAAsync(NetScalerConnection conn, string vserver, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        using var resp = await s.EnviarAsync(HttpMethod.Get,
            "/nitro/v1/config/sslvserver_sslcertkey_binding/" + Uri.EscapeDataString(vserver), null, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return []; // binding de SSL vacío
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeDeNitro(resp.StatusCode, body));

        var lista = new List<NetScalerBinding>();
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.TryGetProperty("sslvserver_sslcertkey_binding", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var item in arr.EnumerateArray())
                if (item.TryGetProperty("certkeyname", out var nombre))
                {
                    var n = nombre.GetString();
                    if (!string.IsNullOrEmpty(n))
                        lista.Add(new NetScalerBinding(n, Atado(item, "snicert"), Atado(item, "ca")));
                }
        return lista;
    }

    /// <summary>
    /// Creates the certkey object. The cert and key fields carry the file names exactly as held in
    /// files.
    /// </summary>
    public async Task CrearCertKeyAsync(NetScalerConnection conn, string certKeyName, NetScalerFileRef files, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        var cuerpo = JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>>
        {
            ["sslcertkey"] = new(StringComparer.Ordinal)
            {
                ["certkey"] = certKeyName,
                ["cert"] = files.CertFile,
                ["key"] = files.KeyFile
            }
        });
        using var resp = await s.EnviarAsync(HttpMethod.Post, "/nitro/v1/config/sslcertkey", cuerpo, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(MensajeDeNitro(resp.StatusCode, body));
        }
    }

    /// <summary>
    /// Adds the binding with PUT. Failures surface through MensajeDeNitro.
    /// </summary>
    public async Task AtarAsync(NetScalerConnection conn, string vserver, string certKeyName, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        var cuerpo = JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>>
        {
            ["sslvserver_sslcertkey_binding"] = new(StringComparer.Ordinal)
            {
                ["vservername"] = vserver,
                ["certkeyname"] = certKeyName
            }
        });
        using var resp = await s.EnviarAsync(HttpMethod.Put, "/nitro/v1/config/sslvserver_sslcertkey_binding", cuerpo, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(MensajeDeNitro(resp.StatusCode, body));
        }
    }

    public async Task<NetScalerCertKey?> GetCertKeyAsync(NetScalerConnection conn, string certKeyName, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        return await LeerCertKeyAsync(s, certKeyName, ct);
    }

    /// <summary>
    /// Takes an already open session so EnsureCaCertKeyAsync can check existence and create within
    /// one login. A 404 or an empty or missing array gives null. Only the first element is read,
    /// with missing cert or key becoming "" and the second constructor argument left null.
    /// </summary>
    private static async Task<NetScalerCertKey?> LeerCertKeyAsync(Sesion s, string certKeyName, CancellationToken ct)
    {
        using var resp = await s.EnviarAsync(HttpMethod.Get,
            "/nitro/v1/config/sslcertkey/" + Uri.EscapeDataString(certKeyName), null, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return null;
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeDeNitro(resp.StatusCode, body));

        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("sslcertkey", out var arr)
            || arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
            return null;

        var first = arr[0];
        return new NetScalerCertKey(
            new NetScalerFileRef(Str(first, "cert") ?? "", Str(first, "key") ?? ""),
            null,
            Str(first, "linkcertkeyname"));
    }

    /// <summary>
    /// Derives both names from name. For example, "web" gives web.crt and web.key. The cert is
    /// uploaded before the key, so a failed key upload leaves the new cert file in place.
    /// </summary>
    public async Task<NetScalerFileRef> UploadCertAndKeyAsync(NetScalerConnection conn, string name, string certPem, string keyPem, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        var files = new NetScalerFileRef(name + ".crt", name + ".key");
        await SubirArchivoAsync(s, files.CertFile, certPem, ct);
        await SubirArchivoAsync(s, files.KeyFile, keyPem, ct);
        return files;
    }

    // Sube un fichero con override=true para sobrescribir uno existente: así reemplazar
    // un certificado no deja atrás el fichero del anterior.
    private static Task SubirArchivoAsync(Sesion s, string fileName, string pem, CancellationToken ct)
    {
        // The PEM text is UTF-8 encoded, then base64 encoded, with fileencoding declaring BASE64.
        // All files go to /nsconfig/ssl.
        var cuerpo = JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>>
        {
            ["systemfile"] = new(StringComparer.Ordinal)
            {
                ["filename"] = fileName,
                ["filelocation"] = "/nsconfig/ssl",
                ["filecontent"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(pem)),
                ["fileencoding"] = "BASE64",
            }
        });
        return s.ExigirAsync(HttpMethod.Post, RutaDeSubida(), cuerpo, ct);
    }

    /// <summary>
    /// Kept as a separate internal member so the upload path, with its override=true query, is
    /// defined in one place.
    /// </summary>
    internal static string RutaDeSubida() => "/nitro/v1/config/systemfile?override=true";

    public async Task UpdateCertKeyAsync(NetScalerConnection conn, string certKeyName, NetScalerFileRef files, bool omitirComprobacionDeDominio, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        await s.ExigirAsync(HttpMethod.Post, "/nitro/v1/config/sslcertkey?action=update",
            CuerpoParaApuntarElCertKey(certKeyName, files, omitirComprobacionDeDominio), ct);
    }

    /// <summary>
    /// The inner dictionary is typed object so nodomaincheck serializes as JSON true, not "true".
    /// With the flag set, certKeyName "a" and files a.crt and a.key give
    /// {"sslcertkey":{"certkey":"a","cert":"a.crt","key":"a.key","nodomaincheck":true}}. When the
    /// flag is false, the property is left out entirely.
    /// </summary>
    internal static string CuerpoParaApuntarElCertKey(string certKeyName, NetScalerFileRef files, bool omitirComprobacionDeDominio)
    {
        var sslcertkey = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["certkey"] = certKeyName,
            ["cert"] = files.CertFile,
            ["key"] = files.KeyFile
        };
        if (omitirComprobacionDeDominio)
            sslcertkey["nodomaincheck"] = true;
        return JsonSerializer.Serialize(new Dictionary<string, object> { ["sslcertkey"] = sslcertkey });
    }

    /// <summary>
    /// Idempotent. If the CA certkey already exists, nothing is uploaded or created. Otherwise the
    /// PEM is uploaded as caCertKeyName plus .crt and a certkey without a key is created.
    /// </summary>
    public async Task EnsureCaCertKeyAsync(NetScalerConnection conn, string caCertKeyName, string caPem, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        if (await LeerCertKeyAsync(s, caCertKeyName, ct) is not null)
            return; // ya existe

        var archivo = caCertKeyName + ".crt";
        await SubirArchivoAsync(s, archivo, caPem, ct);
        using var resp = await s.EnviarAsync(HttpMethod.Post, "/nitro/v1/config/sslcertkey",
            CuerpoParaCertKeyDeCa(caCertKeyName, archivo), ct);
        // The re-read runs only after a failed create, because of the short-circuit. If the
        // certkey exists by then, the failure is ignored. Otherwise the still-undisposed response
        // body supplies the error text.
        if (!resp.IsSuccessStatusCode && await LeerCertKeyAsync(s, caCertKeyName, ct) is null)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(MensajeDeNitro(resp.StatusCode, body));
        }
    }

    /// <summary>
    /// A CA entry has no key field, and inform is set to PEM.
    /// </summary>
    internal static string CuerpoParaCertKeyDeCa(string caCertKeyName, string archivo) =>
        JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, object>>
        {
            ["sslcertkey"] = new(StringComparer.Ordinal)
            {
                ["certkey"] = caCertKeyName,
                ["cert"] = archivo,
                ["inform"] = "PEM"
            }
        });

    /// <summary>
    /// Sets linkcertkeyname to emisor, which links certKeyName to that issuer certkey.
    /// </summary>
    public async Task LinkAsync(NetScalerConnection conn, string certKeyName, string emisor, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        await s.ExigirAsync(HttpMethod.Post, "/nitro/v1/config/sslcertkey?action=link",
            JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>>
            {
                ["sslcertkey"] = new(StringComparer.Ordinal)
                {
                    ["certkey"] = certKeyName,
                    ["linkcertkeyname"] = emisor
                }
            }), ct);
    }

    /// <summary>
    /// Only the certkey name is sent.
    /// </summary>
    public async Task UnlinkAsync(NetScalerConnection conn, string certKeyName, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        await s.ExigirAsync(HttpMethod.Post, "/nitro/v1/config/sslcertkey?action=unlink",
            JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>>
            {
                ["sslcertkey"] = new(StringComparer.Ordinal) { ["certkey"] = certKeyName }
            }), ct);
    }

    /// <summary>
    /// Issues the save action. The changes made by the other calls are not saved unless this runs.
    /// </summary>
    public async Task SaveConfigAsync(NetScalerConnection conn, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        await s.ExigirAsync(HttpMethod.Post, "/nitro/v1/config/nsconfig?action=save",
            "{\"nsconfig\":{}}", ct);
    }

    /// <summary>
    /// Attempts both files, skipping blank names. Each is deleted by bare file name with
    /// filelocation /nsconfig/ssl in the args query. The response status is never checked, and
    /// every exception except cancellation is swallowed, so one failed delete does not stop the
    /// other.
    /// </summary>
    public async Task TryDeleteCertAndKeyFilesAsync(NetScalerConnection conn, NetScalerFileRef files, CancellationToken ct)
    {
        await using var s = await Sesion.AbrirAsync(conn, ct);
        foreach (var archivo in new[] { files.CertFile, files.KeyFile })
        {
            if (string.IsNullOrWhiteSpace(archivo)) continue;
            try
            {
                using var resp = await s.EnviarAsync(HttpMethod.Delete,
                    "/nitro/v1/config/systemfile/" + Uri.EscapeDataString(NombreSolo(archivo))
                    + "?args=filelocation:" + Uri.EscapeDataString("/nsconfig/ssl"), null, ct);
                // Si no existe (404) o no se puede borrar: best-effort, no interrumpe.
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
    }

    // NITRO file object: el NOMBRE sin ruta (filelocation=/nsconfig/ssl).
    /// <summary>
    /// Reduce una ruta con '/' o '\' al nombre de fichero; si no lleva ruta, lo devuelve tal cual.
    /// </summary>
    private static string NombreSolo(string archivo)
    {
        // Example: "/nsconfig/ssl/web.crt" gives "web.crt", and "a\\b.key" gives "b.key".
        var corte = archivo.LastIndexOfAny(['/', '\\']);
        return corte >= 0 ? archivo[(corte + 1)..] : archivo;
    }

    /// <summary>
    /// Succeeds exactly when login returns a token. The logout happens when the discarded session
    /// is disposed.
    /// </summary>
    public async Task TestConnectionAsync(NetScalerConnection conn, CancellationToken ct)
    {
        // Conectar + NITRO login + logout es todo el chequeo de "Probar conexión".
        await using var _ = await Sesion.AbrirAsync(conn, ct);
    }

    /// <summary>
    /// Opens no NITRO session and needs no credentials. It delegates to ServedCertificateProbe with
    /// the given host and port.
    /// </summary>
    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
