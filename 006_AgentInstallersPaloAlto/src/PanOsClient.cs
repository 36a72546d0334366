using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.PaloAlto;

/// <summary>Cliente de la XML API de PAN-OS. Importa el certificado y su clave
/// privada en PEM, lista y crea perfiles SSL/TLS, enlaza el certificado al
/// perfil, hace commit y consulta el job encolado. También prueba la conexión
/// y lee el thumbprint del certificado HTTPS servido.</summary>
public sealed class PanOsClient : IPanOsClient
{
    /// <summary>El plazo de UN pedido al equipo cuando el host no inyecta
    /// otro: 10 segundos.</summary>
    public static readonly TimeSpan PlazoDelPedido = TimeSpan.FromSeconds(10);

    /// <summary>La pausa antes de volver a preguntarle a una gestión que cortó
    /// o rechazó la conexión mientras reinicia su servidor web.</summary>
    public static readonly TimeSpan PausaTrasReinicio = TimeSpan.FromSeconds(5);

    /// <summary>Bytes aleatorios de la passphrase que acompaña la importación
    /// de la clave privada (120 bits). <see cref="ImportCertificateAsync"/> la
    /// genera por cada importación y la codifica en hex para la URL.</summary>
    public const int BytesDeLaPassphrase = 15;

    private readonly Func<PaloAltoConnection, HttpMessageHandler> _manejador;
    private readonly TimeSpan _plazo;

    public PanOsClient(Func<PaloAltoConnection, HttpMessageHandler> manejador, TimeSpan? plazoDelPedido = null)
    {
        _manejador = manejador;
        // A null timeout falls back to PlazoDelPedido (10 s); the timeout applies to each
        // HttpClient built for one operation.
        _plazo = plazoDelPedido ?? PlazoDelPedido;
    }

    // Un HttpClient por operación, con el handler inyectado para la conexión
    // y el plazo de un pedido.
    private HttpClient ManagementClient(PaloAltoConnection conn) => new(_manejador(conn))
    {
        BaseAddress = new Uri("https://" + DireccionIp.HostParaUrl(conn.Host)),
        Timeout = _plazo,
    };

    /// <summary>El vsys destino; <c>vsys1</c> si la conexión no lo fija.</summary>
    private static string Vsys(PaloAltoConnection conn) =>
        string.IsNullOrEmpty(conn.Vsys) ? "vsys1" : conn.Vsys;

    /// <summary>La ruta del XML API de la lista <c>ssl-tls-service-profile</c>
    /// según la ubicación: la del vsys de la conexión
    /// (<see cref="PanOsUbicacion.Vsys"/>) o la del dispositivo entero
    /// (<see cref="PanOsUbicacion.Shared"/>).</summary>
    private static string PerfilesXpath(PaloAltoConnection conn, PanOsUbicacion ubicacion) =>
        ubicacion == PanOsUbicacion.Shared
            ? "/config/shared/ssl-tls-service-profile"
            : $"/config/devices/entry[@name='localhost.localdomain']/vsys/entry[@name='{Vsys(conn)}']/ssl-tls-service-profile";

    /// <summary>El XPath de la entrada <paramref name="profile"/> bajo la lista
    /// de la ubicación indicada; lo usan tanto la lectura como las
    /// escrituras.</summary>
    private static string ProfileXpath(PaloAltoConnection conn, string profile, PanOsUbicacion ubicacion) =>
        PerfilesXpath(conn, ubicacion) + $"/entry[@name='{profile}']";

