using System.Text;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>
/// Crea el endpoint TLS que falta, en <i>sites-available</i>: un archivo propio por
/// nombre y puerto, activado con <c>a2ensite</c>, en el layout que el servidor
/// recorre — <c>sites-available</c> y <c>sites-enabled</c>.
/// </summary>
/// <remarks>
/// Es apuesta de Debian/Ubuntu, en las dos puntas:
/// <list type="bullet">
///   <item><description><b>Lectura:</b> <c>apache2ctl -S</c> — la lista de vhosts
///     que el servidor lee en arranque (<see cref="ApacheVirtualHostDump"/>).</description></item>
///   <item><description><b>Escritura:</b> <c>a2enmod ssl</c> si falta, el vhost
///     nuevo y <c>a2ensite</c>. Cada paso queda en un marcador para que deshacer
///     revierta lo que este despliegue hizo y nada más.</description></item>
/// </list>
/// Si hay un sitio :80 que sirve el mismo nombre, su contenido se copia al vhost
/// nuevo, sin nombre, sin TLS y sin la redirección a HTTPS.
/// </remarks>
public sealed class ApacheEndpointProvisioner : IEndpointProvisioner
{
    public const string SitesAvailable = "/etc/apache2/sites-available";

    /// <summary>
    /// <c>apache2ctl -S</c> lista los vhosts que el servidor carga.
    /// <c>2&gt;/dev/null</c>: lo que sale por <i>stderr</i> son mensajes, no el listado.
    /// </summary>
    public const string VhostDumpCommand = "apache2ctl -S 2>/dev/null";

    /// <summary>
    /// <c>a2query -m</c> devuelve 0 si el módulo está cargado.
    /// </summary>
    public const string ModSslQueryCommand = "a2query -m ssl";

    /// <summary>Lo que el marcador anota: se deshace lo que este deploy hizo, no más.</summary>
    private const string ModSslEnabledByUs = "modssl=enabled-by-orbit";
    private const string SiteEnabledByUs = "site=enabled-by-orbit";

    /// <summary>Puerto del sitio HTTP cuyo contenido se copia al endpoint TLS.</summary>
    public const int PuertoHttp = 80;

    private readonly IFileReloadOps _ops;

    public ApacheEndpointProvisioner(IFileReloadOps ops)
    {
        _ops = ops;
    }

    public async Task<bool> EnsureAsync(string hostname, int port, CertificateFileSet files, CancellationToken ct)
    {
        EndpointNames.ExigirNombreValido(hostname, port);

        var dump = await _ops.RunProbeAsync(VhostDumpCommand, ct);
        // A failed listing aborts before any tool check or write, so nothing is left behind.
        if (dump.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "server-config-unreadable",
                $"No se pudo leer la configuración de vhosts del servidor (apache2ctl -S devolvió {dump.ExitCode}). " +
                "Sin poder mirar antes de actuar, aprovisionar sería escribir a ciegas sobre la configuración de un cliente.");
        }

        var vhosts = ApacheVirtualHostDump.Parse(dump.StandardOutput);
        // An existing vhost for the name and port returns false and writes no marker, so undo will
        // never remove configuration this deploy did not create.
        if (ApacheVirtualHostDump.Serves(vhosts, hostname, port))
        {
            // Ya existe: no hay nada que crear, y nada que marcar como creado.
            return false;
        }

        // La copia se lee antes que las escrituras: si el sitio :80 no se puede
        // leer completo, no se escribe nada a medias...
        var copia = await CopiaDelSitioHttpAsync(vhosts, hostname, port, ct);

