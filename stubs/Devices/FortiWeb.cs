// Stand-in for a FortiWeb REST API v2.0, with the calls FortiWebClient makes: GET /api/v2.0/system/status (the
// version), GET /api/v2.0/cmdb/server-policy/policy (the server policies) and GET
// /api/v2.0/cmdb/system/certificate.sni/members?mkey=<table> (an SNI table's entries). Each request carries in
// Authorization the base64 of {"username","password","vdom"}; a wrong one answers 401, as the appliance does.
//   dotnet run --project stubs/Devices -- fortiweb [--port 8443] --username admin --password <p> [--version v7.4.3]
//       [--policies web:sni-web[,api]] [--sni sni-web:www.example.test+*.shop.example.test]
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Devices;

public sealed class FortiWebDevice : IDevice
{
    private readonly object _lock = new();
    private readonly string _username;
    private readonly string _password;
    private readonly string _version;
    private readonly List<JsonObject> _policies = [];
    private readonly Dictionary<string, List<JsonObject>> _sni = new(StringComparer.Ordinal);

    public FortiWebDevice(DeviceOptions o)
    {
        _username = o.Require("username");
        _password = o.Require("password");
        _version = o.Get("version", "v7.4.3,build0611");
        foreach (var entry in o.List("sni"))
        {
            var parts = entry.Split(':');
            if (parts.Length != 2) throw new ArgumentException($"--sni: '{entry}' no es tabla:dominio[+dominio...].");
            foreach (var dominio in parts[1].Split('+')) AddSni(parts[0], dominio);
        }
        foreach (var entry in o.List("policies"))
        {
            var parts = entry.Split(':');
            if (parts.Length > 2)
                throw new ArgumentException($"--policies: '{entry}' no es policy[:tabla-sni].");
            AddPolicy(parts[0], https: true, sniTable: parts.Length == 2 ? parts[1] : null);
        }
    }

    /// <summary>A server policy as the GUI would leave it (HTTPS service, its certificate, SNI table and switches).</summary>
    public void AddPolicy(string name, bool https, string? sniTable = null, bool sniStrict = false, bool letsEncrypt = false)
    {
        var certificado = name + "-cert";
        lock (_lock)
            _policies.Add(new JsonObject
            {
                ["name"] = name, ["q_ref"] = 0, ["deployment-mode"] = "server-pool",
                ["https-service"] = https ? "HTTPS" : "", ["service"] = "HTTP",
                ["certificate"] = https ? certificado : "", ["intermediate-certificate-group"] = "",
                ["sni"] = sniTable is null ? "disable" : "enable", ["sni-certificate"] = sniTable ?? "",
                ["sni-strict"] = sniStrict ? "enable" : "disable", ["certificate-type"] = letsEncrypt ? "enable" : "disable",
            });
    }

    /// <summary>An entry of an SNI table: a plain domain or, with <paramref name="regex"/>, a regular expression.</summary>
    public void AddSni(string table, string domain, bool regex = false, bool letsEncrypt = false)
    {
        lock (_lock)
        {
            var entradas = _sni.TryGetValue(table, out var e) ? e : _sni[table] = [];
            entradas.Add(new JsonObject
            {
                ["id"] = (entradas.Count + 1).ToString(), ["domain-type"] = regex ? "regular" : "plain", ["domain"] = domain,
                ["local-cert"] = domain.TrimStart('*', '.') + "-cert", ["inter-group"] = "", ["certificate-type"] = letsEncrypt ? "enable" : "disable",
            });
        }
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/api/v2.0/system/status", (HttpRequest r) => Con(r, () => new JsonObject
        {
            ["version"] = _version, ["serialNumber"] = "FVVM00UNLICENSED", ["hostName"] = "FortiWeb",
        }));
        app.MapGet("/api/v2.0/cmdb/server-policy/policy", (HttpRequest r) => Con(r, () => new JsonArray([.. _policies.Select(p => p.DeepClone())])));
        app.MapGet("/api/v2.0/cmdb/system/certificate.sni/members", (HttpRequest r) => Con(r, () =>
            _sni.TryGetValue(r.Query["mkey"].ToString(), out var entradas) ? new JsonArray([.. entradas.Select(e => e.DeepClone())]) : null));
    }

    private IResult Con(HttpRequest r, Func<JsonNode?> contestar)
    {
        JsonNode? credencial = null;
        try { credencial = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(r.Headers.Authorization.ToString()))); }
        catch (Exception e) when (e is FormatException or JsonException) { }
        if (credencial?["username"]?.ToString() != _username || credencial?["password"]?.ToString() != _password)
            return Results.Json(new JsonObject { ["results"] = new JsonObject { ["errcode"] = -1, ["message"] = "Authorization failed" } }, statusCode: 401);
        JsonNode? resultados;
        lock (_lock) resultados = contestar();
        // An SNI table that does not exist: the entry is not found (errcode -3).
        return resultados is null
            ? Results.Json(new JsonObject { ["results"] = new JsonObject { ["errcode"] = -3, ["message"] = "Entry not found." } }, statusCode: 500)
            : Results.Json(new JsonObject { ["results"] = resultados });
    }
}
