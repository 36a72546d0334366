/*
 * Runs the file-reload steps on a target through a remote shell executor, turning each backup,
 * restore and discard step into one POSIX shell command per path; the two factories below choose
 * which operations backend to open. Backups sit beside each file with a ".clmbak" suffix.
 * BackupFilesAsync records whether the file existed, RestoreBackupsAsync uses that record to copy
 * old contents back or delete a new file, and restore ends by wiping and deleting the backups.
 * Every path is single-quoted before it enters a command, and the ops object owns its executor.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

public sealed class RemoteFileReloadOps : IFileReloadOps
{
    private readonly IRemoteExecutor _executor;

    public RemoteFileReloadOps(IRemoteExecutor executor)
    {
        _executor = executor;
    }

    /// <summary>
    /// Returns null when the download is null, empty or whitespace; otherwise the hex SHA-256 of
    /// the certificate's DER bytes, 64 uppercase characters, the same form the Windows backend
    /// computes.
    /// </summary>
    public async Task<string?> ReadThumbprintAsync(string certPath, CancellationToken ct)
    {
        var pem = await _executor.DownloadTextAsync(certPath, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(pem))
        {
            return null;
        }

        using var certificate = X509Certificate2.CreateFromPem(pem);
        return Convert.ToHexString(SHA256.HashData(certificate.RawData));
    }

    public async Task BackupFilesAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        foreach (var path in paths)
        {
            var original = Quote(path);
            var backup = Quote(path + ".clmbak");
            // With no original, any leftover backup is removed so a later restore sees no backup
            // and treats the file as new; install -m 600 leaves the copy readable only by its
            // owner.
            var command = $"if [ -e {original} ]; then install -m 600 {original} {backup}; else rm -f {backup}; fi";
            // A nonzero exit throws and ends the loop, so paths after a failing one get no backup.
            await RunOrThrowAsync(command, $"respaldar '{path}'", ct).ConfigureAwait(false);
        }
    }

    public Task WriteFileAsync(string path, string content, bool restrictPermissions, CancellationToken ct) =>
        _executor.UploadTextAsync(path, content, restrictPermissions, ct);

    public async Task RestoreBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        // The paths are enumerated twice, here and by DiscardBackupsAsync, so a lazy sequence is
        // materialized once.
        var resolved = paths as ICollection<string> ?? paths.ToList();
        foreach (var path in resolved)
        {
            var original = Quote(path);
            var backup = Quote(path + ".clmbak");
            // A backup means copy its contents back, keeping the existing file's mode and owner.
            // No backup but a file means the file was new, so it is deleted. With neither,
            // nothing runs.
            var command =
                $"if [ -e {backup} ]; then cp {backup} {original}; " +
                $"elif [ -e {original} ]; then rm -f {original}; fi";
            // A failure throws before the discard, so the backups stay on disk.
            await RunOrThrowAsync(command, $"restaurar '{path}'", ct).ConfigureAwait(false);
        }
        await DiscardBackupsAsync(resolved, ct).ConfigureAwait(false);
    }

    public async Task DiscardBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        foreach (var path in paths)
        {
            var backup = Quote(path + ".clmbak");
            // Errors other than cancellation are swallowed and the exit code is not checked, so
            // one path's failure neither stops the others nor fails the caller.
            try
            {
                // Un solo comando remoto: sobrescribe el backup con ceros antes de
                // borrarlo, para que su contenido no quede en el disco.
                await _executor.RunAsync(
                    $"if [ -f {backup} ]; then dd if=/dev/zero of={backup} bs=1 count=$(wc -c < {backup}) conv=notrunc " +
                    $"2>/dev/null; sync; rm -f {backup}; fi",
                    ct).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// The probe result comes back with its exit code unchecked, for the caller to judge.
    /// </summary>
    public Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct) =>
        _executor.RunAsync(command, ct);

    public Task<string?> ReadTextAsync(string path, CancellationToken ct) =>
        _executor.DownloadTextAsync(path, ct);

    public Task RunConfigTestAsync(string command, CancellationToken ct) =>
        RunOrThrowAsync(command, "config test", ct);

    public Task RunReloadAsync(string command, CancellationToken ct) =>
        RunOrThrowAsync(command, "reload", ct);

    /// <summary>
    /// Example: exit code 2 from the reload command throws "reload command failed with exit code 2"
    /// under the code "command-failed".
    /// </summary>
    private async Task RunOrThrowAsync(string command, string what, CancellationToken ct)
    {
        var result = await _executor.RunAsync(command, ct).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new TargetOperationFailedException("command-failed", $"{what} command failed with exit code {result.ExitCode}");
        }
    }

    /// <summary>
    /// Each embedded quote closes the string, adds an escaped quote and reopens it, so a'b becomes
    /// 'a'\''b' and the shell sees one literal word.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Disposing the ops closes the executor it was given.
    /// </summary>
    public ValueTask DisposeAsync() => _executor.DisposeAsync();
}

public sealed class LocalFileReloadOpsFactory : IFileReloadOpsFactory
{
    /// <summary>
    /// Ignores the connection and returns a FileReloadOps without connecting anything.
    /// </summary>
    public Task<IFileReloadOps> OpenAsync(FileReloadConnection connection, CancellationToken ct) =>
        Task.FromResult<IFileReloadOps>(new FileReloadOps());

    public Task<string> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ControlPlane.Core.Security.ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}

/// <summary>
/// Opens the operations backend the target is managed by: the plain local tool calls
/// for this computer, the remote shell over SSH, or PowerShell over WinRM for a
/// Windows server (which has no openssl/apachectl).
/// </summary>
public sealed class FileReloadOpsFactory : IFileReloadOpsFactory
{
    private readonly IRemoteExecutorFactory _remote;
    private readonly IWsManExecutorFactory _wsman;

    public FileReloadOpsFactory(IRemoteExecutorFactory remote, IWsManExecutorFactory wsman)
    {
        _remote = remote;
        _wsman = wsman;
    }

    /// <summary>
    /// Only the WinRm and remote-shell branches open a connection, each using the endpoint the
    /// connection converts itself into for that mode.
    /// </summary>
    public async Task<IFileReloadOps> OpenAsync(FileReloadConnection connection, CancellationToken ct)
    {
        // Any mode other than Local or WinRm falls through to the remote shell.
        return connection.ResolvedExecutionMode switch
        {
            ModoDeEjecucion.Local => new FileReloadOps(),
            ModoDeEjecucion.WinRm => new WindowsFileReloadOps(await _wsman.ConnectAsync(connection.ToWsManEndpoint(), ct).ConfigureAwait(false)),
            _ => new RemoteFileReloadOps(await _remote.ConnectAsync(connection.ToRemoteEndpoint(), ct).ConfigureAwait(false)),
        };
    }

    public Task<string> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ControlPlane.Core.Security.ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
