/*
 * Runs shell commands and moves text files on a remote host over SSH. ConnectAsync builds
 * credentials from the endpoint, pins the host key, connects and hands the open client and parsed
 * key to a new executor, which then owns both. Every public operation goes through ExecuteAsync,
 * which wraps the command in /bin/sh -c, adds sudo when required and feeds stdin. Uploads first
 * stage the content in a private file under the remote home without sudo, then install it into
 * place, possibly elevated. Downloads read the file with cat and map exit code 66 to null.
 */
using System.Text;
using ControlPlane.Core.Contracts;
using Renci.SshNet;

namespace Agent.Remote;

public sealed class SshExecutor : IRemoteExecutor, IAsyncDisposable
{
    /// <summary>
    /// Open connection and parsed key, both owned by this instance and released in DisposeAsync.
    /// </summary>
    private readonly SshClient client;
    private readonly RemoteEndpoint endpoint;
    private readonly PrivateKeyFile? privateKey;

    // Código de salida con el que el script remoto avisa que el archivo no existe.
    private const int NotFoundExitCode = 66;

    private SshExecutor(SshClient client, RemoteEndpoint endpoint, PrivateKeyFile? privateKey)
    {
        this.client = client;
        this.endpoint = endpoint;
        this.privateKey = privateKey;
    }

    public static async Task<IRemoteExecutor> ConnectAsync(RemoteEndpoint endpoint, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        var verification = new SshHostKeyVerification(endpoint.Host, endpoint.HostKeyFingerprint);
        PrivateKeyFile? key = null;
        SshClient? client = null;
        try
        {
            // Methods are listed in this order: the private key when a PEM is present, then the
            // password when non-empty. With neither, it throws before any network traffic.
            var methods = new List<AuthenticationMethod>();
            if (!string.IsNullOrWhiteSpace(endpoint.PrivateKeyPem))
            {
                // The PEM text is read from a UTF-8 stream, and an empty passphrase counts as
                // none.
                using var pem = new MemoryStream(Encoding.UTF8.GetBytes(endpoint.PrivateKeyPem));
                key = string.IsNullOrEmpty(endpoint.PrivateKeyPassphrase)
                    ? new PrivateKeyFile(pem)
                    : new PrivateKeyFile(pem, endpoint.PrivateKeyPassphrase);
                methods.Add(new PrivateKeyAuthenticationMethod(endpoint.Username, key));
            }
            if (!string.IsNullOrEmpty(endpoint.Password))
                methods.Add(new PasswordAuthenticationMethod(endpoint.Username, endpoint.Password));
            if (methods.Count == 0)
                throw new TargetOperationFailedException("ssh-without-credential",
                    "El destino no trae ni llave ni contraseña para autenticarse por SSH.", null);

            var info = new ConnectionInfo(endpoint.Host, endpoint.Port, endpoint.Username, methods.ToArray());
            client = new SshClient(info);
            // Sólo se confía en la llave del host si cuadra con la huella fijada.
            client.HostKeyReceived += (_, e) => e.CanTrust = verification.Accept(e.FingerPrintSHA256);
            try
            {
                await client.ConnectAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!verification.Verified && ex is not OperationCanceledException)
            {
                // A connect failure before the host key was accepted is reported as a key mismatch
                // carrying the presented fingerprint. Cancellation, and failures after
                // verification, pass through unchanged.
                throw new SshHostKeyMismatchException(endpoint.Host, verification.Presented, ex);
            }
            // Rechecks the pin after a successful connect and before the client is handed out.
            verification.EnsureVerified();

            var executor = new SshExecutor(client, endpoint, key);
            // Nulling the locals moves ownership to the executor, so the finally block disposes
            // the client and key only when setup fails.
            client = null;
            key = null;
            return executor;
        }
        finally
        {
            client?.Dispose();
            key?.Dispose();
        }
    }

    public async Task<RemoteCommandResult> RunAsync(string command, CancellationToken ct)
        => await ExecuteAsync(command, ct).ConfigureAwait(false);

