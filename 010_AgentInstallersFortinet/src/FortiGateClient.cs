using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Http;
using ControlPlane.Core.Security;

namespace Agent.Installers.Fortinet;

/// <summary>
/// Habla con el aparato por su API REST de monitor y cmdb (FortiOS 6.4 o más nuevo), con un token de
/// administrador.
/// </summary>
public sealed class FortiGateClient : IFortiGateClient
{
    private readonly ITransporteDeFortiOS transporte;
    private readonly IServedEndpointObserver sonda;

    /// <summary>
    /// The public constructor connects to a real appliance; PorTransporte lets a different
    /// transport and probe be injected.
    /// </summary>
    public FortiGateClient() : this(new AlAparato(), new TlsServedEndpointObserver())
    {
    }

    private FortiGateClient(ITransporteDeFortiOS transporte, IServedEndpointObserver sonda)
    {
        this.transporte = transporte;
        this.sonda = sonda;
    }

    public static FortiGateClient PorTransporte(ITransporteDeFortiOS transporte, IServedEndpointObserver sonda) =>
        new(transporte, sonda);

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Aparato real: HTTPS anclado a la huella del certificado de gestión, con el token como Bearer.</summary>
    private sealed class AlAparato : ITransporteDeFortiOS
    {
        public Task<HttpClient> AbrirAsync(FortiGateConnection conn, CancellationToken ct)
        {
            // The handler pins the management certificate by thumbprint, and the host-prefixed
            // label ties the pin to this appliance.
            var http = new HttpClient(ManagementTlsPinning.CreateHandler(
                conn.ManagementCertThumbprint, "fortigate:" + conn.Host))
            {
                BaseAddress = new Uri("https://" + DireccionIp.HostParaUrl(conn.Host)),
                DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", conn.ApiToken) },
            };
            return Task.FromResult(http);
        }
    }

    private Task<HttpClient> ClienteAsync(FortiGateConnection conn, CancellationToken ct) =>
        transporte.AbrirAsync(conn, ct);

