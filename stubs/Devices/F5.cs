// Stand-in for an F5 BIG-IP iControl REST API, with the calls F5IControlClient makes: GET
// /mgmt/tm/ltm/profile/client-ssl (the client-ssl profiles) and GET /mgmt/tm/ltm/virtual?expandSubcollections=true
// (the virtual servers with their profiles; the port of a --virtuals entry is its destination's). Basic
// authentication; a wrong user or password answers 401 with the BIG-IP's JSON.
//   dotnet run --project stubs/Devices -- f5 [--port 8443] --username admin --password <p>
//       --virtuals /Common/vs_web:9443:/Common/web_ssl:www.example.test[,/Common/vs_api:9444:/Common/api_ssl:api.example.test]
using System.Text;
using System.Text.Json.Nodes;

namespace Devices;

public sealed class F5Device : IDevice
{
    private readonly object _lock = new();
    private readonly string _authorization;
    private readonly List<Perfil> _perfiles = [];
    private readonly List<Virtual> _virtuales = [];

    private sealed record Perfil(string FullPath, string? ServerName, bool SniDefault);

    private sealed record Virtual(string FullPath, string Destination, List<string> Perfiles);

    public F5Device(DeviceOptions o)
    {
        _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(o.Require("username") + ":" + o.Require("password")));
        foreach (var entry in o.List("virtuals"))
        {
            var parts = entry.Split(':');
            if (parts.Length != 4 || !int.TryParse(parts[1], out var port))
                throw new ArgumentException($"--virtuals: '{entry}' no es virtual:puerto:perfil:servername.");
            AddProfile(parts[2], parts[3]);
            AddVirtual(parts[0], port, parts[2]);
        }
    }

    /// <summary>A client-ssl profile (full path /Partition/name) and its servername.</summary>
    public void AddProfile(string fullPath, string? serverName, bool sniDefault = false)
    {
        lock (_lock) _perfiles.Add(new Perfil(fullPath, serverName, sniDefault));
    }

    /// <summary>A virtual server whose destination is 127.0.0.1:<paramref name="port"/>, with these profiles attached (full paths).</summary>
    public void AddVirtual(string fullPath, int port, params string[] profiles)
    {
        lock (_lock)
        {
            var particion = fullPath.Split('/')[1];
            _virtuales.Add(new Virtual(fullPath, $"/{particion}/127.0.0.1:{port}", [.. profiles]));
        }
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/mgmt/tm/ltm/profile/client-ssl", (HttpRequest r) => Con(r, () => Coleccion("tm:ltm:profile:client-ssl:client-sslcollectionstate",
            _perfiles.Select(p => new JsonObject
            {
                ["kind"] = "tm:ltm:profile:client-ssl:client-sslstate",
                ["name"] = p.FullPath.Split('/')[^1], ["partition"] = p.FullPath.Split('/')[1], ["fullPath"] = p.FullPath,
                ["serverName"] = p.ServerName ?? "none", ["sniDefault"] = p.SniDefault ? "true" : "false",
            }))));
        app.MapGet("/mgmt/tm/ltm/virtual", (HttpRequest r) => Con(r, () => Coleccion("tm:ltm:virtual:virtualcollectionstate",
            _virtuales.Select(v => new JsonObject
            {
                ["kind"] = "tm:ltm:virtual:virtualstate",
                ["name"] = v.FullPath.Split('/')[^1], ["partition"] = v.FullPath.Split('/')[1], ["fullPath"] = v.FullPath,
                ["destination"] = v.Destination,
                ["profilesReference"] = r.Query["expandSubcollections"] == "true"
                    ? new JsonObject
                    {
                        ["isSubcollection"] = true,
                        ["items"] = new JsonArray([.. v.Perfiles.Select(p => (JsonNode)new JsonObject
                        {
                            ["name"] = p.Split('/')[^1], ["partition"] = p.Split('/')[1], ["fullPath"] = p, ["context"] = "clientside",
                        })]),
                    }
                    : new JsonObject { ["isSubcollection"] = true },
            }))));
    }

    private static IResult Coleccion(string kind, IEnumerable<JsonObject> items)
        => Results.Json(new JsonObject { ["kind"] = kind, ["items"] = new JsonArray([.. items]) });

    private IResult Con(HttpRequest r, Func<IResult> contestar)
    {
        if (r.Headers.Authorization.ToString() != _authorization)
            return Results.Json(new { code = 401, message = "Authentication failed.", referer = "127.0.0.1", restOperationId = 1, kind = ":resterrorresponse" }, statusCode: 401);
        lock (_lock) return contestar();
    }
}
