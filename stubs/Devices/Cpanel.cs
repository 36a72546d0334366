// Stand-in for a cPanel & WHM server, the calls CpanelWhmClient makes. WHM's JSON API (/json-api/<fn>?api.version=1,
// Authorization: whm <user>:<token>): version, fetch_ssl_vhosts, fetch_vhost_ssl_components, installssl,
// delete_ssl_vhost. One cPanel account's UAPI (/execute/<Module>/<fn>, Authorization: cpanel <account>:<token>):
// StatsBar/get_stats, SSL/installed_hosts, SSL/fetch_key_and_cabundle_for_certificate, SSL/install_ssl,
// SSL/delete_ssl, DomainInfo/single_domain_data and the AutoSSL exclusions (get/add/remove). A token that is not
// the one of its API answers 401, as the panel does. Both APIs on the one --port here (the panel's are 2087 and
// 2083). Each vhost has a self-signed certificate at start and serves on its own loopback TLS port the
// certificate installed on it, or the server's own when its SSL vhost is deleted.
//   dotnet run --project stubs/Devices -- cpanel [--port 2087] --token <whm-token> [--user root]
//       [--account <user> --account-token <token>] [--version 11.124.0.5]
//       --vhosts site1.example.test:9444[:www.site1.example.test...][,blog.example.test:9445...]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Devices;

public sealed class CpanelDevice : IDevice, IDisposable
{
    private readonly object _lock = new();
    private readonly string _user;
    private readonly string _token;
    private readonly string? _account;
    private readonly string? _accountToken;
    private readonly string _version;
    private readonly List<Vhost> _vhosts = [];
    private readonly HashSet<string> _excluded = new(StringComparer.Ordinal);
    private readonly X509Certificate2 _serverCertificate = DevicesProgram.SelfSigned("CN=cpanel.stand-in");

    public CpanelDevice(DeviceOptions o)
    {
        _user = o.Get("user", "root");
        _token = o.Require("token");
        _account = o.Optional("account");
        _accountToken = _account is null ? null : o.Require("account-token");
        _version = o.Get("version", "11.124.0.5");
        foreach (var entry in o.RequireList("vhosts"))
        {
            var parts = entry.ToLowerInvariant().Split(':');
            if (parts.Length < 2 || !int.TryParse(parts[1], out var port))
                throw new ArgumentException($"--vhosts: '{entry}' no es servername:puerto[:alias...].");
            var vhost = new Vhost(parts[0], port, parts[2..]);
            _vhosts.Add(vhost);
            Install(vhost, Instalado.Emitir(vhost.ServerName));
        }
    }

    /// <summary>The TLS ports the vhosts serve on.</summary>
    public BoundTlsPorts Ports { get; } = new();

    /// <summary>Every call received, in order: "whm:installssl", "cpanel:SSL/install_ssl"...</summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    /// <summary>The SHA-256 of the certificate installed on the vhost, or null when it has no SSL vhost.</summary>
    public string? InstalledOn(string serverName)
    {
        lock (_lock) return _vhosts.FirstOrDefault(v => v.ServerName == serverName)?.Ssl?.Sha256;
    }

    /// <summary>The account's domains excluded from AutoSSL.</summary>
    public IReadOnlyList<string> ExcludedFromAutoSsl
    {
        get { lock (_lock) return [.. _excluded.Order(StringComparer.Ordinal)]; }
    }

    public void Map(WebApplication app)
    {
        app.MapMethods("/json-api/{fn}", ["GET", "POST"], async (string fn, HttpRequest request) =>
        {
            Calls.Enqueue("whm:" + fn);
            if (!Autorizado(request, "whm", _user, _token)) return Results.Text("Access denied", statusCode: 401);
            var campos = await CamposAsync(request);
            if (campos.GetValueOrDefault("api.version") != "1")
                return Whm(fn, null, "WHM API 0 is not served here; ask for api.version=1.");
            lock (_lock) return ContestarWhm(fn, campos);
        });
        app.MapMethods("/execute/{module}/{fn}", ["GET", "POST"], async (string module, string fn, HttpRequest request) =>
        {
            Calls.Enqueue($"cpanel:{module}/{fn}");
            if (_account is null || !Autorizado(request, "cpanel", _account, _accountToken!)) return Results.Text("Access denied", statusCode: 401);
            var campos = await CamposAsync(request);
            lock (_lock) return ContestarUapi(module + "/" + fn, campos);
        });
    }

    private static bool Autorizado(HttpRequest request, string esquema, string usuario, string token)
        => request.Headers.Authorization.ToString() == $"{esquema} {usuario}:{token}";

