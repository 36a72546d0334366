namespace Agent.Installers.Iis;

/// <summary>
/// Abre la operación de IIS que corresponde a la conexión del cliente, local o remota.
/// </summary>
public interface IIisOpsFactory
{
    /// <summary>
    /// Abre las operaciones de IIS para esa conexión.
    /// </summary>
    Task<IIisOps?> OpenAsync(IisConnection connection, CancellationToken ct);

    /// <summary>
    /// El certificado que hoy sirve el destino en ese host y puerto.
    /// </summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