        // ...y las herramientas se comprueban antes del marcador, sin dejar un
        // marcador de un despliegue que no creó nada.
        if ((await _ops.RunProbeAsync("command -v a2enmod a2ensite a2dismod a2dissite a2query", ct)).ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "server-site-layout-missing",
                "El servidor no tiene las herramientas de sitios y módulos de Apache (a2enmod/a2ensite/a2query). " +
                "El aprovisionamiento sólo sabe operar ese layout y no adivina otro: creá el vhost 443 a mano o " +
                "apagá la bandera de aprovisionamiento para este destino.");
        }

        var name = VhostName(hostname, port);
        var vhostPath = $"{SitesAvailable}/{name}.conf";
        var markerPath = MarkerPath(hostname, port);

        // El marcador se escribe antes de crear el vhost y se reescribe entero en
        // cada paso: si el despliegue muere entre dos movimientos, dice cuáles
        // se hicieron y deshacer limpia eso y sólo eso.
        var marker = new List<string> { $"vhost={name}" };

        // mod_ssl, si falta: sin él, el vhost anunciaría SSLEngine en un
        // servidor que no lo conoce. Si se habilita acá, deshacer lo revierte.
        var sslLoaded = await _ops.RunProbeAsync(ModSslQueryCommand, ct);
        // a2query returning non-zero is taken to mean mod_ssl is not enabled; only then is it
        // enabled, and only then is undo allowed to disable it.
        if (sslLoaded.ExitCode != 0)
        {
            var loaded = await _ops.RunProbeAsync("a2enmod ssl", ct);
            if (loaded.ExitCode != 0)
            {
                throw new TargetOperationFailedException(
                    "tls-module-not-enabled",
                    $"No se pudo habilitar mod_ssl en el servidor (a2enmod devolvió {loaded.ExitCode}).");
            }
            marker.Add(ModSslEnabledByUs);
        }

        // The first marker write happens only after mod_ssl is handled, so a failed a2enmod leaves
        // no marker and undo has nothing to revert.
        await _ops.WriteFileAsync(markerPath, string.Join("\n", marker) + "\n", restrictPermissions: false, ct);

        // The chain directive is emitted only when a chain path is given and its file has
        // non-blank content; an empty chain file is treated as absent.
        var chainPresent = !string.IsNullOrWhiteSpace(files.ChainPath)
            && !string.IsNullOrWhiteSpace(await _ops.ReadTextAsync(files.ChainPath!, ct));

        // El Listen no se da por hecho, pero tampoco se duplica: una segunda
        // declaración rompería la carga por <i>Duplicate Listen directive</i>.
        await _ops.WriteFileAsync(
            vhostPath,
            VhostContent(hostname, port, files, await NeedsListenAsync(port, ct), chainPresent, copia),
            restrictPermissions: false,
            ct);

        var enabled = await _ops.RunProbeAsync($"a2ensite {name}.conf", ct);
        if (enabled.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "provisioned-vhost-not-enabled",
                $"No se pudo activar el vhost recién creado (a2ensite devolvió {enabled.ExitCode}).");
        }

        marker.Add(SiteEnabledByUs);
        // The marker is rewritten whole rather than appended, so it always lists exactly the steps
        // finished so far; site=enabled is added only after a2ensite succeeds.
        await _ops.WriteFileAsync(markerPath, string.Join("\n", marker) + "\n", restrictPermissions: false, ct);
        return true;
    }

    public async Task<bool> UndoAsync(string hostname, int port, CancellationToken ct)
    {
        var markerPath = MarkerPath(hostname, port);
        var marker = await _ops.ReadTextAsync(markerPath, ct);
        if (marker is null)
        {
            // No creó nada: no se toca un endpoint que venía de la configuración del destino.
            return false;
        }

        var name = VhostName(hostname, port);
        var vhostPath = $"{SitesAvailable}/{name}.conf";
        // Lines are trimmed and CRLF normalised so a marker edited or copied on another system
        // still matches the exact fact strings.
        var facts = marker.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Select(l => l.Trim()).ToHashSet(StringComparer.Ordinal);

        // En orden inverso al aprovisionamiento: primero se apaga y se borra
        // el vhost, y recién al final el módulo.
        if (facts.Contains(SiteEnabledByUs))
        {
            // The site is disabled before its file is removed, so sites-enabled never keeps a link
            // to a missing file.
            var disabled = await _ops.RunProbeAsync($"a2dissite {name}.conf", ct);
            if (disabled.ExitCode != 0)
            {
                throw new TargetOperationFailedException(
                    "provisioned-vhost-not-disabled",
                    $"No se pudo desactivar el vhost creado por el despliegue (a2dissite devolvió {disabled.ExitCode}).");
            }
        }

        // rm -f, no WriteFileAsync con texto vacío: un archivo vacío quedaría como residuo.
        var removed = await _ops.RunProbeAsync($"rm -f {Quote(vhostPath)}", ct);
        if (removed.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "provisioned-vhost-not-removed",
                $"No se pudo borrar el vhost creado por el despliegue (rm devolvió {removed.ExitCode}).");
        }

        // mod_ssl is disabled last and only if this deploy enabled it, since other sites may rely
        // on it once it was already on.
        if (facts.Contains(ModSslEnabledByUs))
        {
            var unloaded = await _ops.RunProbeAsync("a2dismod ssl", ct);
            if (unloaded.ExitCode != 0)
            {
                throw new TargetOperationFailedException(
                    "tls-module-not-reverted",
                    $"No se pudo devolver mod_ssl a su estado anterior (a2dismod devolvió {unloaded.ExitCode}).");
            }
        }

        // The marker is removed last and its exit code is ignored: if any earlier step throws, the
        // marker stays and a later undo can retry.
        await _ops.RunProbeAsync($"rm -f {Quote(markerPath)}", ct);
        return true;
    }

    public async Task ForgetAsync(string hostname, int port, CancellationToken ct)
    {
        try
        {
            // Cancellation still propagates; any other failure is swallowed because forgetting is
            // best effort.
            await _ops.RunProbeAsync($"rm -f {Quote(MarkerPath(hostname, port))}", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Borrar el marcador es de mejor esfuerzo: un fallo acá no detiene nada.
        }
    }

    /// <summary>
    /// ¿Falta declarar el listen? Se busca un <c>Listen</c> del puerto en los
    /// archivos que la convención Debian carga; sólo si no hay ninguno, el vhost
    /// nuevo lo declara.
    /// </summary>
    private async Task<bool> NeedsListenAsync(int port, CancellationToken ct)
    {
        var declared = await _ops.RunProbeAsync(ListenDeclaredCommand(port), ct);
        return declared.ExitCode != 0;
    }

    public static string ListenDeclaredCommand(int port) =>
        "grep -REq '^[[:space:]]*Listen[[:space:]]+(\\[[^]]*\\]:|[0-9.]+:)?"
        + port.ToString(System.Globalization.CultureInfo.InvariantCulture)
        + "([[:space:]]|$)' /etc/apache2/ports.conf /etc/apache2/apache2.conf "
        + "/etc/apache2/conf-enabled /etc/apache2/sites-enabled";

    /// <summary>
    /// El vhost TLS: el nombre del sitio, el contenido copiado del sitio :80
    /// (<see cref="CopiaDelSitioHttpAsync"/>) si lo hay, y las directivas de
    /// certificado, clave y cadena.
    /// </summary>
    private static string VhostContent(
        string hostname,
        int port,
        CertificateFileSet files,
        bool needsListen,
        bool chainPresent,
        SitioHttpCopiado? copia)
    {
        var builder = new StringBuilder();
        builder.Append("# Generado por Orbit CLM al aprovisionar el endpoint TLS de este destino.\n");
        builder.Append("# Lo crea y lo borra el plugin: si el despliegue falla, el rollback lo deshace.\n");
        if (copia is not null)
        {
            builder.Append(
                System.Globalization.CultureInfo.InvariantCulture,
                $"# Es la versión https del sitio de :{PuertoHttp} ({copia.Archivo}:{copia.Linea}): su contenido, más el TLS.\n");
        }

        if (needsListen)
        {
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"Listen {port}\n");
        }

        builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"<VirtualHost *:{port}>\n");

        // ServerName sólo si el nombre no es un literal IPv6.
        if (!DireccionIp.EsIpv6(hostname))
        {
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"    ServerName {hostname}\n");
        }

        // La copia del sitio anterior va después del nombre y antes del TLS.
        foreach (var linea in copia?.Lineas ?? [])
        {
            builder.Append(linea).Append('\n');
        }

        builder.Append("    SSLEngine on\n");
        builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"    SSLCertificateFile {files.CertPath}\n");
        builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"    SSLCertificateKeyFile {files.KeyPath}\n");

        if (chainPresent)
        {
            builder.Append(System.Globalization.CultureInfo.InvariantCulture, $"    SSLCertificateChainFile {files.ChainPath}\n");
        }

        builder.Append("</VirtualHost>\n");
        return builder.ToString();
    }

    /// <summary>
    /// El cuerpo del vhost :80 que sirve el nombre por <c>ServerName</c> o
    /// <c>ServerAlias</c>, sin su nombre, sin directivas TLS y sin la redirección
    /// a HTTPS. Null si el puerto pedido es el :80, si el nombre es una IP o si
    /// ningún vhost :80 sirve ese nombre. Si existe pero su bloque no se puede
    /// leer, falla sin crear nada.
    /// </summary>
    private async Task<SitioHttpCopiado?> CopiaDelSitioHttpAsync(
        IReadOnlyList<ApacheVirtualHost> vhosts,
        string hostname,
        int port,
        CancellationToken ct)
    {
        // Nothing is copied when the requested port is already 80, or when the host is an IP
        // literal, since no name-based :80 site can be matched to it.
        if (port == PuertoHttp || DireccionIp.Canonica(hostname) is not null)
        {
            return null;
        }

        var buscado = EndpointServerName.Normalize(hostname);
        // The first :80 vhost matching by ServerName or any alias wins; with several candidates,
        // order of the apache2ctl -S listing decides.
        var http = vhosts.FirstOrDefault(v => v.Port == PuertoHttp
            && (EndpointServerName.Matches(v.ServerName, buscado)
                || v.Aliases.Any(a => EndpointServerName.Matches(a, buscado))));
        if (http is null)
        {
            return null;
        }

        // Sólo se lee lo de adentro del bloque; el nombre, el TLS y la
        // redirección a HTTPS no viajan (<see cref="SinLoDelPuerto"/>).
        var leido = await _ops.ReadTextAsync(http.ConfigFile, ct);
        var cuerpo = leido is null
            ? null
            : ApacheVhostTlsDirectives.CuerpoDelBloque(leido, http.ConfigLine);
        // A missing file or an unlocatable block aborts before any write, so the new endpoint
        // never serves a different page than the plain site.
        if (cuerpo is null)
        {
            throw new TargetOperationFailedException(
                "server-config-unreadable",
                $"Hay un sitio de {hostname} en :{PuertoHttp} ({http.ConfigFile}:{http.ConfigLine}) y no se pudo leer su " +
                "bloque para copiarlo: crear el de TLS sin su contenido serviría otra página. No se creó nada.");
        }

        return new SitioHttpCopiado(http.ConfigFile, http.ConfigLine, SinLoDelPuerto(cuerpo));
    }

    public static string MarkerPath(string hostname, int port) =>
        $"{SitesAvailable}/{VhostName(hostname, port)}.clmprov";

    public static string VhostName(string hostname, int port) =>
        EndpointNames.SlugFor(hostname, port);

    private static string Quote(string value) =>
        EndpointNames.Quote(value);

    private static readonly System.Text.RegularExpressions.Regex DelNombre =
        new("^\\s*Server(Name|Alias)\\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// The negative lookahead keeps SSLProxy directives, which configure TLS toward a backend
    /// rather than this endpoint's own certificate.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DeTls =
        new("^\\s*SSL(?!Proxy)\\w*\\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Una redirección a HTTPS — <c>Redirect</c> o <c>RewriteRule … [R…]</c>
    /// <b>apuntando a https://</b>. Las <c>RewriteCond</c> que anteceden a una
    /// regla así se retiran <b>también</b>.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RedireccionAHttps =
        new("^\\s*(Redirect\\w*\\b.*https://|RewriteRule\\b.*https://.*\\[[^\\]]*\\bR\\b)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex ReglaDeReescritura =
        new("^\\s*RewriteRule\\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex CondicionDeReescritura =
        new("^\\s*RewriteCond\\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Fuera lo que daría al vhost nuevo el nombre del sitio, lo que ya es TLS y
    /// la redirección a HTTPS. Las líneas continuadas con <c>\</c> se tratan como
    /// una sola línea lógica.
    /// </summary>
    private static IReadOnlyList<string> SinLoDelPuerto(IReadOnlyList<string> cuerpo)
    {
        var logicas = new List<List<string>>();
        for (var i = 0; i < cuerpo.Count; i++)
        {
            var actual = new List<string> { cuerpo[i] };
            // A line whose trimmed end is a backslash pulls in the next physical line, so a
            // continued directive is judged as one; a trailing backslash on the last line simply
            // ends the group.
            while (actual[^1].TrimEnd().EndsWith('\\') && i + 1 < cuerpo.Count)
            {
                actual.Add(cuerpo[++i]);
            }

            var unida = string.Join(" ", actual);
            var esRedireccion = RedireccionAHttps.IsMatch(unida);

            // Las RewriteCond que anteceden a una RewriteRule retirada se van con
            // ella: si quedaran, se aplicarían a la regla siguiente.
            if (esRedireccion && ReglaDeReescritura.IsMatch(unida))
            {
                // Only RewriteCond groups directly before the removed rule are dropped, walking
                // back until the first non-condition, so conditions of earlier kept rules stay
                // attached to them.
                while (logicas.Count > 0 && CondicionDeReescritura.IsMatch(logicas[^1][0]))
                {
                    logicas.RemoveAt(logicas.Count - 1);
                }
            }

            // A group that matches is dropped whole, every physical line of it, so no continuation
            // fragment is left behind.
            if (esRedireccion || DelNombre.IsMatch(unida) || DeTls.IsMatch(unida))
            {
                continue;
            }
            logicas.Add(actual);
        }

        var lineas = new List<string>();
        foreach (var logica in logicas)
        {
            lineas.AddRange(logica);
        }

        return lineas.AsReadOnly();
    }

    /// <summary>
    /// De dónde sale el contenido del vhost TLS recién creado: el cuerpo del
    /// sitio :80, con su <c>{ruta}:{línea}</c>.
    /// </summary>
    /// <param name="Archivo">El archivo de configuración del sitio :80.</param>
    /// <param name="Linea">La línea donde empieza su bloque.</param>
    /// <param name="Lineas">El cuerpo del bloque, sin la apertura ni el cierre,
    /// sin el nombre, sin TLS y sin la redirección a HTTPS.</param>
    private sealed record SitioHttpCopiado(
        string Archivo,
        int Linea,
        IReadOnlyList<string> Lineas);
}

/// <summary>
/// Un vhost y las directivas TLS que tiene hoy.
/// </summary>
/// <param name="Vhost">El bloque VirtualHost.</param>
/// <param name="Current">Sus directivas TLS actuales.</param>
public sealed record VhostRewrite(
    ApacheVirtualHost Vhost,
    VhostTlsDirectives Current);

/// <summary>
/// Un sitio del destino por nombre, con su certificado actual si se conoce.
/// </summary>
public sealed record SitioAdoptable(
    string Nombre,
    string? CertificadoActual);