    /// <summary>PAN-OS puede responder HTTP 200 aun cuando rechaza la
    /// instrucción, con <c>status="error"</c> en la raíz del XML: todo comando
    /// debe mirar ese atributo además del código HTTP.</summary>
    private static XElement EnsureSuccess(string xml)
    {
        var raiz = XDocument.Parse(xml).Root ?? throw new InvalidOperationException("Respuesta PAN-OS vacía.");
        var status = raiz.Attribute("status")?.Value;
        // A missing status attribute yields null, which is not "success", so a root without status
        // is rejected. "SUCCESS" passes, because the comparison ignores case.
        if (!string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
            // El texto lo emite el equipo: sale saneado al diagnóstico.
            throw new TargetOperationFailedException(
                "panos-request-rejected",
                $"PAN-OS respondió status='{PanOsRespuesta.Saneado(status ?? string.Empty)}': " + (PanOsRespuesta.MensajeDeError(xml) ?? "sin mensaje"));
        return raiz;
    }

    public async Task<string?> GetProfileCertificateNameAsync(PaloAltoConnection conn, string profileName, PanOsUbicacion ubicacion, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var url = "/api/?type=config&action=get&xpath=" +
                  Uri.EscapeDataString(ProfileXpath(conn, profileName, ubicacion)) +
                  "&key=" + Uri.EscapeDataString(conn.ApiKey);
        var resp = await http.GetAsync(url, ct);
        // A non-2xx code throws here, before the body is parsed, so EnsureSuccess only ever sees
        // bodies that arrived with HTTP success.
        resp.EnsureSuccessStatusCode();
        var xml = EnsureSuccess(await resp.Content.ReadAsStringAsync(ct));
        // El nombre del certificado configurado en el perfil, o null si el
        // elemento no viene en la respuesta.
        return xml.Descendants("certificate").FirstOrDefault()?.Value;
    }

    /// <summary>Importa el certificado (<c>category=certificate</c>) y luego su
    /// clave privada (<c>category=private-key</c>) bajo el mismo nombre, ambos
    /// en PEM. Solo la clave lleva passphrase, aleatoria en cada importación y
    /// no conservada.</summary>
    public async Task ImportCertificateAsync(PaloAltoConnection conn, string certName, string certPem, string privateKeyPem, PanOsUbicacion ubicacion, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        // The certificate goes first. If its import throws, the key is never sent, and it is sent
        // only under the name the first call used.
        await ImportOneAsync(http, conn, "certificate", certName, certPem, passphrase: null, ubicacion, ct);
        // 15 random bytes become 30 uppercase hex characters. That string exists only in this call
        // and in the query string of the key import.
        var passphrase = Convert.ToHexString(RandomNumberGenerator.GetBytes(BytesDeLaPassphrase));
        await ImportOneAsync(http, conn, "private-key", certName, privateKeyPem, passphrase, ubicacion, ct);
    }

    /// <summary>Importa la CA como certificado simple, sin clave privada.</summary>
    public async Task ImportCaCertificateAsync(PaloAltoConnection conn, string caName, string caPem, PanOsUbicacion ubicacion, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        await ImportOneAsync(http, conn, "certificate", caName, caPem, passphrase: null, ubicacion, ct);
    }

    private static async Task ImportOneAsync(HttpClient http, PaloAltoConnection conn, string category, string certName, string pem, string? passphrase, PanOsUbicacion ubicacion, CancellationToken ct)
    {
        // `format=pem` explícito: sin él el tipo de importación por defecto es
        // pkcs12. El vsys va en el query solo cuando la ubicación es del vsys.
        var url = $"/api/?type=import&category={category}&certificate-name={Uri.EscapeDataString(certName)}" +
                  $"&format=pem{(ubicacion == PanOsUbicacion.Vsys ? "&vsys=" + Uri.EscapeDataString(Vsys(conn)) : string.Empty)}" +
                  $"&key={Uri.EscapeDataString(conn.ApiKey)}";
        // Only the private-key import carries a passphrase; certificate imports pass null and omit
        // the parameter.
        if (passphrase is not null) url += "&passphrase=" + Uri.EscapeDataString(passphrase);
        // El archivo viaja como parte multipart `file` con nombre de archivo;
        // el boundary se fija explícitamente en la cabecera.
        var boundary = "orbit" + Guid.NewGuid().ToString("N");
        using var form = new MultipartFormDataContent(boundary);
        // The constructor writes the boundary quoted in the Content-Type. This sets the parameter
        // back to the bare token, which is the same value used between parts.
        form.Headers.ContentType!.Parameters.Single(p => p.Name == "boundary").Value = boundary;
        // PEM is ASCII text. Any non-ASCII character in the input is encoded as '?' and reaches
        // the device altered.
        var file = new ByteArrayContent(Encoding.ASCII.GetBytes(pem));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"file\"", FileName = "\"" + certName + ".pem\"",
        };
        form.Add(file);
        var resp = await http.PostAsync(url, form, ct);
        resp.EnsureSuccessStatusCode();
        EnsureSuccess(await resp.Content.ReadAsStringAsync(ct));
    }

    public async Task SetProfileCertificateAsync(PaloAltoConnection conn, string profileName, string certName, PanOsUbicacion ubicacion, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        // SecurityElement.Escape turns < > & " ' into entities, so a certificate name cannot close
        // or add elements in the set payload.
        var elemento = $"<certificate>{SecurityElement.Escape(certName)}</certificate>";
        var url = $"/api/?type=config&action=set&xpath={Uri.EscapeDataString(ProfileXpath(conn, profileName, ubicacion))}" +
                  $"&element={Uri.EscapeDataString(elemento)}&key={Uri.EscapeDataString(conn.ApiKey)}";
        var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        EnsureSuccess(await resp.Content.ReadAsStringAsync(ct));
    }

