/*
 * Runs PowerShell scripts on a Windows host through WinRM SOAP calls posted with one HttpClient.
 * Each RunAsync opens its own shell, creates a command, sends the script as stdin, polls receive
 * until done, signals the command and deletes the shell. Uploads and downloads are scripts built
 * on RunAsync that move file bytes as Base64, with exit code 66 meaning a missing file. Every post
 * goes through PostAsync, which turns SOAP faults, 401 responses and other HTTP errors into
 * exceptions.
 */
using System.Net;
using System.Text;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Remote.WsMan;

public sealed class WsManExecutor : IRemoteExecutor, IAsyncDisposable, IEntregaDelGuion
{
    private readonly HttpClient http;
    private readonly Uri endpoint;
    private readonly TimeSpan operationTimeout;

    // Código de salida con el que el script remoto avisa que el archivo no existe.
    private const int NotFoundExitCode = 66;

    public WsManExecutor(HttpClient http, Uri endpoint, TimeSpan operationTimeout)
    {
        this.http = http;
        this.endpoint = endpoint;
        this.operationTimeout = operationTimeout;
    }

    /// <summary>
    /// Set once a command id exists, just before the script is posted as stdin, and never reset.
    /// </summary>
    public bool GuionEnviado { get; private set; }

    public async Task<RemoteCommandResult> RunAsync(string command, CancellationToken ct)
    {
        string shellId = WsManSoap.ReadShellId(await PostAsync(WsManSoap.CreateShell(endpoint, operationTimeout), ct));
        try
        {
            string commandId = WsManSoap.ReadCommandId(
                await PostAsync(WsManSoap.Command(endpoint, shellId, operationTimeout), ct));
            GuionEnviado = true;
            await PostAsync(WsManSoap.SendStdin(endpoint, shellId, commandId, command), ct);

            var stdout = new MemoryStream();
            var stderr = new MemoryStream();
            WsManSoap.ReceiveChunk chunk;
            do
            {
                // Output arrives over several receive calls; each chunk's stdout and stderr are
                // appended until one reports Done.
                chunk = WsManSoap.ReadReceive(
                    await PostAsync(WsManSoap.Receive(endpoint, shellId, commandId, operationTimeout), ct));
                stdout.Write(chunk.Stdout);
                stderr.Write(chunk.Stderr);
            }
            while (!chunk.Done);

            // A final chunk without an exit code is reported as 0.
            int exitCode = chunk.ExitCode.GetValueOrDefault();
            await PostAsync(WsManSoap.Signal(endpoint, shellId, commandId), ct);
            return new RemoteCommandResult(exitCode, Encoding.UTF8.GetString(stdout.ToArray()), Encoding.UTF8.GetString(stderr.ToArray()));
        }
        finally
        {
            try
            {
                // Runs even on failure or cancellation, with no token so cancellation cannot skip
                // it. Errors from the delete other than cancellation are swallowed so they do not
                // replace the outcome.
                await PostAsync(WsManSoap.DeleteShell(endpoint, shellId), CancellationToken.None);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
        }
    }

    public async Task UploadTextAsync(string remotePath, string content, bool restrictPermissions, CancellationToken ct)
    {
        // Content travels as Base64 inside a single-quoted PowerShell string, so it needs no
        // escaping. $ErrorActionPreference Stop makes a failing step end the script.
        string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(content));
        string script = $"$ErrorActionPreference = 'Stop'\r\n$ruta = {PowerShellLiteral(remotePath)}\r\n[IO.File]::WriteAllBytes($ruta, [Convert]::FromBase64String('{base64}'))";
        // Replaces the file's ACL with a protected one that keeps no inherited rules and grants
        // full control only to SYSTEM and Administrators.
        if (restrictPermissions)
            script += "\r\n$acl = New-Object Security.AccessControl.FileSecurity\r\n$acl.SetAccessRuleProtection($true, $false)\r\nforeach ($quien in 'NT AUTHORITY\\SYSTEM', 'BUILTIN\\Administrators') {\r\n  $acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule(\r\n    $quien, 'FullControl', 'Allow')))\r\n}\r\nSet-Acl -LiteralPath $ruta -AclObject $acl";

        var result = await RunAsync(script, ct);
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"No se pudo escribir '{remotePath}' en el destino (exit {result.ExitCode}).");
    }

    public async Task<string?> DownloadTextAsync(string remotePath, CancellationToken ct)
    {
        // A failing Test-Path leads to NotFoundExitCode. Bytes come back as Base64 so they survive
        // the text decoding of stdout, and Trim drops the trailing newline before decoding.
        string script = $"$ErrorActionPreference = 'Stop'\r\n$ruta = {PowerShellLiteral(remotePath)}\r\nif (-not (Test-Path -LiteralPath $ruta)) {{ exit {NotFoundExitCode} }}\r\n[Convert]::ToBase64String([IO.File]::ReadAllBytes($ruta))";
        var result = await RunAsync(script, ct);
        if (result.ExitCode == NotFoundExitCode)
            return null;
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"No se pudo leer '{remotePath}' del destino (exit {result.ExitCode}).");
        return Encoding.UTF8.GetString(Convert.FromBase64String(result.StandardOutput.Trim()));
    }

    internal static string PowerShellLiteral(string value) => PowerShellDeWindows.Literal(value);

    private async Task<string> PostAsync(string envelope, CancellationToken ct)
    {
        using var content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml");
        using var response = await http.PostAsync(endpoint, content, ct);
        string body = await response.Content.ReadAsStringAsync(ct);
        // The SOAP fault is checked before the status, so its reason is reported even on error
        // responses. Next, 401 raises an authentication error whose hint depends on HTTPS, and any
        // other failure status throws in EnsureSuccessStatusCode.
        string? fault = WsManSoap.ReadFaultReason(body);
        if (fault != null)
            throw new InvalidOperationException("El WinRM del destino rechazó la operación: " + fault);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new WsManAuthenticationRejectedException(
                "El WinRM de '" + endpoint.Host + "' rechazó la autenticación NTLM. "
                + (endpoint.Scheme == Uri.UriSchemeHttps
                    ? "Las tres causas medidas, en orden de probabilidad: la contraseña de la cuenta; que el channel binding no le cuadre (el certificado del listener cambió y la huella fijada quedó vieja); o que la cuenta no sea administradora del destino."
                    : "Las dos causas medidas, en orden de probabilidad: la contraseña de la cuenta, o que la cuenta no sea administradora del destino."));
        response.EnsureSuccessStatusCode();
        return body;
    }

    public ValueTask DisposeAsync()
    {
        // Disposes the HttpClient passed to the constructor, so the executor owns it.
        http.Dispose();
        return ValueTask.CompletedTask;
    }
}
