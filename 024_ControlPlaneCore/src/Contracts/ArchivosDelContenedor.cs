using System.Text.RegularExpressions;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// La puerta por la que el plano lee, escribe y respalda un archivo que vive en el sistema de
/// archivos de un <b>contenedor Docker</b> — adentro, nunca en el host —. Las órdenes le
/// llegan al host y no al contenedor: lo que se escribe pasa por un temporal del host y se
/// <c>docker cp</c>, y lo demás se corre con <c>docker exec</c>.
/// </summary>
public sealed class ArchivosDelContenedor
{
    private readonly string _contenedor;
    private readonly Func<string, CancellationToken, Task<RemoteCommandResult>> _correr;

    /// <summary>
    /// Cuántos bytes como máximo se le traen de vuelta a un archivo del contenedor. Se lee
    /// un byte más que el tope para saber si el archivo lo pasaba.
    /// </summary>
    public const int TopeDeLectura = 1048576;

    public ArchivosDelContenedor(string contenedor, Func<string?, CancellationToken, Task<RemoteCommandResult>> correr)
    {
        _contenedor = contenedor;
        _correr = correr;
    }

    /// <summary>Le pone a <paramref name="argv"/> la entrada de root que todo archivo del contenedor necesita.</summary>
    private string Adentro(params string[] argv) => ContenedorDocker.ExecComoRoot(_contenedor, argv);

    /// <summary>
    /// Si <paramref name="ruta"/> existe en el contenedor, por la respuesta de <c>test -e</c>.
    /// Tres salidas y no dos: <c>0</c> es «sí», <c>1</c> es «no», y cualquier otro código es el
    /// sistema de archivos contestando <i>no sé</i>, que se avisa como falla.
    /// </summary>
    public async Task<bool> ExisteAsync(string ruta, CancellationToken ct)
    {
        // test -e answers 0 or 1. Any other code means the check itself failed, so it is raised
        // instead of being read as "missing".
        var r = await _correr(Adentro("test", "-e", ruta), ct);
        return r.ExitCode switch
        {
            0 => true,
            1 => false,
            _ => throw Fallo($"no se pudo mirar «{ruta}» en el contenedor (docker exec devolvió {r.ExitCode})"),
        };
    }

    /// <summary>
    /// La lectura de un archivo que vive <b>dentro del contenedor</b>, o <see langword="null"/> si
    /// no es un archivo regular. Si pasa de <see cref="TopeDeLectura"/>, falla.
    /// </summary>
    public async Task<string?> LeerAsync(string ruta, CancellationToken ct)
    {
        // A missing path, a directory or any other non-regular file gives null instead of a
        // failure.
        if ((await _correr(Adentro("test", "-f", ruta), ct)).ExitCode != 0)
        {
            return null;
        }

        // head stops one past the cap, so an oversized file is detected without pulling all of it
        // across.
        var trajo = await _correr($"{Adentro("cat", ruta)} | head -c {TopeDeLectura + 1}", ct);
        if (trajo.ExitCode != 0)
        {
            throw Fallo($"no se pudo leer «{ruta}» en el contenedor (devolvió {trajo.ExitCode})");
        }

        // Output longer than the cap can only come from a file that exceeded it.
        if (System.Text.Encoding.UTF8.GetByteCount(trajo.StandardOutput) > TopeDeLectura)
        {
            throw Fallo($"«{ruta}» del contenedor pasa de {TopeDeLectura} bytes");
        }

        return trajo.StandardOutput;
    }

    /// <summary>
    /// Respalda el contenido que el plano está por reemplazar en <c>ruta.clmbak</c>, en el mismo
    /// directorio. Si el archivo no estaba, borra un respaldo viejo que hubiera quedado.
    /// </summary>
    public async Task RespaldarAsync(string ruta, CancellationToken ct)
    {
        var respaldo = ruta + ".clmbak";
        if (await ExisteAsync(ruta, ct))
        {
            // install copies with mode 600 on the copy, so the backup is restricted to its owner
            // whatever the original's mode was.
            await ExigirAsync(Adentro("install", "-m", "600", ruta, respaldo), "respaldar", ruta, ct);
        }
        else
        {
            // Removing a stale backup stops a later restore from bringing back content from an
            // earlier write.
            await ExigirAsync(Adentro("rm", "-f", respaldo), "respaldar", ruta, ct);
        }
    }