    public async Task UploadTextAsync(string remotePath, string content, bool restrictPermissions, CancellationToken ct)
    {
        // A fresh random name for each upload keeps concurrent uploads to the same host in
        // separate staging files.
        string name = Guid.NewGuid().ToString("N");
        // Staging always runs without sudo. umask 077 makes the directory and file private to the
        // login user, cat takes the content from stdin, and printf echoes the resulting path with
        // no trailing newline.
        var staged = await ExecuteAsync(
            $"umask 077; d=\"$HOME/.orbit-staging\"; mkdir -p \"$d\" && cat > \"$d/{name}\" && printf %s \"$d/{name}\"",
            ct, elevate: false, stdin: content).ConfigureAwait(false);
        if (staged.ExitCode != 0)
            throw new TargetOperationFailedException("remote-staging-failed",
                $"No se pudo preparar el archivo remoto (exit code {staged.ExitCode}).", null);

        string stagedPath = staged.StandardOutput.Trim();
        // The echoed path must be absolute before it is handed to install and rm; otherwise
        // nothing is written.
        if (!stagedPath.StartsWith('/'))
            throw new TargetOperationFailedException("remote-staging-not-absolute",
                "El área de preparación remota no resolvió a una ruta absoluta; no se escribe nada en el destino.", null);

        string mode = restrictPermissions ? "0600" : "0644";
        string quotedStaged = Quote(stagedPath);
        // install copies the staged file to the target with the chosen mode, under sudo when the
        // endpoint is in Sudo mode. The staged file is removed either way, and install's exit code
        // is kept as the result.
        var installed = await ExecuteAsync(
            $"install -m {mode} {quotedStaged} {Quote(remotePath)}; rc=$?; rm -f {quotedStaged}; exit $rc",
            ct).ConfigureAwait(false);
        if (installed.ExitCode != 0)
            throw new TargetOperationFailedException("remote-write-failed",
                $"No se pudo escribir '{remotePath}' en el servidor administrado (exit code {installed.ExitCode}).", null);
    }

    public async Task<string?> DownloadTextAsync(string remotePath, CancellationToken ct)
    {
        string quoted = Quote(remotePath);
        // The -f test sends a missing path, or a non-regular file such as a directory, to
        // NotFoundExitCode. Stdout is returned untrimmed.
        var result = await ExecuteAsync(
            $"if [ -f {quoted} ]; then cat -- {quoted}; else exit {NotFoundExitCode}; fi",
            ct).ConfigureAwait(false);
        if (result.ExitCode == NotFoundExitCode)
            return null;
        if (result.ExitCode != 0)
            throw new TargetOperationFailedException("remote-read-failed",
                $"No se pudo leer '{remotePath}' del servidor administrado (exit code {result.ExitCode}).", null);
        return result.StandardOutput;
    }

    private async Task<RemoteCommandResult> ExecuteAsync(
        string command, CancellationToken ct, bool? elevate = null, string? stdin = null)
    {
        // A null elevate follows the endpoint setting, and false forces no sudo. True still runs
        // plain unless the endpoint is in Sudo mode; for example, elevate true with a non-Sudo
        // privilege gives a bare /bin/sh -c.
        bool elevated = elevate ?? endpoint.Privilege == RemotePrivilegeMode.Sudo;
        bool useSudo = elevated && endpoint.Privilege == RemotePrivilegeMode.Sudo;
        // -S makes sudo read the password from stdin, and -p '' sets an empty prompt.
        string commandLine = useSudo
            ? "sudo -S -p '' -- /bin/sh -c " + Quote(command)
            : "/bin/sh -c " + Quote(command);

        using var cmd = client.CreateCommand(commandLine);
        // Execution starts before stdin is written, so the remote side is already running when
        // input arrives.
        var execution = cmd.ExecuteAsync(ct);
        // sudo lee la contraseña de la primera línea de stdin.
        string? input = useSudo
            ? (endpoint.Password == null ? stdin : endpoint.Password + "\n" + stdin)
            : stdin;
        if (input != null)
        {
            // Disposing the input stream at the end of this block ends remote stdin, which the
            // staging cat needs in order to finish. This happens before the execution is awaited.
            await using var stream = cmd.CreateInputStream();
            await stream.WriteAsync(Encoding.UTF8.GetBytes(input), ct).ConfigureAwait(false);
        }
        await execution.ConfigureAwait(false);
        // A missing exit status is reported as -1.
        return new RemoteCommandResult(cmd.ExitStatus ?? -1, cmd.Result, cmd.Error);
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' so the shell sees
    /// one literal word. For example, it's becomes 'it'\''s'.
    /// </summary>
    private static string Quote(string value)
        => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Disposes the client and the key taken over from ConnectAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        client.Dispose();
        privateKey?.Dispose();
        return ValueTask.CompletedTask;
    }
}
