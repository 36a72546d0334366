/*
 * Drives the firewall management API over HTTPS for a certificate rollout. AbrirAsync logs in,
 * which returns the sid that every later call sends in the X-chkp-sid header. If a gateway name is
 * configured, it also settles once whether that object is a gateway or a cluster. The resulting
 * CheckPointSesion then picks the read and write commands for that object in every later method.
 * Each method builds and disposes its own HttpClient. publish and install-policy are followed by
 * polling show-task until the task concludes or fifteen minutes pass, and non-success replies
 * become TargetOperationFailedException with a failure class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.CheckPoint;

public sealed class CheckPointClient : ICheckPointClient
{
    /// <summary>
    /// Optional per-connection handler factory; when it is absent or returns null, the client falls
    /// back to the handler pinned to the management certificate thumbprint.
    /// </summary>
    private readonly Func<CheckPointConexion, HttpMessageHandler>? _manejador;
    /// <summary>
    /// Optional observer for the served certificate; without it each probe creates a new
    /// TlsServedEndpointObserver.
    /// </summary>
    private readonly IServedEndpointObserver? _sonda;

    /// <summary>
    /// Page size for show-gateways-and-servers, also used as the single-request limit when listing
    /// packages.
    /// </summary>
    private const int GatewaysPorPagina = 500;
    /// <summary>
    /// Together with the page size this caps a gateway listing at 20 × 500 = 10,000 objects.
    /// </summary>
    private const int MaxPaginasDeGateways = 20;

    public CheckPointClient(Func<CheckPointConexion, HttpMessageHandler>? manejador = null,
        IServedEndpointObserver? sonda = null)
    {
        _manejador = manejador;
        _sonda = sonda;
    }

    /// <summary>
    /// The caller owns the returned client and disposes it with using, so no connection state
    /// survives between public calls; only the sid carries over.
    /// </summary>
    private HttpClient ClienteDeGestion(CheckPointConexion conn)
    {
        // LA BASE va entre corchetes si el host ES una dirección IPv6 literal:
        // `https://fd11::200:21` NO ES UN URI VÁLIDO y `new Uri` FALLA.
        return new HttpClient(_manejador?.Invoke(conn)
                   ?? ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, "checkpoint:" + conn.ManagementHost))
        {
            BaseAddress = new Uri(
                $"https://{DireccionIp.HostParaUrl(conn.ManagementHost)}:{conn.PuertoResuelto}"),
        };
    }

    /// <summary>
    /// Must run before any other call, because every other method needs the sid from the returned
    /// session.
    /// </summary>
    public async Task<CheckPointSesion> AbrirAsync(CheckPointConexion conn, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        // Login is the only call sent with a null sid, so PostAsync adds no session header to it.
        var login = await PostAsync(http, sid: null, "login", CheckPointPeticion.Login(conn.Credencial), conn, ct);
        // A successful reply without a sid, or with an unparsable body, is treated as a rejected
        // login rather than returning an empty session.
        var sid = login?["sid"]?.GetValue<string>()
                  ?? throw new TargetOperationFailedException(
                      "checkpoint-login-rejected",
                      $"El API de gestión de '{conn.ManagementHost}' no devolvió un sid en el login.");
        // Without a gateway name no object lookup happens and the session defaults to non-cluster;
        // later methods that use GatewayName! assume a name was set.
        if (string.IsNullOrWhiteSpace(conn.GatewayName))
            return new CheckPointSesion(sid, EsCluster: false);

        // EL CLÚSTER SE AVERIGUA UNA SOLA VEZ, AQUÍ.
        var esCluster = await EsClusterAsync(http, sid, conn, ct);
        // EsCluster is fixed here and reused by every later read and write, so it is not asked
        // again.
        return new CheckPointSesion(sid, esCluster);
    }

    // EL CLÚSTER SE PREGUNTA, NO SE INFIERE DEL NOMBRE: se intenta leer el objeto como gateway
    // y, si no responde, como clúster. Si no es ninguno de los dos, el nombre no existe.
    private static async Task<bool> EsClusterAsync(HttpClient http, string sid, CheckPointConexion conn,
        CancellationToken ct)
    {
        // The same request body is sent to both read commands; only the command name differs.
        var cuerpo = CheckPointPeticion.LeerCertificado(conn.GatewayName!);
        // TryPostAsync returns null for any non-success other than 401/403, so for example a 404
        // on the gateway read falls through to the cluster read, and a 200 there yields true.
        if (await TryPostAsync(http, sid, CheckPointPeticion.ComandoDeLectura(EsCluster: false), cuerpo, conn, ct) is not null)
            return false; // es un gateway
        if (await TryPostAsync(http, sid, CheckPointPeticion.ComandoDeLectura(EsCluster: true), cuerpo, conn, ct) is not null)
            return true; // es un clúster

        // Reached only when both reads fail without an authorization error.
        throw new TargetOperationFailedException(
            "checkpoint-gateway-not-found",
            $"El API de gestión de '{conn.ManagementHost}' no tiene un gateway ni un clúster llamado " +
            $"'{conn.GatewayName}'. El nombre es el del OBJETO en SmartConsole, no un hostname.");
    }

    /// <summary>
    /// Enumera los gateways y clústeres del backend (<c>show-gateways-and-servers</c>), por páginas,
    /// ordenados por nombre.
    /// </summary>
    public async Task<IReadOnlyList<CheckPointGateway>> ListarGatewaysAsync(
        CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        var objetos = new List<JsonNode>();
        // The offset is the number of objects gathered so far: with total 1200, pages start at 0,
        // 500 and 1000, and the third page returns 200 with to 1200, ending the loop.
        for (var pagina = 0; pagina < MaxPaginasDeGateways; pagina++)
        {
            var pedido = new JsonObject
            {
                ["details-level"] = "full",
                ["limit"] = GatewaysPorPagina,
                ["offset"] = objetos.Count,
            };
            var respuesta = await PostAsync(http, sesion.Sid, "show-gateways-and-servers", pedido, conn, ct);
            var deLaPagina = respuesta?["objects"]?.AsArray() ?? new JsonArray();
            objetos.AddRange(deLaPagina);
            // If the reply lacks to and total, both default to 0, so 0 >= 0 stops after the first
            // page.
            var hasta = respuesta?["to"]?.GetValue<int>() ?? 0;
            var total = respuesta?["total"]?.GetValue<int>() ?? 0;
            if (deLaPagina.Count == 0 || hasta >= total) break;
        }

        var gateways = new List<CheckPointGateway>();
        foreach (var o in objetos)
        {
            var name = o?["name"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(name)) continue;
            var tipo = o?["type"]?.GetValue<string>() ?? "";
            // Cluster is tested first, so a type containing both words counts as a cluster; types
            // containing neither, such as servers, are skipped.
            var esCluster = tipo.Contains("cluster", StringComparison.OrdinalIgnoreCase);
            if (!esCluster && !tipo.Contains("gateway", StringComparison.OrdinalIgnoreCase)) continue;
            gateways.Add(new CheckPointGateway(name, o?["ipv4-address"]?.GetValue<string>(), esCluster,
                Interfaces(o)));
        }
        // Ordinal ordering, so uppercase names sort before lowercase ones.
        return [.. gateways.OrderBy(g => g.Name, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Accepts interfaces either as a bare array or as an object wrapping an "objects" array,
    /// keeping only non-empty string IPv4 addresses; it returns null instead of an empty list when
    /// none are found.
    /// </summary>
    private static IReadOnlyList<string>? Interfaces(JsonNode? objeto)
    {
        var bruto = objeto?["interfaces"];
        var lista = bruto as JsonArray ?? (bruto as JsonObject)?["objects"] as JsonArray ?? new JsonArray();
        var ips = lista.Select(i => (i?["ipv4-address"] as JsonValue)?.TryGetValue<string>(out var ip) == true ? ip : null)
            .OfType<string>().Where(ip => ip.Length > 0).ToList();
        return ips.Count > 0 ? ips : null;
    }

    /// <summary>
    /// Las políticas de instalación que ALCANZAN a un gateway.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListarPaquetesDeAsync(
        CheckPointConexion conn, CheckPointSesion sesion, string gateway, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        // A single request of up to 500 packages is made; there is no paging here as there is for
        // gateways.
        var pedido = new JsonObject { ["details-level"] = "full", ["limit"] = GatewaysPorPagina };
        var respuesta = await PostAsync(http, sesion.Sid, "show-packages", pedido, conn, ct);

        var nombres = new List<string>();
        foreach (var pkg in respuesta?["packages"]?.AsArray() ?? [])
        {
            var name = pkg?["name"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(name)) continue;

            var targets = pkg?["installation-targets"];
            // A package reaches every gateway when installation-targets is the string "all" in any
            // casing.
            var todos = targets is JsonValue v && v.TryGetValue<string>(out var t)
                        && string.Equals(t, "all", StringComparison.OrdinalIgnoreCase);
            // Otherwise targets may be objects with a name or plain strings, and the gateway must
            // match exactly, case included.
            var esDelGateway = targets is JsonArray lista
                               && lista.Any(obj => string.Equals(obj is JsonObject o ? o["name"]?.GetValue<string>() : obj?.GetValue<string>(),
                                   gateway, StringComparison.Ordinal));
            if (todos || esDelGateway) nombres.Add(name);
        }
        return [.. nombres.OrderBy(x => x, StringComparer.Ordinal)];
    }

    public async Task EscribirCertificadoAsync(CheckPointConexion conn, CheckPointSesion sesion,
        byte[] p12, string contrasena, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        // The write command depends on the cluster flag from the session, so the session must come
        // from AbrirAsync with a gateway name set.
        var cuerpo = CheckPointPeticion.EscribirCertificado(conn.GatewayName!, p12, contrasena, conn.CertificateUse);
        await PostAsync(http, sesion.Sid, CheckPointPeticion.ComandoDeEscritura(sesion.EsCluster), cuerpo, conn, ct);
    }

    public async Task PublicarAsync(CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        // publish only starts a task; the method returns after the task is confirmed successful.
        var respuesta = await PostAsync(http, sesion.Sid, "publish", new JsonObject(), conn, ct);
        await EsperarTareaAsync(http, sesion.Sid, respuesta, conn, "publish", ct);
    }

    public async Task InstalarPoliticaAsync(CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        // Polling follows the same rules as publish, with the command name used in error messages.
        var cuerpo = CheckPointPeticion.InstalarPolitica(conn.PolicyPackage, conn.GatewayName);
        var respuesta = await PostAsync(http, sesion.Sid, "install-policy", cuerpo, conn, ct);
        await EsperarTareaAsync(http, sesion.Sid, respuesta, conn, "install-policy", ct);
    }

    public async Task DescartarAsync(CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        // No task is awaited here; the call completes when the API answers.
        await PostAsync(http, sesion.Sid, "discard", new JsonObject(), conn, ct);
    }

    public async Task CerrarAsync(CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        await PostAsync(http, sesion.Sid, "logout", new JsonObject(), conn, ct);
    }

    /// <summary>
    /// Lee el certificado configurado en el portal de la plataforma del gateway y lo devuelve
    /// en PEM, o <c>null</c> si no hay ninguno.
    /// </summary>
    public async Task<string?> LeerCertificadoDeGestionAsync(CheckPointConexion conn,
        CheckPointSesion sesion, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        var respuesta = await PostAsync(http, sesion.Sid,
            CheckPointPeticion.ComandoDeLectura(sesion.EsCluster),
            CheckPointPeticion.LeerCertificado(conn.GatewayName!), conn, ct);
        // Blank or missing certificate text yields null; otherwise any PEM headers that are
        // missing are added.
        var texto = respuesta?["platform-portal-settings"]?["certificate-settings"]?["certificate"]?.GetValue<string>();
        return string.IsNullOrWhiteSpace(texto) ? null : ComoPem(texto);
    }

    /// <summary>
    /// Los portales del gateway y si estaban activos, según
    /// <see cref="CheckPointPeticion.PortalesActivos"/>, función pura de la respuesta.
    /// </summary>
    public async Task<PortalDelGateway> PortalesDelGatewayAsync(CheckPointConexion conn,
        CheckPointSesion sesion, CancellationToken ct)
    {
        using var http = ClienteDeGestion(conn);
        var lectura = await PostAsync(http, sesion.Sid,
            CheckPointPeticion.ComandoDeLectura(sesion.EsCluster),
            CheckPointPeticion.LeerElGateway(conn.GatewayName!), conn, ct);
        // The portal state is derived entirely from this one read, with no further calls.
        return CheckPointPeticion.PortalesActivos(lectura);
    }

    // Si el texto no trae cabeceras PEM, se le ponen.
    private static string ComoPem(string texto) =>
        texto.Contains("-----BEGIN", StringComparison.Ordinal)
            ? texto
            : "-----BEGIN CERTIFICATE-----\n" + texto.Trim() + "\n-----END CERTIFICATE-----";

    // Sin sonda inyectada, el extremo se observa por TLS.
    public async Task<string?> HuellaServidaAsync(string host, int puerto, CancellationToken ct) =>
        (await (_sonda ?? new TlsServedEndpointObserver()).ObserveAsync(host, puerto, ct)).Sha256Thumbprint;

    /// <summary>
    /// Returns the leaf certificate bytes the endpoint actually serves, which is independent of the
    /// management API session.
    /// </summary>
    public async Task<byte[]?> CertificadoServidoAsync(string host, int puerto, CancellationToken ct) =>
        (await (_sonda ?? new TlsServedEndpointObserver()).ObserveAsync(host, puerto, ct)).HojaServida;

    /// <summary>
    /// The body is read before the status is checked so that the error text can be included in the
    /// thrown exception.
    /// </summary>
    private static async Task<JsonObject?> PostAsync(HttpClient http, string? sid, string comando,
        JsonObject cuerpo, CheckPointConexion conn, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, CheckPointPeticion.Ruta(comando, conn.Contexto))
            { Content = CheckPointPeticion.Contenido(cuerpo) };
        // Only login passes a null sid.
        if (sid is not null) req.Headers.Add("X-chkp-sid", sid);
        var resp = await http.SendAsync(req, ct);
        var texto = await resp.Content.ReadAsStringAsync(ct);
        // A success whose body is not a JSON object yields null, which callers treat as missing
        // fields.
        if (resp.IsSuccessStatusCode) return Parsear(texto);

        throw Traducir(resp.StatusCode, texto, comando, conn);
    }

    /// <summary>
    /// Unlike PostAsync, most failures return null here so that the caller can try the other object
    /// type.
    /// </summary>
    private static async Task<JsonObject?> TryPostAsync(HttpClient http, string? sid, string comando,
        JsonObject cuerpo, CheckPointConexion conn, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, CheckPointPeticion.Ruta(comando, conn.Contexto))
            { Content = CheckPointPeticion.Contenido(cuerpo) };
        // The header is always added; this helper is only called with the sid obtained at login.
        req.Headers.Add("X-chkp-sid", sid);
        var resp = await http.SendAsync(req, ct);
        var texto = await resp.Content.ReadAsStringAsync(ct);
        if (resp.IsSuccessStatusCode) return Parsear(texto);

        // Authorization errors still throw so that a bad credential is not mistaken for "not this
        // type".
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw Traducir(resp.StatusCode, texto, comando, conn);
        return null; // «no es de ese tipo» — no es un fallo
    }

    private static JsonObject? Parsear(string texto)
    {
        // A JSON array or scalar also yields null through the as cast, just like malformed text.
        try { return JsonNode.Parse(texto) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static TargetOperationFailedException Traducir(HttpStatusCode codigo, string cuerpo,
        string comando, CheckPointConexion conn)
    {
        var detalle = Recortar(cuerpo);

        // Only 4xx codes mark the equipment as having rejected the request; 5xx leaves the flag
        // false.
        var elEquipoLoRechazo = (int)codigo is >= 400 and < 500;

        // The failure class comes from both the status code and the body; any class not listed
        // falls into checkpoint-cert-rejected.
        return CheckPointPeticion.ClaseDeFallo((int)codigo, cuerpo) switch
        {
            "checkpoint-object-locked" => new TargetOperationFailedException(
                "checkpoint-object-locked",
                $"El objeto '{conn.GatewayName}' está bloqueado por otra sesión del API o de SmartConsole " +
                $"({comando}): {detalle}")
                { ElEquipoLoRechazo = elEquipoLoRechazo },

            "checkpoint-permission-denied" => new TargetOperationFailedException(
                "checkpoint-permission-denied",
                $"El API de gestión de '{conn.ManagementHost}' rechazó la credencial o el permiso para " +
                $"'{comando}': {detalle}")
                { ElEquipoLoRechazo = elEquipoLoRechazo },

            "checkpoint-management-not-ready" => new TargetOperationFailedException(
                "checkpoint-management-not-ready",
                $"La gestión de '{conn.ManagementHost}' todavía no está lista: sus procesos están arrancando y el API no " +
                $"atendió '{comando}' ({(int)codigo}). No se hizo nada; reintentá en unos minutos. El API dijo: {detalle}")
                { ElEquipoLoRechazo = elEquipoLoRechazo },

            _ => new TargetOperationFailedException(
                "checkpoint-cert-rejected",
                $"El API de gestión de '{conn.ManagementHost}' rechazó '{comando}' ({(int)codigo}): {detalle}")
                { ElEquipoLoRechazo = elEquipoLoRechazo },
        };
    }

    // Solo Exitosa concluye bien; Parcial y Fallida son fallo, y EnCurso se sigue sondeando hasta el límite.
    private static readonly TimeSpan IntervaloDeSondeo = TimeSpan.FromSeconds(5);
    /// <summary>
    /// With a 5-second interval, fifteen minutes allows roughly 180 polls.
    /// </summary>
    private static readonly TimeSpan EsperaMaximaDeTarea = TimeSpan.FromMinutes(15);

    private static async Task EsperarTareaAsync(HttpClient http, string sid, JsonObject? respuesta,
        CheckPointConexion conn, string comando, CancellationToken ct)
    {
        // Without a task id there is nothing to poll, so the method fails before entering the
        // loop.
        var taskId = respuesta?["task-id"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(taskId))
            throw new TargetOperationFailedException(
                "checkpoint-task-without-id",
                $"'{comando}' contra '{conn.ManagementHost}' no devolvió un task-id, así que no hay forma de " +
                "saber si terminó.");

        // The deadline is fixed once, so slow show-task replies also count toward the fifteen
        // minutes.
        var limite = DateTimeOffset.UtcNow + EsperaMaximaDeTarea;
        while (true)
        {
            JsonObject? consulta;
            try { consulta = await PostAsync(http, sid, "show-task", CheckPointPeticion.VerTarea(taskId), conn, ct); }
            catch (TargetOperationFailedException ex)
            {
                // Any failure reading the task is reported as a timeout whose message says the
                // command was accepted, keeping the original exception as the inner one.
                throw new TargetOperationFailedException(
                    "checkpoint-task-timeout",
                    $"'{comando}' contra '{conn.GatewayName}' entró, y no se pudo leer si terminó: {ex.Message}", ex);
            }

            // Only the first task's status is used; a missing array or status passes null into the
            // classifier.
            var estado = (consulta?["tasks"] as JsonArray)?.FirstOrDefault()?["status"]?.GetValue<string>();
            switch (CheckPointPeticion.Clasificar(estado))
            {
                case EstadoDeTarea.Exitosa:
                    return;
                case EstadoDeTarea.Parcial:
                    throw new TargetOperationFailedException(
                        "checkpoint-policy-partially-installed",
                        $"'{comando}' terminó como «{estado}» en '{conn.GatewayName}': entró en algunos " +
                        "miembros y no en todos.");
                case EstadoDeTarea.Fallida:
                    throw new TargetOperationFailedException(
                        "checkpoint-policy-install-failed",
                        $"'{comando}' terminó como «{estado ?? "(sin estado)"}» en '{conn.GatewayName}'.")
                        // «failed» es el resumen de una tarea que SÍ concluyó: repetirla no la vuelve exitosa.
                        { ElEquipoLoRechazo = string.Equals(estado?.Trim(), "failed", StringComparison.OrdinalIgnoreCase) };
                case EstadoDeTarea.EnCurso:
                    break;
            }
            // The deadline is checked after classification, so a task that finishes on the last
            // poll still succeeds.
            if (DateTimeOffset.UtcNow >= limite)
                throw new TargetOperationFailedException(
                    "checkpoint-task-timeout",
                    $"'{comando}' contra '{conn.GatewayName}' seguía en curso después de " +
                    $"{EsperaMaximaDeTarea.TotalMinutes:0} minutos.");
            // The delay honours the token, so cancellation ends the wait by throwing rather than
            // by returning.
            await Task.Delay(IntervaloDeSondeo, ct);
        }
    }

    /// <summary>
    /// Keeps error messages bounded: a 1,000-character body becomes its first 400 characters
    /// followed by an ellipsis.
    /// </summary>
    private static string Recortar(string texto) =>
        texto.Length > 400 ? texto[..400] + "…" : texto;
}
