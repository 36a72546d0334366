using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.FileReload;

/// <summary>
/// Shared contract of the local, remote shell and PowerShell backends. Disposing the remote ones
/// disposes their executor.
/// </summary>
public interface IFileReloadOps : IAsyncDisposable
{
    /// <summary>
    /// Null when the file's text is empty or whitespace.
    /// </summary>
    Task<string?> ReadThumbprintAsync(string certPath, CancellationToken ct);

    Task BackupFilesAsync(IEnumerable<string> paths, CancellationToken ct);

    Task WriteFileAsync(string path, string content, bool restrictPermissions, CancellationToken ct);

    /// <summary>
    /// In the remote backends this also discards the backups once every file is restored.
    /// </summary>
    Task RestoreBackupsAsync(IEnumerable<string> paths, CancellationToken ct);

    /// <summary>
    /// Failures per path are ignored there, except for cancellation.
    /// </summary>
    Task DiscardBackupsAsync(IEnumerable<string> paths, CancellationToken ct);

    Task RunConfigTestAsync(string command, CancellationToken ct);

    Task RunReloadAsync(string command, CancellationToken ct);

    /// <summary>
    /// Returns the result even on a nonzero exit, unlike the test and reload calls, which throw.
    /// </summary>
    Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct);

    Task<string?> ReadTextAsync(string path, CancellationToken ct);
}

public interface IFileReloadOpsFactory
{
    Task<IFileReloadOps> OpenAsync(FileReloadConnection connection, CancellationToken ct);

    Task<string> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

public interface IEndpointProvisioner
{
    Task<bool> EnsureAsync(string hostname, int port, CertificateFileSet files, CancellationToken ct);

    Task<bool> UndoAsync(string hostname, int port, CancellationToken ct);

    /// <summary>
    /// Drops the provisioner's claim on the endpoint without undoing it, for when the
    /// install already succeeded: the endpoint is serving the new cert, so a stale
    /// record must not fail the next run by refusing to treat it as its own.
    /// </summary>
    Task ForgetAsync(string hostname, int port, CancellationToken ct);
}
