namespace Agent.Installers.VMware;

/// <summary>
/// El reemplazo por SSH en el appliance (<see cref="VCenterOps"/>): área de trabajo, archivos y
/// <c>certificate-manager</c>. Quien la abre la cierra: la sesión remota vive con ella.
/// </summary>
public interface IVCenterOps : IAsyncDisposable
{
    Task PrepararAsync(string directorio, CancellationToken ct);

    Task EscribirAsync(string ruta, string contenido, bool restringido, CancellationToken ct);

    /// <summary>Corre <c>certificate-manager</c> con las respuestas por su entrada y devuelve toda su salida.</summary>
    Task<string> ReemplazarCertificadoAsync(IReadOnlyList<string> respuestas, CancellationToken ct);

    Task LimpiarAsync(string directorio, CancellationToken ct);
}
