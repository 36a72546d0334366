using System.Text;
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>
/// Provisiona la terminación TLS de un endpoint nginx que no existe. Para ello suelta su bloque
/// <c>server</c> en el layout de Debian/Ubuntu (sites-available/sites-enabled) y lo habilita con un
/// enlace simbólico.
///
/// Antes de escribir nada lee la configuración efectiva con <c>nginx -T</c>. Si ya hay un bloque
/// que sirve ese nombre y ese puerto, no hace nada. Si hay un sitio HTTP gemelo en :80, copia su
/// cuerpo al bloque nuevo. Si no puede leer ese sitio, falla antes de crear nada.
///
/// No escribe los certificados: sólo referencia los archivos que recibe.
/// </summary>
public sealed class NginxEndpointProvisioner : IEndpointProvisioner
{
    /// <summary>De dónde salen y a dónde vuelven los bloques server que aporta el plugin.</summary>
    public const string SitesAvailable  = "/etc/nginx/sites-available";
    public const string SitesEnabled    = "/etc/nginx/sites-enabled";

    /// <summary>
    /// El volcado de la configuración efectiva que se analiza antes de actuar. La salida de
    /// errores se descarta.
    /// </summary>
    public const string ConfigDumpCommand =
        "nginx -T 2>/dev/null";   // stdout: la carga efectiva; stderr se descarta

    /// <summary>
    /// Línea de la marca que indica que el despliegue habilitó el enlace en sites-enabled. El
    /// deshacer sólo borra el enlace cuando la marca la lleva.
    /// </summary>
    private const string SiteEnabledByUs = "site=enabled-by-orbit";

    private const int PuertoHttp = 80;

    private readonly IFileReloadOps _ops;
    public NginxEndpointProvisioner(IFileReloadOps ops) { _ops = ops; }

    /// <summary>
    /// Returns false when the endpoint is already served and true when a block was written and
    /// enabled; every failure throws.
    /// </summary>
    public async Task<bool> EnsureAsync(string hostname, int port, CertificateFileSet files,
                                        CancellationToken ct)
    {
        EndpointNames.ExigirNombreValido(hostname, port);

        // Primero se lee el servidor: sin poder mirar la configuración efectiva no se escribe nada.
        RemoteCommandResult listado = await _ops.RunProbeAsync(ConfigDumpCommand, ct);
        // Any nonzero exit stops here before anything is written; stderr was discarded, so only
        // the exit code is reported.
        if (listado.ExitCode != 0)
        {
            throw new TargetOperationFailedException("server-config-unreadable",
                "No se pudo leer la configuración efectiva del servidor (nginx -T devolvió " +
                $"{listado.ExitCode}). Sin poder mirar antes de actuar, aprovisionar sería escribir a ciegas sobre " +
                "la configuración de un cliente.");
        }
        IReadOnlyList<NginxServerBlock> bloques = NginxConfigDump.Parse(listado.StandardOutput).ServerBlocks;

        // Hace-si-falta: si algún bloque ya sirve ese nombre en ese puerto, no se toca nada.
        if (Serves(bloques, hostname, port)) { return false; }

        // La copia del sitio HTTP se decide antes del layout: si hay bloque en :80 y no se puede
        // copiar, no se crea nada.
        SitioHttpCopiado? copia = await CopiaDelSitioHttpAsync(bloques, hostname, port, ct);

        // The layout is checked after the twin copy, so an unreadable twin fails with its own
        // error even on a server without sites-available.
        RemoteCommandResult tooling = await _ops.RunProbeAsync(ToolingCommand, ct);
        if (tooling.ExitCode != 0)
        {
            throw new TargetOperationFailedException("server-site-layout-missing",
                "El servidor no tiene el layout de sitios de Nginx (sites-available/sites-enabled). El " +
                "aprovisionamiento sólo sabe operar ese layout y no adivina otro: creá el bloque server 443 a " +
                "mano o apagá la bandera de aprovisionamiento para este destino.");
        }

        // The slug ties the block, the link and the marker together; undo derives all three paths
        // again from hostname and port.
        string name    = EndpointNames.SlugFor(hostname, port);
        string sitePath = SitesAvailable + "/" + name + ".conf";
        string linkPath = SitesEnabled   + "/" + name + ".conf";

        // 1) La marca, antes que el artefacto: así el deshacer encuentra lo que se haya creado.
        await _ops.WriteFileAsync(MarkerPath(hostname, port), "site=" + name + "\n", restrictPermissions: false, ct);

        // 2) El bloque server, con el cuerpo copiado del sitio HTTP si lo hay.
        await _ops.WriteFileAsync(sitePath, ServerBlockContent(hostname, port, files, copia), restrictPermissions: false, ct);

        RemoteCommandResult enabled = await _ops.RunProbeAsync(
            "ln -sfn " + EndpointNames.Quote(sitePath) + " " + EndpointNames.Quote(linkPath), ct);
        if (enabled.ExitCode != 0)
        {
            throw new TargetOperationFailedException("provisioned-vhost-not-enabled",
                $"No se pudo habilitar el bloque server recién creado (ln devolvió {enabled.ExitCode}).");
        }

        // La marca pasa a registrar que el despliegue habilitó el enlace.
        await _ops.WriteFileAsync(MarkerPath(hostname, port),
            "site=" + name + "\n" + SiteEnabledByUs + "\n", restrictPermissions: false, ct);
        return true;
    }

