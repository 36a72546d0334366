// Stand-in for a Check Point Security Management Server's Management API (web_api, R8x) and the portal of
// one gateway it manages: login (user/password or api-key; a wrong one answers 400 err_login_failed, as the
// server does), show-gateways-and-servers, show-packages, show-/set-simple-gateway (the portal's certificate
// as a PKCS#12 in base64), publish and install-policy as tasks polled with show-task, discard and logout.
// A session's writes stay in the session until its publish task succeeds; an install-policy task that
// succeeds puts the published portal certificate on the gateway, whose TLS port then serves it.
//   dotnet run --project stubs/Devices -- checkpoint --password <p> [--user admin] [--api-key <k>]
//       [--gateway gw1] [--gateway-ip 127.0.0.1] [--portal-port <n>] [--package Standard]
//       [--install-policy succeeded|failed|"partially succeeded"] [--publish succeeded|failed]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Devices;

public sealed class CheckPointDevice : IDevice, IDisposable
{
    private readonly object _lock = new();
    private readonly string _user;
    private readonly string _password;
    private readonly string? _apiKey;
    private readonly ConcurrentDictionary<string, Sesion> _sessions = new();
    private readonly Dictionary<string, Tarea> _tasks = new();
    private readonly List<Sesion> _disconnected = [];

    public CheckPointDevice(DeviceOptions o)
    {
        _user = o.Get("user", "admin");
        _password = o.Require("password");
        _apiKey = o.Optional("api-key");
        var name = o.Get("gateway", "gw1");
        var gateway = new Gateway(name, o.Get("gateway-ip", "127.0.0.1"));
        Gateways.Add(gateway);
        Packages.Add(new Package(o.Get("package", "Standard"), [name]));
        InstallPolicyStatus = o.Get("install-policy", "succeeded");
        PublishStatus = o.Get("publish", "succeeded");
        if (o.OptionalInt("portal-port") is { } port)
        {
            gateway.PortalPort = port;
            Ports.Bind(port, gateway.Factory);
        }
    }

    /// <summary>The gateways and clusters the server manages.</summary>
    public List<Gateway> Gateways { get; } = [];

    /// <summary>The policy packages; <see cref="Package.Targets"/> null is "all".</summary>
    public List<Package> Packages { get; } = [];

    /// <summary>The final status of the next publish / install-policy tasks, and how many polls see "in progress" first.</summary>
    public string PublishStatus { get; set; }
    public string InstallPolicyStatus { get; set; }
    public int PollsInProgress { get; set; }

    /// <summary>Every command received, in order (e.g. "login", "discard").</summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    public BoundTlsPorts Ports { get; } = new();

    public sealed class Gateway(string name, string ipv4, bool cluster = false)
    {
        public string Name { get; } = name;
        public string Ipv4 { get; set; } = ipv4;
        public bool Cluster { get; } = cluster;
        public bool MobileAccess { get; set; } = true;
        public bool CaptivePortal { get; set; }
        public bool UserCheck { get; set; }
        public int? PortalPort { get; set; }

        /// <summary>What the gateway serves before any install: a self-signed certificate naming its IP.</summary>
        public X509Certificate2 Factory { get; } = SelfSignedFor(ipv4);

        /// <summary>The portal certificates (by settings key) in the published database.</summary>
        public Dictionary<string, X509Certificate2> Published { get; } = new();

        /// <summary>The platform portal's certificate the installed policy carries, the one its port serves.</summary>
        public X509Certificate2? Installed { get; set; }

        private static X509Certificate2 SelfSignedFor(string ip)
        {
            var (certificate, key) = DevicesProgram.SelfSignedPem("CN=" + ip, ip);
            return BoundTlsPorts.FromPem(certificate, key);
        }
    }

    public sealed record Package(string Name, List<string>? Targets);

    private sealed class Sesion
    {
        /// <summary>Unpublished writes: (gateway, portal settings key) → certificate.</summary>
        public Dictionary<(string Gateway, string Portal), X509Certificate2> Pending { get; } = new();
    }

