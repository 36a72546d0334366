using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>
/// Aprovisiona un frontend TLS de HAProxy para un endpoint que todavía no
/// existe: agrega un bloque <c>frontend</c> al final de
/// <c>haproxy.cfg</c>, con el certificado que ya quedó escrito.
///
/// Reversibilidad: cada frontend viaja en un bloque delimitado por
/// marcadores (<c>BeginMarker</c> / <c>EndMarker</c>). Un segundo pase donde
/// el bind con ssl ya está es no-op. Junto al bloque se escribe un marcador
/// <c>.clmprov</c> con el slug, para que un pase posterior pueda deshacerlo
/// (véase <see cref="HAProxyEndpointProvisioner.MarkerPath"/>). El nombre del
/// frontend lleva el prefijo <c>orbit-clm-</c>.
/// </summary>
public sealed class HAProxyEndpointProvisioner : IEndpointProvisioner
{
    public const string ConfigPath = "/etc/haproxy/haproxy.cfg";

    /// <summary>
    /// Línea de la bitácora que indica que el frontend lo agregó este
    /// aprovisionamiento. Sin ella, deshacer no toca <c>haproxy.cfg</c>.
    /// </summary>
    private const string BlockAddedByUs = "frontend=added-by-orbit";

    private readonly IFileReloadOps _ops;

    public HAProxyEndpointProvisioner(IFileReloadOps ops)
    {
        _ops = ops;
    }

    public async Task<bool> EnsureAsync(
        string hostname, int port, CertificateFileSet files, CancellationToken ct)
    {
        EndpointNames.ExigirNombreValido(hostname, port);

        var config = await _ops.ReadTextAsync(ConfigPath, ct).ConfigureAwait(false);
        if (config is null)
        {
            throw new TargetOperationFailedException(
                "server-config-unreadable",
                $"No se pudo leer la configuración del servidor ({ConfigPath}). Sin poder " +
                $"mirar antes de actuar, aprovisionar sería escribir a ciegas sobre la " +
                $"configuración de un cliente.");
        }

        var bind = ScanBinds(config, port);

        // This check runs before the tooling probe, so a repeat pass over an endpoint that already
        // has TLS returns false without needing the haproxy binary.
        if (bind.WithTls)
        {
            // Ya hay Terminación TLS para ese puerto — alguien configuró el
            // endpoint a mano, o este mismo servidor lo hizo antes. Es el
            // mismo resultado: no hay nada más que hacer acá.
            return false;
        }

        // A plain bind on the same port is refused rather than replaced. Nothing has been written
        // at this point, so the server is left exactly as it was.
        if (bind.Any)
        {
            throw new TargetOperationFailedException(
                "port-already-bound",
                $"El puerto {port.ToString(CultureInfo.InvariantCulture)} ya tiene un bind en {ConfigPath}, pero " +
                $"sin ssl. Agregar un segundo bind al mismo puerto haría que HAProxy no " +
                $"arranque. Agregá el ssl y el crt a ese bind, o apagá la bandera de " +
                $"aprovisionamiento para este destino. No se modificó nada en el servidor.");
        }

        if ((await _ops.RunProbeAsync(ToolingCommand, ct).ConfigureAwait(false)).ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "server-site-layout-missing",
                $"El servidor no tiene el layout de HAProxy que este aprovisionamiento sabe " +
                $"operar (el binario y {ConfigPath}). No se improvisa otro: agregá el bind " +
                $"{port.ToString(CultureInfo.InvariantCulture)} a mano o apagá la bandera de " +
                $"aprovisionamiento para este destino.");
        }

        var name = EndpointNames.SlugFor(hostname, port);
        var markerPath = MarkerPath(hostname, port);
        // Bitácora antes que nada: si el agregado siguiente alcanza a escribir
        // el frontend y después falla, un pase posterior sabe que ese
        // frontend es lo que este despliegue puso en una máquina del
        // cliente.
        await _ops.WriteFileAsync(markerPath, "frontend=" + name + "\n", false, ct).ConfigureAwait(false);

