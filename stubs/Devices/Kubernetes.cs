// Stand-in for a Kubernetes API server, with the calls KubernetesClient makes (bearer token; a wrong or missing
// one answers 401 Unauthorized as the API server does): secrets (get, create, merge-patch with resourceVersion,
// delete), namespaces (get, create), ingresses (list in the cluster or a namespace, get, put with
// resourceVersion) and SelfSubjectAccessReview (allowed unless the verb/resource was denied with --deny).
// The ingress controller serves on --ingress-port, if given, the tls.crt/tls.key of the Secret that the first TLS
// block of the ingresses names. Its CA for the client's CaCertPem is the management certificate (self-signed).
//   dotnet run --project stubs/Devices -- kubernetes [--port 6443] --token <t>
//       [--ingresses shop/web:www.example.test+shop.example.test:web-tls[,...]] [--deny list:ingresses]
//       [--ingress-port 9443]
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Devices;

public sealed class KubernetesDevice : IDevice, IDisposable
{
    private readonly object _lock = new();
    private readonly string _token;
    private readonly HashSet<string> _denegados = new(StringComparer.Ordinal);
    private readonly int? _ingressPort;
    private readonly HashSet<string> _namespaces = new(StringComparer.Ordinal) { "default", "kube-system" };
    private readonly Dictionary<(string Ns, string Name), JsonObject> _secrets = [];
    private readonly List<JsonObject> _ingresses = [];
    private int _version = 1;

