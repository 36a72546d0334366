// Stand-in for a VMware vCenter's REST API (/api, vSphere 7.0+), as VmwareVsphereClient calls it: POST /api/session
// (HTTP Basic; answers the session id as a JSON string), GET /api/vcenter/vm, GET /api/vcenter/vm/{vm}/guest/identity,
// GET /api/vcenter/vm/{vm}/guest/networking/interfaces, DELETE /api/session. Every call but the login takes the
// session in the vmware-api-session-id header. A wrong password, or an unknown session, answers 401 UNAUTHENTICATED;
// the guest calls of a VM that is not powered on (no VMware Tools running) answer 503 SERVICE_UNAVAILABLE.
//   dotnet run --project stubs/Devices -- vsphere [--port 8443] --username administrator@vsphere.local --password <p>
//       [--vms <vms.json>]
// vms.json: [{"Name":"web01","PowerState":"POWERED_ON","IpAddress":"10.0.0.11","GuestOs":"Ubuntu Linux (64-bit)"}, ...]
using System.Text;
using System.Text.Json;

namespace Devices;

public sealed class VsphereDevice : IDevice
{
    /// <summary>A VM as vCenter keeps it (the file's fields).</summary>
    public sealed record Vm(string Name, string PowerState, string? IpAddress, string? GuestOs);

    private readonly object _lock = new();
    private readonly string _username;
    private readonly string _password;
    private readonly List<(string Id, Vm Vm)> _vms = [];
    private readonly HashSet<string> _sessions = [];

    public VsphereDevice(DeviceOptions o)
    {
        _username = o.Require("username");
        _password = o.Require("password");
        if (o.Optional("vms") is { } file)
            foreach (var vm in JsonSerializer.Deserialize<List<Vm>>(File.ReadAllText(file))!) AddVm(vm);
    }

    public void AddVm(Vm vm)
    {
        lock (_lock) _vms.Add(("vm-" + (1001 + _vms.Count), vm));
    }

    /// <summary>Sessions opened and not yet deleted.</summary>
    public int OpenSessions { get { lock (_lock) return _sessions.Count; } }

    public void Map(WebApplication app)
    {
        app.MapPost("/api/session", (HttpRequest request) =>
        {
            if (Basic(request) != (_username, _password)) return Unauthenticated();
            var session = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
            lock (_lock) _sessions.Add(session);
            return Results.Json(session, statusCode: 201);
        });

        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            var session = context.HttpContext.Request.Headers["vmware-api-session-id"].ToString();
            bool open;
            lock (_lock) open = _sessions.Contains(session);
            return open ? await next(context) : Unauthenticated();
        });

        api.MapDelete("/session", (HttpRequest request) =>
        {
            lock (_lock) _sessions.Remove(request.Headers["vmware-api-session-id"].ToString());
            return Results.NoContent();
        });

        api.MapGet("/vcenter/vm", () =>
        {
            lock (_lock)
                return Results.Json(_vms.Select(v => new Dictionary<string, object>
                {
                    ["vm"] = v.Id, ["name"] = v.Vm.Name, ["power_state"] = v.Vm.PowerState, ["cpu_count"] = 2, ["memory_size_MiB"] = 4096,
                }));
        });

        api.MapGet("/vcenter/vm/{vm}/guest/identity", (string vm) => Guest(vm, v => Results.Json(new Dictionary<string, object?>
        {
            ["full_name"] = new { args = Array.Empty<string>(), default_message = v.GuestOs, id = "vmsg.guestos." + v.Name },
            ["name"] = "OTHER_64",
            ["ip_address"] = v.IpAddress,
            ["family"] = "LINUX",
            ["host_name"] = v.Name,
        })));

        api.MapGet("/vcenter/vm/{vm}/guest/networking/interfaces", (string vm) => Guest(vm, v => Results.Json(
            v.IpAddress is null ? [] : new[]
            {
                new
                {
                    mac_address = "00:50:56:00:00:01", nic = "4000",
                    ip = new { ip_addresses = new[] { new { ip_address = v.IpAddress, prefix_length = 24, state = "PREFERRED" } } },
                },
            })));
    }

    /// <summary>The guest's answer, from VMware Tools: only a powered-on VM has one.</summary>
    private IResult Guest(string id, Func<Vm, IResult> answer)
    {
        Vm? vm;
        lock (_lock) vm = _vms.FirstOrDefault(v => v.Id == id).Vm;
        if (vm is null) return Error(404, "NOT_FOUND", "com.vmware.api.vcenter.vm.not_found", $"VM {id} not found.");
        return vm.PowerState == "POWERED_ON"
            ? answer(vm)
            : Error(503, "SERVICE_UNAVAILABLE", "com.vmware.api.vcenter.vm.guest.tools_not_running", "VMware Tools is not running.");
    }

    private static (string?, string?) Basic(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.Ordinal)) return (null, null);
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..]));
            var colon = pair.IndexOf(':');
            return colon < 0 ? (null, null) : (pair[..colon], pair[(colon + 1)..]);
        }
        catch (FormatException) { return (null, null); }
    }

    private static IResult Unauthenticated() =>
        Error(401, "UNAUTHENTICATED", "com.vmware.vapi.endpoint.method.authentication.required", "Authentication required.");

    private static IResult Error(int status, string type, string id, string message) => Results.Json(new
    {
        error_type = type,
        messages = new[] { new { args = Array.Empty<string>(), default_message = message, id } },
    }, statusCode: status);
}