    private sealed class Tarea(string name, string status, int inProgress, Action? onSuccess)
    {
        public string Name { get; } = name;
        public string Status { get; } = status;
        public int InProgress { get; set; } = inProgress;
        public Action? OnSuccess { get; set; } = onSuccess;
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/web_api/{command}", async (string command, HttpRequest request) =>
        {
            JsonObject body;
            try { body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject(); }
            catch (System.Text.Json.JsonException) { return Error(400, "generic_err_invalid_syntax", "Invalid JSON body."); }
            Calls.Enqueue(command);
            if (command == "login") return Login(body);

            var sid = request.Headers["X-chkp-sid"].ToString();
            if (!_sessions.TryGetValue(sid, out var session))
                return Error(401, "generic_err_wrong_session_id", $"Wrong session id [{sid}]. Session may be expired.");
            lock (_lock)
            {
                // Only these commands exist here. Others, such as keepalive, answer 404
                // generic_err_command_not_found, while the real Management API supports them.
                return command switch
                {
                    "show-gateways-and-servers" => ShowGatewaysAndServers(body),
                    "show-packages" => ShowPackages(),
                    "show-simple-gateway" => ShowObject(session, body, cluster: false),
                    "show-simple-cluster" => ShowObject(session, body, cluster: true),
                    "set-simple-gateway" => SetObject(session, body, cluster: false),
                    "set-simple-cluster" => SetObject(session, body, cluster: true),
                    "publish" => Publish(session),
                    "install-policy" => InstallPolicy(body),
                    "show-task" => ShowTask(body),
                    "discard" => Discard(session),
                    "logout" => Logout(sid, session),
                    _ => Error(404, "generic_err_command_not_found", $"Unknown command \"{command}\"."),
                };
            }
        });
    }

    private IResult Login(JsonObject body)
    {
        var ok = _apiKey is not null && Text(body["api-key"]) == _apiKey
                 || Text(body["user"]) == _user && Text(body["password"]) == _password;
        if (!ok) return Error(400, "err_login_failed", "Authentication to server failed.");
        var sid = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        _sessions[sid] = new Sesion();
        // The api-server-version and session-timeout are fixed values, and a sid here never
        // expires. The real server reports its own version and ends a session left idle longer
        // than its session-timeout.
        return Results.Json(new JsonObject { ["sid"] = sid, ["session-timeout"] = 600, ["api-server-version"] = "1.9" });
    }

    private IResult ShowGatewaysAndServers(JsonObject body)
    {
        var all = new List<JsonObject>
        {
            new() { ["name"] = "management", ["type"] = "checkpoint-host", ["ipv4-address"] = "127.0.0.1" },
        };
        // The listed objects carry no uid, and details-level is ignored. The real server returns a
        // uid for every object and shapes the fields by details-level.
        all.AddRange(Gateways.Select(g => new JsonObject
        {
            ["name"] = g.Name,
            ["type"] = g.Cluster ? "simple-cluster" : "simple-gateway",
            ["ipv4-address"] = g.Ipv4,
            ["interfaces"] = new JsonArray(new JsonObject { ["name"] = "eth0", ["ipv4-address"] = g.Ipv4 }),
        }));
        var offset = (int?)body["offset"] ?? 0;
        var limit = (int?)body["limit"] ?? 50;
        var page = all.Skip(offset).Take(limit).ToList();
        return Results.Json(new JsonObject
        {
            ["objects"] = new JsonArray([.. page]),
            ["from"] = offset + 1,
            ["to"] = offset + page.Count,
            ["total"] = all.Count,
        });
    }

    private IResult ShowPackages() => Results.Json(new JsonObject
    {
        ["packages"] = new JsonArray([.. Packages.Select(p => new JsonObject
        {
            ["name"] = p.Name,
            ["installation-targets"] = p.Targets is null
                ? (JsonNode)"all"
                : new JsonArray([.. p.Targets.Select(t => (JsonNode)new JsonObject { ["name"] = t })]),
        })]),
        ["total"] = Packages.Count,
    });

    private Gateway? Find(JsonObject body, bool cluster) =>
        Gateways.FirstOrDefault(g => g.Name == Text(body["name"]) && g.Cluster == cluster);

    private IResult NotFound(JsonObject body) =>
        Error(404, "generic_err_object_not_found", $"Requested object [{Text(body["name"])}] not found");

    private IResult ShowObject(Sesion session, JsonObject body, bool cluster)
    {
        if (Find(body, cluster) is not { } g) return NotFound(body);
        // The session sees its own unpublished writes.
        JsonObject Portal(string key, bool? enabled)
        {
            var settings = new JsonObject();
            if (enabled is { } e) settings["enabled"] = e;
            var cert = session.Pending.GetValueOrDefault((g.Name, key)) ?? g.Published.GetValueOrDefault(key);
            settings["certificate-settings"] = cert is null
                ? new JsonObject()
                : new JsonObject { ["certificate"] = Convert.ToBase64String(cert.RawData) };
            return settings;
        }
        // Only these fields are returned; a real simple-gateway object carries many more, a uid
        // among them.
        return Results.Json(new JsonObject
        {
            ["name"] = g.Name,
            ["type"] = cluster ? "simple-cluster" : "simple-gateway",
            ["ipv4-address"] = g.Ipv4,
            ["mobile-access"] = g.MobileAccess,
            ["identity-awareness"] = g.CaptivePortal,
            ["identity-awareness-settings"] = new JsonObject { ["browser-based-authentication"] = g.CaptivePortal },
            ["platform-portal-settings"] = Portal("platform-portal-settings", null),
            ["usercheck-portal-settings"] = Portal("usercheck-portal-settings", g.UserCheck),
        });
    }

    private IResult SetObject(Sesion session, JsonObject body, bool cluster)
    {
        if (Find(body, cluster) is not { } g) return NotFound(body);
        // Another session's unpublished write holds the object's lock.
        if (_sessions.Values.Concat(_disconnected).Any(s => s != session && s.Pending.Keys.Any(k => k.Gateway == g.Name)))
            return Error(409, "generic_err_object_locked", $"Object [{g.Name}] is locked by another session.");
        foreach (var key in new[] { "platform-portal-settings", "usercheck-portal-settings" })
        {
            if (body[key]?["certificate-settings"] is not JsonObject settings) continue;
            try
            {
                var p12 = Convert.FromBase64String(Text(settings["base64-certificate"]) ?? "");
                var password = Encoding.UTF8.GetString(Convert.FromBase64String(Text(settings["base64-password"]) ?? ""));
                var leaf = X509CertificateLoader.LoadPkcs12Collection(p12, password)
                    .FirstOrDefault(c => c.HasPrivateKey) ?? throw new CryptographicException("no key");
                session.Pending[(g.Name, key)] = leaf;
            }
            catch (Exception e) when (e is FormatException or CryptographicException)
            {
                return Error(400, "generic_err_invalid_parameter", $"Invalid certificate in {key}: {e.Message}");
            }
        }
        return ShowObject(session, body, cluster);
    }

    private IResult Publish(Sesion session)
    {
        var pending = session.Pending.ToList();
        return NewTask("Publish operation", PublishStatus, () =>
        {
            foreach (var ((gateway, portal), cert) in pending)
                Gateways.First(g => g.Name == gateway).Published[portal] = cert;
            session.Pending.Clear();
        });
    }

    private IResult InstallPolicy(JsonObject body)
    {
        var name = Text(body["policy-package"]);
        if (Packages.FirstOrDefault(p => p.Name == name) is not { } package)
            return Error(404, "generic_err_object_not_found", $"Requested object [{name}] not found");
        var targets = (body["targets"] as JsonArray)?.Select(t => Text(t)).OfType<string>().ToList()
                      ?? package.Targets ?? Gateways.Select(g => g.Name).ToList();
        var gateways = new List<Gateway>();
        foreach (var target in targets)
        {
            if (Gateways.FirstOrDefault(g => g.Name == target) is not { } g || package.Targets?.Contains(target) == false)
                return Error(400, "generic_err_invalid_parameter", $"[{target}] is not an installation target of [{name}]");
            gateways.Add(g);
        }
        return NewTask("Policy installation - " + name, InstallPolicyStatus, () =>
        {
            foreach (var g in gateways)
            {
                g.Installed = g.Published.GetValueOrDefault("platform-portal-settings") ?? g.Installed;
                if (g.PortalPort is { } port) Ports.Bind(port, g.Installed ?? g.Factory);
            }
        });
    }

    private IResult NewTask(string name, string status, Action onSuccess)
    {
        var id = Guid.NewGuid().ToString();
        _tasks[id] = new Tarea(name, status, PollsInProgress, status == "succeeded" ? onSuccess : null);
        return Results.Json(new JsonObject { ["task-id"] = id });
    }

    private IResult ShowTask(JsonObject body)
    {
        var id = Text(body["task-id"]) ?? "";
        if (!_tasks.TryGetValue(id, out var task))
            return Error(404, "generic_err_object_not_found", $"Requested object [{id}] not found");
        string status;
        if (task.InProgress > 0)
        {
            task.InProgress--;
            status = "in progress";
        }
        else
        {
            // The task's effect lands once, when it is first seen finished.
            task.OnSuccess?.Invoke();
            task.OnSuccess = null;
            status = task.Status;
        }
        return Results.Json(new JsonObject
        {
            ["tasks"] = new JsonArray(new JsonObject
            {
                ["task-id"] = id,
                ["task-name"] = task.Name,
                ["status"] = status,
                ["progress-percentage"] = status == "in progress" ? 50 : 100,
            }),
        });
    }

    private IResult Discard(Sesion session)
    {
        var count = session.Pending.Count;
        session.Pending.Clear();
        return Results.Json(new JsonObject { ["message"] = "OK", ["number-of-discarded-changes"] = count });
    }

    private IResult Logout(string sid, Sesion session)
    {
        // The sid ends; unpublished changes stay behind in a disconnected session that keeps the object locked.
        _sessions.TryRemove(sid, out _);
        if (session.Pending.Count > 0) _disconnected.Add(session);
        return Results.Json(new JsonObject { ["message"] = "OK" });
    }

    /// <summary>Changes written and neither published nor discarded, in open and logged-out sessions.</summary>
    public int UnpublishedChanges
    {
        get { lock (_lock) return _sessions.Values.Concat(_disconnected).Sum(s => s.Pending.Count); }
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["code"] = code, ["message"] = message }, statusCode: status);

    public void Dispose() => Ports.Dispose();
}