    public KubernetesDevice(DeviceOptions o)
    {
        _token = o.Require("token");
        _ingressPort = o.OptionalInt("ingress-port");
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

    public BoundTlsPorts Ports { get; } = new();

    /// <summary>Adds an Ingress as kubectl apply would: the hosts in its rules, and all of them in one TLS block naming
    /// <paramref name="secret"/> if given (hosts in <paramref name="tlsOnly"/> go only in the TLS block).</summary>
    public void AddIngress(string ns, string name, string[] hosts, string? secret, params string[] tlsOnly)
    {
        lock (_lock)
        {
            _namespaces.Add(ns);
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
                ["metadata"] = new JsonObject { ["name"] = name, ["namespace"] = ns, ["resourceVersion"] = (_version++).ToString() },
                ["spec"] = spec,
            });
        }
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/api/v1/namespaces/{ns}", (HttpRequest r, string ns) => Con(r, () =>
            _namespaces.Contains(ns) ? Results.Json(Namespace(ns)) : NoEncontrado("namespaces", ns)));
        app.MapPost("/api/v1/namespaces", (HttpRequest r) => ConCuerpo(r, body =>
        {
            var ns = body?["metadata"]?["name"]?.ToString();
            if (string.IsNullOrEmpty(ns)) return Estado(422, "Invalid", "metadata.name: Required value");
            if (!_namespaces.Add(ns)) return Estado(409, "AlreadyExists", $"namespaces \"{ns}\" already exists");
            return Results.Json(Namespace(ns), statusCode: 201);
        }));
        app.MapGet("/api/v1/namespaces/{ns}/secrets/{name}", (HttpRequest r, string ns, string name) => Con(r, () =>
            _secrets.TryGetValue((ns, name), out var s) ? Results.Json(s) : NoEncontrado("secrets", name)));
        app.MapPost("/api/v1/namespaces/{ns}/secrets", (HttpRequest r, string ns) => ConCuerpo(r, body =>
        {
            var name = body?["metadata"]?["name"]?.ToString();
            if (!_namespaces.Contains(ns)) return NoEncontrado("namespaces", ns);
            if (string.IsNullOrEmpty(name) || body!["type"]?.ToString() != "kubernetes.io/tls" || TlsDe(body) is null)
                return Estado(422, "Invalid", "a kubernetes.io/tls Secret needs metadata.name, data[tls.crt] and data[tls.key]");
            if (_secrets.ContainsKey((ns, name))) return Estado(409, "AlreadyExists", $"secrets \"{name}\" already exists");
            body["metadata"]!["namespace"] = ns;
            body["metadata"]!["resourceVersion"] = (_version++).ToString();
            _secrets[(ns, name)] = body.AsObject();
            Servir();
            return Results.Json(body, statusCode: 201);
        }));
        app.MapPatch("/api/v1/namespaces/{ns}/secrets/{name}", (HttpRequest r, string ns, string name) => ConCuerpo(r, body =>
        {
            if (r.ContentType?.StartsWith("application/merge-patch+json", StringComparison.Ordinal) != true)
                return Estado(415, "UnsupportedMediaType", "the body of the request was in an unknown format");
            if (!_secrets.TryGetValue((ns, name), out var secret)) return NoEncontrado("secrets", name);
            if (body?["metadata"]?["resourceVersion"]?.ToString() is { } rv && rv != secret["metadata"]!["resourceVersion"]!.ToString())
                return Estado(409, "Conflict", $"Operation cannot be fulfilled on secrets \"{name}\": the object has been modified");
            foreach (var (clave, valor) in body?["data"]?.AsObject() ?? [])
                secret["data"]![clave] = valor?.DeepClone();
            secret["metadata"]!["resourceVersion"] = (_version++).ToString();
            Servir();
            return Results.Json(secret);
        }));
        app.MapDelete("/api/v1/namespaces/{ns}/secrets/{name}", (HttpRequest r, string ns, string name) => Con(r, () =>
        {
            if (!_secrets.Remove((ns, name))) return NoEncontrado("secrets", name);
            Servir();
            return Estado(200, "Success", "");
        }));
        app.MapPost("/apis/authorization.k8s.io/v1/selfsubjectaccessreviews", (HttpRequest r) => ConCuerpo(r, body =>
        {
            var attrs = body?["spec"]?["resourceAttributes"];
            if (attrs is null) return Estado(400, "BadRequest", "spec.resourceAttributes: Required value");
            var permitido = !_denegados.Contains($"{attrs["verb"]}:{attrs["resource"]}");
            body!["status"] = new JsonObject { ["allowed"] = permitido };
            return Results.Json(body, statusCode: 201);
        }));
        app.MapGet("/apis/networking.k8s.io/v1/ingresses", (HttpRequest r) => Con(r, () => Lista(null)));
        app.MapGet("/apis/networking.k8s.io/v1/namespaces/{ns}/ingresses", (HttpRequest r, string ns) => Con(r, () => Lista(ns)));
        app.MapGet("/apis/networking.k8s.io/v1/namespaces/{ns}/ingresses/{name}", (HttpRequest r, string ns, string name) => Con(r, () =>
            Ingress(ns, name) is { } i ? Results.Json(i) : NoEncontrado("ingresses", name)));
        app.MapPut("/apis/networking.k8s.io/v1/namespaces/{ns}/ingresses/{name}", (HttpRequest r, string ns, string name) => ConCuerpo(r, body =>
        {
            if (Ingress(ns, name) is not { } actual) return NoEncontrado("ingresses", name);
            if (body?["metadata"]?["resourceVersion"]?.ToString() != actual["metadata"]!["resourceVersion"]!.ToString())
                return Estado(409, "Conflict", $"Operation cannot be fulfilled on ingresses.networking.k8s.io \"{name}\": the object has been modified");
            body!["metadata"]!["resourceVersion"] = (_version++).ToString();
            _ingresses[_ingresses.IndexOf(actual)] = body.AsObject();
            Servir();
            return Results.Json(body);
        }));
    }

    private IResult Lista(string? ns)
    {
        if (_denegados.Contains("list:ingresses"))
            return Estado(403, "Forbidden", "ingresses.networking.k8s.io is forbidden: User cannot list resource \"ingresses\"");
        var items = _ingresses.Where(i => ns is null || i["metadata"]!["namespace"]!.ToString() == ns).Select(i => (JsonNode)i.DeepClone());
        return Results.Json(new JsonObject { ["apiVersion"] = "networking.k8s.io/v1", ["kind"] = "IngressList", ["items"] = new JsonArray([.. items]) });
    }

    private JsonObject? Ingress(string ns, string name)
        => _ingresses.FirstOrDefault(i => i["metadata"]!["namespace"]!.ToString() == ns && i["metadata"]!["name"]!.ToString() == name);

    private static JsonObject Namespace(string ns)
        => new() { ["apiVersion"] = "v1", ["kind"] = "Namespace", ["metadata"] = new JsonObject { ["name"] = ns }, ["status"] = new JsonObject { ["phase"] = "Active" } };

    private static X509Certificate2? TlsDe(JsonNode secret)
    {
        try
        {
            var crt = Encoding.UTF8.GetString(Convert.FromBase64String(secret["data"]?["tls.crt"]?.ToString() ?? ""));
            var key = Encoding.UTF8.GetString(Convert.FromBase64String(secret["data"]?["tls.key"]?.ToString() ?? ""));
            return BoundTlsPorts.FromPem(crt, key);
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException or ArgumentException) { return null; }
    }

    /// <summary>The ingress controller serves the Secret the first TLS block names.</summary>
    private void Servir()
    {
        if (_ingressPort is not { } puerto) return;
        foreach (var ingress in _ingresses)
            if (ingress["spec"]?["tls"]?[0]?["secretName"]?.ToString() is { } nombre
                && _secrets.TryGetValue((ingress["metadata"]!["namespace"]!.ToString(), nombre), out var secret) && TlsDe(secret) is { } cert)
            {
                Ports.Bind(puerto, cert);
                return;
            }
    }

    private bool Autenticado(HttpRequest r) => r.Headers.Authorization.ToString() == "Bearer " + _token;

    private IResult Con(HttpRequest r, Func<IResult> contestar)
    {
        if (!Autenticado(r)) return Estado(401, "Unauthorized", "Unauthorized");
        lock (_lock) return contestar();
    }

    private async Task<IResult> ConCuerpo(HttpRequest r, Func<JsonNode?, IResult> contestar)
    {
        if (!Autenticado(r)) return Estado(401, "Unauthorized", "Unauthorized");
        JsonNode? body;
        try { body = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()); }
        catch (System.Text.Json.JsonException) { return Estado(400, "BadRequest", "the body of the request could not be decoded"); }
        lock (_lock) return contestar(body);
    }

    private static IResult NoEncontrado(string recurso, string nombre) => Estado(404, "NotFound", $"{recurso} \"{nombre}\" not found");

    private static IResult Estado(int code, string reason, string message)
        => Results.Json(new { kind = "Status", apiVersion = "v1", status = code < 300 ? "Success" : "Failure", message, reason, code }, statusCode: code);

    public void Dispose() => Ports.Dispose();
}