        // The block is appended after everything already in the file, so hand-written sections
        // keep their position and text. FrontendBlock starts with its own newline, which keeps the
        // begin marker on a fresh line even when the file lacks a trailing newline.
        var candidate = config + FrontendBlock(name, hostname, port, files);
        await _ops.WriteFileAsync(ConfigPath, candidate, restrictPermissions: false, ct).ConfigureAwait(false);
        // The ownership line is written only after haproxy.cfg has been written. If that write
        // throws, the log holds just "frontend=<name>", and UndoAsync then leaves haproxy.cfg
        // alone and deletes only the log.
        await _ops.WriteFileAsync(
            markerPath,
            $"frontend={name}\n{BlockAddedByUs}\n",
            restrictPermissions: false, ct).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> UndoAsync(string hostname, int port, CancellationToken ct)
    {
        var markerPath = MarkerPath(hostname, port);
        var marker = await _ops.ReadTextAsync(markerPath, ct).ConfigureAwait(false);
        if (marker is null)
        {
            // No hay bitácora: este frontend no lo puso Orbit CLM en esta
            // máquina, así que no se toca.
            return false;
        }

        var name = EndpointNames.SlugFor(hostname, port);
        var markerLines = marker.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Select(l => l.Trim())
            .ToHashSet(StringComparer.Ordinal);
        // The marker is split into trimmed lines, so CRLF endings or stray spaces still let the
        // ownership line match.
        if (markerLines.Contains(BlockAddedByUs))
        {
            var config = await _ops.ReadTextAsync(ConfigPath, ct).ConfigureAwait(false)
                         ?? throw new TargetOperationFailedException(
                             "server-config-unreadable",
                             $"No se pudo leer {ConfigPath} para deshacer el frontend creado por el despliegue.");

            var updated = RemoveBlock(config, name);
            // The file is rewritten only when a block was actually removed. A missing block or a
            // lone begin marker leaves haproxy.cfg untouched.
            if (!string.Equals(updated, config, StringComparison.Ordinal))
            {
                await _ops.WriteFileAsync(ConfigPath, updated, restrictPermissions: false, ct).ConfigureAwait(false);
            }
        }
        // Sin la marca de propiedad no hay forma de saber quién agregó el
        // frontend: haproxy.cfg queda como está y solo se borra la bitácora.

        await _ops.RunProbeAsync("rm -f " + EndpointNames.Quote(markerPath), ct).ConfigureAwait(false);
        // This returns true whenever a log existed, even when haproxy.cfg was not touched because
        // the ownership line was absent.
        return true;
    }

