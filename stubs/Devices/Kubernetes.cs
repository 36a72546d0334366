// Stand-in for a Kubernetes API server, with the call KubernetesClient makes for the discoverer (bearer token; a
// wrong or missing one answers 401 Unauthorized as the API server does): the ingresses, listed in the cluster or a
// namespace (403 Forbidden with --deny list:ingresses). Its CA for the client's CaCertPem is the management
// certificate (self-signed).
//   dotnet run --project stubs/Devices -- kubernetes [--port 6443] --token <t>
//       [--ingresses shop/web:www.example.test+shop.example.test:web-tls[,...]] [--deny list:ingresses]
using System.Text.Json.Nodes;

namespace Devices;

public sealed class KubernetesDevice : IDevice
{
    private readonly object _lock = new();
    private readonly string _token;
    private readonly HashSet<string> _denegados = new(StringComparer.Ordinal);
    private readonly List<JsonObject> _ingresses = [];

    public KubernetesDevice(DeviceOptions o)
    {
        _token = o.Require("token");
        foreach (var d in o.List("deny"))
            _denegados.Add(d);
        foreach (var entry in o.List("ingresses"))
        {
            var parts = entry.Split(':');
            var id = parts[0].Split('/');
            if (parts.Length is < 2 or > 3 || id.Length != 2)
                throw new ArgumentException($"--ingresses: '{entry}' no es namespace/nombre:host[+host...][:secret].");
            AddIngress(id[0], id[1], parts[1].Split('+'), parts.Length == 3 ? parts[2] : null);
        }
    }

    /// <summary>Adds an Ingress as kubectl apply would: the hosts in its rules, and all of them in one TLS block naming
    /// <paramref name="secret"/> if given (hosts in <paramref name="tlsOnly"/> go only in the TLS block).</summary>
    public void AddIngress(string ns, string name, string[] hosts, string? secret, params string[] tlsOnly)
    {
        lock (_lock)
        {
            var spec = new JsonObject { ["rules"] = new JsonArray([.. hosts.Select(h => (JsonNode)new JsonObject { ["host"] = h })]) };
            if (secret is not null)
                spec["tls"] = new JsonArray(new JsonObject
                {
                    ["hosts"] = new JsonArray([.. hosts.Concat(tlsOnly).Select(h => (JsonNode)h)]),
                    ["secretName"] = secret,
                });
            _ingresses.Add(new JsonObject
            {
                ["apiVersion"] = "networking.k8s.io/v1", ["kind"] = "Ingress",
                ["metadata"] = new JsonObject { ["name"] = name, ["namespace"] = ns },
                ["spec"] = spec,
            });
        }
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/apis/networking.k8s.io/v1/ingresses", (HttpRequest r) => Con(r, () => Lista(null)));
        app.MapGet("/apis/networking.k8s.io/v1/namespaces/{ns}/ingresses", (HttpRequest r, string ns) => Con(r, () => Lista(ns)));
    }

    private IResult Lista(string? ns)
    {
        if (_denegados.Contains("list:ingresses"))
            return Estado(403, "Forbidden", "ingresses.networking.k8s.io is forbidden: User cannot list resource \"ingresses\"");
        var items = _ingresses.Where(i => ns is null || i["metadata"]!["namespace"]!.ToString() == ns).Select(i => (JsonNode)i.DeepClone());
        return Results.Json(new JsonObject { ["apiVersion"] = "networking.k8s.io/v1", ["kind"] = "IngressList", ["items"] = new JsonArray([.. items]) });
    }

    private bool Autenticado(HttpRequest r) => r.Headers.Authorization.ToString() == "Bearer " + _token;

    private IResult Con(HttpRequest r, Func<IResult> contestar)
    {
        if (!Autenticado(r)) return Estado(401, "Unauthorized", "Unauthorized");
        lock (_lock) return contestar();
    }

    private static IResult Estado(int code, string reason, string message)
        => Results.Json(new { kind = "Status", apiVersion = "v1", status = "Failure", message, reason, code }, statusCode: code);
}
