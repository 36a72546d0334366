namespace ControlPlane.Core.Contracts;

using System.Text.Json;
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts.Plugins;

/// <summary>
/// Los comandos con los que el Satellite trabaja un producto que corre dentro de un contenedor Docker:
/// inspeccionar el contenedor, validar y recargar la configuración del producto, encontrar los
/// contenedores que lo alojan y traducir una ruta de adentro del contenedor al archivo del host que la
/// monta. Todo valor que viaja a un comando va entrecomillado para el shell.
/// </summary>
public static class ContenedorDocker
{
    /// <summary>La clave del destino que nombra el contenedor cuando el producto corre en Docker.</summary>
    public const string Campo = "container";

    /// <summary>Cómo se nombra un contenedor: su id, o su nombre.</summary>
    public static readonly FormaDelValor Forma = new("^[A-Za-z0-9][A-Za-z0-9_.-]{0,127}$", "el nombre o el id del contenedor (docker ps): letras, dígitos, _ . y -, empezando por letra o dígito, hasta 128");

    /// <summary>Id o nombre. El nombre viaja entrecomillado, pero la forma también descarta lo raro.</summary>
    private static readonly Regex Nombre = new(Forma.Patron, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    /// <summary>Un id de contenedor en hexadecimal, corto o completo.</summary>
    private static readonly Regex Id = new("^[0-9a-f]{12,64}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    /// <summary>El <c>docker ps</c> con el que se listan los contenedores: JSONL, un objeto por línea.</summary>
    public const string ComandoPs = "docker ps --no-trunc --format '{{json .}}'";

    /// <summary>Lo más que se lee de las líneas que devuelve <c>docker ps</c>.</summary>
    private const int TopeDeLineas = 500;

    /// <summary>
    /// Unused in the code shown here; the other limits nearby bound what is read from Docker
    /// output.
    /// </summary>
    public const int Tope = 8;

    /// <summary>Lo más que se lee de los montajes de un contenedor.</summary>
    private const int TopeDeMontajes = 128;

    /// <summary>El largo máximo de una ruta de montaje que se acepta.</summary>
    private const int LargoDeRuta = 512;

    /// <summary>Cuánto se espera a un comando dentro del contenedor antes de que timeout lo corte.</summary>
    public const int SegundosDeTope = 30;

    /// <summary>
    /// Verdadero si <paramref name="valor"/> tiene la forma de un nombre o un id de contenedor.
    /// </summary>
    public static bool EsNombre(string valor) => valor is not null && Nombre.IsMatch(valor);

    /// <summary>Lo que se le pregunta a Docker del contenedor: si corre, si está en pausa, y sus montajes.</summary>
    public static string ComandoInspect(string contenedor) =>
        "docker inspect --type container --format '{{.State.Running}} {{.State.Paused}} {{json .Mounts}}' "
        + Comillas(Exigir(contenedor));

    /// <summary>
    /// docker exec como root: lo que el producto escribe puede no ser legible por el usuario del
    /// contenedor.
    /// </summary>
    public static string ExecComoRoot(string contenedor, params string[] argv) =>
        "docker exec -u 0 " + Comillas(Exigir(contenedor)) + string.Concat(argv.Select(a => " " + Comillas(a)));

    /// <summary>
    /// Un comando con tope de tiempo: timeout lo corta a los <see cref="SegundosDeTope"/> segundos.
    /// </summary>
    public static string ConTope(string comando) => $"timeout {SegundosDeTope} {comando}";

    /// <summary>
    /// El comando para correr un ejecutable dentro del contenedor, con cada argumento entrecomillado.
    /// </summary>
    public static string Exec(string contenedor, params string[] argv) =>
        "docker exec " + Comillas(Exigir(contenedor)) + string.Concat(argv.Select(a => " " + Comillas(a)));

    /// <summary>
    /// Cómo se le avisa al producto que corre en el contenedor que su configuración ya está colocada.
    /// </summary>
    public static string Recarga(string targetType, string contenedor) => targetType.ToLowerInvariant() switch
    {
        "apache" => Exec(contenedor, "apachectl", "-k", "graceful"),
        "nginx" => Exec(contenedor, "nginx", "-s", "reload"),
        "haproxy" => "docker kill -s HUP " + Comillas(Exigir(contenedor)),

        // Tomcat no tiene una recarga por señal: se reinicia el contenedor.
        "tomcat" => "docker restart " + Comillas(Exigir(contenedor)),
        _ => throw new ArgumentOutOfRangeException(nameof(targetType), targetType, "No corre en un contenedor."),
    };

    /// <summary>
    /// Cómo se le pregunta al producto que corre en el contenedor si su configuración es válida: con el
    /// comando <paramref name="declarada"/>, o el de su producto cuando no trae ninguno o empieza por
    /// docker o sudo.
    /// </summary>
    /// <param name="targetType">El producto (apache/nginx).</param>
    /// <param name="contenedor">El nombre o id del contenedor.</param>
    /// <param name="declarada">El comando de validación declarado, que gana por sobre el del producto.</param>
    /// <returns>El exec, o <c>null</c> cuando el producto no trae una validación por defecto.</returns>
    public static string? Validacion(string targetType, string contenedor, string declarada)
    {
        // A null separator splits on any whitespace, so "nginx  -t" becomes ["nginx", "-t"]. Each
        // piece is then quoted on its own, so shell syntax in the declared command reaches the
        // exec as literal arguments.
        var palabras = (declarada ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // A declared command that starts with docker or sudo is discarded in favour of the product
        // default, because it would otherwise run as "docker exec <c> docker ..." inside the
        // container.
        if (palabras.Length > 0 && palabras[0].ToLowerInvariant() is not ("docker" or "sudo"))
        {
            return Exec(contenedor, palabras);
        }

        // Only apache and nginx have a default check; haproxy, tomcat and anything else get null,
        // meaning there is no validation to run.
        return targetType.ToLowerInvariant() switch
        {
            "apache" => Exec(contenedor, "apachectl", "configtest"),
            "nginx" => Exec(contenedor, "nginx", "-t"),
            _ => null,
        };
    }

    /// <summary>
    /// Lee lo que devuelve <see cref="ComandoInspect"/>: dos booleanos y el JSON de los montajes.
    /// <c>null</c> si no se entiende.
    /// </summary>
    public static ContenedorInspeccionado? LeerInspeccion(string? salida)
    {
        // Splitting into at most three parts keeps the mounts JSON whole even though it contains
        // spaces. For example, "true false [{...}]" gives the parts "true", "false" and the JSON.
        var partes = salida?.Trim().Split(' ', 3);
        if (partes is null || partes.Length != 3
            || Booleano(partes[0]) is not { } corriendo
            || Booleano(partes[1]) is not { } enPausa)
        {
            return null;
        }

        try
        {
            // The parse is inside the try so that malformed mounts JSON returns null instead of
            // throwing.
            using var documento = JsonDocument.Parse(partes[2]);

            // Mounts es null cuando el contenedor no trae ningún montaje.
            if (documento.RootElement.ValueKind is JsonValueKind.Null)
            {
                return new ContenedorInspeccionado(corriendo, []) { EnPausa = enPausa };
            }

            if (documento.RootElement.ValueKind is not JsonValueKind.Array)
            {
                return null;
            }

            var montajes = new List<MontajeDocker>();
            // Only the first TopeDeMontajes (128) entries are read; any entries beyond that are
            // ignored.
            foreach (var montaje in documento.RootElement.EnumerateArray().Take(TopeDeMontajes))
            {
                if (montaje.ValueKind is not JsonValueKind.Object)
                {
                    continue;
                }

                var tipo = Texto(montaje, "Type");
                var destino = Texto(montaje, "Destination");
                var origen = Texto(montaje, "Source");
                // The type must be 1 to 16 lowercase letters and the destination must pass
                // EsRutaSegura; otherwise the whole mount is dropped.
                if (tipo is null
                    || !Regex.IsMatch(tipo, "^[a-z]{1,16}$", RegexOptions.CultureInvariant)
                    || !EsRutaSegura(destino))
                {
                    continue; // un montaje ilegible no aporta una ruta a traducir
                }

                // Un montaje sin origen en el host (tmpfs, por ejemplo) se guarda sin Source.
                if (string.IsNullOrEmpty(origen))
                {
                    // An empty Source becomes null, which EnElHost later rejects as "not on the
                    // host".
                    origen = null;
                }
                else if (!EsRutaSegura(origen))
                {
                    continue;
                }

                // destino is known to be non-null here because EsRutaSegura returned true for it.
                montajes.Add(new MontajeDocker(tipo, origen, destino!));
            }

            return new ContenedorInspeccionado(corriendo, montajes) { EnPausa = enPausa };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lee lo que devuelve <see cref="ComandoPs"/> y da los nombres (o ids cortos) de los contenedores
    /// que alojan el producto del target, reconocido por el repositorio de su imagen o por su comando.
    /// Una línea que no se entiende no aporta nada; sin salida, la lista queda vacía.
    /// </summary>
    public static IReadOnlyList<string> DelProducto(string targetType, string? salidaDePs)
    {
        var nombres = new List<string>();
        if (string.IsNullOrWhiteSpace(salidaDePs))
        {
            return nombres;
        }

        // Only the first 500 lines are read; ps output longer than that is truncated.
        foreach (var linea in salidaDePs.Split('\n').Take(TopeDeLineas))
        {
            var renglon = linea.Trim();
            // Empty lines and lines over 16 KiB are skipped before parsing, so one huge line
            // cannot be parsed.
            if (renglon.Length is 0 or > 16 * 1024)
            {
                continue;
            }

            try
            {
                using var documento = JsonDocument.Parse(renglon);
                if (documento.RootElement.ValueKind is not JsonValueKind.Object)
                {
                    continue;
                }

                var imagen = Repositorio(Texto(documento.RootElement, "Image") ?? string.Empty);
                var proceso = (Texto(documento.RootElement, "Command") ?? string.Empty).ToLowerInvariant();
                if (!EsDelProducto(targetType, imagen, proceso))
                {
                    continue;
                }

                // El primer nombre —un contenedor puede llevar varios—, y si no sirve, el id corto de doce
                // caracteres.
                var primero = (Texto(documento.RootElement, "Names") ?? string.Empty).Split(',')[0].Trim();
                var id = (Texto(documento.RootElement, "ID") ?? string.Empty).Trim();
                // The full id is shortened to its first 12 hex characters. The match guarantees at
                // least 12, so the slice cannot fail.
                var elegido = EsNombre(primero) ? primero : Id.IsMatch(id) ? id[..12] : null;
                // Duplicates are dropped with an ordinal comparison, and names keep the order of
                // the ps output.
                if (elegido is not null && !nombres.Contains(elegido, StringComparer.Ordinal))
                {
                    nombres.Add(elegido);
                }
            }
            catch (JsonException)
            {
                // Una línea que no se pudo leer no da nada.
            }
        }

        return nombres;
    }

    /// <summary>
    /// El archivo del host que hay detrás de <paramref name="rutaDelContenedor"/>. Sólo una ruta montada
    /// desde el host (bind o volume) se puede cambiar: lo escrito en la capa del contenedor se pierde al
    /// recrearlo. Un archivo montado suelto tampoco sirve.
    /// </summary>
    public static string EnElHost(ContenedorInspeccionado inspeccion, string contenedor, string rutaDelContenedor)
    {
        // The directory is worked out before validation so the error message can suggest which
        // directory to mount.
        var directorio = Directorio(rutaDelContenedor);
        if (!EsRutaSegura(rutaDelContenedor))
        {
            throw NoMontada(contenedor, rutaDelContenedor, directorio, "no es una ruta absoluta que se pueda traducir");
        }

        // El montaje más específico que cubre la ruta es el que la traduce.
        MontajeDocker? cubre = null;
        foreach (var montaje in inspeccion.Montajes)
        {
            // An exact match means the file itself is bind-mounted. Replacing that file on the
            // host would give it a new inode that the container never sees, so this case is
            // rejected outright.
            if (string.Equals(montaje.Destino, rutaDelContenedor, StringComparison.Ordinal))
            {
                throw new TargetOperationFailedException(
                    "docker-single-file-mount",
                    $"«{rutaDelContenedor}» está montada como archivo suelto en el contenedor «{contenedor}»: Orbit "
                    + $"reemplaza el archivo en el host, eso le cambia el inodo y el contenedor seguiría viendo el anterior. Montá el directorio que lo contiene ({directorio}) en vez del archivo. No se tocó nada.");
            }

            // Appending "/" stops "/etc/nginx" from covering "/etc/nginx2/x"; only the root mount
            // "/" is used as it is.
            var padre = montaje.Destino == "/" ? "/" : montaje.Destino + "/";
            // The longest matching destination wins. For example, with mounts "/etc" and
            // "/etc/nginx", the path "/etc/nginx/a.conf" is translated through "/etc/nginx".
            if (rutaDelContenedor.StartsWith(padre, StringComparison.Ordinal)
                && (cubre is null || montaje.Destino.Length > cubre.Destino.Length))
            {
                cubre = montaje;
            }
        }

        if (cubre is null)
        {
            throw NoMontada(contenedor, rutaDelContenedor, directorio, "no está montada desde el host");
        }

        // Only bind and volume mounts have host storage; tmpfs and other types, or a mount with no
        // Source, cannot be translated.
        if (cubre.Origen is null || cubre.Tipo is not ("bind" or "volume"))
        {
            throw NoMontada(contenedor, rutaDelContenedor, directorio, "está en un montaje «" + cubre.Tipo + "» que no queda en el host");
        }

        // For example, destination "/etc/nginx" with source "/srv/ng/" and path
        // "/etc/nginx/conf.d/a" gives "/srv/ng/conf.d/a".
        var relativa = cubre.Destino == "/" ? rutaDelContenedor[1..] : rutaDelContenedor[(cubre.Destino.Length + 1)..];
        return cubre.Origen.TrimEnd('/') + "/" + relativa;
    }

    /// <summary>
    /// Corre <see cref="ComandoInspect"/> con <paramref name="correr"/> y lee su salida. Distingue un
    /// Docker al que no se llega de un contenedor que no existe, y si <paramref name="exigirQueCorra"/>,
    /// rechaza un contenedor parado o en pausa.
    /// </summary>
    public static async Task<ContenedorInspeccionado> InspeccionarAsync(
        string contenedor,
        Func<string, CancellationToken, Task<RemoteCommandResult>> correr,
        bool exigirQueCorra,
        CancellationToken ct)
    {
        var resultado = await correr(ComandoInspect(contenedor), ct);
        if (resultado.ExitCode != 0)
        {
            var error = resultado.StandardError ?? string.Empty;

            // 127: no hay docker; los otros dos: la cuenta no llega al daemon.
            if (resultado.ExitCode == 127
                || error.Contains("permission denied", StringComparison.OrdinalIgnoreCase)
                || error.Contains("Cannot connect to the Docker daemon", StringComparison.OrdinalIgnoreCase))
            {
                throw new TargetOperationFailedException(
                    "docker-not-accessible",
                    $"El Satellite no pudo usar Docker en el servidor (docker inspect devolvió {resultado.ExitCode}): no está "
                    + $"instalado o la cuenta de la sesión no tiene acceso. Sumá la cuenta al grupo docker —equivale a darle root en el host— o usá la elevación por sudo. No se tocó nada.");
            }

            throw NoEncontrado(contenedor);
        }

        // Output that cannot be parsed is reported the same way as a missing container.
        var inspeccion = LeerInspeccion(resultado.StandardOutput)
            ?? throw NoEncontrado(contenedor);
        // A paused container counts as not running, because it cannot validate or reload.
        if (exigirQueCorra && (!inspeccion.Corriendo || inspeccion.EnPausa))
        {
            throw new TargetOperationFailedException(
                "docker-container-not-running",
                $"El contenedor «{contenedor}» no está corriendo o está en pausa: Orbit no puede validar su configuración ni recargarlo. Arrancalo (o docker unpause) y reintentá. No se tocó nada.");
        }

        return inspeccion;
    }

    private static TargetOperationFailedException NoEncontrado(string contenedor) => new(
        "docker-container-not-found",
        $"No hay un contenedor «{contenedor}» en el servidor, o docker inspect no se pudo leer. Revisá el nombre con docker ps. No se tocó nada.");

    private static TargetOperationFailedException NoMontada(string contenedor, string ruta, string directorio, string por) => new(
        "docker-path-not-mounted",
        $"«{Acotada(ruta)}» {por} en el contenedor «{contenedor}» (con contenedor, las rutas son las de adentro): " +
        $"escrita dentro del contenedor, se pierde al recrearlo. Montá su directorio desde el host " +
        $"(docker run -v /ruta/del/host:{Acotada(directorio)}) y reintentá. No se tocó nada.");

    /// <summary>
    /// Every command builder passes the container name through here, so a name outside Forma never
    /// reaches a shell command.
    /// </summary>
    private static string Exigir(string contenedor)
    {
        if (!EsNombre(contenedor))
        {
            throw new TargetOperationFailedException(
                "site-location-not-valid",
                "El contenedor no tiene la forma de un nombre o un id de Docker. No se tocó nada.");
        }

        return contenedor;
    }

    /// <summary>
    /// Si la imagen (ya reducida a su repositorio, <see cref="Repositorio"/>) o el comando son los del
    /// producto. <c>proceso</c> va en minúsculas.
    /// </summary>
    private static bool EsDelProducto(string targetType, string imagen, string proceso)
    {
        return targetType.ToLowerInvariant() switch
        {
            "apache" => imagen is "httpd" or "apache" or "apache2"
                || new[] { "httpd-foreground", "apache2-foreground", "apachectl", "apache2ctl" }.Any(p => proceso.Contains(p, StringComparison.Ordinal)),
            "nginx" => imagen.StartsWith("nginx", StringComparison.Ordinal) || proceso.Contains("nginx", StringComparison.Ordinal),
            "haproxy" => imagen.StartsWith("haproxy", StringComparison.Ordinal) || proceso.Contains("haproxy", StringComparison.Ordinal),
            "tomcat" => imagen.StartsWith("tomcat", StringComparison.Ordinal) || proceso.Contains("catalina", StringComparison.Ordinal),
            _ => false,
        };
    }

    /// <summary>
    /// El repositorio de la imagen del contenedor: lo que sigue al último "/" y sin el tag o el digest.
    /// </summary>
    private static string Repositorio(string imagen)
    {
        // The digest after "@" is removed first, then everything up to the last "/", then the tag.
        // For example, "reg:5000/lib/nginx:1.25@sha256:x" becomes "nginx". The registry port's ":"
        // is gone before the tag search runs.
        var sinRuta = imagen.Split('@')[0];
        var ultima = sinRuta[(sinRuta.LastIndexOf('/') + 1)..];
        var tag = ultima.IndexOf(':', StringComparison.Ordinal);
        return (tag < 0 ? ultima : ultima[..tag]).Trim().ToLowerInvariant();
    }

    private static bool? Booleano(string valor) => valor switch
    {
        "true" => true,
        "false" => false,
        _ => null,
    };

    private static string? Texto(JsonElement objeto, string propiedad) =>
        objeto.TryGetProperty(propiedad, out var valor) && valor.ValueKind is JsonValueKind.String ? valor.GetString() : null;

    /// <summary>
    /// Una ruta absoluta, de largo acotado, con caracteres seguros y sin segmentos vacíos, "." ni "..".
    /// </summary>
    private static bool EsRutaSegura(string? ruta)
    {
        // The length, absolute-path and character checks run first, so the segment split below
        // only sees bounded ASCII paths.
        if (string.IsNullOrEmpty(ruta) || ruta.Length > LargoDeRuta || ruta[0] != '/')
        {
            return false;
        }

        if (!ruta.All(c => char.IsAsciiLetterOrDigit(c) || c is '/' or '.' or '_' or '-' or '+' or '@' or ','))
        {
            return false;
        }

        if (ruta == "/")
        {
            return true;
        }

        // A trailing "/" is allowed, but empty, "." or ".." segments are not. For example, "/a//b"
        // and "/a/../b" are rejected, while "/a/b/" passes.
        return ruta.TrimEnd('/')[1..].Split('/').All(p => p.Length > 0 && p != "." && p != "..");
    }

    private static string Directorio(string ruta)
    {
        var barra = ruta.LastIndexOf('/');
        // A path whose only slash is the first character, such as "/x", gives "/" as its
        // directory.
        return barra <= 0 ? "/" : ruta[..barra];
    }

    private static string Acotada(string valor) => valor.Length <= 120 ? valor : valor[..120] + "…";

    /// <summary>
    /// POSIX single quoting: each ' becomes '\'' (close the quote, add an escaped quote, reopen).
    /// For example, a'b becomes 'a'\''b'.
    /// </summary>
    private static string Comillas(string valor) => "'" + valor.Replace("'", @"'\''", StringComparison.Ordinal) + "'";
}
