using ControlPlane.Core.Contracts;

namespace Agent.Installers.Tomcat;

/// <summary>
/// Lo que el instalador necesita hacer una vez decidido el keystore.
/// </summary>
public interface ITomcatKeystoreOps : IAsyncDisposable
{
    /// <summary>
    /// Runs before WriteFileAsync, so the previous keystore can be put back with
    /// RestoreBackupAsync.
    /// </summary>
    Task BackupFileAsync(string path, CancellationToken ct);

    /// <summary>
    /// Comprueba el lugar del keystore antes de tocarlo; que el archivo aún no exista se admite.
    /// </summary>
    Task ComprobarElLugarAsync(string path, CancellationToken ct);

    Task WriteFileAsync(string path, byte[] content, CancellationToken ct);

    Task RestoreBackupAsync(string path, CancellationToken ct);

    /// <summary>
    /// Ends the backup once it is no longer needed. The Windows implementation ignores any failure
    /// here except cancellation.
    /// </summary>
    Task DiscardBackupAsync(string path, CancellationToken ct);

    /// <summary>Ejecuta el comando de recarga y exige código de salida 0.</summary>
    Task RunReloadAsync(string command, CancellationToken ct);

    /// <summary>
    /// Ejecuta una sonda y devuelve su resultado. A diferencia de <see cref="RunReloadAsync"/>,
    /// no exige código 0: aquí las respuestas distintas de cero también son respuestas.
    /// </summary>
    Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct);
}

/// <summary>
/// Abre las operaciones del keystore.
/// </summary>
public interface ITomcatKeystoreOpsFactory
{
    /// <summary>
    /// The caller owns the returned operations and must dispose them; the Windows implementation
    /// disposes its executor then.
    /// </summary>
    Task<ITomcatKeystoreOps> OpenAsync(TomcatConnection connection, CancellationToken ct);

    /// <summary>
    /// El thumbprint del certificado que sirve el host en ese puerto.
    /// </summary>
    Task<string> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
