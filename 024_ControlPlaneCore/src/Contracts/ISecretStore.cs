namespace ControlPlane.Core.Contracts;

/// <summary>
/// Dónde viven los secretos de configuración que el operador escribe: la llave de la CA, las credenciales del destino, el token del agente.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// El secreto que corresponde a una referencia guardada en la fila.
    /// </summary>
    Task<string> ResolveAsync(string secretRef, CancellationToken ct);

    /// <summary>
    /// Guarda el valor bajo el nombre lógico del campo y devuelve la referencia que queda escrita en la fila.
    /// </summary>
    Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct);

    /// <summary>
    /// Guarda el valor bajo el nombre dado, sin generar uno.
    /// </summary>
    Task PutNamedAsync(string name, string value, CancellationToken ct);

    /// <summary>
    /// Elimina el secreto bajo ese nombre, para cuando su fila se borra.
    /// </summary>
    Task ForgetNamedAsync(string name, CancellationToken ct);

    /// <summary>
    /// Olvida un valor por su referencia completa. El vault que no lo admite lo rechaza.
    /// </summary>
    Task ForgetReferenceAsync(string secretRef, CancellationToken ct) =>
        throw new NotSupportedException("Este vault no olvida referencias aleatorias.");
}