    /// <summary>El contenido base64 de un PEM, sin las líneas de cabecera ni los saltos de línea.</summary>
    internal static string ContenidoParaFortiOS(string pemDeUnCertificado) =>
        string.Concat(pemDeUnCertificado.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("-----", StringComparison.Ordinal)));

    // ---------------- importación de certificados ----------------

    /// <summary>Código de FortiOS cuando la CA ya estaba importada.</summary>
    private const int CodigoCaYaExiste = -328;

    /// <summary>Cadena o certificado que no se pudieron aceptar (una CA RSA en una licencia de evaluación).</summary>
    private const int CodigoContenidoRechazado = -324;

    /// <summary>
    /// Sube la CA al aparato. Si ya estaba, no hace nada.
    /// </summary>
    public async Task ImportCaCertificateAsync(
        FortiGateConnection conn, FortiGateConsumidor consumidor, string caPem, CancellationToken ct)
    {
        using var http = await ClienteAsync(conn, ct);

        using var req = new HttpRequestMessage(
            HttpMethod.Post, "/api/v2/monitor/vpn-certificate/ca/import?" + conn.ScopeQuery(consumidor))
        {
            Content = CuerpoJson.De(new
            {
                import_method = "file",
                scope = conn.Scope(consumidor),
                file_content = ContenidoParaFortiOS(caPem),
            }),
        };
        var resp = await http.SendAsync(req, ct);

        // The 404 check runs first: on an appliance without the import endpoint, a missing route
        // must not be confused with the "already there" statuses below.
        if (SinLaImportacion(resp.StatusCode) is { } ausente)
        {
            throw ausente;
        }

        // These statuses are treated as "already imported" before the 500 branch is looked at, so
        // a duplicate CA never reaches the error-code check.
        if (resp.StatusCode == HttpStatusCode.Conflict) // 409: ya estaba.
        {
            return;
        }

        if (resp.StatusCode == HttpStatusCode.BadRequest &&
            CodigoDeFortiOS(await resp.Content.ReadAsStringAsync(ct)) == CodigoCaYaExiste) // 400 con -328: ya estaba.
        {
            return;
        }

        if (resp.StatusCode == HttpStatusCode.InternalServerError)
        {
            // The body is read on a 500, because its FortiOS error code changes the outcome.
            int? codigo = CodigoDeFortiOS(await resp.Content.ReadAsStringAsync(ct));
            if (codigo == CodigoCaYaExiste)
                return;

            // A 500 with no readable error code, or with -324, is reported with the CA subject so
            // the rejection can be traced; any other 500 code falls through to
            // EnsureSuccessStatusCode and surfaces as a plain HTTP failure.
            if (codigo is null or CodigoContenidoRechazado)
            {
                throw new TargetOperationFailedException(
                    "fortigate-ca-rejected",
                    "El FortiGate rechazó el certificado de la CA «" + SujetoDe(DerDelPem(caPem)) + "» (500, " +
                    (codigo is null ? "sin código" : "código -324") + "). Pasa con una CA RSA en la licencia de evaluación.");
            }
        }

        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// El campo numérico `error` del cuerpo con que FortiOS contesta, o <c>null</c> si no lo trae.
    /// </summary>
    private static int? CodigoDeFortiOS(string cuerpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(cuerpo);
            // Anything other than an object carrying an integer "error" gives null, including
            // bodies such as an array or a string.
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("error", out var error) &&
                   error.ValueKind == JsonValueKind.Number &&
                   error.TryGetInt32(out int code)
                ? code
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Los DER del PEM (puede traer varios bloques), que es lo que lee <see cref="X509Certificate2"/>.</summary>
    private static byte[]? DerDelPem(string pem)
    {
        // The same stripping as the upload is reused, so several PEM blocks end up as one base64
        // run. Only the leading certificate is then parsed by X509Certificate2.
        var linea = ContenidoParaFortiOS(pem);
        // Decoded bytes never exceed the base64 length, so this buffer is always large enough. For
        // example, 1,600 base64 characters decode to at most 1,200 bytes.
        var der = new byte[linea.Length];
        // Invalid base64 or an empty PEM yields null, which SujetoDe turns into "ilegible" rather
        // than an exception.
        return Convert.TryFromBase64String(linea, der, out int n) && n > 0
            ? der[..n]
            : null;
    }

    private static string SujetoDe(byte[]? der)
    {
        if (der is null)
            return "ilegible";

        try
        {
            // A DER that decodes but is not a certificate throws CryptographicException, which is
            // mapped to "ilegible" so the error message is still built.
            using var cert = new X509Certificate2(der);
            return cert.Subject;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return "ilegible";
        }
    }

    /// <summary>
    /// Sube el certificado y su llave como certificado local nuevo, salvo que ya exista uno con ese nombre.
    /// </summary>
    public async Task ImportCertificateAsync(
        FortiGateConnection conn, FortiGateConsumidor consumidor, string certName, string certPem, string keyPem, CancellationToken ct)
    {
        using var http = await ClienteAsync(conn, ct);

        // The existence check makes a repeat import a no-op, so calling this twice with the same
        // name never produces a duplicate-name error.
        if (await ExisteCertificadoAsync(http, conn, consumidor, certName, ct))
        {
            return; // los intermedios vuelven a llegar con el mismo nombre y la misma cadena
        }

        var payload = new Dictionary<string, string>
        {
            ["name"] = certName,
            ["certificate"] = PemParaFortiOS(certPem),
            ["private-key"] = PemParaFortiOS(keyPem),
        };
        // Only the global scope adds "range"; a VDOM-scoped import relies on the scope query
        // string alone.
        if (conn.Scope(consumidor) == "global")
        {
            payload["range"] = "global";
        }

        using var req = new HttpRequestMessage(
            HttpMethod.Post, "/api/v2/cmdb/vpn.certificate/local?" + conn.ScopeQuery(consumidor))
        {
            Content = CuerpoJson.De(payload),
        };
        using var resp = await http.SendAsync(req, ct);
        if (resp.IsSuccessStatusCode)
        {
            return;
        }

        // Authentication failures throw at once, so a bad token is never reported as a rejected
        // certificate.
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            resp.EnsureSuccessStatusCode();
        }

        // Se vuelve a preguntar: si el certificado está, el aparato sí lo guardó y lo que se perdió fue la
        // respuesta, o lo subió otro proceso entre medias.
        int? codigo = CodigoDeFortiOS(await resp.Content.ReadAsStringAsync(ct));
        // A failed POST is not final: if the certificate now exists, either the appliance stored
        // it and the response was lost, or another process uploaded it in between.
        if (await ExisteCertificadoAsync(http, conn, consumidor, certName, ct))
            return;

        throw new TargetOperationFailedException(
            TargetFailureTokens.CertificadoRechazadoPorFortiGateCon(codigo),
            $"El FortiGate rechazó el certificado «{certName}» o su llave (HTTP {(int)resp.StatusCode}, {(codigo is { } c ? $"código {c}" : "sin código")}). No quedó ningún certificado local nuevo; los intermedios de la cadena pueden haber quedado como CA en el aparato.");
    }

    /// <summary>
    /// El PEM con los saltos de línea en LF, sin espacios al principio ni al final y con un salto final.
    /// </summary>
    internal static string PemParaFortiOS(string pem) =>
        pem.Replace("\r\n", "\n", StringComparison.Ordinal).Trim() + "\n";

    private static async Task<bool> ExisteCertificadoAsync(
        HttpClient http, FortiGateConnection conn, FortiGateConsumidor consumidor, string certName, CancellationToken ct)
    {
        var resp = await http.GetAsync(RutaDelCertificado(certName, conn, consumidor), ct);
        return resp.IsSuccessStatusCode;
    }

    // ---------------- objeto consumidor (`vpn.certificate/setting` o `firewall/ssl-ssh-profile`) ----------------

    /// <summary>El certificado que nombra hoy el objeto consumidor, o <c>null</c> si no nombra ninguno.</summary>
    public async Task<string?> GetCertificadoActualAsync(
        FortiGateConnection conn, FortiGateConsumidor consumidor, CancellationToken ct)
    {
        using var http = await ClienteAsync(conn, ct);

        var resp = await http.GetAsync(
            "/api/v2/cmdb/" + consumidor.Ruta + "?" + conn.ScopeQuery(consumidor), ct);

        // A 404 on the consumer object is read as "no certificate named", not as a failure.
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        resp.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        if (!doc.RootElement.TryGetProperty("results", out var results))
        {
            return null;
        }

        // "results" can be a single object or an array. An empty array leaves default, whose
        // ValueKind is Undefined, so the check below skips it.
        JsonElement res = results.ValueKind == JsonValueKind.Array
            ? results.GetArrayLength() > 0 ? results[0] : default
            : results;

        if (res.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) &&
            res.TryGetProperty(consumidor.Campo, out var campo))
        {
            // A non-string field or a blank name both mean "no certificate assigned".
            var nombre = campo.ValueKind == JsonValueKind.String ? campo.GetString() : null;
            return string.IsNullOrWhiteSpace(nombre) ? null : nombre;
        }

        return null;
    }

    /// <summary>
    /// El cuerpo del `PUT` que apunta el campo <see cref="FortiGateConsumidor.Campo"/> del objeto consumidor
    /// al certificado.
    /// </summary>
    public static string CuerpoParaApuntar(FortiGateConsumidor consumidor, string certName)
    {
        var payload = new Dictionary<string, string>
        {
            [consumidor.Campo] = certName,
        };

        return JsonSerializer.Serialize(payload);
    }

    public async Task SetCertificadoAsync(
        FortiGateConnection conn, FortiGateConsumidor consumidor, string certName, CancellationToken ct)
    {
        using var http = await ClienteAsync(conn, ct);

        using var req = new HttpRequestMessage(
            HttpMethod.Put, "/api/v2/cmdb/" + consumidor.Ruta + "?" + conn.ScopeQuery(consumidor))
        {
            Content = new StringContent(CuerpoParaApuntar(consumidor, certName), Encoding.UTF8, "application/json"),
        };
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// El borrado del certificado anterior. Un 404 es que ya no estaba, no un fallo.
    /// </summary>
    public async Task<bool> TryDeleteCertificateAsync(
        FortiGateConnection conn, FortiGateConsumidor consumidor, string certName, CancellationToken ct)
    {
        using var http = await ClienteAsync(conn, ct);

        var resp = await http.DeleteAsync(RutaDelCertificado(certName, conn, consumidor), ct);
        // A 404 counts as success because the goal is that the certificate is gone. Other failures
        // return false instead of throwing.
        return resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotFound;
    }

    /// <summary>
    /// Comprueba el acceso al API REST y devuelve la serie del aparato, o <c>null</c> si no la trae.
    /// </summary>
    public async Task<string?> TestConnectionAsync(FortiGateConnection conn, CancellationToken ct)
    {
        using var http = await ClienteAsync(conn, ct);

        var resp = await http.GetAsync(
            "/api/v2/monitor/system/status?" + conn.ScopeQuery(null), ct);
        resp.EnsureSuccessStatusCode();
        return LeerSerie(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>La serie del aparato, leída de <c>monitor/system/status</c>.</summary>
    public async Task<string?> GetSerieAsync(FortiGateConnection conn, CancellationToken ct)
    {
        using var http = await ClienteAsync(conn, ct);
        var resp = await http.GetAsync("/api/v2/monitor/system/status?" + conn.ScopeQuery(null), ct);
        resp.EnsureSuccessStatusCode();
        return LeerSerie(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// El número de serie en <c>monitor/system/status</c>, o <c>null</c> si falta o no es un texto corto de
    /// letras, dígitos y guiones.
    /// </summary>
    public static string? LeerSerie(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            // The serial is accepted only if it is 1 to 32 ASCII letters, digits or hyphens;
            // anything else yields null, so the value is safe to use in names and messages.
            return Texto(doc.RootElement, "serial") is { Length: > 0 and <= 32 } serie &&
                   serie.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
                ? serie
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Una serie de licencia de evaluación (FGVMEV…).
    /// </summary>
    public static bool EsDeEvaluacion(string? serie) =>
        serie is not null && serie.StartsWith("FGVMEV", StringComparison.OrdinalIgnoreCase);

    // ---------------- objetos de la cmdb ----------------

    /// <summary>El alcance por VDOM de las llamadas: vacío si la conexión no tiene VDOM.</summary>
    private static string AlcanceDelVip(FortiGateConnection conn) =>
        string.IsNullOrWhiteSpace(conn.Vdom) ? string.Empty : "?vdom=" + Uri.EscapeDataString(conn.Vdom);

    /// <summary>
    /// La ruta de un VIP. El nombre entra a la ruta codificado; lo vacío o sólo puntos se rechaza.
    /// </summary>
    public static string RutaDelVip(string nombre, FortiGateConnection conn) =>
        "/api/v2/cmdb/firewall/vip/" + Segmento(nombre) + AlcanceDelVip(conn);

    /// <summary>
    /// La ruta de un certificado local, con el alcance del objeto consumidor.
    /// </summary>
    public static string RutaDelCertificado(string nombre, FortiGateConnection conn, FortiGateConsumidor consumidor) =>
        "/api/v2/cmdb/vpn.certificate/local/" + Segmento(nombre) + "?" + conn.ScopeQuery(consumidor);

    /// <summary>
    /// El nombre como un segmento de ruta. Un nombre de sólo puntos (<c>.</c> o <c>..</c>) se leería como
    /// parte de la ruta, así que se rechaza.
    /// </summary>
    private static string Segmento(string nombre)
    {
        // Emptiness and all-dot names are rejected before escaping, because EscapeDataString
        // leaves "." and ".." unchanged and they would be read as path navigation.
        if (!string.IsNullOrEmpty(nombre) && !nombre.All(c => c == '.'))
        {
            return Uri.EscapeDataString(nombre);
        }

        throw new ArgumentException("El nombre de un objeto de FortiOS no puede ser vacío ni sólo puntos.", nameof(nombre));
    }

    /// <summary>
    /// <c>null</c> si la respuesta no es el objeto pedido: un <c>results</c> sin VIP o con otro nombre
    /// significa que no está.
    /// </summary>
    public static FortiGateVip? ElVipPedido(string json, string nombre)
    {
        var vip = LeerVip(json);
        // The name is compared ordinally, so a response carrying a different VIP, including one
        // differing only in case, is treated as not found.
        return vip is not null && string.Equals(vip.Nombre, nombre, StringComparison.Ordinal) ? vip : null;
    }

    /// <summary>
    /// La respuesta a la importación cuando el aparato no la tiene: <c>404</c>.
    /// </summary>
    public static TargetOperationFailedException? SinLaImportacion(HttpStatusCode estado) =>
        estado == HttpStatusCode.NotFound
            ? new TargetOperationFailedException(
                "fortigate-api-import-not-available",
                "El FortiGate no tiene la importación de certificados por el API REST (monitor/vpn-certificate/…/import, documentada desde FortiOS 6.4). No se subió nada.")
            : null;

    /// <summary>
    /// La versión de FortiOS en <c>monitor/system/status</c>, con el build si viene, o <c>null</c>.
    /// </summary>
    public static string? LeerVersion(string json)
    {
        // Unlike LeerSerie, invalid JSON here throws JsonException to the caller.
        using var doc = JsonDocument.Parse(json);
        return Texto(doc.RootElement, "version") is not { Length: > 0 } version
            ? null
            : doc.RootElement.TryGetProperty("build", out var build) && build.ValueKind == JsonValueKind.Number
                ? version + " build" + build.GetRawText()
                : version;
    }

    /// <summary>
    /// El cuerpo del `PUT` de un VIP, con sólo su <c>ssl-certificate</c>.
    /// </summary>
    public static string CuerpoParaElVip(FortiGateVip vip, IReadOnlyList<string> certificados) =>
        // Lista de objetos con `name`, o campo suelto si el VIP lo tiene así.
        JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["ssl-certificate"] = vip.EsLista
                ? certificados.Select(n => new Dictionary<string, string> { ["name"] = n }).ToArray()
                : certificados[0],
        });

    // ---------------- el objeto del VIP ----------------

    /// <summary>El VIP pedido, o <c>null</c> si no está.</summary>
    public async Task<FortiGateVip?> GetVipAsync(FortiGateConnection conn, string nombre, CancellationToken ct)
    {
        using var http = await ClienteAsync(conn, ct);

        var resp = await http.GetAsync(RutaDelVip(nombre, conn), ct);
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        resp.EnsureSuccessStatusCode();

        return ElVipPedido(await resp.Content.ReadAsStringAsync(ct), nombre);
    }

    /// <summary>El primer VIP de <c>results</c>, o <c>null</c> si no hay ninguno.</summary>
    public static FortiGateVip? LeerVip(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("results", out var results))
            return null;

        // Same single-or-array handling as the consumer read; only the first entry is considered.
        var item = results.ValueKind == JsonValueKind.Array
            ? results.GetArrayLength() > 0 ? results[0] : default
            : results;

        return item.ValueKind == JsonValueKind.Object ? Vip(item) : null;
    }

    /// <summary>
    /// Todos los VIPs del alcance, para escoger por IP y puerto.
    /// </summary>
    public static IReadOnlyList<FortiGateVip> LeerVips(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("results", out var results) ||
            results.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<FortiGateVip>();
        }

        var vips = new List<FortiGateVip>();
        // Entries without a usable name are dropped by Vip returning null, so the result holds
        // only named VIPs.
        vips.AddRange(results.EnumerateArray()
            .Where(i => i.ValueKind == JsonValueKind.Object)
            .Select(Vip)
            .OfType<FortiGateVip>());
        return vips;
    }

    private static FortiGateVip? Vip(JsonElement item)
    {
        var nombre = Texto(item, "name");
        if (nombre is not { Length: > 0 })
        {
            return null;
        }

        bool publicaCertificados = false;
        bool soportados = false;
        var certificados = new List<string>();
        // An absent ssl-certificate leaves both flags false and the list empty.
        if (item.TryGetProperty("ssl-certificate", out var sc))
        {
            if (sc.ValueKind == JsonValueKind.Array)
            {
                publicaCertificados = true;
                // An array is supported only if every entry is an object with a string name. A
                // single malformed entry leaves the list empty, so names are never partially read.
                soportados = sc.EnumerateArray().All(e => e.ValueKind == JsonValueKind.Object && Texto(e, "name") != null);
                if (soportados)
                {
                    certificados.AddRange(sc.EnumerateArray().Select(e => Texto(e, "name")!));
                }
            }
            else if (sc.ValueKind == JsonValueKind.String)
            {
                soportados = true;
                var nombreCert = sc.GetString();
                // An empty string is still supported but contributes no certificate name.
                if (nombreCert is { Length: > 0 })
                {
                    certificados.Add(nombreCert);
                }
            }
        }

        return new FortiGateVip(
            nombre,
            Texto(item, "type") ?? string.Empty,
            Texto(item, "server-type"),
            publicaCertificados,
            certificados,
            Puerto(item),
            soportados);
    }

    private static string? Texto(JsonElement e, string propiedad) =>
        e.TryGetProperty(propiedad, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// El puerto externo del VIP, venga como texto o como número. Cualquier otro tipo (rango, lista…) o un
    /// valor fuera de 1–65535 da <c>null</c>.
    /// </summary>
    private static int? Puerto(JsonElement item)
    {
        if (!item.TryGetProperty("extport", out var v))
        {
            return null;
        }

        // The port may arrive as text or as a number. Any other kind, such as a range or list,
        // becomes null before parsing.
        string? texto = v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        };
        // NumberStyles.None rejects signs, spaces and decimals, so "443" passes but "443-444" or
        // "-1" give null, as does any value outside 1 to 65535.
        return int.TryParse(texto, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var p) && p is >= 1 and <= 65535
            ? p
            : null;
    }

    /// <summary>Todos los VIPs del alcance de la conexión.</summary>
    public async Task<IReadOnlyList<FortiGateVip>> ListVipsAsync(FortiGateConnection conn, CancellationToken ct)
    {
        using var http = await ClienteAsync(conn, ct);

        var resp = await http.GetAsync(
            "/api/v2/cmdb/firewall/vip" + AlcanceDelVip(conn),
            ct);
        resp.EnsureSuccessStatusCode();

        return LeerVips(await resp.Content.ReadAsStringAsync(ct));
    }

    public async Task SetCertificadosDelVipAsync(
        FortiGateConnection conn, FortiGateVip vip, IReadOnlyList<string> certificados, CancellationToken ct)
    {
        using var http = await ClienteAsync(conn, ct);

        using var req = new HttpRequestMessage(
            HttpMethod.Put, RutaDelVip(vip.Nombre, conn))
        {
            Content = new StringContent(CuerpoParaElVip(vip, certificados), Encoding.UTF8, "application/json"),
        };
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>La versión de FortiOS del aparato, leída de <c>monitor/system/status</c>.</summary>
    public async Task<string?> GetVersionAsync(FortiGateConnection conn, CancellationToken ct)
    {
        using var http = await ClienteAsync(conn, ct);
        var resp = await http.GetAsync("/api/v2/monitor/system/status?" + conn.ScopeQuery(null), ct);
        resp.EnsureSuccessStatusCode();
        return LeerVersion(await resp.Content.ReadAsStringAsync(ct));
    }

    // ---------------- observación sólo lectura del VIP ----------------

    /// <summary>
    /// La huella SHA-256 del certificado que sirve de verdad el extremo, leída por la sonda TLS.
    /// </summary>
    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        (await sonda.ObserveAsync(host, port, ct)).Sha256Thumbprint;
}