    /// <summary>
    /// Lo de <see cref="RespaldarAsync"/>, al revés: vuelve a poner el respaldo, o —si no había
    /// respaldo y se le pide— borra lo que la escritura dejó.
    /// </summary>
    public async Task RestaurarAsync(string ruta, bool sinRespaldoSeBorra, CancellationToken ct)
    {
        if (await ExisteAsync(ruta + ".clmbak", ct))
        {
            // This must be checked before the copy, which creates the file when it is absent.
            var existia = await ExisteAsync(ruta, ct);
            // cp onto an existing file keeps that file's owner and mode, so only a newly created
            // file needs a chown.
            await ExigirAsync(Adentro("cp", ruta + ".clmbak", ruta), "restaurar", ruta, ct);
            if (!existia)
            {
                // El archivo recién creado se queda con el dueño del directorio que lo contiene.
                var dueno = await DuenoDelDirectorioAsync(ruta, ct);
                await ExigirAsync(Adentro("chown", dueno, ruta), "restaurar", ruta, ct);
            }
        }
        else if (sinRespaldoSeBorra && await ExisteAsync(ruta, ct))
        {
            // Lo mismo que <see cref="RespaldarAsync"/>, al revés: un archivo que no estaba no
            // puede quedar.
            await ExigirAsync(Adentro("rm", "-f", ruta), "restaurar", ruta, ct);
        }
    }

    /// <summary>
    /// Borra el respaldo de <paramref name="ruta"/> cuando ya no hace falta restituirlo.
    /// </summary>
    /// <remarks>
    /// Lo borra <b>llenándolo de nulos antes</b>, sobre su largo, que se conoce con un <c>stat</c>.
    /// </remarks>
    public async Task DescartarAsync(string ruta, CancellationToken ct)
    {
        var bak = ruta + ".clmbak";
        // A failing stat is taken to mean there is no backup.
        var largo = await _correr(Adentro("stat", "-c", "%s", bak), ct);
        if (largo.ExitCode != 0)
        {
            return; // No quedaba respaldo: no hay nada que descartar.
        }
        var bytes = largo.StandardOutput.Trim();
        // The size goes straight into a dd argument, so only plain digits are accepted.
        if (!Numero.IsMatch(bytes))
        {
            throw Fallo($"el largo del respaldo de «{ruta}» no es un número");
        }
        // With bs=1 and count set to the size, exactly the backup's length is overwritten, for
        // example 2048 one-byte writes for a 2048-byte file. notrunc keeps dd from truncating it
        // first.
        await ExigirAsync(Adentro("dd", "if=/dev/zero", $"of={bak}", "bs=1", $"count={bytes}", "conv=notrunc"), "descartar el respaldo de", ruta, ct);
        await ExigirAsync(Adentro("rm", "-f", bak), "descartar el respaldo de", ruta, ct);
    }

    /// <summary>
    /// Escritura de un archivo <b>que vive dentro del contenedor</b>. El llamador escribe el
    /// material en un temporal del host, que se copia al contenedor con <c>docker cp</c>; después
    /// se le deja el dueño y el modo que tenía, o el dueño del directorio y <c>600</c>/<c>644</c>
    /// si no existía.
    /// </summary>
    public async Task EscribirAsync(
        string ruta,
        Func<string, CancellationToken, Task> escribirEnElHost,
        bool restringido,
        CancellationToken ct)
    {
        // Owner and mode are read before the copy because docker cp replaces the file with the
        // host file's metadata.
        var antes = await DuenoYModoAsync(ruta, ct);

        var dueño = antes?.Dueno ?? await DuenoDelDirectorioAsync(ruta, ct);

        var modo = antes?.Modo ?? (restringido ? "600" : "644");

        // The temporary path is used unquoted in later shell commands only after it matches the
        // Temporal pattern.
        var r = await _correr("mktemp -d", ct);
        var temporal = r.StandardOutput.Trim();
        if (r.ExitCode != 0 || !Temporal.IsMatch(temporal))
        {
            throw Fallo("no se pudo crear el directorio temporal en el host");
        }

        try
        {
            var origen = $"{temporal}/material";
            await escribirEnElHost(origen, ct);
            // Both paths are single-quoted. A quote inside is closed, escaped and reopened, so a'b
            // becomes 'a'\''b'.
            await ExigirAsync($"docker cp {Comillas(origen)} {Comillas($"{_contenedor}:{ruta}")}", "copiar al contenedor", ruta, ct);
        }
        finally
        {
            // Sin cancelar: si la tarea se cancela a mitad, el borrado igual tiene que ir.
            await _correr($"rm -rf {Comillas(temporal)}", CancellationToken.None);
        }

        // chown runs before chmod, because changing the owner can clear mode bits that chmod must
        // set last.
        await ExigirAsync(Adentro("chown", dueño, ruta), "dejarle el dueño a", ruta, ct);
        await ExigirAsync(Adentro("chmod", modo, ruta), "dejarle el modo a", ruta, ct);
    }

