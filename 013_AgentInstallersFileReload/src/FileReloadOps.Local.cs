using System.Diagnostics;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.FileReload;

/// <summary>
/// El backend de este mismo computador: los mismos comandos de <c>sh</c> que
/// <see cref="RemoteFileReloadOps"/> manda por SSH, corridos con <c>/bin/sh -c</c>, y los archivos
/// leídos y escritos directamente. Así el respaldo, la restauración y el descarte son los mismos en
/// los dos modos.
/// </summary>
public sealed class FileReloadOps : IFileReloadOps
{
    private readonly RemoteFileReloadOps _shell = new(new ShellLocal());

    public Task<string?> ReadThumbprintAsync(string certPath, CancellationToken ct) => _shell.ReadThumbprintAsync(certPath, ct);

    public Task BackupFilesAsync(IEnumerable<string> paths, CancellationToken ct) => _shell.BackupFilesAsync(paths, ct);

    public Task WriteFileAsync(string path, string content, bool restrictPermissions, CancellationToken ct) =>
        _shell.WriteFileAsync(path, content, restrictPermissions, ct);

    public Task RestoreBackupsAsync(IEnumerable<string> paths, CancellationToken ct) => _shell.RestoreBackupsAsync(paths, ct);

    public Task DiscardBackupsAsync(IEnumerable<string> paths, CancellationToken ct) => _shell.DiscardBackupsAsync(paths, ct);

    public Task RunConfigTestAsync(string command, CancellationToken ct) => _shell.RunConfigTestAsync(command, ct);

    public Task RunReloadAsync(string command, CancellationToken ct) => _shell.RunReloadAsync(command, ct);

    public Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct) => _shell.RunProbeAsync(command, ct);

    public Task<string?> ReadTextAsync(string path, CancellationToken ct) => _shell.ReadTextAsync(path, ct);

    public ValueTask DisposeAsync() => _shell.DisposeAsync();

    /// <summary>El shell de este computador, con la forma del ejecutor remoto.</summary>
    private sealed class ShellLocal : IRemoteExecutor
    {
        public async Task<RemoteCommandResult> RunAsync(string command, CancellationToken ct)
        {
            var psi = new ProcessStartInfo("/bin/sh")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(command);

            using var p = Process.Start(psi)
                ?? throw new TargetOperationFailedException("command-could-not-start", $"no se pudo iniciar: {command}");
            // A cancelled run kills the command, so it does not keep running unsupervised.
            using var alCancelar = ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch { /* best effort */ } });
            p.StandardInput.Close();
            // Both pipes are drained together, so a chatty command cannot block on a full one.
            var salida = p.StandardOutput.ReadToEndAsync(ct);
            var error = p.StandardError.ReadToEndAsync(ct);
            await Task.WhenAll(salida, error).ConfigureAwait(false);
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            return new RemoteCommandResult(p.ExitCode, await salida, await error);
        }

        /// <summary>
        /// Como el <c>install -m 0600/0644</c> del remoto: un archivo nuevo al lado, con el modo puesto antes
        /// del contenido, que reemplaza al anterior de una vez.
        /// </summary>
        public async Task UploadTextAsync(string path, string content, bool restrictPermissions, CancellationToken ct)
        {
            var temporal = path + ".clmnew";
            try
            {
                await using (var fs = VaultFileSecurity.CreateRestricted(temporal))
                await using (var escritor = new StreamWriter(fs))
                    await escritor.WriteAsync(content.AsMemory(), ct).ConfigureAwait(false);
                if (!restrictPermissions && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temporal, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
                File.Move(temporal, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                File.Delete(temporal);
                throw new TargetOperationFailedException("local-write-failed", $"No se pudo escribir '{path}': {ex.Message}", ex);
            }
        }

        /// <summary>Como el <c>cat</c> del remoto: <c>null</c> si no es un archivo.</summary>
        public async Task<string?> DownloadTextAsync(string path, CancellationToken ct) =>
            File.Exists(path) ? await File.ReadAllTextAsync(path, ct).ConfigureAwait(false) : null;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
