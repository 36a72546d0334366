// Stand-in for a Citrix XenServer (XCP-ng) host's XenAPI over JSON-RPC (POST /jsonrpc), as CitrixXenClient calls
// it: session.login_with_password, VM.get_all_records, VM_guest_metrics.get_record, session.logout. The host has
// its control domain and a template, as a real pool does, and the guest VMs it is given; a running VM has guest
// metrics (its IPv4 as networks "0/ip", its OS as os_version.name), a halted one has OpaqueRef:NULL. A wrong
// password answers the XenAPI error SESSION_AUTHENTICATION_FAILED; a call with an unknown session, SESSION_INVALID.
//   dotnet run --project stubs/Devices -- xenserver [--port 8443] --username root --password <p> [--vms <vms.json>]
// vms.json: [{"Name":"web01","PowerState":"Running","IpAddress":"10.0.0.11","GuestOs":"Ubuntu 22.04"}, ...]
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Devices;

public sealed class XenServerDevice : IDevice
{
    /// <summary>A guest VM as the host keeps it (the file's fields).</summary>
    public sealed record Vm(string Name, string PowerState, string? IpAddress, string? GuestOs);

    private readonly object _lock = new();
    private readonly string _username;
    private readonly string _password;
    private readonly List<(string Ref, string MetricsRef, Vm Vm)> _vms = [];
    private readonly HashSet<string> _sessions = [];

    public XenServerDevice(DeviceOptions o)
    {
        _username = o.Require("username");
        _password = o.Require("password");
        if (o.Optional("vms") is { } file)
            foreach (var vm in JsonSerializer.Deserialize<List<Vm>>(File.ReadAllText(file))!) AddVm(vm);
    }

    public void AddVm(Vm vm)
    {
        lock (_lock) _vms.Add(("OpaqueRef:" + Guid.NewGuid(), "OpaqueRef:" + Guid.NewGuid(), vm));
    }

    /// <summary>Sessions logged in and not yet logged out.</summary>
    public int OpenSessions { get { lock (_lock) return _sessions.Count; } }

    public void Map(WebApplication app) => app.MapPost("/jsonrpc", async (HttpRequest request) =>
    {
        var call = await JsonNode.ParseAsync(request.Body) as JsonObject;
        var id = call?["id"]?.DeepClone();
        var args = call?["params"] as JsonArray ?? [];
        string? Arg(int i) => args.Count > i ? (string?)args[i] : null;
        lock (_lock)
        {
            var method = (string?)call?["method"];
            if (method == "session.login_with_password")
            {
                if (Arg(0) != _username || Arg(1) != _password)
                    return Error(id, "SESSION_AUTHENTICATION_FAILED", Arg(0) ?? "", "Authentication failure");
                var session = "OpaqueRef:" + Guid.NewGuid();
                _sessions.Add(session);
                return Result(id, session);
            }
            if (method is "session.logout" or "VM.get_all_records" or "VM_guest_metrics.get_record" && !_sessions.Contains(Arg(0) ?? ""))
                return Error(id, "SESSION_INVALID", Arg(0) ?? "");
            switch (method)
            {
                case "session.logout":
                    _sessions.Remove(Arg(0)!);
                    return Result(id, "");
                case "VM.get_all_records":
                    var records = new JsonObject
                    {
                        ["OpaqueRef:dom0"] = Record("Control domain on host: xenserver", "Running", "OpaqueRef:NULL", control: true),
                        ["OpaqueRef:template"] = Record("Debian Bookworm 12", "Halted", "OpaqueRef:NULL", template: true),
                    };
                    foreach (var (vmRef, metricsRef, vm) in _vms)
                        records[vmRef] = Record(vm.Name, vm.PowerState, vm.PowerState == "Running" ? metricsRef : "OpaqueRef:NULL");
                    return Result(id, records);
                case "VM_guest_metrics.get_record":
                    var found = _vms.FirstOrDefault(v => v.MetricsRef == Arg(1) && v.Vm.PowerState == "Running");
                    if (found.Vm is null) return Error(id, "HANDLE_INVALID", "VM_guest_metrics", Arg(1) ?? "");
                    var networks = new JsonObject();
                    if (found.Vm.IpAddress is { } ip) networks["0/ip"] = ip;
                    return Result(id, new JsonObject
                    {
                        ["uuid"] = Guid.NewGuid().ToString(),
                        ["os_version"] = found.Vm.GuestOs is { } os ? new JsonObject { ["name"] = os } : new JsonObject(),
                        ["networks"] = networks,
                    });
                default:
                    return Error(id, "MESSAGE_METHOD_UNKNOWN", method ?? "");
            }
        }
    });

    private static JsonObject Record(string name, string power, string metrics, bool control = false, bool template = false) => new()
    {
        ["name_label"] = name,
        ["power_state"] = power,
        ["is_a_template"] = template,
        ["is_control_domain"] = control,
        ["guest_metrics"] = metrics,
    };

    private static IResult Result(JsonNode? id, JsonNode? result) =>
        Results.Json(new JsonObject { ["jsonrpc"] = "2.0", ["result"] = result, ["id"] = id });

    /// <summary>A XenAPI failure: its code as the message, its parameters as the data.</summary>
    private static IResult Error(JsonNode? id, string code, params string[] parameters) =>
        Results.Json(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["error"] = new JsonObject { ["code"] = 1, ["message"] = code, ["data"] = new JsonArray([.. parameters.Select(p => (JsonNode?)p)]) },
            ["id"] = id,
        });
}
