using System.Diagnostics;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Tomcat;

/// <summary>
/// Keystore PKCS#12 en el host de ejecución: respaldo y escritura con permisos restringidos,
/// restauración del respaldo si el lote falla después de escribir, borrado del respaldo con
/// sobrescritura previa, y comandos de reload y de sonda por el shell local.
/// </summary>
public sealed class TomcatKeystoreOps : ITomcatKeystoreOps
{
    public Task BackupFileAsync(string path, CancellationToken ct)
    {
        // A missing keystore deletes any stale backup, so a later restore does not bring back an
        // older unrelated file.
        if (File.Exists(path))
        {
            // Simetría con el respaldo del destino remoto: la copia de seguridad guarda la llave en
            // claro y mientras el lote corre podría heredar permisos tolerantes del keystore base.
            VaultFileSecurity.CopyRestricted(path, path + ".clmbak");
        }
        else
        {
            File.Delete(path + ".clmbak");
        }

        return Task.CompletedTask;
    }

    public Task ComprobarElLugarAsync(string path, CancellationToken ct)
    {
        // FileInfo.LinkTarget es la forma de NET para saber si el extremo es un enlace simbólico; un
        // File.Exists a secas lo sigue como si fuera el archivo.
        foreach (var candidato in new[] { path, path + ".clmbak" })
        {
            // Only the keystore and its backup are checked here; LinkTarget is read without
            // File.Exists, so a dangling link is caught as well.
            if (new FileInfo(candidato).LinkTarget is not null)
            {
                throw new TargetOperationFailedException(
                    "tomcat-keystore-is-a-link",
                    $"El keystore '{path}' o su respaldo es un enlace simbólico: no se escribe. No se tocó nada.");
            }
        }
        return Task.CompletedTask;
    }

    public async Task WriteFileAsync(string path, byte[] content, CancellationToken ct)
    {
        // Writes the final path directly, with no temporary file or rename.
        await using var fs = VaultFileSecurity.CreateRestricted(path);
        await fs.WriteAsync(content, ct).ConfigureAwait(false);
    }

    public Task RestoreBackupAsync(string path, CancellationToken ct)
    {
        var backup = path + ".clmbak";
        if (File.Exists(backup))
        {
            // No se intenta restablecer la propiedad: la copia se deja con permisos restringidos.
            VaultFileSecurity.CopyRestricted(backup, path);
        }
        return Task.CompletedTask;
    }

    public Task DiscardBackupAsync(string path, CancellationToken ct)
    {
        // El respaldo contiene la llave PRIVADA en claro; File.Delete solo le quita la entrada de
        // directorio y el contenido queda en los bloques hasta sobrescribirse. Por eso se sobrescribe
        // con ceros y se vuelca a disco antes del borrado.
        var backup = path + ".clmbak";
        try
        {
            if (!File.Exists(backup))
            {
                return Task.CompletedTask;
            }

            var largo = new FileInfo(backup).Length;
            using (var fs = new FileStream(backup, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                var ceros = new byte[81920];
                // Writes zeros in 80 KiB chunks, with the last one cut short: a 200000-byte file
                // takes 81920 + 81920 + 36160.
                for (long desde = 0; desde < largo; desde += ceros.Length)
                {
                    fs.Write(ceros, 0, (int)Math.Min(ceros.Length, largo - desde));
                }

                // flushToDisk forces the zeros to storage before the delete; a plain Flush only
                // empties .NET's buffer.
                fs.Flush(flushToDisk: true);
            }

            File.Delete(backup);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Un fallo de higiene no puede terminar en una excepción sin manejar.
        }

        return Task.CompletedTask;
    }

    public async Task RunReloadAsync(string command, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh",
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
        psi.ArgumentList.Add(command);

        using var p = Process.Start(psi)
            ?? throw new TargetOperationFailedException("command-could-not-start", $"no se pudo iniciar el reload: {command}");
        // A cancelled run kills the command, so it does not keep running unsupervised.
        using var alCancelar = ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch { /* best effort */ } });
        // stderr is drained, and its text discarded, so a chatty command cannot fill the pipe and
        // block before it exits.
        _ = await p.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
        await p.WaitForExitAsync(ct).ConfigureAwait(false);
        if (p.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "command-failed",
                $"reload: el comando terminó con código {p.ExitCode}");
        }
    }

    public async Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
        psi.ArgumentList.Add(command);

        using var p = Process.Start(psi)
            ?? throw new TargetOperationFailedException("command-could-not-start", "no se pudo iniciar la sonda");
        using var alCancelar = ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch { /* best effort */ } });
        // Both streams are read at the same time; reading one to the end first could deadlock when
        // the other pipe fills.
        var salida = p.StandardOutput.ReadToEndAsync(ct);
        var error = p.StandardError.ReadToEndAsync(ct);
        await Task.WhenAll(salida, error).ConfigureAwait(false);
        await p.WaitForExitAsync(ct).ConfigureAwait(false);
        return new RemoteCommandResult(p.ExitCode, await salida.ConfigureAwait(false), await error.ConfigureAwait(false));
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
