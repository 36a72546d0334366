/*
 * Installs a certificate on an opaque target by running a customer script once per phase (install,
 * reload, rollback) and passing all context through CLM_* environment variables. Success is
 * checked by comparing the SHA-256 hash of the certificate the TLS endpoint serves. The script's
 * command, args and working directory are read as JSON from the secret store under "generic-conn:"
 * plus the site name, again on every phase call. BackupAsync records the served hash,
 * RollbackAsync hands it back to the script, and VerifyAsync compares it with the expected one.
 * GenericScriptOps provides the real temp-file, process and TLS probe work behind the interface.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Generic;

/// <summary>IO localhost del script (temp files + exec) abstraídos para tests.</summary>
public interface IGenericScriptOps
{
    /// <summary>
    /// Returns the path of a newly created file holding content; restrictPermissions asks for
    /// owner-only access, which the installer requests just for the private key.
    /// </summary>
    string WriteTempFile(string content, bool restrictPermissions);
    void DeleteFile(string path);
    /// <summary>Ejecuta el script y lanza si exit code != 0 (hereda el error para tu pipeline).</summary>
    Task RunAsync(string command, IReadOnlyList<string> args,
        IReadOnlyDictionary<string, string> env, string? workingDirectory, CancellationToken ct);
    /// <summary>Thumbprint (SHA-256 hex, mayúsculas) del TLS endpoint; valida-todo-acepta en el probe.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

/// <summary>Target "Generic": tu pipeline es una caja negra —lo orquestamos,
/// nunca leemos su config—. Delega cada fase a un script del cliente y verifica por thumbprint.</summary>
public sealed class GenericScriptTargetInstaller(IGenericScriptOps ops, ISecretStore vault)
    : ITargetInstaller, IConnectionTester
{
    // Una SOLA conexión vault-backed y opaca para el CLM: {command,args?,workingDirectory?}.
    // Los paths del cert/clave los da el CLM como EFÍMEROS por ejecución (nunca fijos).
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public string TargetType => "Generic";

    /// <summary>
    /// The config is resolved and deserialized on each call, matching property names
    /// case-insensitively; a JSON literal null becomes InvalidOperationException, while malformed
    /// JSON throws from the deserializer itself.
    /// </summary>
    private async Task<GenericScriptConnection> ConnAsync(TargetBinding b, CancellationToken ct) =>
        JsonSerializer.Deserialize<GenericScriptConnection>(
            await vault.ResolveAsync($"generic-conn:{b.SiteName}", ct), JsonOpts)
        ?? throw new InvalidOperationException($"Conexión Generic inválida en el vault para 'generic-conn:{b.SiteName}'.");

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        // El CLM pasa el thumbprint servido (rollback por huella; rotación del cliente es opaca).
        var prev = await ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // prev is null when the endpoint presented no certificate, which later makes RollbackAsync
        // omit CLM_PREVIOUS_THUMBPRINT.
        return new InstallBackup($"generic:{b.SiteName}", prev);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var privateKey = await vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        // Paths start as null so the finally block deletes only files that were actually created,
        // even when a later write or the script throws.
        string? keyPath = null, certPath = null, chainPath = null, fullchainPath = null;
        try
        {
            keyPath = ops.WriteTempFile(privateKey, restrictPermissions: true);
            certPath = ops.WriteTempFile(material.CertificatePem, restrictPermissions: false);
            chainPath = ops.WriteTempFile(material.ChainPem, restrictPermissions: false);
            // The fullchain file is the leaf PEM, a newline, then the chain PEM.
            fullchainPath = ops.WriteTempFile(material.CertificatePem + "\n" + material.ChainPem, restrictPermissions: false);
            await RunPhaseAsync(conn, "install", b, ct, new()
            {
                ["CLM_KEY_PATH"] = keyPath,
                ["CLM_CERT_PATH"] = certPath,
                ["CLM_CHAIN_PATH"] = chainPath,
                ["CLM_FULLCHAIN_PATH"] = fullchainPath,
            });
        }
        finally
        {
            // Deletion runs whether the script succeeded or threw, and DeleteFile swallows its own
            // errors, so one failed delete does not skip the rest.
            if (keyPath is not null) ops.DeleteFile(keyPath);
            if (certPath is not null) ops.DeleteFile(certPath);
            if (chainPath is not null) ops.DeleteFile(chainPath);
            if (fullchainPath is not null) ops.DeleteFile(fullchainPath);
        }
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        await RunPhaseAsync(conn, "reload", b, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        // A throwaway binding with an empty first field lets ConnAsync be reused; any failure
        // other than cancellation is reported as missing local config, while cancellation
        // propagates.
        try { await ConnAsync(new TargetBinding("", TargetType, target.SiteName, target.Hostname, target.Port), ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "No hay configuración local disponible para este destino."); }
        // Read-only: existencia de la bóveda + alcanzabilidad TLS; NO ejecuta el script.
        try
        {
            var thumb = await ops.GetServedThumbprintAsync(target.Hostname, target.Port, ct);
            return thumb is null
                ? new ConnectionTestResult(false, "El endpoint TLS no presentó un certificado.")
                : new ConnectionTestResult(true, "Configuración local y endpoint TLS accesibles; script no ejecutado.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, $"La prueba TLS local falló ({ex.GetType().Name})."); }
    }

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var thumb = await ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // A null served hash never matches, and case is ignored, so "ab12" equals "AB12".
        var matches = thumb is not null && string.Equals(thumb, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        // With nothing served, the detail reads "served= expected=" followed by the expected hash.
        return new VerifyResult(matches, thumb, matches ? null : $"served={thumb} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // Without a captured hash, the script gets only the four base variables and must decide on
        // its own what to restore.
        await RunPhaseAsync(conn, "rollback", b, ct, backup.PreviousThumbprint is null ? null :
            new() { ["CLM_PREVIOUS_THUMBPRINT"] = backup.PreviousThumbprint });
    }

    private Task RunPhaseAsync(GenericScriptConnection conn, string phase, TargetBinding b,
        CancellationToken ct, Dictionary<string, string>? extra = null)
    {
        // These base variables reach every phase; the port is sent as decimal text, so 443 becomes
        // "443".
        var env = new Dictionary<string, string>
        {
            ["CLM_PHASE"] = phase,
            ["CLM_SITE"] = b.SiteName,
            ["CLM_HOSTNAME"] = b.Hostname,
            ["CLM_PORT"] = b.Port.ToString(),
        };
        if (extra is not null)
        {
            foreach (var kv in extra)
            {
                // The indexer lets an extra entry overwrite a base key with the same name instead
                // of throwing as Add would.
                env[kv.Key] = kv.Value;
            }
        }
        // A missing Args in the vault JSON becomes an empty argument list.
        return ops.RunAsync(conn.Command, conn.Args ?? [], env, conn.WorkingDirectory, ct);
    }
}

/// <summary>IO localhost real del Generic.</summary>
public sealed class GenericScriptOps : IGenericScriptOps
{
    public string WriteTempFile(string content, bool restrictPermissions)
    {
        // The name is "clm-" plus 32 hex digits with no extension, placed in the system temp
        // directory.
        var path = Path.Combine(Path.GetTempPath(), "clm-" + Guid.NewGuid().ToString("N"));
        // On Windows the flag has no effect here, and the content goes through WriteAllText with
        // default permissions.
        if (restrictPermissions && !OperatingSystem.IsWindows())
        {
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            // The mode is set to owner read/write right after the empty file is created and before
            // any content is written.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // The writer is disposed before the FileStream, flushing its buffer into the file.
            using var w = new StreamWriter(fs);
            w.Write(content);
        }
        else
        {
            File.WriteAllText(path, content);
        }
        return path;
    }

    public void DeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }

    public async Task RunAsync(string command, IReadOnlyList<string> args,
        IReadOnlyDictionary<string, string> env, string? workingDirectory, CancellationToken ct)
    {
        // Only stderr is redirected, so stdout is inherited; UseShellExecute must be false for
        // redirection and for Environment to apply.
        var psi = new ProcessStartInfo
        {
            FileName = command,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }
        foreach (var kv in env)
        {
            // These entries are layered over the environment inherited from the current process.
            psi.Environment[kv.Key] = kv.Value;
        }
        if (!string.IsNullOrEmpty(workingDirectory))
        {
            psi.WorkingDirectory = workingDirectory;
        }

        using var p = Process.Start(psi) ?? throw new InvalidOperationException($"no se pudo iniciar: {command}");
        string stderr;
        try
        {
            // The full stderr is read before waiting, because a child that fills the pipe buffer
            // would otherwise block and never exit.
            stderr = await p.StandardError.ReadToEndAsync(ct);   // drena ANTES de WaitForExit (anti-deadlock)
            await p.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed, and the cancellation is rethrown
            // to the caller.
            try { p.Kill(entireProcessTree: true); } catch { /* best effort */ }
            throw;
        }
        if (p.ExitCode != 0)
        {
            // The captured stderr is included so the phase failure shows the script's own error
            // text.
            throw new InvalidOperationException($"'{command}' terminó con código {p.ExitCode}: {stderr}");
        }
    }

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        // Connection and handshake errors propagate; only TestAsync catches them, not BackupAsync
        // or VerifyAsync.
        await tcp.ConnectAsync(host, port, ct);
        await using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
            userCertificateValidationCallback: (_, __, ___, ____) => true);   // sólo probe: validar-todo-acepta
        // TargetHost sends the host as SNI, so the endpoint can choose the certificate for that
        // name.
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var remote = ssl.RemoteCertificate;
        // Only the leaf's DER bytes are hashed, giving 64 uppercase hex characters.
        return remote is null ? null : Convert.ToHexString(SHA256.HashData(remote.GetRawCertData()));
    }
}