    /// <summary>The query string's fields and, on a POST, the form's.</summary>
    private static async Task<Dictionary<string, string>> CamposAsync(HttpRequest request)
    {
        var campos = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString(), StringComparer.Ordinal);
        if (request.HasFormContentType)
            foreach (var (clave, valor) in await request.ReadFormAsync()) campos[clave] = valor.ToString();
        return campos;
    }

    private IResult ContestarWhm(string fn, Dictionary<string, string> campos)
    {
        switch (fn)
        {
            case "version":
                return Whm(fn, new JsonObject { ["version"] = _version });
            case "fetch_ssl_vhosts":
                return Whm(fn, new JsonObject
                {
                    ["vhosts"] = new JsonArray([.. _vhosts.Where(v => v.Ssl is not null).Select(v => (JsonNode)new JsonObject
                    {
                        ["servername"] = v.ServerName,
                        ["domains"] = new JsonArray([.. v.Domains.Select(d => (JsonNode)d)]),
                    })]),
                });
            case "fetch_vhost_ssl_components":
                // The filter WHM applies: field servername, type eq.
                var filtro = campos.GetValueOrDefault("api.filter.enable") == "1" && campos.GetValueOrDefault("api.filter.a.field") == "servername"
                    ? campos.GetValueOrDefault("api.filter.a.arg0") : null;
                // The filter's type is never read and only filter a on the servername field is
                // honoured, while WHM API 1 filtering works on any returned field and with other
                // types such as contains; without that filter every SSL vhost is listed.
                return Whm(fn, new JsonObject
                {
                    ["components"] = new JsonArray([.. _vhosts.Where(v => v.Ssl is not null && (filtro is null || v.ServerName == filtro.ToLowerInvariant()))
                        .Select(v => (JsonNode)new JsonObject
                        {
                            ["servername"] = v.ServerName,
                            ["certificate"] = v.Ssl!.CertPem,
                            ["key"] = v.Ssl.KeyPem,
                            ["cabundle"] = v.Ssl.CabPem,
                        })]),
                });
            case "installssl":
                if (InstalarDesde(campos, "crt", "cab") is { } fallo)
                    return Whm(fn, new JsonObject { ["status"] = 0, ["message"] = fallo }, fallo);
                return Whm(fn, new JsonObject { ["status"] = 1, ["message"] = "The SSL certificate is now installed onto the domain." });
            case "delete_ssl_vhost":
                var vhost = PorNombre(campos.GetValueOrDefault("host") ?? "");
                if (vhost?.Ssl is null)
                    return Whm(fn, null, $"No SSL virtual host for '{campos.GetValueOrDefault("host")}'.");
                Borrar(vhost);
                return Whm(fn, new JsonObject());
            default:
                return Whm(fn, null, $"Unknown app (\"{fn}\") requested for this version (1) of the API.");
        }
    }

    private IResult ContestarUapi(string funcion, Dictionary<string, string> campos)
    {
        switch (funcion)
        {
            // Only display=cpanelversion is answered here, and any other display value falls
            // through to the unknown-function reply, whereas cPanel's StatsBar::get_stats returns
            // the statistics for whichever items display names.
            case "StatsBar/get_stats" when campos.GetValueOrDefault("display") == "cpanelversion":
                return Uapi(new JsonArray(new JsonObject { ["name"] = "cpanelversion", ["item"] = "cPanel Version", ["count"] = _version }));
            case "SSL/installed_hosts":
                return Uapi(new JsonArray([.. _vhosts.Where(v => v.Ssl is not null).Select(v => (JsonNode)new JsonObject
                {
                    ["servername"] = v.ServerName,
                    ["domains"] = new JsonArray([.. v.Domains.Select(d => (JsonNode)d)]),
                    ["certificate_text"] = v.Ssl!.CertPem,
                })]));
            case "SSL/fetch_key_and_cabundle_for_certificate":
                var huella = Huella(campos.GetValueOrDefault("certificate"));
                var con = _vhosts.Select(v => v.Ssl).FirstOrDefault(s => s is not null && s.Sha256 == huella);
                return con is null
                    ? Uapi(null, "The system could not find the private key for the certificate.")
                    : Uapi(new JsonObject { ["crt"] = con.CertPem, ["key"] = con.KeyPem, ["cab"] = con.CabPem });
            case "SSL/install_ssl":
                return InstalarDesde(campos, "cert", "cabundle") is { } fallo
                    ? Uapi(null, fallo)
                    : Uapi(new JsonObject { ["action"] = "install", ["message"] = "The certificate was successfully installed." });
            case "SSL/delete_ssl":
                var vhost = PorDominio(campos.GetValueOrDefault("domain") ?? "");
                if (vhost?.Ssl is null) return Uapi(null, $"The domain '{campos.GetValueOrDefault("domain")}' has no SSL website.");
                Borrar(vhost);
                return Uapi(new JsonObject());
            case "DomainInfo/single_domain_data":
                var delDominio = PorDominio(campos.GetValueOrDefault("domain") ?? "");
                return delDominio is null
                    ? Uapi(null, $"The account does not own the domain '{campos.GetValueOrDefault("domain")}'.")
                    : Uapi(new JsonObject { ["servername"] = delDominio.ServerName, ["serveralias"] = string.Join(' ', delDominio.Aliases) });
            case "SSL/get_autossl_excluded_domains":
                return Uapi(new JsonArray([.. _excluded.Order(StringComparer.Ordinal).Select(d => (JsonNode)new JsonObject { ["excluded_domain"] = d })]));
            case "SSL/add_autossl_excluded_domains" or "SSL/remove_autossl_excluded_domains":
                var dominios = (campos.GetValueOrDefault("domains") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(d => d.ToLowerInvariant()).ToList();
                if (dominios.Count == 0 || dominios.Any(d => PorDominio(d) is null))
                    return Uapi(null, "The account does not own the domain: " + string.Join(", ", dominios.Where(d => PorDominio(d) is null)));
                foreach (var d in dominios)
                    if (funcion.StartsWith("SSL/add")) _excluded.Add(d); else _excluded.Remove(d);
                return Uapi(null);
            default:
                return Uapi(null, $"Unknown function {funcion}.");
        }
    }

    /// <summary>Installs the form's certificate on the vhost that serves its domain; the reason when it cannot.</summary>
    private string? InstalarDesde(Dictionary<string, string> campos, string campoDelCertificado, string campoDeLaCadena)
    {
        var vhost = PorDominio(campos.GetValueOrDefault("domain") ?? "");
        if (vhost is null) return $"The domain '{campos.GetValueOrDefault("domain")}' is not on this server.";
        try
        {
            var cert = campos.GetValueOrDefault(campoDelCertificado) ?? "";
            var key = campos.GetValueOrDefault("key") ?? "";
            Install(vhost, new Instalado(cert, key, campos.GetValueOrDefault(campoDeLaCadena), BoundTlsPorts.FromPem(cert, key)));
            return null;
        }
        catch (CryptographicException e)
        {
            return "The certificate or its key is not valid, or they do not match: " + e.Message;
        }
    }

    private static IResult Whm(string fn, JsonNode? data, string? error = null) => Results.Json(new JsonObject
    {
        ["metadata"] = new JsonObject { ["version"] = 1, ["command"] = fn, ["result"] = error is null ? 1 : 0, ["reason"] = error ?? "OK" },
        ["data"] = data,
    });

    private static IResult Uapi(JsonNode? data, string? error = null) => Results.Json(new JsonObject
    {
        ["status"] = error is null ? 1 : 0,
        ["errors"] = error is null ? null : new JsonArray(error),
        ["messages"] = null,
        ["data"] = data,
    });

    private Vhost? PorNombre(string serverName) => _vhosts.FirstOrDefault(v => v.ServerName == serverName.Trim().ToLowerInvariant());

    private Vhost? PorDominio(string domain) => _vhosts.FirstOrDefault(v => v.Domains.Contains(domain.Trim().TrimEnd('.').ToLowerInvariant()));

    private static string? Huella(string? pem)
    {
        try { using var cert = X509Certificate2.CreateFromPem(pem); return Convert.ToHexString(SHA256.HashData(cert.RawData)); }
        catch (Exception e) when (e is CryptographicException or ArgumentException) { return null; }
    }

    private void Install(Vhost vhost, Instalado ssl)
    {
        vhost.Ssl = ssl;
        Ports.Bind(vhost.Port, ssl.Served);
    }

    private void Borrar(Vhost vhost)
    {
        vhost.Ssl = null;
        Ports.Bind(vhost.Port, _serverCertificate);
    }

    public void Dispose() => Ports.Dispose();

    private sealed class Vhost(string serverName, int port, string[] aliases)
    {
        public string ServerName { get; } = serverName;
        public int Port { get; } = port;
        public IReadOnlyList<string> Aliases { get; } = aliases;
        public IReadOnlyList<string> Domains { get; } = [serverName, .. aliases];
        public Instalado? Ssl { get; set; }
    }

    private sealed record Instalado(string CertPem, string KeyPem, string? CabPem, X509Certificate2 Served)
    {
        public string Sha256 { get; } = Convert.ToHexString(SHA256.HashData(Served.RawData));

        public static Instalado Emitir(string serverName)
        {
            var (certPem, keyPem) = DevicesProgram.SelfSignedPem("CN=" + serverName, serverName);
            return new Instalado(certPem, keyPem, null, BoundTlsPorts.FromPem(certPem, keyPem));
        }
    }
}