    public async Task<bool> UndoAsync(string hostname, int port, CancellationToken ct)
    {
        string markerPath = MarkerPath(hostname, port);
        string? marker    = await _ops.ReadTextAsync(markerPath, ct);
        // No marker means this endpoint was not provisioned here; returning false leaves any file
        // with the same slug untouched.
        if (marker is null) { return false; }        // no es nuestro: nunca se borra lo ajeno

        string name = EndpointNames.SlugFor(hostname, port);

        // El deshacer es inverso al despliegue: el enlace sólo se borra si la marca dice que el
        // despliegue lo creó; después el bloque y, por último, la marca.
        if (System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(
                marker.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'), l => l.Trim()),
            System.StringComparer.Ordinal).Contains(SiteEnabledByUs))
        {
            // rm -f succeeds when the link is already gone, so only a real failure such as
            // permissions reaches this throw.
            RemoteCommandResult disabled = await _ops.RunProbeAsync(
                "rm -f " + EndpointNames.Quote(SitesEnabled + "/" + name + ".conf"), ct);
            if (disabled.ExitCode != 0)
            {
                throw new TargetOperationFailedException("provisioned-vhost-not-disabled",
                    $"No se pudo deshabilitar el bloque server creado por el despliegue (rm devolvió {disabled.ExitCode}).");
            }
        }

        RemoteCommandResult removed = await _ops.RunProbeAsync(
            "rm -f " + EndpointNames.Quote(SitesAvailable + "/" + name + ".conf"), ct);
        if (removed.ExitCode != 0)
        {
            // El bloque sigue estando: la marca se queda con él y este comando falla.
            throw new TargetOperationFailedException("provisioned-vhost-not-removed",
                $"No se pudo borrar el bloque server creado por el despliegue (rm devolvió {removed.ExitCode}).");
        }
        // The marker goes last and its exit code is not checked: if it survives, a later undo
        // finds no block and the rm -f calls still succeed.
        await _ops.RunProbeAsync("rm -f " + EndpointNames.Quote(markerPath), ct);
        return true;
    }

