namespace ControlPlane.Core.Contracts;

/// <summary>
/// Un dominio que no se pudo validar.
/// </summary>
public sealed class DominioSinValidarException(string nombre, string message) : Exception(message)
{
    /// <summary>El dominio que no se pudo validar.</summary>
    public string Nombre { get; } = nombre;
}