    /// <summary>
    /// Borra la bitácora de este endpoint sin tocar <c>haproxy.cfg</c>.
    /// Cualquier error, salvo la cancelación, se ignora.
    /// </summary>
    public async Task ForgetAsync(string hostname, int port, CancellationToken ct)
    {
        try
        {
            var markerPath = MarkerPath(hostname, port);
            await _ops.RunProbeAsync("rm -f " + EndpointNames.Quote(markerPath), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    /// <summary>
    /// Recorre los binds del <c>haproxy.cfg</c> y dice qué hay sobre el
    /// puerto pedido. Un bind puede llevar varias direcciones separadas por
    /// coma y rango de puertos; lo que importa es si alguna dirección cae
    /// sobre el puerto.
    /// </summary>
    public static BindScan ScanBinds(string config, int port)
    {
        if (string.IsNullOrEmpty(config))
        {
            return new BindScan(Any: false, WithTls: false);
        }

        var any = false;
        foreach (var raw in config.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // Everything after the first '#' on a line is treated as a comment. That includes the
            // plugin's own markers, so they never count as binds.
            var hash = raw.IndexOf('#', StringComparison.Ordinal);
            var line = (hash < 0 ? raw : raw[..hash]).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var tokens = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // The keyword match ignores case. Lines with only "bind" and no address are skipped.
            if (tokens.Length < 2 || !string.Equals(tokens[0], "bind", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var covers = tokens[1].Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Any(a => AddressCovers(a, port));
            if (!covers)
            {
                continue;
            }

            // One bind without ssl on the port is enough to set Any. The loop keeps scanning,
            // because a later bind on the same port with ssl still turns the result into WithTls.
            any = true;
            // Opciones del bind van tokenizadas por separado: "ssl" solo
            // cuenta como token propio, no como substring dentro de otra.
            if (tokens.Skip(2).Any(t => string.Equals(t, "ssl", StringComparison.OrdinalIgnoreCase)))
            {
                // This returns at the first ssl bind that covers the port. Earlier plain binds on
                // that port are not reported separately.
                return new BindScan(Any: true, WithTls: true);
            }
        }

        return new BindScan(any, WithTls: false);
    }

    private static bool AddressCovers(string address, int port)
    {
        // "0.0.0.0:443" / "[::1]:443" — cortamos en el último ":" porque
        // IPv6 lleva varios y la IP podría no ir entre corchetes.
        var lastColon = address.LastIndexOf(':');
        if (lastColon < 0)
        {
            // An address with no ':' never counts as covering a port. That means a bare "443" or a
            // unix socket path is not a match.
            return false;
        }

        var portToken = address[(lastColon + 1)..].Trim();
        var dash = portToken.IndexOf('-', StringComparison.Ordinal);
        if (dash < 0)
        {
            // NumberStyles.None rejects signs, spaces and thousands separators. For port 443,
            // "*:443" matches and "*:+443" does not.
            return int.TryParse(portToken, NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p == port;
        }

        return int.TryParse(portToken[..dash], NumberStyles.None, CultureInfo.InvariantCulture, out var lo)
            && int.TryParse(portToken[(dash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var hi)
            && port >= lo && port <= hi;
    }

    /// <summary>
    /// El frontend completo, incluido el salto de línea inicial y los
    /// marcadores.
    /// </summary>
    public static string FrontendBlock(
        string name, string hostname, int port, CertificateFileSet files)
    {
        var sb = new StringBuilder();
        sb.Append('\n');
        sb.Append(CultureInfo.InvariantCulture, $"{BeginMarker(name)}\n");
        sb.Append("# Generado por Orbit CLM al aprovisionar el endpoint TLS de este destino.\n");
        sb.Append("# Lo crea y lo borra el plugin: si el despliegue falla, el rollback lo deshace.\n");
        sb.Append(CultureInfo.InvariantCulture, $"frontend {name}\n");
        sb.Append("    mode http\n");
        // An IPv6 hostname gets "::" as the address; any other hostname gets an empty address. For
        // port 443 with an IPv4 or DNS name, this produces "bind :443 ssl crt <CertPath>".
        sb.Append(CultureInfo.InvariantCulture, $"    bind {(DireccionIp.EsIpv6(hostname) ? "::" : string.Empty)}:{port} ssl crt {files.CertPath}\n");
        sb.Append(CultureInfo.InvariantCulture, $"{EndMarker(name)}\n");
        return sb.ToString();
    }

    /// <summary>
    /// Saca el bloque delimitado de este frontend. Idempotente: si no está,
    /// devuelve el contenido sin tocar, sin error. El contenido que no es
    /// del plugin, intacto.
    /// </summary>
    public static string RemoveBlock(string config, string name)
    {
        var normalized = config.Replace("\r\n", "\n", StringComparison.Ordinal);
        var begin = normalized.IndexOf(BeginMarker(name) + "\n", StringComparison.Ordinal);
        if (begin < 0)
        {
            // When the begin marker is missing, the original string is returned unchanged, CRLF
            // included. Once a block is removed, the result uses "\n" line endings throughout.
            return config;
        }

        var end = EndMarker(name);
        // The search for the end marker starts at the begin marker, so an end marker for the same
        // name that appears earlier in the file cannot be paired with it.
        var stop = normalized.IndexOf(end, begin, StringComparison.Ordinal);
        if (stop < 0)
        {
            return config;
        }

        var after = stop + end.Length;
        // The newline after the end marker is removed too, so no blank line is left where the
        // block used to be.
        if (after < normalized.Length && normalized[after] == '\n')
        {
            after++;
        }

        // El salto de línea que introducimos antes del bloque también se va.
        if (begin > 0 && normalized[begin - 1] == '\n')
        {
            begin--;
        }

        return normalized[..begin] + normalized[after..];
    }

    /// <summary>
    /// Marcadores que delimitan el bloque de un frontend.
    /// </summary>
    public static string BeginMarker(string name) => $"# >>> orbit-clm {name}";
    public static string EndMarker(string name) => $"# <<< orbit-clm {name}";

    /// <summary>Ruta de la bitácora de aprovisionamiento del endpoint.</summary>
    public static string MarkerPath(string hostname, int port)
        => "/etc/haproxy/" + EndpointNames.SlugFor(hostname, port) + ".clmprov";

    /// <summary>
    /// Lo que hay que encontrar para concretar este aprovisionamiento: el
    /// binario del terminador y su archivo de configuración.
    /// </summary>
    public static readonly string ToolingCommand =
        "command -v haproxy >/dev/null && test -f " + EndpointNames.Quote(ConfigPath);
}

/// <summary>
/// Nombres de sitio de los aprovisionamientos del plugin y helpers chicos
/// para los comandos del probe.
/// </summary>
public static class EndpointNames
{
    /// <summary>
    /// Prefijo del nombre que crea el aprovisionamiento.
    /// </summary>
    public const string Prefix = "orbit-clm-";

    /// <summary>
    /// Falla controlada si <c>NombreDeSitio</c> rechaza el hostname y el
    /// puerto; el motivo viaja en el detalle.
    /// </summary>
    public static void ExigirNombreValido(string hostname, int port)
    {
        var motivo = NombreDeSitio.Motivo(hostname, port);
        if (motivo is not null)
        {
            throw new TargetOperationFailedException("site-name-not-valid", motivo);
        }
    }

    /// <summary>
    /// Nombre estable y seguro como nombre de frontend y segmento de ruta:
    /// solo ASCII [a-z0-9._-], con el prefijo y el puerto al final.
    /// </summary>
    public static string SlugFor(string hostname, int port)
    {
        var sb = new System.Text.StringBuilder(Prefix);
        // Starting with true keeps a leading invalid character from adding a second dash after the
        // prefix. Runs of invalid characters collapse into one '-'.
        var lastWasDash = true;
        foreach (var raw in (hostname ?? string.Empty).Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(raw) || raw == '-' || raw == '.')
            {
                sb.Append(raw);
                // Un '.' adentro del nombre tampoco abre guion para el
                // siguiente (a.b.c = no "a-b-c").
                lastWasDash = raw == '-';
            }
            else if (raw == ':')
            {
                // IPv6: los dos puntos se vuelven '_'.
                sb.Append('_');
                lastWasDash = false;
            }
            else if (!lastWasDash)
            {
                sb.Append('-');
                lastWasDash = true;
            }
        }

        // Only dots and dashes at the ends are trimmed; the prefix itself starts with a letter, so
        // it is unaffected. Examples: "Api.Example.com", 443 gives
        // "orbit-clm-api.example.com-443"; "a b", 443 gives "orbit-clm-a-b-443"; "::1", 443 gives
        // "orbit-clm-__1-443"; and an empty hostname gives "orbit-clm-443".
        return sb.ToString().Trim('.', '-') + "-" + port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Escape de shell por comilla simple para los comandos del probe.
    /// </summary>
    public static string Quote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
}

public sealed record NginxServerBlock(
    string? ServerName,
    IReadOnlyList<string> Aliases,
    IReadOnlyList<int> Ports,
    string? ConfigFile,
    int ConfigLine);

public sealed record NginxDump(
    IReadOnlyList<string> ConfigFiles,
    IReadOnlyList<NginxServerBlock> ServerBlocks);

/// <summary>
/// Parser tolerante al formato de <c>nginx -T</c>. No intenta ser un parser
/// completo de nginx: busca bloques <c>server</c>, <c>server_name</c> y
/// <c>listen</c>, guardando el archivo y línea donde nginx anunció cada
/// directiva por el comentario <c>configuration file ...</c>.
/// </summary>
public static class NginxConfigDump
{
    private static readonly System.Text.RegularExpressions.Regex FileMarker =
        new(@"^#\s*configuration file\s+(?<path>.+?):\s*$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    public static NginxDump Parse(string dump)
    {
        var files = new List<string>();
        var blocks = new List<NginxServerBlock>();
        // An empty or whitespace-only dump returns an empty file list and an empty block list,
        // never null.
        if (string.IsNullOrWhiteSpace(dump))
        {
            return new NginxDump(files, blocks);
        }

        var text = dump.Replace("\r\n", "\n", StringComparison.Ordinal);
        var sb = new System.Text.StringBuilder();
        string? current = null;
        var depth = 0;
        // Posición, en text, donde empieza el contenido del archivo que se
        // está dumpeando: desde ahí se cuenta la línea de cada bloque server.
        var fileStart = 0;
        // Posición donde empezó la sentencia en curso (-1: todavía no empezó).
        var currentStart = -1;
        var serverDepth = -1;
        string? serverName = null;
        var names = new List<string>();
        var ports = new List<int>();
        string? serverFile = null;
        int serverLine = 0;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '#')
            {
                var end = text.IndexOf('\n', i);
                if (end < 0)
                {
                    end = text.Length;
                }

                // Only a whole-line "# configuration file <path>:" comment switches the current
                // file. Any other comment is skipped up to its newline.
                var marker = FileMarker.Match(text[i..end].TrimEnd());
                if (marker.Success)
                {
                    current = marker.Groups["path"].Value;
                    if (!files.Contains(current, StringComparer.Ordinal))
                    {
                        files.Add(current);
                    }

                    // Line numbers for server blocks are counted from the line after the marker. A
                    // server written on the third line of a file's dump therefore gets ConfigLine
                    // 3.
                    fileStart = Math.Min(end + 1, text.Length);
                }

                i = end;
                continue;
            }

            // Quoted text is copied as-is up to the matching quote, with backslash escapes kept.
            // This stops ';', '{', '}' and '#' inside quotes from changing depth or ending a
            // statement.
            if (c is '"' or '\'')
            {
                var quote = c;
                if (currentStart < 0)
                {
                    currentStart = i;
                }

                sb.Append(c);
                i++;
                for (; i < text.Length; i++)
                {
                    sb.Append(text[i]);
                    if (text[i] == '\\' && i + 1 < text.Length)
                    {
                        sb.Append(text[++i]);
                        continue;
                    }

                    if (text[i] == quote)
                    {
                        break;
                    }
                }

                continue;
            }

            switch (c)
            {
                case ';':
                    // Only directives directly inside the server block are read. A listen or
                    // server_name inside a nested location block is ignored.
                    if (serverDepth == depth)
                    {
                        serverName = ReadDirective(sb.ToString(), serverName, names, ports);
                    }

                    sb.Clear();
                    currentStart = -1;
                    break;
                case '{':
                    var opening = sb.ToString().Trim();
                    var objTokenStart = currentStart;
                    sb.Clear();
                    currentStart = -1;
                    depth++;
                    // Only an outermost "server {" opens a record. A server block nested inside
                    // another one is not recorded separately. Upstream "server x;" lines end in
                    // ';' and never reach this branch.
                    if (serverDepth < 0
                        && string.Equals(opening, "server", StringComparison.Ordinal))
                    {
                        serverDepth = depth;
                        serverName = null;
                        names = new List<string>();
                        ports = new List<int>();
                        serverFile = current;
                        serverLine = LineaEnElArchivo(
                            text, fileStart, objTokenStart < 0 ? i : objTokenStart);
                    }

                    break;
                case '}':
                    sb.Clear();
                    currentStart = -1;
                    if (serverDepth == depth)
                    {
                        blocks.Add(new NginxServerBlock(
                            serverName, names, ports, serverFile, serverLine));
                        serverDepth = -1;
                    }

                    // Depth is decreased after the close check, so the check compares against the
                    // depth of the block being closed.
                    depth--;
                    break;
                default:
                    if (currentStart < 0 && !char.IsWhiteSpace(c))
                    {
                        currentStart = i;
                    }

                    sb.Append(c);
                    break;
            }
        }

        return new NginxDump(files, blocks);
    }

    /// <summary>
    /// Número de línea de <paramref name="posicion"/>, contando desde
    /// <paramref name="origen"/>, donde empezó a dumpearse el archivo (tras
    /// un marcador <c># configuration file</c>).
    /// </summary>
    private static int LineaEnElArchivo(string text, int origen, int posicion)
    {
        var linea = 1;
        // Only newlines between origen and posicion are counted, and posicion is clamped to the
        // text length.
        for (var k = Math.Max(origen, 0); k < posicion && k < text.Length; k++)
        {
            if (text[k] == '\n')
            {
                linea++;
            }
        }

        return linea;
    }

    private static string? ReadDirective(string statement, string? name, List<string> aliases, List<int> ports)
    {
        var tokens = statement.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2)
        {
            return name;
        }

        switch (tokens[0])
        {
            case "listen":
                // Only the first argument of listen is read, so "listen [::]:443 ssl" gives 443.
                // Ports already recorded for the block are not added again.
                var p = PortOf(tokens[1]);
                if (p is not null && !ports.Contains(p.Value))
                {
                    ports.Add(p.Value);
                }

                break;

            case "server_name":
                // The first server_name value becomes the block's name. Later ones, including
                // values from repeated server_name lines, become aliases, with exact duplicates
                // dropped.
                foreach (var n in tokens[1..])
                {
                    if (name is null)
                    {
                        name = n;
                    }
                    else if (!aliases.Contains(n, StringComparer.Ordinal))
                    {
                        aliases.Add(n);
                    }
                }

                break;
        }

        return name;
    }

    private static int? PortOf(string value)
    {
        var colon = value.LastIndexOf(':');
        var portToken = colon < 0 ? value : value[(colon + 1)..];
        return int.TryParse(portToken, NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            && port is > 0 and <= 65535
                ? port
                : null;
    }
}
