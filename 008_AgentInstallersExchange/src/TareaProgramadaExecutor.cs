using System.Text;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.Exchange;

/// <summary>
/// Corre cada guion como una tarea programada del Windows, con la cuenta y la contraseña de la conexión: en la sesión
/// de red de WinRM el Exchange Management Shell no tiene credenciales para llegar a Active Directory (el segundo salto),
/// y en una tarea con la contraseña guardada sí. El guion, su salida y su código de salida pasan por una carpeta propia
/// en %TEMP%; la tarea y la carpeta se borran al terminar. Las transferencias de archivos van por la sesión de siempre.
/// </summary>
public sealed class TareaProgramadaExecutor(IRemoteExecutor inner, string? user, string? password) : IRemoteExecutor
{
    /// <summary>Cuánto se espera a que la tarea termine, en segundos.</summary>
    private const int TopeEnSegundos = 600;

    private static string B64(string? valor) => Convert.ToBase64String(Encoding.UTF8.GetBytes(valor ?? string.Empty));

    public Task<RemoteCommandResult> RunAsync(string command, CancellationToken ct) => inner.RunAsync(
        "$ErrorActionPreference = 'Stop'\r\n" +
        "function De64([string]$s) { [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($s)) }\r\n" +
        "$dir = Join-Path $env:TEMP ('orbit-tarea-' + [guid]::NewGuid().ToString('N'))\r\n" +
        "New-Item -ItemType Directory -Path $dir | Out-Null\r\n" +
        "$guion = Join-Path $dir 'guion.ps1'; $salida = Join-Path $dir 'salida.txt'; $codigo = Join-Path $dir 'codigo.txt'\r\n" +
        $"[IO.File]::WriteAllText($guion, (De64 '{B64(command)}'), (New-Object Text.UTF8Encoding($true)))\r\n" +
        // La tarea corre el guion, junta toda su salida y deja el código al final: su existencia dice que terminó.
        "$envoltorio = \"try { & $([char]39)$guion$([char]39) *> $([char]39)$salida$([char]39); $c = $(if ($?) { 0 } else { 1 }); if ($LASTEXITCODE) { $c = $LASTEXITCODE } } catch { $_ | Out-File -Append -LiteralPath $([char]39)$salida$([char]39); $c = 1 }; Set-Content -LiteralPath $([char]39)$codigo$([char]39) -Value $c\"\r\n" +
        "$accion = New-ScheduledTaskAction -Execute 'powershell.exe' -Argument ('-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand ' + [Convert]::ToBase64String([Text.Encoding]::Unicode.GetBytes($envoltorio)))\r\n" +
        "$nombre = 'Orbit-' + [guid]::NewGuid().ToString('N')\r\n" +
        "$fin = 1\r\n" +
        $"Register-ScheduledTask -TaskName $nombre -Action $accion -User (De64 '{B64(user)}') -Password (De64 '{B64(password)}') -RunLevel Highest | Out-Null\r\n" +
        "try {\r\n" +
        "  Start-ScheduledTask -TaskName $nombre\r\n" +
        "  $n = 0\r\n" +
        $"  while ($n -lt {TopeEnSegundos} -and -not (Test-Path -LiteralPath $codigo)) {{ Start-Sleep -Seconds 1; $n = $n + 1 }}\r\n" +
        "  if (-not (Test-Path -LiteralPath $codigo)) { throw ('La tarea programada no termino en ' + $n + ' segundos.') }\r\n" +
        "  if (Test-Path -LiteralPath $salida) { [Console]::Out.Write([IO.File]::ReadAllText($salida)) }\r\n" +
        "  $fin = [int](Get-Content -LiteralPath $codigo -TotalCount 1)\r\n" +
        "} finally {\r\n" +
        "  Unregister-ScheduledTask -TaskName $nombre -Confirm:$false -ErrorAction SilentlyContinue\r\n" +
        "  Remove-Item -LiteralPath $dir -Recurse -Force -ErrorAction SilentlyContinue\r\n" +
        "}\r\n" +
        "exit $fin", ct);

    public Task UploadTextAsync(string remotePath, string content, bool restrictPermissions, CancellationToken ct)
        => inner.UploadTextAsync(remotePath, content, restrictPermissions, ct);

    public Task<string?> DownloadTextAsync(string remotePath, CancellationToken ct) => inner.DownloadTextAsync(remotePath, ct);

    public ValueTask DisposeAsync() => inner.DisposeAsync();
}
