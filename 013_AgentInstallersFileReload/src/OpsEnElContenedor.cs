/*
 * Runs the web server's file operations inside a container. Existence checks, reads, writes,
 * backups and restores go through a container-files helper, which is built with the container name
 * and runs its commands through the host's probe. Config tests, reloads and probes are forwarded
 * to the host operations unchanged, and disposal disposes the host operations. Writes hand the
 * helper a callback that writes with the host operations at the host path the helper supplies.
 */
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>
/// Las operaciones sobre el servidor web dentro de un contenedor: los ficheros y el respaldo
/// van por <see cref="ArchivosDelContenedor"/> y las órdenes se delegan en las operaciones del host.
/// </summary>
public sealed class OpsEnElContenedor : IFileReloadOps
{
    private readonly IFileReloadOps _host;
    private readonly ControlPlane.Core.Contracts.ArchivosDelContenedor _archivos;

    /// <param name="host">Las operaciones del host, por donde corren las órdenes.</param>
    public OpsEnElContenedor(IFileReloadOps host, string contenedor)
    {
        _host = host;
        // The helper has no command runner of its own; each command it issues goes out through the
        // host's RunProbeAsync.
        _archivos = new(
            contenedor,
            (enElHost, ct) => _host.RunProbeAsync(enElHost, ct));
    }

    /// <summary>
    /// Stops at the first path that exists and returns true; an empty sequence returns false.
    /// </summary>
    public async Task<bool> HayAlgunoAsync(IEnumerable<string> rutas, CancellationToken ct)
    {
        foreach (var ruta in rutas)
        {
            if (await _archivos.ExisteAsync(ruta, ct)) return true;
        }

        return false;
    }

    public async Task<string?> ReadThumbprintAsync(string certPath, CancellationToken ct)
    {
        var pem = await _archivos.LeerAsync(certPath, ct);
        // An empty or whitespace read returns null instead of trying to parse PEM.
        if (string.IsNullOrWhiteSpace(pem)) return null;

        using var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(pem.AsSpan());
        // The thumbprint is the uppercase hex SHA-256 of the certificate's DER bytes.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(cert.RawData));
    }

    public async Task BackupFilesAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        foreach (var path in paths)
        {
            await _archivos.RespaldarAsync(path, ct);
        }
    }

    public Task WriteFileAsync(string path, string content, bool restrictPermissions, CancellationToken ct)
        => _archivos.EscribirAsync(path, (enElHost, c) => _host.WriteFileAsync(enElHost, content, restrictPermissions, c), restrictPermissions, ct);

    public async Task RestoreBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        // The paths are materialized once because they are walked twice: first restored, then
        // their backups discarded.
        var lista = paths as ICollection<string> ?? paths.ToList();
        foreach (var path in lista)
        {
            await _archivos.RestaurarAsync(path, sinRespaldoSeBorra: true, ct);
        }

        await DiscardBackupsAsync(lista, ct);
    }

    public async Task DiscardBackupsAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        foreach (var path in paths)
        {
            // A failure on one path is swallowed so the remaining backups are still discarded;
            // cancellation still propagates.
            try
            {
                await _archivos.DescartarAsync(path, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
            }
        }
    }

    public Task RunConfigTestAsync(string command, CancellationToken ct) => _host.RunConfigTestAsync(command, ct);

    public Task RunReloadAsync(string command, CancellationToken ct) => _host.RunReloadAsync(command, ct);

    public Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct) => _host.RunProbeAsync(command, ct);

    public Task<string?> ReadTextAsync(string path, CancellationToken ct) => _archivos.LeerAsync(path, ct);

    public ValueTask DisposeAsync() => _host.DisposeAsync();
}
