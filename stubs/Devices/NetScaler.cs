// Stand-in for a NetScaler (Citrix ADC) NITRO API under /nitro/v1/config/, with the calls NetScalerNitroClient
// makes: login/logout (the session in the NITRO_AUTH_TOKEN cookie), sslvserver, sslvserver_sslcertkey_binding
// (read and bind), sslcertkey (read, create, update, link, unlink), systemfile (upload with override, delete) and
// nsconfig save. A wrong login answers 401 with errorcode 354, a call without a live session 401 with 444, as
// the appliance does. Files live in /nsconfig/ssl in memory; a certkey's files must exist and its key match its
// certificate; an update without nodomaincheck must keep the certificate's domain; a link must name the issuer.
// Each SSL vserver serves on its loopback port the server certificate bound to it.
//   dotnet run --project stubs/Devices -- netscaler [--port 8443] --username nsroot --password <p>
//       --vservers vs_web:9443:www.example.test[,vs_api:9444:api.example.test]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Devices;

public sealed class NetScalerDevice : IDevice, IDisposable
{
    private readonly object _lock = new();
    private readonly string _username;
    private readonly string _password;
    private readonly HashSet<string> _sesiones = [];
    private readonly Dictionary<string, string> _archivos = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CertKey> _certKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, VServer> _vservers = new(StringComparer.Ordinal);

    public sealed class CertKey
    {
        public required string Cert { get; set; }
        public string? Key { get; set; }
        public string? Link { get; set; }
    }

    public sealed record VServer(int Port, List<string> CertKeys);

    public NetScalerDevice(DeviceOptions o)
    {
        _username = o.Require("username");
        _password = o.Require("password");
        foreach (var entry in o.RequireList("vservers"))
        {
            var parts = entry.Split(':');
            if (parts.Length != 3 || !int.TryParse(parts[1], out var port))
                throw new ArgumentException($"--vservers: '{entry}' no es vserver:puerto:dominio.");
            // Each vserver starts with a certkey of its own: a self-signed certificate for its domain.
            var nombre = parts[0] + "_cert";
            (_archivos[nombre + ".crt"], _archivos[nombre + ".key"]) = DevicesProgram.SelfSignedPem("CN=" + parts[2]);
            _certKeys[nombre] = new CertKey { Cert = nombre + ".crt", Key = nombre + ".key" };
            _vservers[parts[0]] = new VServer(port, [nombre]);
        }
        lock (_lock) Servir();
    }

    public BoundTlsPorts Ports { get; } = new();

    /// <summary>How many times the running configuration was saved.</summary>
    public int Saves { get; private set; }

    public CertKey? GetCertKey(string name) { lock (_lock) return _certKeys.GetValueOrDefault(name); }

    public IReadOnlyList<string> BoundTo(string vserver) { lock (_lock) return [.. _vservers[vserver].CertKeys]; }

    public IReadOnlyList<string> Files() { lock (_lock) return [.. _archivos.Keys]; }

