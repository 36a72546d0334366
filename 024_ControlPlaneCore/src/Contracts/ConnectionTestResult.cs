using System.Text.Json.Serialization;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Resultado de sondear si un sitio es alcanzable. Lleva las dos
/// conclusiones que el operador necesita además del sí/no: si el TLS
/// quedó <b>soportado</b> (y con qué versión) y si la
/// <b>disponibilidad</b> está publicada en ese sitio — porque un balanceo
/// que llega a los nodos sin disponibilidad no es un balanceo tolerante
/// de nada. Son <see langword="null"/> si no se llegó a saber — piden el
/// despliegue del sitio, y una máquina sin respuesta no lo sabe responder.
/// </summary>
/// <param name="FaltaElDespliegue">
/// El nodo no se pudo sondear porque todavía no está desplegado — no es que
/// falle. Distinguirlo es el único motivo de que esto no se deduzca del
/// <paramref name="Message"/>.
/// </param>
/// <param name="EndpointPruebaOperativa">
/// La prueba operativa (la sesión con el servidor) pasó y lo que falló es el endpoint TLS del sitio,
/// que <paramref name="Message"/> dice. <see langword="null"/> cuando no se distingue.
/// </param>
public sealed record ConnectionTestResult(
    bool Ok,
    string Message,
    bool? Supported = null,
    bool? FaltaElDespliegue = null,
    string? TlsVersion = null,
    bool? EndpointPruebaOperativa = null)
{
    /// <summary>
    /// La excepción cruda de lo que falló, si la hubo, sin perderla al decirla en
    /// la interfaz. Lleva <c>[JsonIgnore]</c> para que no viaje al serializar.
    /// </summary>
    [JsonIgnore]
    public Exception? Causa { get; init; }
}
