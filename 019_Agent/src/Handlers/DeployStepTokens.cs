using ControlPlane.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace Agent.Handlers;

/// <summary>
/// Vocabulario canónico de tokens: el detalle es de máquina, en ASCII. Cada
/// constante de acá es un token terminal que el runbook documenta uno por uno
/// para cada runner; agregar una causa nueva sin su entrada en el runbook deja
/// un token indocumentado que el operador no encuentra.
/// </summary>
public static class DeployStepTokens
{
    /// <summary>Lo que entregó el endpoint no es la llave que se generó.</summary>
    public const string HuellaServidaDistinta = "served-thumbprint-mismatch";
    /// <summary>
    /// This token is terminal and has no suffix or fields; it is documented in the runbook like
    /// every other constant here.
    /// </summary>
    public const string SinRespuestaTls = "no-tls-response";

    /// <summary>
    /// El estado capturado antes no se pudo aplicar o no coincide
    /// (ejemplo: un sitio live sin aplicación default, porque el runner solo
    /// guarda y restaura la ruta /).
    /// </summary>
    public const string EstadoRestauradoDistinto = "restored-state-does-not-match-pre-install";

    /// <summary>La verificación se hizo contra el host de gestión, no contra el sitio directo.</summary>
    public const string VerificadoContraElServidor = "verified-via-management-host";
    /// <summary>
    /// This is a separate token from the plain management-host one, so the operator can tell that
    /// the site itself was never reached.
    /// </summary>
    public const string VerificadoContraElServidorSinConexion = "verified-via-host-site-unreached";

    /// <summary>El certificado sí coincide, pero lo tiene un sitio cuyo
    /// nombre NO es el del sitio confirmado.</summary>
    public const string VerificadoEnElServidorConOtroNombre = "verified-on-server-name-differs";

    /// <summary>El checkpoint encontró un HTTPS escuchando, pero no
    /// entregó TLS (un proxy inverso detrás de 443). No es "apagado" ni "caído":
    /// el endpoint está y responde, lo que falla es el handshake.</summary>
    public const string CheckpointSinTlsServido = "checkpoint-endpoint-not-serving-tls";
    
    /// <summary>El endpoint del checkpoint no respondió.</summary>
    public const string CheckpointSinRespuesta = "checkpoint-endpoint-silent";

    /// <summary>El endpoint entregó solo el certificado hoja, sin la cadena
    /// intermedia.</summary>
    public const string ServidaSoloLaHoja = "served-chain-leaf-only";

    /// <summary>
    /// Arma el token terminal con el sufijo de reintentos
    /// ("<base>-after-N-retries"), conservando los campos que siguen al '='.
    /// </summary>
    public static string ConReintentos(string token, int reintentos)
    {
        ArgumentNullException.ThrowIfNull(token);
        // Zero or negative retry counts add no suffix, so a step that succeeded on its first
        // attempt keeps its bare token.
        if (reintentos <= 0) return token;

        // Only the first '=' splits the token, so any later '=' stays inside the fields and is
        // carried through unchanged.
        var igual = token.IndexOf('=', StringComparison.Ordinal);
        var principal = igual < 0 ? token : token[..igual];
        // The fields keep their leading '=', so "served-thumbprint-mismatch=x" with 2 retries
        // becomes "served-thumbprint-mismatch-after-2-retries=x".
        var campos = igual < 0 ? string.Empty : token[igual..];
        // The suffix goes between the base and the fields, never after the fields, so a reader
        // that splits on '=' still gets the same fields.
        var conReintentos = $"{principal}-after-{reintentos}-retries{campos}";

        // Si el token con sufijo ya no tiene la forma válida, se devuelve el original.
        return AgentStepDetailShape.EsToken(conReintentos) ? conReintentos : token;
    }
}
