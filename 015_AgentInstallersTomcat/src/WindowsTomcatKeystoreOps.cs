/*
 * Implements the keystore operations for a Windows host by building PowerShell scripts with
 * PowerShellDeWindows and running them through the remote executor. Backup, write, restore and
 * reload go through ExigirAsync, so a nonzero exit code throws. Probes return the raw result to
 * the caller. Discarding the backup swallows any failure except cancellation. The instance owns
 * the executor it receives and disposes it.
 */
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Tomcat;

/// <summary>
/// Operaciones sobre la máquina con Windows, por el <see cref="IRemoteExecutor"/>.
/// </summary>
public sealed class WindowsTomcatKeystoreOps : ITomcatKeystoreOps
{
    private IRemoteExecutor ejecutor;

    public WindowsTomcatKeystoreOps(IRemoteExecutor executor)
    {
        ejecutor = executor;
    }

    public Task BackupFileAsync(string path, CancellationToken ct)
        => ExigirAsync(PowerShellDeWindows.Respaldar(path), "respaldar el keystore", ct);

    public async Task ComprobarElLugarAsync(string path, CancellationToken ct)
    {
        RemoteCommandResult respuesta = await ejecutor.RunAsync(PowerShellDeWindows.Lugar([path]), ct);
        // Only the exit code is passed on, so the check's verdict comes from the code alone; the
        // command's output is not read.
        PowerShellDeWindows.InterpretarElLugar(respuesta.ExitCode, true);
    }

    public Task WriteFileAsync(string path, byte[] content, CancellationToken ct)
        => ExigirAsync(PowerShellDeWindows.Escribir(path, content), "escribir el keystore", ct);

    public Task RestoreBackupAsync(string path, CancellationToken ct)
        => ExigirAsync(PowerShellDeWindows.Restaurar(path, false),
            "restaurar el keystore", ct);

    public async Task DiscardBackupAsync(string path, CancellationToken ct)
    {
        // Limpieza al final de la renovación: que falle no debe echar abajo un éxito.
        try
        {
            // The filter lets OperationCanceledException escape, so cancellation still stops the
            // caller.
            await ejecutor.RunAsync(PowerShellDeWindows.Descartar(path), ct);
        }
        catch (Exception falla) when (falla is not OperationCanceledException)
        {
            // Inocua: el respaldo solo estorba.
        }
    }

    public Task RunReloadAsync(string command, CancellationToken ct)
        => ExigirAsync(PowerShellDeWindows.ConCodigoDeSalida(command), "reload", ct);

    public Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct)
        => ejecutor.RunAsync(PowerShellDeWindows.ConCodigoDeSalida(command), ct);

    /// <summary>
    /// Not declared on ITomcatKeystoreOps, so only callers holding the concrete type can reach it.
    /// </summary>
    public async Task ComprobarComandoAsync(string comando, CancellationToken ct)
    {
        RemoteCommandResult respuesta = await ejecutor.RunAsync(PowerShellDeWindows.ExisteElComando(comando), ct);
        PowerShellDeWindows.InterpretarElComando(respuesta.ExitCode);
    }

    /// <summary>
    /// The que text labels the error. For example, exit code 2 while writing gives "escribir el
    /// keystore: el comando terminó con código 2".
    /// </summary>
    private async Task ExigirAsync(string guion, string que, CancellationToken ct)
    {
        RemoteCommandResult respuesta = await ejecutor.RunAsync(guion, ct);
        if (respuesta.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "command-failed",
                $"{que}: el comando terminó con código {respuesta.ExitCode}",
                null);
        }
    }

    /// <summary>
    /// Disposes the executor passed to the constructor, so it must not be shared with code that
    /// outlives this instance.
    /// </summary>
    public ValueTask DisposeAsync() => ejecutor.DisposeAsync();
}
