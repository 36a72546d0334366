using ControlPlane.Core.Contracts;

namespace Agent.Installers.Tomcat;

/// <summary>
/// Las superficies mediadas por un contendor donde se despliega Tomcat (Docker o K8s) vistas desde el
/// host de ejecución: el keystore, su respaldo y el archivo a medio escribir viven DENTRO del
/// contenedor, no en este proceso. La ventana de la llave queda siempre en la vista propia del host
/// donde se ejecuta: <see cref="ComprobarElLugarAsync"/> no camina rutas de la vista del destino.
/// </summary>
public sealed class KeystoreEnElContenedor : ITomcatKeystoreOps
{
    /// <summary>Sustrato de la vista del host.</summary>
    private readonly ITomcatKeystoreOps host;

    /// <summary>Sondas de archivo y de directorio de la vista del contenedor.</summary>
    private readonly ArchivosDelContenedor archivos;

    /// <summary>
    /// Probes and commands run through the host's shell; the container is reached only through the
    /// probe delegate handed to ArchivosDelContenedor.
    /// </summary>
    public KeystoreEnElContenedor(ITomcatKeystoreOps host, string contenedor)
    {
        this.host = host;
        archivos = new ArchivosDelContenedor(contenedor, host.RunProbeAsync);
    }

    public Task<bool> LoLeeTomcatAsync(
        string path,
        CancellationToken ct) =>
        archivos.LoLeeElProductoAsync(path, ct);

    public Task BackupFileAsync(string path, CancellationToken ct) =>
        archivos.RespaldarAsync(path, ct);

    public Task ComprobarElLugarAsync(string path, CancellationToken ct) =>

        // Los archivos cruzan el ancla del contenedor; la ventana de la llave se verifica en la vista
        // del host, donde se ejecuta este proceso.
        Task.CompletedTask;

    /// <summary>
    /// The content reaches the host first through the host substrate's writer, and
    /// ArchivosDelContenedor moves it into the container from the host-side path it supplies.
    /// </summary>
    public Task WriteFileAsync(string path, byte[] content, CancellationToken ct) =>
        archivos.EscribirAsync(
            path,
            (enElHost, c) => host.WriteFileAsync(enElHost, content, c),
            restringido: true,
            ct);

    public Task RestoreBackupAsync(string path, CancellationToken ct) =>
        archivos.RestaurarAsync(path, sinRespaldoSeBorra: false, ct);

    /// <summary>
    /// Wiping the backup is hygiene: any failure except cancellation is swallowed so the batch is
    /// not interrupted.
    /// </summary>
    public async Task DiscardBackupAsync(string path, CancellationToken ct)
    {
        try { await archivos.DescartarAsync(path, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    public Task RunReloadAsync(string command, CancellationToken ct) =>
        host.RunReloadAsync(command, ct);

    public Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct) =>
        host.RunProbeAsync(command, ct);

    /// <summary>
    /// Disposing this wrapper also disposes the host substrate, so the caller must not keep using
    /// the host after disposal.
    /// </summary>
    public ValueTask DisposeAsync() => host.DisposeAsync();
}