    /// <summary>
    /// Si lo que ya está en <paramref name="ruta"/> se puede leer: <see langword="true"/> si no
    /// existe, o si <c>test -r</c> corrido adentro con el usuario del contenedor da <c>0</c>.
    /// </summary>
    public async Task<bool> LoLeeElProductoAsync(string ruta, CancellationToken ct)
    {
        // This uses the plain exec, not the root one, so the test runs as the container's own user
        // and reflects what that user can read.
        return !await ExisteAsync(ruta, ct)
            || (await _correr(ContenedorDocker.Exec(_contenedor, "test", "-r", ruta), ct)).ExitCode == 0;
    }

    private async Task<(string Dueno, string Modo)?> DuenoYModoAsync(string ruta, CancellationToken ct)
    {
        var r = await _correr(Adentro("stat", "-c", "%u:%g %a", ruta), ct);
        if (r.ExitCode != 0)
        {
            return null;
        }
        // Exactamente dos campos con forma de dueño y de modo, sin el salto de línea final.
        var m = DuenoYModo.Match(r.StandardOutput.Trim());
        if (!m.Success)
        {
            throw Fallo($"el dueño y el modo de «{ruta}» no se pudieron leer");
        }
        return (m.Groups["dueno"].Value, m.Groups["modo"].Value);
    }

    /// <summary>El dueño (<c>uid:gid</c>) del directorio que contendría a <paramref name="ruta"/>.</summary>
    private async Task<string> DuenoDelDirectorioAsync(string ruta, CancellationToken ct)
    {
        // "/etc/app/x.conf" gives "/etc/app". "/x.conf" and a path with no slash both give "/".
        var corte = ruta.LastIndexOf('/');
        var dir = corte > 0 ? ruta[..corte] : "/";
        var propio = await DuenoYModoAsync(dir, ct);
        // A missing parent directory is a failure. The new file would have no owner to inherit.
        return propio?.Dueno ?? throw Fallo($"el directorio de «{ruta}» no existe en el contenedor");
    }

    private async Task ExigirAsync(string comando, string que, string ruta, CancellationToken ct)
    {
        var r = await _correr(comando, ct);
        if (r.ExitCode != 0)
        {
            throw Fallo($"no se pudo {que} «{ruta}» en el contenedor (devolvió {r.ExitCode})");
        }
    }

    private TargetOperationFailedException Fallo(string motivo) =>
        new("command-failed", $"Contenedor «{_contenedor}»: {motivo}.", null);

    /// <summary>Entrecomilla un valor dinámico para mandarlo por una consola, también si trae comillas simples adentro.</summary>
    private static string Comillas(string valor) =>
        "'" + valor.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    // Con tiempo: la entrada de estos regex la escribe el sistema de archivos del contenedor,
    // y un límite de tiempo no cuesta nada contra eso.
    private static readonly Regex DuenoYModo = new(
        "^(?<dueno>[0-9]{1,10}:[0-9]{1,10}) (?<modo>[0-7]{3,4})$",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    private static readonly Regex Temporal = new(
        "^/[A-Za-z0-9/._-]{1,200}$",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    private static readonly Regex Numero = new("^[0-9]{1,12}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
}