    /// <summary>Binds another certkey (made here, self-signed for <paramref name="domain"/>) to the vserver, as an admin would.</summary>
    public void BindAnother(string vserver, string certKey, string domain)
    {
        var (cert, key) = DevicesProgram.SelfSignedPem("CN=" + domain);
        lock (_lock)
        {
            _archivos[certKey + ".crt"] = cert;
            _archivos[certKey + ".key"] = key;
            _certKeys[certKey] = new CertKey { Cert = certKey + ".crt", Key = certKey + ".key" };
            _vservers[vserver].CertKeys.Add(certKey);
        }
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/nitro/v1/config/login", async (HttpRequest request, HttpResponse response) =>
        {
            // Only username and password are read here. NITRO's login also accepts a timeout,
            // which this stub ignores, and the sessions it opens never expire, unlike NetScaler's,
            // which end after their idle timeout.
            var login = (await Cuerpo(request))?["login"];
            if (login?["username"]?.ToString() != _username || login?["password"]?.ToString() != _password)
                return Error(401, 354, "Invalid username or password");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (_lock) _sesiones.Add(token);
            response.Headers.Append("Set-Cookie", $"NITRO_AUTH_TOKEN={token}; path=/nitro/v1; Secure; HttpOnly");
            return Results.Json(new { errorcode = 0, message = "Done", severity = "NONE", sessionid = "##" + token }, statusCode: 201);
        });
        app.MapPost("/nitro/v1/config/logout", (HttpRequest request) =>
        {
            lock (_lock) _sesiones.Remove(Token(request) ?? "");
            return Results.Json(new { errorcode = 0, message = "Done", severity = "NONE" }, statusCode: 201);
        });
        app.MapGet("/nitro/v1/config/sslvserver", (HttpRequest request) => ConSesion(request, () =>
            Results.Json(new { errorcode = 0, message = "Done", sslvserver = _vservers.Keys.Select(v => new { vservername = v }) })));
        app.MapGet("/nitro/v1/config/sslvserver_sslcertkey_binding/{vs}", (HttpRequest request, string vs) => ConSesion(request, () =>
        {
            if (!_vservers.TryGetValue(vs, out var vserver)) return Error(404, 258, "No such resource [vservername, " + vs + "]");
            if (vserver.CertKeys.Count == 0) return Results.Json(new { errorcode = 0, message = "Done" });
            return Results.Json(new
            {
                errorcode = 0, message = "Done",
                sslvserver_sslcertkey_binding = vserver.CertKeys.Select(c => new { vservername = vs, certkeyname = c, ca = false, snicert = false }),
            });
        }));
        app.MapPut("/nitro/v1/config/sslvserver_sslcertkey_binding", async (HttpRequest request) =>
        {
            var cuerpo = (await Cuerpo(request))?["sslvserver_sslcertkey_binding"];
            return ConSesion(request, () =>
            {
                var vs = cuerpo?["vservername"]?.ToString();
                var certKey = cuerpo?["certkeyname"]?.ToString();
                if (vs is null || !_vservers.TryGetValue(vs, out var vserver)) return Error(404, 258, "No such resource [vservername]");
                if (certKey is null || !_certKeys.ContainsKey(certKey)) return Error(404, 258, "No such resource [certkeyname]");
                if (vserver.CertKeys.Contains(certKey)) return Error(409, 273, "Resource already exists");
                if (vserver.CertKeys.Count > 0) return Error(599, 1545, "A server certificate is already bound; bind another one with -SNICert");
                vserver.CertKeys.Add(certKey);
                Servir();
                return Hecho();
            });
        });
        app.MapGet("/nitro/v1/config/sslcertkey/{name}", (HttpRequest request, string name) => ConSesion(request, () =>
            _certKeys.TryGetValue(name, out var ck)
                ? Results.Json(new { errorcode = 0, message = "Done", sslcertkey = new[] { new { certkey = name, cert = ck.Cert, key = ck.Key, linkcertkeyname = ck.Link, inform = "PEM" } } })
                : Error(404, 258, "No such resource [certkey, " + name + "]")));
        app.MapPost("/nitro/v1/config/sslcertkey", async (HttpRequest request) =>
        {
            var cuerpo = (await Cuerpo(request))?["sslcertkey"];
            var accion = request.Query["action"].ToString();
            return ConSesion(request, () => accion switch
            {
                "" => Crear(cuerpo),
                "update" => Actualizar(cuerpo),
                "link" => Enlazar(cuerpo),
                "unlink" => Desenlazar(cuerpo),
                _ => Error(400, 1092, "Invalid action"),
            });
        });
        app.MapPost("/nitro/v1/config/systemfile", async (HttpRequest request) =>
        {
            var cuerpo = (await Cuerpo(request))?["systemfile"];
            var sobrescribir = request.Query["override"] == "true";
            return ConSesion(request, () =>
            {
                var nombre = cuerpo?["filename"]?.ToString();
                if (string.IsNullOrEmpty(nombre) || cuerpo?["filelocation"]?.ToString() != "/nsconfig/ssl" || cuerpo?["fileencoding"]?.ToString() != "BASE64")
                    return Error(400, 1092, "Required argument missing");
                if (_archivos.ContainsKey(nombre) && !sobrescribir) return Error(409, 1642, "File already exists");
                _archivos[nombre] = Encoding.UTF8.GetString(Convert.FromBase64String(cuerpo!["filecontent"]!.ToString()));
                return Hecho();
            });
        });
        app.MapDelete("/nitro/v1/config/systemfile/{name}", (HttpRequest request, string name) => ConSesion(request, () =>
            request.Query["args"] != "filelocation:/nsconfig/ssl" ? Error(400, 1092, "Required argument missing [filelocation]")
            : _archivos.Remove(name) ? Hecho() : Error(404, 258, "No such resource [filename, " + name + "]")));
        app.MapPost("/nitro/v1/config/nsconfig", (HttpRequest request) => ConSesion(request, () =>
        {
            if (request.Query["action"] != "save") return Error(400, 1092, "Invalid action");
            // This stub only increments the counter on save. NetScaler writes the running
            // configuration to its saved configuration file.
            Saves++;
            return Hecho();
        }));
    }

    private IResult Crear(JsonNode? c)
    {
        var nombre = c?["certkey"]?.ToString();
        if (string.IsNullOrEmpty(nombre) || c?["cert"]?.ToString() is not { } cert) return Error(400, 1092, "Required argument missing [certkey, cert]");
        if (_certKeys.ContainsKey(nombre)) return Error(409, 273, "Resource already exists");
        var key = c["key"]?.ToString();
        if (Material(cert, key) is { } fallo) return fallo;
        _certKeys[nombre] = new CertKey { Cert = cert, Key = key };
        return Hecho(201);
    }

    private IResult Actualizar(JsonNode? c)
    {
        var nombre = c?["certkey"]?.ToString();
        if (nombre is null || !_certKeys.TryGetValue(nombre, out var ck)) return Error(404, 258, "No such resource [certkey]");
        if (c!["cert"]?.ToString() is not { } cert) return Error(400, 1092, "Required argument missing [cert]");
        var key = c["key"]?.ToString();
        if (Material(cert, key) is { } fallo) return fallo;
        var nodomaincheck = c["nodomaincheck"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
        if (!nodomaincheck && Dominio(ck.Cert) != Dominio(cert))
            return Error(599, 1686, "Certificate domain name does not match the domain of the existing certificate; use -noDomainCheck");
        (ck.Cert, ck.Key) = (cert, key);
        Servir();
        return Hecho();
    }

    private IResult Enlazar(JsonNode? c)
    {
        var nombre = c?["certkey"]?.ToString();
        var emisor = c?["linkcertkeyname"]?.ToString();
        if (nombre is null || emisor is null) return Error(400, 1092, "Required argument missing [certkey, linkcertkeyname]");
        if (!_certKeys.TryGetValue(nombre, out var ck) || !_certKeys.TryGetValue(emisor, out var delEmisor)) return Error(404, 258, "No such resource");
        if (ck.Link is not null) return Error(599, 1540, "Certificate is already linked");
        if (!Emitio(delEmisor.Cert, ck.Cert)) return Error(599, 1541, "The certificate is not signed by the certificate to be linked");
        ck.Link = emisor;
        return Hecho();
    }

    private IResult Desenlazar(JsonNode? c)
    {
        var nombre = c?["certkey"]?.ToString();
        if (nombre is null) return Error(400, 1092, "Required argument missing [certkey]");
        if (!_certKeys.TryGetValue(nombre, out var ck)) return Error(404, 258, "No such resource");
        if (ck.Link is null) return Error(599, 1543, "Certificate is not linked");
        ck.Link = null;
        return Hecho();
    }

    /// <summary>null when the certificate file (and the key, if named) exist and the key is the certificate's.</summary>
    private IResult? Material(string cert, string? key)
    {
        if (!_archivos.TryGetValue(cert, out var certPem)) return Error(599, 1532, "File does not exist [" + cert + "]");
        if (key is null) return null;
        if (!_archivos.TryGetValue(key, out var keyPem)) return Error(599, 1532, "File does not exist [" + key + "]");
        try { using var _ = X509Certificate2.CreateFromPem(certPem, keyPem); }
        catch (CryptographicException) { return Error(599, 1544, "Certificate and private key do not match"); }
        return null;
    }

    private string Dominio(string certFile)
    {
        using var cert = X509Certificate2.CreateFromPem(_archivos[certFile]);
        return cert.GetNameInfo(X509NameType.DnsName, false);
    }

    private bool Emitio(string issuerFile, string certFile)
    {
        using var emisor = X509Certificate2.CreateFromPem(_archivos[issuerFile]);
        using var cert = X509Certificate2.CreateFromPem(_archivos[certFile]);
        using var cadena = new X509Chain();
        cadena.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        cadena.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        cadena.ChainPolicy.ExtraStore.Add(emisor);
        cadena.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        cadena.Build(cert);
        return cadena.ChainElements.Count > 1 && cadena.ChainElements[1].Certificate.RawData.AsSpan().SequenceEqual(emisor.RawData);
    }

    /// <summary>Each vserver serves the certificate (with its key) of its bound certkey.</summary>
    private void Servir()
    {
        foreach (var vserver in _vservers.Values)
            if (vserver.CertKeys.Count > 0 && _certKeys.TryGetValue(vserver.CertKeys[0], out var ck) && ck.Key is not null
                && _archivos.TryGetValue(ck.Cert, out var cert) && _archivos.TryGetValue(ck.Key, out var key))
                Ports.Bind(vserver.Port, BoundTlsPorts.FromPem(cert, key));
    }

    private string? Token(HttpRequest request) => request.Cookies["NITRO_AUTH_TOKEN"];

    /// <summary>
    /// This stub recognises a session only by the NITRO_AUTH_TOKEN cookie. NetScaler also accepts
    /// credentials on each request in the X-NITRO-USER and X-NITRO-PASS headers, which this stub
    /// answers with 401 and errorcode 444.
    /// </summary>
    private IResult ConSesion(HttpRequest request, Func<IResult> contestar)
    {
        lock (_lock)
            return Token(request) is { } token && _sesiones.Contains(token)
                ? contestar()
                : Error(401, 444, "Session expired or killed. Please login again");
    }

    private static async Task<JsonNode?> Cuerpo(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static IResult Hecho(int status = 200) => Results.Json(new { errorcode = 0, message = "Done", severity = "NONE" }, statusCode: status);

    private static IResult Error(int status, int code, string message)
        => Results.Json(new { errorcode = code, message, severity = "ERROR" }, statusCode: status);

    public void Dispose() => Ports.Dispose();
}
