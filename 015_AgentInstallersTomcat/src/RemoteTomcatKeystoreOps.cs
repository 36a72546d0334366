using System.Linq;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.Tomcat;

/// <summary>
/// <see cref="ITomcatKeystoreOps"/> sobre el enlace SSH del destino remoto, el mismo canal que ya
/// transporta la instalación del certificado: el keystore se traslada con la variante anclada de
/// <see cref="IRemoteExecutor.UploadTextAsync"/>. El producto queda con la propiedad y los permisos
/// del keystore cuando ya existe (un keystore atendido por otra cuenta sigue atendiéndose), y con
/// permisos 600 cuando no.
/// </summary>
public sealed class RemoteTomcatKeystoreOps : ITomcatKeystoreOps
{
    private const string RespaldoExtension = ".clmbak";
    private const string WorkExtension = ".orbit-b64";
    private const string FinalExtension = ".orbit-new";

    private readonly IRemoteExecutor _executor;

    public RemoteTomcatKeystoreOps(IRemoteExecutor executor) => _executor = executor;

    public Task BackupFileAsync(string path, CancellationToken ct)
    {
        var p = Comillas(path);
        var r = Comillas(path + RespaldoExtension);
        return ExigirAsync(
            $"if [ -e {p} ]; then install -m 600 {p} {r}; else rm -f {r}; fi",
            "respaldar el keystore",
            ct);
    }

    /// <summary>
    /// Must run before any write: exit 3 means one of the four paths is a symlink, and exit 4 means
    /// the parent directory is not owned by root, is group- or world-writable, or stat failed. Any
    /// nonzero code other than 3 is reported as the directory error.
    /// </summary>
    public async Task ComprobarElLugarAsync(string path, CancellationToken ct)
    {
        var caminando = string.Join(' ', new[] { path, path + RespaldoExtension, path + WorkExtension, path + FinalExtension }.Select(Comillas));
        var confinar = Comillas(Directorio(path));

        // La salida tiene estos códigos: 0 = el lugar va sellado; 3 = hay un enlace simbólico;
        // 4 = el directorio no es de root, lo puede escribir el grupo u otros, o no se pudo comprobar.
        var r = await _executor.RunAsync(
            $"for f in {caminando}; do if [ -L \"$f\" ]; then exit 3; fi; done; " +
            $"if [ -d {confinar} ]; then m=$(stat -L -c %a {confinar}) && u=$(stat -L -c %u {confinar}) || exit 4; " +
            "if [ \"$u\" != 0 ] || [ $((0$m & 022)) -ne 0 ]; then exit 4; fi; fi; exit 0",
            ct).ConfigureAwait(false);
        if (r.ExitCode == 3)
        {
            throw new TargetOperationFailedException(
                "tomcat-keystore-is-a-link",
                $"El keystore '{path}' o uno de sus archivos laterales es un enlace simbólico: no se escribe. No se tocó nada.");
        }

        if (r.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "tomcat-keystore-dir-writable",
                $"El directorio de '{path}' no es de root o lo puede escribir el grupo u otros: no se escribe ahí. No se tocó nada.");
        }
    }

    // Directorio padre del archivo; sin un separador más allá de la raíz, la raíz.
    private static string Directorio(string path)
    {
        // Trailing slashes are trimmed before searching, so "/opt/ks.p12" gives "/opt", and
        // "/ks.p12" (index 0) gives "/".
        var bajo = path.TrimEnd('/').LastIndexOf('/');
        return bajo > 0 ? path[..bajo] : "/";
    }

    public async Task WriteFileAsync(string path, byte[] content, CancellationToken ct)
    {
        var temporal = path + WorkExtension;
        // The binary keystore travels as base64 text because the upload is text-only; it is
        // decoded on the target into a second side file.
        await _executor.UploadTextAsync(
            temporal,
            Convert.ToBase64String(content),
            restrictPermissions: true,
            ct).ConfigureAwait(false);

        var p = Comillas(path);
        var t = Comillas(temporal);
        var w = Comillas(path + FinalExtension);
        await ExigirAsync(
            // install antes de decodificar: el archivo nace con permisos de 600 y un error a mitad de la
            // decodificación se deshace junto con las copias.
            $"install -m 600 /dev/null {w} && base64 -d < {t} > {w} " +
            $"&& {{ if [ -e {p} ]; then chown --reference={p} {w} && chmod --reference={p} {w}; fi; }} " +
            $"&& mv -f {w} {p}; rc=$?; rm -f {t} {w}; exit $rc",
            "escribir el keystore",
            ct).ConfigureAwait(false);
    }

    public Task RestoreBackupAsync(string path, CancellationToken ct)
    {
        var p = Comillas(path);
        var r = Comillas(path + RespaldoExtension);
        var w = Comillas(path + FinalExtension);
        // With no backup file the script does nothing and exits 0, so restoring after a backup of
        // a missing keystore leaves the path as it is.
        return ExigirAsync(
            $"if [ -f {r} ]; then install -m 600 {r} {w} " +
            $"&& {{ if [ -e {p} ]; then chown --reference={p} {w} && chmod --reference={p} {w}; fi; }} " +
            $"&& mv -f {w} {p}; rc=$?; rm -f {w}; exit $rc; fi",
            "restaurar el keystore",
            ct);
    }

    public async Task DiscardBackupAsync(string path, CancellationToken ct)
    {
        // El respaldo contiene la llave en claro: se sobrescribe con ceros antes de borrarlo.
        var r = Comillas(path + RespaldoExtension);
        try
        {
            await _executor.RunAsync(
                $"if [ -f {r} ]; then dd if=/dev/zero of={r} bs=1 count=$(wc -c < {r}) conv=notrunc " +
                $"2>/dev/null; sync; rm -f {r}; fi",
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Un fallo de higiene no interrumpe el lote.
        }
    }

    public Task RunReloadAsync(string command, CancellationToken ct) => ExigirAsync(command, "reload", ct);

    public Task<RemoteCommandResult> RunProbeAsync(string command, CancellationToken ct) =>
        _executor.RunAsync(command, ct);

    private async Task ExigirAsync(string comando, string que, CancellationToken ct)
    {
        var resultado = await _executor.RunAsync(comando, ct).ConfigureAwait(false);
        if (resultado.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "command-failed",
                $"{que}: el comando terminó con código {resultado.ExitCode}");
        }
    }

    /// <summary>
    /// Single-quotes for POSIX sh: each embedded ' becomes '\'' (close, escaped quote, reopen), so
    /// a path like a'b becomes 'a'\''b'.
    /// </summary>
    private static string Comillas(string valor) =>
        "'" + valor.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    public ValueTask DisposeAsync() => _executor.DisposeAsync();
}