    public async Task<IReadOnlyList<PanOsPerfil>> ListarPerfilesAsync(PaloAltoConnection conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var perfiles = new List<PanOsPerfil>();

        // DOS listas: la del vsys y la de shared.
        foreach (var ubicacion in new[] { PanOsUbicacion.Vsys, PanOsUbicacion.Shared })
        {
            var url = $"/api/?type=config&action=get&xpath={Uri.EscapeDataString(PerfilesXpath(conn, ubicacion))}" +
                      $"&key={Uri.EscapeDataString(conn.ApiKey)}";
            var resp = await http.GetAsync(url, ct);
            resp.EnsureSuccessStatusCode();
            var xml = EnsureSuccess(await resp.Content.ReadAsStringAsync(ct));
            // Cada <entry> es un perfil; su atributo name= es el nombre con el
            // que se lo referencia.
            perfiles.AddRange(xml.Descendants("entry")
                .Select(e => e.Attribute("name")?.Value)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => new PanOsPerfil(n!, ubicacion)));
        }

        return perfiles;
    }

    /// <summary>Crea (o sobrescribe) un perfil SSL/TLS en la ubicación indicada,
    /// ya enlazado al certificado: <c>&lt;certificate&gt;</c> y
    /// <c>protocol-settings</c> con TLS 1.2 como versión mínima.</summary>
    public async Task CrearPerfilAsync(PaloAltoConnection conn, string profileName, string certName, PanOsUbicacion ubicacion, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var elemento = $"<certificate>{SecurityElement.Escape(certName)}</certificate>" +
                       "<protocol-settings><min-version>tls1-2</min-version><max-version>max</max-version></protocol-settings>";
        var url = $"/api/?type=config&action=set&xpath={Uri.EscapeDataString(ProfileXpath(conn, profileName, ubicacion))}" +
                  $"&element={Uri.EscapeDataString(elemento)}&key={Uri.EscapeDataString(conn.ApiKey)}";
        var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        EnsureSuccess(await resp.Content.ReadAsStringAsync(ct));
    }

    public async Task<string?> CommitAsync(PaloAltoConnection conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        var cmd = "<commit></commit>";
        var url = $"/api/?type=commit&cmd={Uri.EscapeDataString(cmd)}&key={Uri.EscapeDataString(conn.ApiKey)}";
        var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        // El rechazo por un auto-commit de arranque sin terminar se detecta
        // antes del error genérico, para dar un mensaje accionable.
        var body = await resp.Content.ReadAsStringAsync(ct);
        // EnsureSuccess would reject this same body with the generic panos-request-rejected code.
        // The specific check must run first for this code to surface.
        if (PanOsRespuesta.AutoCommitSinTerminar(body))
            throw new TargetOperationFailedException("panos-auto-commit-pending",
                $"El firewall '{conn.Host}' todavía está aplicando su configuración de arranque (el auto-commit no terminó) y no aceptó el commit: reintentá en unos minutos. Orbit no fuerza el commit. " +
                "El certificado quedó importado y enlazado al perfil en la configuración candidata, sin aplicar. " +
                $"PAN-OS dijo: {PanOsRespuesta.MensajeDeError(body)}");
        EnsureSuccess(body);

        // El id del job que PAN-OS encola para el commit, o null si no viene.
        return PanOsRespuesta.IdDelJob(body);
    }

    /// <summary>Consulta el estado de un job de PAN-OS
    /// (<c>show jobs id=…</c>). Un body sin job legible se lee como
    /// <c>PEND</c> con resultado nulo.</summary>
    public async Task<PanOsJob> EstadoDelJobAsync(PaloAltoConnection conn, string jobId, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        // The job id is escaped so it stays text inside <id>.
        var cmd = $"<show><jobs><id>{SecurityElement.Escape(jobId)}</id></jobs></show>";
        var url = $"/api/?type=op&cmd={Uri.EscapeDataString(cmd)}&key={Uri.EscapeDataString(conn.ApiKey)}";
        var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsStringAsync(ct);
        // A body with status="error" throws here. The PEND fallback in PanOsRespuesta.Job
        // therefore applies only to successful responses without a readable job.
        EnsureSuccess(body);
        return PanOsRespuesta.Job(body);
    }

    public async Task TestConnectionAsync(PaloAltoConnection conn, CancellationToken ct)
    {
        // Prueba liviana de conectividad y credencial: un comando operativo de
        // información (`show system info`) que no altera la configuración.
        using var http = ManagementClient(conn);
        var cmd = "<show><system><info></info></system></show>";
        var url = $"/api/?type=op&cmd={Uri.EscapeDataString(cmd)}&key={Uri.EscapeDataString(conn.ApiKey)}";
        var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        EnsureSuccess(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>El thumbprint del certificado que el equipo sirve por HTTPS en
    /// <paramref name="host"/>:<paramref name="port"/>.</summary>
    public Task<string> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
