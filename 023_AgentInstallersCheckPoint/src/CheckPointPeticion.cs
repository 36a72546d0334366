using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Http;

namespace Agent.Installers.CheckPoint;

/// <summary>
/// Los cuerpos y rutas de la Management API (<c>POST web_api/&lt;comando&gt;</c>, JSON) y la lectura de
/// sus respuestas: qué falla es cada error, cómo terminó una tarea y qué portales tiene el gateway.
/// </summary>
public static class CheckPointPeticion
{
    /// <summary>El cuerpo del <c>login</c>: la API Key si la hay; si no, usuario y contraseña.</summary>
    public static JsonObject Login(CheckPointCredencial credencial)
    {
        if (!string.IsNullOrWhiteSpace(credencial.ApiKey))
            return new JsonObject { ["api-key"] = credencial.ApiKey };
        if (!string.IsNullOrWhiteSpace(credencial.Usuario) && !string.IsNullOrEmpty(credencial.Contrasena))
            return new JsonObject { ["user"] = credencial.Usuario, ["password"] = credencial.Contrasena };
        throw new TargetOperationFailedException(
            TargetFailureTokens.CheckPointSinCredencial,
            "La conexión de Check Point no tiene API Key ni usuario y contraseña con los que entrar al API de gestión.");
    }

    /// <summary>La lectura del objeto con lo que dice de su certificado (el portal de la plataforma).</summary>
    public static JsonObject LeerCertificado(string gateway) => new() { ["name"] = gateway };

    /// <summary>La lectura del objeto entero, con las hojas y los ajustes de cada portal.</summary>
    public static JsonObject LeerElGateway(string gateway) => new() { ["name"] = gateway, ["details-level"] = "full" };

    public static string ComandoDeLectura(bool EsCluster) => EsCluster ? "show-simple-cluster" : "show-simple-gateway";

    public static string ComandoDeEscritura(bool EsCluster) => EsCluster ? "set-simple-cluster" : "set-simple-gateway";

    /// <summary>
    /// El PKCS#12 al portal que elige el uso: <c>UserCheck</c> va al portal de UserCheck; cualquier otro
    /// (Mobile Access / Platform Portal) al de la plataforma. El API pide el p12 y su contraseña en base64.
    /// </summary>
    public static JsonObject EscribirCertificado(string gateway, byte[] p12, string contrasena, string? uso) => new()
    {
        ["name"] = gateway,
        [Portal(uso)] = new JsonObject
        {
            ["certificate-settings"] = new JsonObject
            {
                ["base64-certificate"] = Convert.ToBase64String(p12),
                ["base64-password"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(contrasena)),
            },
        },
    };

    private static string Portal(string? uso) =>
        string.Equals(uso?.Trim(), "UserCheck", StringComparison.OrdinalIgnoreCase)
            ? "usercheck-portal-settings"
            : "platform-portal-settings";

    /// <summary>El paquete, solo la capa de acceso, y el gateway como único destino si se conoce.</summary>
    public static JsonObject InstalarPolitica(string paquete, string? gateway)
    {
        var cuerpo = new JsonObject { ["policy-package"] = paquete, ["access"] = true, ["threat-prevention"] = false };
        if (!string.IsNullOrWhiteSpace(gateway))
            cuerpo["targets"] = new JsonArray(gateway);
        return cuerpo;
    }

    public static JsonObject VerTarea(string taskId) => new() { ["task-id"] = taskId };

    /// <summary><c>web_api/&lt;comando&gt;</c>, o bajo el contexto de Smart-1 Cloud si la conexión lo tiene.</summary>
    public static string Ruta(string comando, string? contexto) =>
        string.IsNullOrWhiteSpace(contexto)
            ? "web_api/" + comando
            : contexto.Trim().Trim('/') + "/web_api/" + comando;

    public static HttpContent Contenido(JsonObject cuerpo) => CuerpoJson.De(cuerpo);

    /// <summary>
    /// La clase de un error del API por su estado y el <c>code</c>/<c>message</c> de su cuerpo: objeto
    /// bloqueado por otra sesión, credencial o permiso, gestión que todavía arranca, o rechazo.
    /// </summary>
    public static string ClaseDeFallo(int estado, string cuerpo)
    {
        var (codigo, mensaje) = CodigoYMensaje(cuerpo);
        if (codigo.Contains("locked", StringComparison.OrdinalIgnoreCase)
            || mensaje.Contains("locked", StringComparison.OrdinalIgnoreCase))
            return TargetFailureTokens.CheckPointObjetoBloqueado;
        if (estado is 401 or 403
            || codigo is "err_login_failed" or "generic_err_invalid_sid" or "generic_err_wrong_session_id"
                or "generic_err_forbidden" or "generic_err_no_permission")
            return TargetFailureTokens.PermisosDeCheckPointInsuficientes;
        if (estado is 502 or 503 or 504
            || mensaje.Contains("not ready", StringComparison.OrdinalIgnoreCase))
            return TargetFailureTokens.GestionDeCheckPointNoLista;
        return TargetFailureTokens.CheckPointRechazoElCertificado;
    }

    private static (string Codigo, string Mensaje) CodigoYMensaje(string cuerpo)
    {
        try
        {
            var json = JsonNode.Parse(cuerpo) as JsonObject;
            return (Texto(json?["code"]), Texto(json?["message"]));
        }
        catch (JsonException) { return ("", cuerpo ?? ""); }
    }

    private static string Texto(JsonNode? nodo) =>
        nodo is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// <c>succeeded</c> (con o sin avisos) es éxito; <c>partially succeeded</c>, parcial; <c>in progress</c>,
    /// en curso; <c>failed</c>, la falta de estado o uno desconocido, fallida.
    /// </summary>
    public static EstadoDeTarea Clasificar(string? estado) => estado?.Trim().ToLowerInvariant() switch
    {
        "in progress" => EstadoDeTarea.EnCurso,
        "partially succeeded" => EstadoDeTarea.Parcial,
        { } s when s.StartsWith("succeeded", StringComparison.Ordinal) => EstadoDeTarea.Exitosa,
        _ => EstadoDeTarea.Fallida,
    };

    /// <summary>
    /// Los portales activos según el objeto del gateway: Mobile Access (<c>mobile-access</c>), el portal
    /// cautivo de Identity Awareness (<c>identity-awareness-settings.browser-based-authentication</c>) y
    /// UserCheck (<c>usercheck-portal-settings.enabled</c>). Sin objeto, ninguno.
    /// </summary>
    public static PortalDelGateway PortalesActivos(JsonObject? gateway)
    {
        var portales = PortalDelGateway.Ninguno;
        if (Verdadero(gateway?["mobile-access"]))
            portales |= PortalDelGateway.MobileAccess;
        if (Verdadero(gateway?["identity-awareness"])
            && Verdadero(gateway?["identity-awareness-settings"]?["browser-based-authentication"]))
            portales |= PortalDelGateway.PortalCautivo;
        if (Verdadero(gateway?["usercheck-portal-settings"]?["enabled"]))
            portales |= PortalDelGateway.UserCheck;
        return portales;
    }

    private static bool Verdadero(JsonNode? nodo) =>
        nodo is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}
