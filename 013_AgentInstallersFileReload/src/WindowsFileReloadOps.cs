/*
 * Carries out the file-reload steps on a Windows target by running PowerShell scripts built by
 * PowerShellDeWindows through a remote executor, checking the exit code wherever a step must
 * succeed. Backup, restore and discard run one script per path, and restore ends by discarding the
 * backups as the shell backend does. The extra Mirar and Comprobar methods let a caller query
 * paths, a command or a service. The ops object owns its executor and disposes it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using System.Text;

namespace Agent.Installers.FileReload;

/// <summary>
/// Operaciones de archivos sobre un computador con Windows, por PowerShell sobre
/// WinRM, con los guiones de PowerShell de <see cref="PowerShellDeWindows"/>.
/// </summary>
public sealed class WindowsFileReloadOps : IFileReloadOps
{
    private readonly IRemoteExecutor _executor;

    public WindowsFileReloadOps(IRemoteExecutor executor)
    {
        _executor = executor;
    }

    /// <summary>
    /// Same computation as the shell backend, so thumbprints from both compare directly: null for
    /// an empty or whitespace download, otherwise 64 uppercase hex characters of SHA-256 over the
    /// DER bytes.
    /// </summary>
    public async Task<string?> ReadThumbprintAsync(string certPath, CancellationToken ct)
    {
        var pem = await _executor.DownloadTextAsync(certPath, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(pem))
        {
            return null;
        }

        using var certificado = X509Certificate2.CreateFromPem(pem);
        return Convert.ToHexString(SHA256.HashData(certificado.RawData));
    }

    /// <summary>
    /// Un guion de respaldo por archivo.
    /// </summary>
    public async Task BackupFilesAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        foreach (var path in paths)
        {
            // Stops at the first failing path; later paths get no backup.
            await ExigirAsync(
                    PowerShellDeWindows.Respaldar(path),
                    $"respaldar '{path}'",
                    ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Restricted writes go as UTF-8 bytes through a checked script labeled as writing the key;
    /// unrestricted ones are a plain upload with no script and no exit-code check here.
    /// </summary>
    public Task WriteFileAsync(string path, string content, bool restrictPermissions, CancellationToken ct) =>
        restrictPermissions
            ? ExigirAsync(PowerShellDeWindows.Escribir(path, Encoding.UTF8.GetBytes(content)), "escribir la llave", ct)
            : _executor.UploadTextAsync(path, content, restrictPermissions: false, ct);

    /// <summary>
    /// Vuelve cada archivo: con su copia vuelve la copia, sin ella se retira el que
    /// se acababa de escribir. Las copias se descartan al terminar, como en Linux.
    /// </summary>
    public async Task RestoreBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        // Materialized once because the paths are enumerated here and again by
        // DiscardBackupsAsync.
        var lista = paths as ICollection<string> ?? paths.ToList();
        foreach (var path in lista)
        {
            // A failing restore throws before the discard, leaving the backups in place.
            await ExigirAsync(PowerShellDeWindows.Restaurar(path, sinRespaldoSeBorra: true), $"restaurar '{path}'", ct)
                .ConfigureAwait(false);
        }
        await DiscardBackupsAsync(lista, ct).ConfigureAwait(false);
    }

    public async Task DiscardBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        foreach (var path in paths)
        {
            // Non-cancellation errors are swallowed and the exit code is ignored, so discarding is
            // best-effort while cancellation still propagates.
            try
            {
                await _executor.RunAsync(PowerShellDeWindows.Descartar(path), ct).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// The command is wrapped by ConCodigoDeSalida before it runs, here and for reload and probe
    /// alike.
    /// </summary>
    public Task RunConfigTestAsync(string command, CancellationToken ct) =>
        ExigirAsync(PowerShellDeWindows.ConCodigoDeSalida(command), "config test", ct);

    public Task RunReloadAsync(string command, CancellationToken ct) =>
        ExigirAsync(PowerShellDeWindows.ConCodigoDeSalida(command), "reload", ct);

    /// <summary>
    /// Unlike config test and reload, the probe result comes back unchecked.
    /// </summary>
    public Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct) =>
        _executor.RunAsync(PowerShellDeWindows.ConCodigoDeSalida(command), ct);

    public Task<string?> ReadTextAsync(string path, CancellationToken ct) =>
        _executor.DownloadTextAsync(path, ct);

    public async Task<bool> MirarElLugarAsync(IEnumerable<string> rutas, CancellationToken ct)
    {
        var result = await _executor.RunAsync(PowerShellDeWindows.Lugar(rutas), ct).ConfigureAwait(false);
        // Only the exit code is interpreted; the script's output is not read.
        return PowerShellDeWindows.InterpretarElLugar(result.ExitCode, false);
    }

    public async Task ComprobarComandoAsync(string comando, CancellationToken ct)
    {
        var result = await _executor.RunAsync(PowerShellDeWindows.ExisteElComando(comando), ct).ConfigureAwait(false);
        // Nothing is returned; whatever InterpretarElComando does with the exit code is the
        // method's only outcome.
        PowerShellDeWindows.InterpretarElComando(result.ExitCode);
    }

    /// <summary>
    /// Exige el servicio antes de moverle un archivo. Sin él el cambio quedaría puesto
    /// para siempre y nada lo recargaría, un éxito falso más cerca que un fallo limpio.
    /// </summary>
    public async Task ComprobarServicioAsync(string servicio, CancellationToken ct)
    {
        var result = await _executor.RunAsync(PowerShellDeWindows.ExisteElServicio(servicio), ct).ConfigureAwait(false);
        // Any nonzero exit counts as a missing service, and the message carries that exit code.
        if (result.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "winrm-apache-service-not-found",
                $"El servicio de Windows «{servicio}» no existe en ese Windows (salida {result.ExitCode}): " +
                "sin él no hay recarga. No se tocó nada.");
        }
    }

    /// <summary>
    /// Example: a backup of C:\x exiting with 1 throws "respaldar 'C:\x' command failed with exit
    /// code 1" under the code "command-failed".
    /// </summary>
    private async Task ExigirAsync(string guion, string que, CancellationToken ct)
    {
        var result = await _executor.RunAsync(guion, ct).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new TargetOperationFailedException("command-failed", $"{que} command failed with exit code {result.ExitCode}");
        }
    }

    /// <summary>
    /// Disposing the ops closes the executor it was given.
    /// </summary>
    public ValueTask DisposeAsync() => _executor.DisposeAsync();
}
