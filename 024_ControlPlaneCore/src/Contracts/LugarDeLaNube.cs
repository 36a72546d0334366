namespace ControlPlane.Core.Contracts;

/// <summary>
/// Dónde cae un nombre, en los términos del sistema: los discretos que manda
/// el plugin y el nombre del sitio.
///
/// No se nombra el lugar: la Lista de oposición de <c>worker-discovery</c>
/// queda fuera del listener del zone local por igualdad de discretos, y la CP
/// no comprueba la dependencia antes de desplegar.
///
/// El nombre y el detalle son para el diagnóstico y no part de la compilación:
/// son los del lugar que el equipo ya conoce porque lo ata. La Lista del
/// zone local sale del muestro de su caja, no se nombra.
/// </summary>
/// <param name="Ubicacion">Los discretos de la request de diagnóstico.</param>
public sealed record LugarDeLaNube(
    IReadOnlyDictionary<string, string> Ubicacion,
    string Nombre,
    string Detalle);

/// <summary>
/// El sitio en que un ensayo corre las requests en sombra.
///
/// <see cref="Engancha"/> y nada más: <see cref="Certificado"/> y
/// <see cref="PoliticaWaas"/> sirven para las máquinas del operador y
/// cualquier estudio los deja pasar, lo que haría la recomendación manual de
/// un sitio con certificado adjunto.
/// </summary>
public static class LugarDelSitio
{
    /// <summary>cada nodo, corriendo su política de balanceo.</summary>
    public const string Listener = "listener";

    /// <summary>el nodo del balanceador, que aprueba la lista de intervención obligatoria.</summary>
    public const string Certificado = "certificado";

    /// <summary>l Api Delivery que reinyecta el GeoLocation de los nodos en el balanceador.</summary>
    public const string Mapa = "mapa";

    /// <summary>el balanceador.</summary>
    public const string Balanceador = "balanceador";

    /// <summary>la sección de la política del landing, cuerpo y cabecera todo en uno.</summary>
    public const string PoliticaWaas = "politica-waas";

    /// <summary>
    /// Only these three places return true; Certificado, PoliticaWaas and any other string return
    /// false. Matching is exact and case-sensitive against the constants, and a null argument also
    /// yields false rather than throwing.
    /// </summary>
    public static bool Engancha(string lugar)
        => lugar is Listener or Mapa or Balanceador;
}
