namespace ControlPlane.Core.Security;

/// <summary>
/// La dirección y el puerto no aceptaron la conexión TCP dentro del
/// plazo.
/// </summary>
public sealed class PlazoDeConexionVencidoException(
    string direccion, int puerto, TimeSpan plazo)
    : TimeoutException(
        $"'{direccion}:{puerto}' no aceptó la conexión TCP en " +
        $"{plazo.TotalSeconds:0.#} s.")
{
}
