/*
 * Drives a Sophos firewall's XML API over HTTPS: it reads portal settings, uploads a PKCS#12
 * certificate, points the admin portal or a WAF rule at a certificate, and puts a rule back into
 * its rule groups. Each public operation builds its own HttpClient on the connection's host and
 * resolved port. SophosPeticion builds the request XML, with the credential inside, and
 * EnviarAsync posts it. SophosPeticion then judges whether the answer is a refusal, and if so
 * Traducir turns it into a TargetOperationFailedException. No session is kept between calls. An
 * HTTP 403 is thrown straight from the transport, before any XML check.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Sophos;

/// <summary>
/// Cliente del XML API del SFOS. Cada petición va por HTTPS al puerto de
/// administración del firewall, con el manejador que fija su certificado.
/// </summary>
public sealed class SophosClient : ISophosClient
{
    /// <summary>Manejador que fija el certificado. Los tests lo sustituyen.</summary>
    private readonly Func<SophosConexion, HttpMessageHandler> _manejador;

    /// <summary>
    /// The default handler pins the connection's ManagementCertThumbprint and gets a label built
    /// from the host.
    /// </summary>
    public SophosClient() : this(conn => ControlPlane.Core.Security.ManagementTlsPinning.CreateHandler(
        conn.ManagementCertThumbprint, $"sophos:{conn.Host}"))
    { }

    /// <summary>
    /// The factory is invoked once per operation with that operation's connection, so each request
    /// gets a fresh handler.
    /// </summary>
    public SophosClient(Func<SophosConexion, HttpMessageHandler> manejador)
        => _manejador = manejador;

    /// <summary>
    /// Cliente de la gestión web (peticiones al XML API), apuntado al host y al
    /// puerto de administración de la conexión.
    /// </summary>
    private HttpClient ClienteDeGestion(SophosConexion conn)
        => new HttpClient(_manejador(conn))
        {
            BaseAddress = new Uri($"https://{DireccionIp.HostParaUrl(conn.Host)}:{conn.PuertoResuelto}"),
        };

    public async Task<SophosAjustesDelPortal> LeerAjustesDelPortalAsync(SophosConexion conn, CancellationToken ct)
    {
        // The client and its handler are disposed when the method ends, so nothing carries over to
        // the next operation.
        using var http = ClienteDeGestion(conn);
        var resp = await EnviarAsync(http, conn, SophosPeticion.LeerAjustesDelPortal(conn.Credencial), archivo: null, ct);
        // Reads use the read-specific check, which is given the element name "AdminSettings" to
        // look for in the answer.
        var rechazo = SophosPeticion.MotivoDeFalloDeLaLectura(resp, "AdminSettings");
        if (rechazo is not null)
            throw Traducir(rechazo, resp, conn, "leer los ajustes del portal");
        return SophosPeticion.AjustesDe(resp);
    }

    public async Task SubirCertificadoAsync(SophosConexion conn, string nombre, byte[] p12, string contrasenaDelSobre, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        var xml = SophosPeticion.SubirCertificado(conn.Credencial, nombre, contrasenaDelSobre);
        // The certificate bytes travel as a file part named by NombreDelArchivo, while the
        // envelope password goes inside the XML.
        var resp = await EnviarAsync(http, conn, xml, (SophosPeticion.NombreDelArchivo(nombre), p12), ct);
        var rechazo = SophosPeticion.MotivoDeFallo(resp);
        if (rechazo is not null)
            throw Traducir(rechazo, resp, conn, $"subir el certificado '{nombre}'");
    }

    public async Task ApuntarElPortalAsync(
        SophosConexion conn, SophosAjustesDelPortal ajustes, string nombre, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        var xml = SophosPeticion.ApuntarElPortal(conn.Credencial, ajustes, nombre);
        var resp = await EnviarAsync(http, conn, xml, archivo: null, ct);
        var rechazo = SophosPeticion.MotivoDeFallo(resp);
        if (rechazo is not null)
            throw Traducir(rechazo, resp, conn, "apuntar el portal al certificado");
    }

    /// <summary>
    /// Pregunta al firewall qué huella sirve en su puerto de gestión, de verdad.
    /// </summary>
    public Task<string> HuellaServidaAsync(string host, int puerto, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, puerto, ct);

    /// <summary>
    /// Comprueba que las credenciales sirven de verdad.
    ///
    /// Pide LOS AJUSTES DEL PORTAL — una lectura global, sin objeto al que apuntar.
    /// </summary>
    public async Task ProbarConexionAsync(SophosConexion conn, CancellationToken ct)
    {
        // This sends the same request and check as LeerAjustesDelPortalAsync but discards the
        // settings. Returning without an exception is the only signal of success.
        using var http = ClienteDeGestion(conn);
        var xml = SophosPeticion.LeerAjustesDelPortal(conn.Credencial);
        var resp = await EnviarAsync(http, conn, xml, archivo: null, ct);
        var rechazo = SophosPeticion.MotivoDeFalloDeLaLectura(resp, "AdminSettings");
        if (rechazo is not null)
            throw Traducir(rechazo, resp, conn, "probar la conexión");
    }

    public async Task<IReadOnlyList<SophosRegla>> LeerReglasAsync(SophosConexion conn, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        var resp = await EnviarAsync(http, conn, SophosPeticion.LeerReglas(conn.Credencial), archivo: null, ct);
        // The response is checked for a refusal only when no rules were parsed. A non-empty list
        // is returned without that check, and the response is parsed a second time for the return
        // value.
        if (SophosPeticion.ReglasDe(resp).Count == 0)
        {
            var rechazo = SophosPeticion.MotivoDeFallo(resp);
            if (rechazo is not null)
                throw Traducir(rechazo, resp, conn, "leer las reglas");
        }
        return SophosPeticion.ReglasDe(resp);
    }

    public async Task<bool> ExisteElCertificadoAsync(SophosConexion conn, string nombre, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        var resp = await EnviarAsync(http, conn, SophosPeticion.ExisteElCertificado(conn.Credencial, nombre), archivo: null, ct);
        // There is no refusal check here, so whatever the firewall answered is decided only by
        // CertificadoEn.
        return SophosPeticion.CertificadoEn(resp, nombre);
    }

    public async Task ApuntarLaReglaAsync(SophosConexion conn, SophosRegla regla, string certificado, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        var resp = await EnviarAsync(http, conn,
            SophosPeticion.ApuntarLaRegla(conn.Credencial, regla, certificado), archivo: null, ct);
        var rechazo = SophosPeticion.MotivoDeFallo(resp);
        if (rechazo is not null)
            throw Traducir(rechazo, resp, conn, $"poner el certificado en la regla '{regla.Nombre}'");
    }

    public async Task<IReadOnlyList<string>> GruposDeLaReglaAsync(SophosConexion conn, string regla, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        var resp = await EnviarAsync(http, conn, SophosPeticion.LeerGrupos(conn.Credencial), archivo: null, ct);
        // Like the existence check, this returns the parsed result without looking for a refusal.
        return SophosPeticion.GruposConLaRegla(resp, regla);
    }

    public async Task DevolverALosGruposAsync(SophosConexion conn, string regla, IReadOnlyList<string> grupos, CancellationToken ct)
    {
        // An empty list returns before any client is built, so no request is sent.
        if (grupos.Count == 0) return; // ningún grupo la declaraba: nada que devolver
        using var http = ClienteDeGestion(conn);
        // One fresh read of the groups is shared by all the writes below, all on the same client.
        var actuales = await EnviarAsync(http, conn, SophosPeticion.LeerGrupos(conn.Credencial), archivo: null, ct);
        // Solo los grupos a los que AHORA les falta la regla.
        foreach (XElement grupo in SophosPeticion.GruposALosQueLesFaltaLaRegla(actuales, regla, grupos))
        {
            // Groups are written one by one. The first refusal throws, and groups already written
            // stay changed.
            var resp = await EnviarAsync(http, conn, SophosPeticion.DevolverElGrupo(conn.Credencial, grupo), archivo: null, ct);
            var rechazo = SophosPeticion.MotivoDeFallo(resp);
            if (rechazo is not null)
                throw Traducir(rechazo, resp, conn, $"devolver la regla '{regla}' a su grupo de reglas");
        }
    }

    // ── Transporte ───────────────────────────────────────────────────────────

    private static async Task<string> EnviarAsync(
        HttpClient http, SophosConexion conn, string xml, (string Nombre, byte[] Datos)? archivo, CancellationToken ct)
    {
        // The API reads the request XML from the form field "reqxml".
        using var cuerpo = new MultipartFormDataContent();
        cuerpo.Add(new StringContent(xml), "reqxml");
        // The optional file part uses the given name both as the field name and as the file name.
        if (archivo is var (nombre, datos))
        {
            var parte = new ByteArrayContent(datos);
            parte.Headers.ContentType = new MediaTypeHeaderValue("application/x-pkcs12");
            cuerpo.Add(parte, nombre, nombre);
        }

        using var resp = await http.PostAsync("/webconsole/APIController", cuerpo, ct);
        // The body is read before the status check so the 403 message can include it. Any other
        // status, including other errors, is returned as text for the caller's XML check.
        var txt = await resp.Content.ReadAsStringAsync(ct);
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            throw new TargetOperationFailedException("sophos-api-ip-not-allowed",
                $"El firewall '{conn.Host}' rechazó la petición del API. Lo más común es que la dirección del Satellite no " +
                "esté declarada en 'Backup and firmware > API > Allowed IP address'. " + Recortar(txt))
            { ElEquipoLoRechazo = true };
        return txt;
    }

    /// <summary>
    /// Un mensaje comprensible de una negativa del firewall.
    ///
    /// <paramref name="respuesta"/> es el XML ENTERO que devolvió el equipo, y de ese
    /// cuerpo depende aquí una cosa sola: si lo rechazó el aparato
    /// (<see cref="TargetOperationFailedException.ElEquipoLoRechazo"/>).
    /// </summary>
    private static TargetOperationFailedException Traducir(string motivo, string? respuesta, SophosConexion conn, string operacion)
    {
        // ElEquipoLoRechazo depends only on the full response body, not on which message branch is
        // chosen below.
        var loRechazo = SophosPeticion.EsUnaNegativa(respuesta);

        // The match is case-insensitive. For example, a reason of "API access not allowed" gets
        // the code sophos-api-ip-not-allowed.
        if (motivo.Contains("not allowed", StringComparison.OrdinalIgnoreCase)
            || motivo.Contains("IP Address", StringComparison.OrdinalIgnoreCase))
            return new TargetOperationFailedException("sophos-api-ip-not-allowed",
                $"El firewall '{conn.Host}' no permite peticiones del API desde esta dirección al {operacion}: {Recortar(motivo)}")
            { ElEquipoLoRechazo = loRechazo };

        // Every other reason is reported under the generic rejection code.
        return new TargetOperationFailedException("sophos-request-rejected",
            $"El firewall '{conn.Host}' rechazó la petición al {operacion}: {Recortar(motivo)}")
        { ElEquipoLoRechazo = loRechazo };
    }

    /// <summary>
    /// Text over 400 characters is cut to its first 400 plus "…". A 1000-character body becomes 401
    /// characters, and null becomes "(sin cuerpo)".
    /// </summary>
    private static string Recortar(string? texto)
        => texto is null ? "(sin cuerpo)" : (texto.Length > 400 ? texto[..400] + "…" : texto);
}
