using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Http;
using ControlPlane.Core.Security;

namespace Agent.Installers.VMware;

/// <summary>
/// Reemplaza el certificado TLS de un vCenter por la API REST del propio
/// appliance, con sesión abierta con las credenciales de SSO.
/// </summary>
public sealed class VCenterRestClient : IVCenterRestClient
{
    /// <summary>La cabecera que devuelve el login y el resto de la API espera.</summary>
    private const string CabeceraDeSesion = "vmware-api-session-id";

    /// <summary>
    /// When this is null, every client pins the vault thumbprint. When it is set, its handler
    /// replaces the pinning entirely.
    /// </summary>
    private readonly Func<VCenterConnection, HttpMessageHandler>? _manejador;

    /// <summary>Permite dar otro manejador HTTP (por ejemplo en pruebas); si no se da, se
    /// ancla la huella de gestión que guarda el vault.</summary>
    public VCenterRestClient(Func<VCenterConnection, HttpMessageHandler>? manejador = null)
    {
        _manejador = manejador;
    }

    /// <summary>
    /// Cliente fresco por cada operación.
    /// Los certificados de un vCenter recién instalado son autofirmados, así que
    /// se fija la huella que el vault guarda en vez de aceptarlos a ciegas.
    /// </summary>
    private HttpClient Cliente(VCenterConnection conn)
    {
        // The host is checked before the handler is built, so a missing host fails before any
        // pinning or connection is attempted.
        var host = conn.ManagementHost
            ?? throw new InvalidOperationException("La conexión de vCenter no dice el host de gestión.");
        // A delegate that returns null also falls back to pinning.
        var handler = _manejador?.Invoke(conn)
            ?? ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, $"vcenter:{host}");

        // The client owns the handler and disposes it with itself, so each operation gets and
        // frees its own handler. The five-minute timeout covers every call, including the
        // replacement PUT.
        return new HttpClient(handler)
        {
            BaseAddress = new Uri("https://" + ControlPlane.Core.Contracts.DireccionIp.HostParaUrl(host)),
            Timeout = TimeSpan.FromMinutes(5),
        };
    }

    /// <summary>Abre una sesión con las credenciales de SSO y devuelve su id.</summary>
    public async Task<string> AbrirSesionAsync(VCenterConnection conn, CancellationToken ct)
    {
        using var http = Cliente(conn);
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/session");

        // A null SsoPassword interpolates as empty, giving "user:" before encoding.
        var credenciales = Convert.ToBase64String(
            Encoding.UTF8.GetBytes($"{conn.ResolvedSsoUsername}:{conn.SsoPassword}"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", credenciales);

        using var resp = await http.SendAsync(req, ct);
        // The body is read before the status check so a rejection message can include it.
        var cuerpo = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"vCenter rechazó la sesión ({(int)resp.StatusCode}): {cuerpo}");
        }

        // el id llega a pelo como cadena JSON entre comillas
        var id = JsonSerializer.Deserialize<string>(cuerpo);
        // A JSON null or blank id counts as failure. A body that is not a JSON string throws from
        // Deserialize first.
        return string.IsNullOrWhiteSpace(id)
            ? throw new InvalidOperationException("vCenter aceptó la sesión y no devolvió su id.")
            : id;
    }

    /// <summary>
    /// Only the status code is ignored here. Transport errors and cancellation still propagate from
    /// SendAsync.
    /// </summary>
    public async Task CerrarSesionAsync(VCenterConnection conn, string sesion, CancellationToken ct)
    {
        using var http = Cliente(conn);
        using var req = new HttpRequestMessage(HttpMethod.Delete, "/api/session");
        // The session travels in its own header rather than in Authorization, as on every call
        // after login.
        req.Headers.Add(CabeceraDeSesion, sesion);
        // No se mira la respuesta: un cierre fallido no es motivo para tirar abajo la instalación.
        await http.SendAsync(req, ct);
    }

    /// <summary>
    /// Manda el certificado y la clave al vCenter.
    ///
    /// <paramref name="raizPem"/>, si viene, se manda también como raíz de confianza.
    /// </summary>
    public async Task ReemplazarTlsAsync(
        VCenterConnection conn, string sesion, string certPem, string clavePem, string? raizPem, CancellationToken ct)
    {
        using var http = Cliente(conn);
        using var req = new HttpRequestMessage(
            HttpMethod.Put, "/api/vcenter/certificate-management/vcenter/tls");
        req.Headers.Add(CabeceraDeSesion, sesion);
        // con raíz se manda además root_cert
        req.Content = raizPem is null
            ? CuerpoJson.De(new { spec = new { cert = certPem, key = clavePem } })
            : CuerpoJson.De(new { spec = new { cert = certPem, key = clavePem, root_cert = raizPem } });

        using var resp = await http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var cuerpo = await resp.Content.ReadAsStringAsync(ct);
            // Carrying the status code lets callers branch on it without parsing the message.
            throw new HttpRequestException(
                $"vCenter rechazó el reemplazo ({(int)resp.StatusCode}): {cuerpo}",
                null, resp.StatusCode);
        }
    }

    /// <summary>
    /// La huella del certificado que el vCenter tiene configurado, o <c>null</c> si no se
    /// pudo leer.
    /// </summary>
    public async Task<string?> HuellaConfiguradaAsync(
        VCenterConnection conn, string sesion, CancellationToken ct)
    {
        using var http = Cliente(conn);
        using var req = new HttpRequestMessage(
            HttpMethod.Get, "/api/vcenter/certificate-management/vcenter/tls");
        req.Headers.Add(CabeceraDeSesion, sesion);

        using var resp = await http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            // no se pudo mirar
            return null;
        }

        // Null covers a failed request, an empty body and a missing certificate alike, so callers
        // cannot tell these apart.
        return VCenterRespuesta.HuellaDelCertificado(await resp.Content.ReadAsStringAsync(ct));
    }
}
