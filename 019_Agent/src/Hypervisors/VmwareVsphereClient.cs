using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Hypervisors;

/// <summary>
/// Cliente de VMware vSphere — la API REST de vCenter (<c>https://&lt;host&gt;/api</c>). Detección de VMs:
/// sesión con la cuenta (<c>POST /api/session</c>, básica; la respuesta es el identificador que viaja en
/// <c>vmware-api-session-id</c>), lista de VMs (<c>GET /api/vcenter/vm</c>), por cada VM la identidad del
/// invitado (<c>…/guest/identity</c>: el SO y la IP principal) y, si esa no trae IPv4, sus interfaces
/// (<c>…/guest/networking/interfaces</c>), y cierre de sesión (<c>DELETE /api/session</c>).
/// </summary>
public sealed class VmwareVsphereClient : IHypervisorClient
{
    /// <summary>vCenter rechazó la cuenta configurada al abrir la sesión.</summary>
    public const string CuentaRechazada = "HYPERVISOR_VSPHERE_CREDENTIALS_REJECTED";

    /// <summary>La cuenta abrió sesión pero no tiene permiso para listar las VMs.</summary>
    public const string SinPermiso = "HYPERVISOR_VSPHERE_ACCESS_DENIED";

    private const string CabeceraDeSesion = "vmware-api-session-id";

    public string TypeCode => "VMware";

    public async Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo conn, CancellationToken ct)
    {
        var puerto = int.TryParse(conn.Port, out var p) ? ":" + p : "";
        using var http = new HttpClient(ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, "vmware:" + conn.Host))
        {
            BaseAddress = new Uri("https://" + DireccionIp.HostParaUrl(conn.Host) + puerto),
        };

        string sesion;
        try
        {
            using var login = new HttpRequestMessage(HttpMethod.Post, "/api/session");
            login.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(conn.Username + ":" + conn.Password)));
            using var respuesta = await http.SendAsync(login, ct);
            if (respuesta.StatusCode == HttpStatusCode.Unauthorized) throw new HypervisorFailureException(CuentaRechazada);
            respuesta.EnsureSuccessStatusCode();
            sesion = await respuesta.Content.ReadFromJsonAsync<string>(ct)
                ?? throw new JsonException("La sesión de vCenter llegó vacía.");
        }
        catch (HttpRequestException e) when (e.InnerException is AuthenticationException)
        {
            // El certificado de gestión no es el fijado.
            throw new HypervisorFailureException("HYPERVISOR_TLS_REJECTED");
        }
        http.DefaultRequestHeaders.Add(CabeceraDeSesion, sesion);

        try
        {
            using var lista = await http.GetAsync("/api/vcenter/vm", ct);
            if (lista.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new HypervisorFailureException(SinPermiso);
            lista.EnsureSuccessStatusCode();
            var vms = await lista.Content.ReadFromJsonAsync<List<Vm>>(ct) ?? [];
            var resultado = new List<DiscoveredVmInfo>();
            foreach (var vm in vms.Where(v => !string.IsNullOrEmpty(v.name)))
            {
                var (ip, so) = await InvitadoAsync(http, vm.vm, ct);
                resultado.Add(new DiscoveredVmInfo(vm.name!, ip, vm.power_state, so));
            }
            return resultado;
        }
        finally
        {
            // Un fallo al cerrar la sesión no tapa el resultado ni la excepción original.
            try { using var _ = await http.DeleteAsync("/api/session", ct); }
            catch { /* se ignora */ }
        }
    }

    /// <summary>
    /// El SO y la IP del invitado. Sin VMware Tools corriendo vCenter contesta 503 y la VM queda sin esos datos;
    /// nunca corta la enumeración.
    /// </summary>
    private static async Task<(string? Ip, string? Os)> InvitadoAsync(HttpClient http, string vm, CancellationToken ct)
    {
        string? ip = null, so = null;
        try
        {
            using var identidad = await http.GetAsync($"/api/vcenter/vm/{Uri.EscapeDataString(vm)}/guest/identity", ct);
            if (identidad.IsSuccessStatusCode)
            {
                var id = await identidad.Content.ReadFromJsonAsync<JsonElement>(ct);
                if (id.TryGetProperty("full_name", out var nombre) && nombre.ValueKind == JsonValueKind.Object
                    && nombre.TryGetProperty("default_message", out var texto))
                    so = texto.GetString();
                if (id.TryGetProperty("ip_address", out var dir) && dir.GetString() is { } d && IPAddress.TryParse(d, out var a)
                    && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    ip = d;
            }
            if (ip is null)
            {
                using var interfaces = await http.GetAsync($"/api/vcenter/vm/{Uri.EscapeDataString(vm)}/guest/networking/interfaces", ct);
                if (interfaces.IsSuccessStatusCode)
                {
                    // La primera IPv4 de la primera interfaz que la tenga.
                    foreach (var nic in (await interfaces.Content.ReadFromJsonAsync<JsonElement>(ct)).EnumerateArray())
                    {
                        if (!nic.TryGetProperty("ip", out var ipDeNic) || !ipDeNic.TryGetProperty("ip_addresses", out var dirs)) continue;
                        ip = dirs.EnumerateArray().Select(x => x.TryGetProperty("ip_address", out var v) ? v.GetString() : null)
                            .FirstOrDefault(x => x is not null && IPAddress.TryParse(x, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                        if (ip is not null) break;
                    }
                }
            }
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException) { }
        return (ip, so);
    }

    // Los nombres de la API de vCenter.
#pragma warning disable IDE1006
    private sealed record Vm(string vm, string? name, string? power_state);
#pragma warning restore IDE1006
}
