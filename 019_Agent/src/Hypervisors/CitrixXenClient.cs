using System.Net.Http.Json;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Http;
using ControlPlane.Core.Security;

namespace Agent.Hypervisors;

/// <summary>
/// Cliente de Citrix XenServer — la <i>XenAPI</i>
/// (<c>POST https://&lt;host&gt;/jsonrpc</c>). Detección de VMs:
/// sesión por contraseña (<c>session.login_with_password</c>),
/// lista de VMs (<c>VM.get_all_records</c>), por cada VM no-control la IP
/// (<c>VM_guest_metrics.get_record</c> sobre <c>guest_metrics</c>) y el SO
/// (<c>os_version.name</c>), y cierre de sesión.
/// </summary>
public sealed class CitrixXenClient : IHypervisorClient
{
    public string TypeCode => "Citrix";

    /// <summary>
    /// The handler pins the management certificate to the given thumbprint; the "citrix:" prefix
    /// keys it per hypervisor type and host. HostParaUrl formats the host for use in a URL.
    /// </summary>
    private static HttpClient ManagementClient(HypervisorConnectionInfo conn) => new(ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, "citrix:" + conn.Host))
    {
        BaseAddress = new Uri("https://" + DireccionIp.HostParaUrl(conn.Host)),
    };

    public async Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);

        // The session reference from login is passed as the first argument of every later call.
        string session = (await CallAsync(http, "session.login_with_password", ct, conn.Username, conn.Password)).GetString()!;
        try
        {
            var records = await CallAsync(http, "VM.get_all_records", ct, session);
            var resultado = new List<DiscoveredVmInfo>();
            foreach (var registro in records.EnumerateObject())
            {
                var vm = registro.Value;
                // Templates and the control domain appear in get_all_records but are not guest
                // VMs.
                if (Bool(vm, "is_a_template") || Bool(vm, "is_control_domain"))
                {
                    continue;
                }
                // VMs with no name are skipped, so the result holds only named, non-template guest
                // VMs.
                var nombre = vm.TryGetProperty("name_label", out var n) ? n.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(nombre))
                {
                    continue;
                }
                var estado = vm.TryGetProperty("power_state", out var p) ? p.GetString() : null;

                // La IP y el SO están en VM_guest_metrics: se resuelve por la referencia
                // guest_metrics (una llamada extra por VM). name_label / power_state
                // vienen del registro de VM.
                string? ip = null, so = null;
                // "OpaqueRef:NULL" means the VM has no guest metrics, for example when it is off
                // or has no guest tools, so that call is skipped.
                if (vm.TryGetProperty("guest_metrics", out var gm)
                    && gm.GetString() is { } gmRef
                    && gmRef != "OpaqueRef:NULL")
                {
                    (ip, so) = await TryGetGuestMetricsAsync(http, session, gmRef, ct);
                }

                resultado.Add(new DiscoveredVmInfo(nombre, IpAddress: ip, PowerState: estado, GuestOs: so));
            }
            return resultado;
        }
        finally
        {
            // Logout runs even when enumeration throws. Its own failure is swallowed so it does
            // not hide the original exception or a good result.
            try { await CallAsync(http, "session.logout", ct, session); }
            catch { /* un fallo al cerrar la sesión se ignora */ }
        }
    }

    /// <summary>IP (interfaz <c>N/ip</c>) y SO de una VM desde <c>VM_guest_metrics</c>;
    /// si no se pueden leer quedan en <c>null</c>.</summary>
    private static async Task<(string? Ip, string? Os)> TryGetGuestMetricsAsync(HttpClient http, string session, string gmRef, CancellationToken ct)
    {
        // Any failure here only leaves IP and OS null for this VM; it never aborts the whole
        // enumeration.
        try
        {
            var gm = await CallAsync(http, "VM_guest_metrics.get_record", ct, session, gmRef);
            string? ip = null;
            if (gm.TryGetProperty("networks", out var nets) && nets.ValueKind == JsonValueKind.Object)
            {
                foreach (var net in nets.EnumerateObject())
                {
                    // Keys look like "0/ip"; the first one ending in "/ip" in JSON order is taken,
                    // and IPv6 keys of the form "N/ipv6/M" do not match.
                    if (net.Name.EndsWith("/ip", StringComparison.Ordinal))
                    {
                        ip = net.Value.GetString();
                        break;
                    }
                }
            }
            string? so = null;
            if (gm.TryGetProperty("os_version", out var osv)
                && osv.ValueKind == JsonValueKind.Object
                && osv.TryGetProperty("name", out var os))
            {
                so = os.GetString();
            }
            return (ip, so);
        }
        catch { return (null, null); }
    }

    /// <summary>JSON-RPC de la XenAPI; los errores de negocio traen <c>error</c> y se traducen
    /// en excepción. Devuelve <c>result</c>, que para registros es el propio objeto.</summary>
    private static async Task<JsonElement> CallAsync(HttpClient http, string method, CancellationToken ct, params object[] args)
    {
        HttpResponseMessage resp = await http.PostConLongitudAsync(
            "/jsonrpc",
            new { jsonrpc = "2.0", method, @params = args, id = 1 },
            ct);
        // HTTP errors throw before parsing; XenAPI business errors arrive with HTTP success and
        // are handled below.
        resp.EnsureSuccessStatusCode();
        using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        if (doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
        {
            throw new InvalidOperationException($"XenAPI error en {method}: {error}");
        }
        // Clone is needed because the JsonDocument is disposed when this method returns and the
        // element would otherwise be invalid.
        return doc.RootElement.GetProperty("result").Clone();
    }

    /// <summary>
    /// Accepts either a JSON true or the string "true" in any case; anything else, or a missing
    /// property, is false.
    /// </summary>
    private static bool Bool(JsonElement el, string prop)
        => el.TryGetProperty(prop, out var v) && (v.ValueKind == JsonValueKind.True
            || (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b) && b));
}