    public async Task ForgetAsync(string hostname, int port, CancellationToken ct)
    {
        // Olvidar es de mejor esfuerzo: se borra la marca y sólo la cancelación se propaga.
        try
        {
            // Any failure other than cancellation is swallowed, so a forget never fails the
            // caller.
            await _ops.RunProbeAsync("rm -f " + EndpointNames.Quote(MarkerPath(hostname, port)), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    // ---------------------------------------------------------------- render / serves / paths
    /// <summary>
    /// Indica si algún bloque ya escucha en ese puerto y sirve ese nombre: por server_name, por
    /// alias, o por no declarar server_name. Para una dirección IP basta con el puerto.
    /// </summary>
    public static bool Serves(IEnumerable<NginxServerBlock> blocks, string hostname, int port)
    {
        // La identidad por IP se prueba sólo por la lista de puertos.
        if (DireccionIp.Canonica(hostname) is not null)
            return blocks.Any(b => b.Ports.Contains(port));

        string wanted = EndpointServerName.Normalize(hostname);
        // A name that normalizes to empty never matches any block, so provisioning goes ahead.
        if (wanted.Length == 0) { return false; }

        // A block with no server_name also answers for this name on its port, so it counts as
        // already serving and nothing is provisioned.
        return blocks.Any(b => b.Ports.Contains(port) && (
            b.ServerName is null ||                                        // sin server_name también atiende
            EndpointServerName.Matches(b.ServerName, wanted) ||
            b.Aliases.Any(a => EndpointServerName.Matches(a, wanted))));
    }

    /// <summary>
    /// El bloque server que aporta el plugin: <c>listen PUERTO ssl</c> (con <c>[::]:</c> para IPv6),
    /// server_name y las rutas del certificado y la clave.
    /// </summary>
    public static string ServerBlockContent(string hostname, int port, CertificateFileSet files)
        => ServerBlockContent(hostname, port, files, null);

    private static string ServerBlockContent(string hostname, int port, CertificateFileSet files,
        SitioHttpCopiado? copia)
    {
        var sb = new StringBuilder();
        sb.Append("# Generado por Orbit CLM al aprovisionar el endpoint TLS de este destino.\n");
        sb.Append("# Lo crea y lo borra el plugin: si el despliegue falla, el rollback lo deshace.\n");
        if (copia is not null)
        {
            sb.Append(FormattableString.Invariant(
                $"# Es la versión https del sitio de :{PuertoHttp} ({copia.Archivo}:{copia.Linea}): su contenido, más el TLS.\n"));
        }
        sb.Append("server {\n");
        sb.Append(FormattableString.Invariant(
            $"    listen {(DireccionIp.EsIpv6(hostname) ? "[::]:" : string.Empty)}{port} ssl;\n"));
        sb.Append(FormattableString.Invariant($"    server_name {hostname};\n"));
        sb.Append(FormattableString.Invariant($"    ssl_certificate {files.CertPath};\n"));
        sb.Append(FormattableString.Invariant($"    ssl_certificate_key {files.KeyPath};\n"));
        // Copied lines are appended verbatim after the TLS directives, so their indentation is
        // kept as it was in the HTTP site.
        foreach (string linea in copia?.Lineas ?? [])
        {
            sb.Append(linea).Append('\n');
        }
        sb.Append("}\n");
        return sb.ToString();
    }

    /// <summary>
    /// Localiza el bloque del sitio HTTP gemelo en :80, lee su cuerpo del archivo y la línea que
    /// reportó la configuración efectiva, y lo devuelve sin las líneas del puerto
    /// (<see cref="SinLoDelPuerto"/>). Devuelve null si el puerto es el HTTP, si el nombre es una IP
    /// o si no hay gemelo. Si hay gemelo y no se puede leer, falla antes de cualquier escritura.
    /// </summary>
    private async Task<SitioHttpCopiado?> CopiaDelSitioHttpAsync(
        IReadOnlyList<NginxServerBlock> bloques, string hostname, int port, CancellationToken ct)
    {
        // On port 80 there is no separate HTTP twin to copy, and IP names match by port only, so
        // neither copies a body.
        if (port == PuertoHttp || DireccionIp.Canonica(hostname) is not null) { return null; }

        string buscado = EndpointServerName.Normalize(hostname);
        NginxServerBlock? http = bloques.FirstOrDefault(b =>
            b.Ports.Contains(PuertoHttp) &&
            (EndpointServerName.Matches(b.ServerName, buscado) ||
             b.Aliases.Any(a => EndpointServerName.Matches(a, buscado))));
        if (http is null) { return null; }

        // El cuerpo se toma del archivo y la línea que reportó la carga efectiva.
        string? texto = http.ConfigFile is null ? null : await _ops.ReadTextAsync(http.ConfigFile, ct);
        IReadOnlyList<string>? cuerpo = texto is null ? null
            : NginxServerTlsDirectives.CuerpoDelBloque(texto, http.ConfigLine);
        if (cuerpo is null)
        {
            // The twin site exists but its body could not be read; creating the TLS block without
            // that content would serve something else, so this throws before the marker, the block
            // or the link is written.
            throw new TargetOperationFailedException("server-config-unreadable",
                $"Hay un sitio de {hostname} en :{PuertoHttp} ({http.ConfigFile ?? "sin archivo"}:{http.ConfigLine}) y no " +
                "se pudo leer su bloque para copiarlo: crear el de TLS sin su contenido serviría otra cosa. No se creó nada.");
        }
        // ConfigFile is non-null here because a null file leaves the text, and so the body, null,
        // which throws above.
        return new SitioHttpCopiado(http.ConfigFile!, http.ConfigLine, SinLoDelPuerto(cuerpo));
    }

    private static readonly Regex DelPuerto = new(
        @"^\s*(listen|server_name|ssl_\w+|ssl)\b", RegexOptions.CultureInvariant);

    // Las redirecciones a https del sitio HTTP no se copian: en el bloque TLS redirigirían a sí mismo.
    //   return 301 https://$host$request_uri;
    //   rewrite ^ https://$host$request_uri permanent;
    private static readonly Regex RedireccionAHttps = new(
        @"^\s*(return\s+30[1278]\s+|rewrite\s+.*)https://", RegexOptions.CultureInvariant);

    /// <summary>El cuerpo copiado del sitio HTTP, con el archivo y la línea de donde salió.</summary>
    private sealed record SitioHttpCopiado(
        string Archivo, int Linea, IReadOnlyList<string> Lineas);

    /// <summary>
    /// Quita del cuerpo las directivas propias del puerto (listen, server_name, ssl*) y las
    /// redirecciones a https, junto con sus líneas de continuación hasta el punto y coma.
    /// </summary>
    private static IReadOnlyList<string> SinLoDelPuerto(IReadOnlyList<string> cuerpo)
    {
        var resultado = new List<string>();
        bool enMandatoPropio = false;
        foreach (string linea in cuerpo)
        {
            // Lines outside a removed directive are kept unless they are port-specific (listen,
            // server_name, ssl*) or an https redirect, which would loop inside the TLS block.
            if (!enMandatoPropio && !DelPuerto.IsMatch(linea) && !RedireccionAHttps.IsMatch(linea))
            {
                resultado.Add(linea);
                continue;
            }
            // Una directiva quitada puede seguir en la línea siguiente: termina en ';'. Si esta
            // línea no lo trae (sin contar el comentario), la siguiente también se quita.
            enMandatoPropio = !linea.Split('#', System.StringSplitOptions.None)[0].TrimEnd().EndsWith(';');
        }
        return resultado;
    }

    /// <summary>Ruta de la marca del plugin, junto al bloque en sites-available.</summary>
    public static string MarkerPath(string hostname, int port)
        => SitesAvailable + "/" + EndpointNames.SlugFor(hostname, port) + ".clmprov";

    /// <summary>«El binario de nginx existe» y «hay layout de sitios».</summary>
    public static readonly string ToolingCommand =
        $"command -v nginx >/dev/null && test -d {EndpointNames.Quote(SitesAvailable)} " +
        $"&& test -d {EndpointNames.Quote(SitesEnabled)}";
}
