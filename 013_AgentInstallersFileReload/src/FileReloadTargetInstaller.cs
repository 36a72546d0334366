using System.Buffers;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.FileReload;

/// <summary>
/// Un instalador para destinos que reemplazan un par de archivos y piden recargar la aplicación.
/// Con <c>targetType = "HAProxy"</c>, el certificado, la cadena y la llave van en un solo archivo.
/// La conexión y la llave se leen del vault en ejecución.
/// </summary>
public sealed class FileReloadTargetInstaller(
    string targetType,
    IFileReloadOpsFactory opsFactory,
    IPluginVault vault)
    : ITargetInstaller, IRollbackStateVerifier, IConnectionTester, ICheckpointDisposer,
    ITargetConfigurationValidator, ICertificateScopedCheckpoint, ICoveredNameReporter,
    ITlsServedByManagedHost
{
    private const string CanonicalNameTag = "|cert=";

    public string TargetType { get; } = targetType;

    /// <summary>HAProxy sirve un bundle con la key y el certificado juntos en un solo archivo.</summary>
    private bool EsBundleUnico => string.Equals(TargetType, "HAProxy", StringComparison.OrdinalIgnoreCase);

    private bool EsApache => string.Equals(TargetType, "Apache", StringComparison.OrdinalIgnoreCase);

    private bool EsNginx => string.Equals(TargetType, "Nginx", StringComparison.OrdinalIgnoreCase);

    /// <summary>HAProxy no tiene vhosts: el certificado se nombra en el <c>crt</c> de cada bind.</summary>
    private bool EsHAProxy => string.Equals(TargetType, "HAProxy", StringComparison.OrdinalIgnoreCase);

    /// <summary>Lee la conexión del destino desde el vault y, si el binding trae un sitio, le aplica lo que
    /// el sitio decide.</summary>
    private async Task<FileReloadConnection> ConnAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await FileReloadConnectionSource.ReadAsync(vault, TargetType, b, ct);

        // Nginx lee el intermedio en el mismo archivo del certificado: no hay ruta de cadena aparte.
        if (EsNginx)
        {
            // Site paths are applied afterwards in ConLoDelSitio, so a site that gives its own
            // chain path sets ChainPath again.
            conn = conn with { ChainPath = null };
        }

        // Without a site, the connection read from the vault is returned unchanged except for the
        // Nginx rule above.
        return b.Site is { } sitio ? ConLoDelSitio(conn, b, sitio) : conn;
    }

    /// <summary>
    /// Lo que decide el sitio se suma a lo que el destino ya trae. Las rutas del sitio se validan antes de
    /// usarlas, y pedir el endpoint exige un nombre y un puerto válidos.
    /// </summary>
    private FileReloadConnection ConLoDelSitio(FileReloadConnection conn, TargetBinding b, SiteDeployOptions sitio)
    {
        // Validation of the site paths runs before anything else, so a path that is not allowed
        // fails before the endpoint name is checked or any path is copied.
        var motivo = RutasDelSitio.Motivo(sitio, RutasDelSitio.FormaPara(TargetType));
        if (motivo is not null)
            throw new TargetOperationFailedException("site-path-not-allowed", motivo);

        if (sitio.ProvisionEndpoint)
            EndpointNames.ExigirNombreValido(b.Hostname, b.Port);

        if (sitio.HasPaths)
        {
            // When the site has paths, all three are replaced together. A site path left blank
            // clears that path instead of inheriting the target's.
            conn = conn with
            {
                CertPath = NullSiEnBlanco(sitio.CertPath),
                KeyPath = NullSiEnBlanco(sitio.KeyPath) ?? string.Empty,
                ChainPath = NullSiEnBlanco(sitio.ChainPath),
            };
        }

        if (!sitio.ProvisionEndpoint)
            return conn;

        // ProvisionEndpoint is carried as the string "true". A site that does not ask for
        // provisioning leaves whatever the connection already had.
        return conn with { ProvisionEndpoint = "true" };
    }

    /// <summary>
    /// Ninguna ruta propia del sitio puede pasar por un enlace simbólico: escribir ahí cambiaría otro
    /// archivo. En Windows lo comprueba la propia sesión; en un contenedor no se mira.
    /// </summary>
    private static async Task ExigirSinEnlacesAsync(
        IFileReloadOps ops, TargetBinding b, CertificateFileSet files, CancellationToken ct)
    {
        if (ops is WindowsFileReloadOps windows)
        {
            await windows.MirarElLugarAsync(Paths(files), ct);
            return;
        }

        var site = b.Site;
        // On Windows the check already ran above. It only applies to a site's own paths, and
        // inside a container it is not done at all.
        if (site is null || !site.HasPaths || ops is OpsEnElContenedor)
            return;

        var veredicto = await ops.RunProbeAsync(RutasDelSitio.ComandoSinEnlaces(Paths(files)), ct);
        if (veredicto.ExitCode != 0)
            throw new TargetOperationFailedException("site-path-not-allowed",
                $"Una de las rutas propias del sitio pasa por un enlace simbólico en el servidor (salida {veredicto.ExitCode}): " +
                "escribir ahí cambiaría otro archivo que el que dice la ruta. No se modificó nada.");
    }

    /// <summary>En un contenedor no se derivan rutas ni se crea el endpoint: hacen falta las rutas
    /// explícitas, y se dice antes de tocar nada.</summary>
    private static void ExigirRutasEnElContenedor(FileReloadConnection conn)
    {
        // This throws only for a container whose paths would be derived (canonical) or whose
        // endpoint would be created. A container with explicit paths and no provisioning passes.
        if (conn.Contenedor is null || (!conn.UsesCanonicalPaths && !conn.ShouldProvisionEndpoint))
            return;

        throw new TargetOperationFailedException("docker-paths-required",
            $"El producto corre en el contenedor «{conn.Contenedor}», y ahí Orbit no elige el archivo ni " +
            "crea el endpoint: decí las rutas del certificado y de la llave (las de adentro del contenedor) " +
            "en la conexión o en el sitio. No se tocó nada.");
    }

    /// <summary>Abre la conexión y, en un contenedor, la envuelve para operar dentro de él.</summary>
    private async Task<IFileReloadOps> AbrirAsync(FileReloadConnection conn, CancellationToken ct)
    {
        var ops = await opsFactory.OpenAsync(conn, ct);
        // Everything after this, probes, writes and reloads, goes through the wrapper, so paths
        // are the ones inside the container.
        return conn.Contenedor is not null ? new OpsEnElContenedor(ops, conn.Contenedor) : ops;
    }

    /// <summary>En un contenedor, cada ruta tiene que estar montada desde el host; se comprueba antes de
    /// escribir nada.</summary>
    private static async Task ComprobarElMontajeAsync(
        IFileReloadOps ops, FileReloadConnection conn, CertificateFileSet files, CancellationToken ct)
    {
        if (conn.Contenedor is null)
            return;

        // Each path must resolve to a host mount. EnElHost is called per path so that the first
        // unmounted path stops the operation.
        var inspeccionado = await ContenedorDocker.InspeccionarAsync(conn.Contenedor, ops.RunProbeAsync, true, ct);
        foreach (var ruta in Paths(files))
            ContenedorDocker.EnElHost(inspeccionado, conn.Contenedor, ruta);
    }

    /// <summary>El comando de recarga: el del contenedor si lo hay, el de WinRM en Windows, o el de la
    /// conexión.</summary>
    private string RecargaDe(FileReloadConnection conn)
    {
        if (conn.Contenedor is not { } contenedor)
        {
            // Outside a container, WinRM execution mode takes precedence over the connection's own
            // reload command.
            return conn.ResolvedExecutionMode == ModoDeEjecucion.WinRm
                ? ConexionPorWinRm.Recarga(conn)
                : conn.ReloadCommand;
        }

        return ContenedorDocker.Recarga(TargetType, contenedor);
    }

    /// <summary>Certificado, llave y, si la hay, cadena, sin repetir una ruta que compartan.</summary>
    private static IEnumerable<string> Paths(CertificateFileSet files)
    {
        // Ordinal comparison, so paths that differ only in case count as different files. When
        // certificate and key share one path (a single bundle), it is backed up, restored or
        // discarded only once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The order is always certificate, key, chain. The same order is used by backup, restore,
        // discard and the mount and symlink checks.
        if (seen.Add(files.CertPath)) yield return files.CertPath;
        if (seen.Add(files.KeyPath)) yield return files.KeyPath;
        if (files.ChainPath is not null && seen.Add(files.ChainPath)) yield return files.ChainPath;
    }

    /// <summary>Lo que sigue a la marca dentro de la referencia del respaldo.</summary>
    private static string? CanonicalNameOf(InstallBackup backup)
    {
        // The reference has the form "filereload:<site>|cert=<name>", and the last occurrence of
        // the tag wins. For example, "filereload:shop|cert=abc" yields "abc". A reference without
        // the tag yields null, and callers then resolve paths with an empty name.
        var idx = backup.BackupReference.LastIndexOf(CanonicalNameTag, StringComparison.Ordinal);
        return idx < 0 ? null : backup.BackupReference[(idx + CanonicalNameTag.Length)..];
    }

    public Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct) => BackupCoreAsync(b, null, ct);

    /// <summary>
    /// Cuando hay material, el nombre del archivo propio sale del material y la referencia queda
    /// anclada a él. Cuando no, queda la referencia heredada, intacta.
    /// </summary>
    public Task<InstallBackup> BackupAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
        => BackupCoreAsync(b, material, ct);

    private async Task<InstallBackup> BackupCoreAsync(TargetBinding b, CertificateMaterial? material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        ExigirRutasEnElContenedor(conn);

        // In canonical mode the file name depends on the certificate, so a backup without material
        // cannot know which files to save.
        if (conn.UsesCanonicalPaths && material is null)
            throw new TargetOperationFailedException("satellite-too-old-for-target",
                "Este destino delega en el producto el nombre del archivo, así que el respaldo necesita " +
                "saber qué certificado se va a instalar. El Satellite que lo despacha es anterior a " +
                "esa capacidad.");

        // The null-forgiving operator is sound here: the throw above ensures material is present
        // whenever canonical paths are used.
        var canonicalName = conn.UsesCanonicalPaths
            ? CanonicalCertificatePaths.NameFor(material!.CertificatePem) : null;
        // An empty name is passed when paths are explicit. Resolve then relies on the connection's
        // own paths.
        var files = CanonicalCertificatePaths.Resolve(conn, canonicalName ?? string.Empty, EsBundleUnico);

        var ops = await AbrirAsync(conn, ct);
        try
        {
            // The order matters: mount, Windows commands, symlinks, and only then the thumbprint
            // read and the backup, so a failed check leaves no backup files behind.
            await ComprobarElMontajeAsync(ops, conn, files, ct);

            // En Windows los comandos de recarga y validación se comprueban antes de tocar nada.
            if (ops is WindowsFileReloadOps windows)
                await ComprobarLosComandosDeWindowsAsync(windows, conn, ct);

            await ExigirSinEnlacesAsync(ops, b, files, ct);

            // The previous thumbprint is read before backing up. IsRollbackStateRestoredAsync
            // later compares the restored file against it.
            var prev = await ops.ReadThumbprintAsync(files.CertPath, ct);
            await ops.BackupFilesAsync(Paths(files), ct);
            // The tag is only embedded for canonical files. Rollback, discard and the restore
            // check read it back through CanonicalNameOf to find the same files.
            return new InstallBackup(
                files.IsCanonical
                    ? $"filereload:{b.SiteName}{CanonicalNameTag}{canonicalName}"
                    : $"filereload:{b.SiteName}",
                prev,
                false);
        }
        finally { await ops.DisposeAsync(); }
    }

    /// <summary>
    /// Los comandos que van a correr se miran antes de escribir nada. La recarga por omisión se comprueba
    /// por el servicio de Apache; otra recarga y la validación, como comandos.
    /// </summary>
    private async Task ComprobarLosComandosDeWindowsAsync(
        WindowsFileReloadOps windows, FileReloadConnection conn, CancellationToken ct)
    {
        if (ConexionPorWinRm.EsLaRecargaPorOmision(conn))
            await windows.ComprobarServicioAsync(conn.ServicioDeApache, ct);
        else
            await windows.ComprobarComandoAsync(ConexionPorWinRm.Recarga(conn), ct);

        var validacion = ConfigTestCommandFor(conn);
        // The default Apache "httpd -t" validation is not checked as a separate command. Any other
        // validation command is.
        if (validacion is not null && validacion != ConexionPorWinRm.Httpd(conn, "-t"))
            await windows.ComprobarComandoAsync(validacion, ct);
    }

    public async Task InstallAsync(
        TargetBinding b, CertificateMaterial material,
        IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);

        // Antes de tocar nada: en un contenedor hacen falta las rutas explícitas.
        ExigirRutasEnElContenedor(conn);

        // En el camino canónico el nombre del archivo propio sale del certificado, nunca del hostname.
        var canonicalName = conn.UsesCanonicalPaths ? CanonicalCertificatePaths.NameFor(material.CertificatePem) : string.Empty;
        // With explicit paths, canonicalName is an empty string, not null.
        var files = CanonicalCertificatePaths.Resolve(conn, canonicalName, EsBundleUnico);

        var ops = await AbrirAsync(conn, ct);
        try
        {
            await ComprobarElMontajeAsync(ops, conn, files, ct);

            // The private key is read from the vault only after the mount check passes.
            var keyPem = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);

            var provisioner = ProvisionerFor(conn, ops);
            // The endpoint name is validated before any configuration is read or written.
            if (provisioner is not null)
                EndpointNames.ExigirNombreValido(b.Hostname, b.Port);

            // La configuración se mira antes de tocar nada.
            VhostRewritePlan? vhostPlan = null;
            // The Apache plan is built and may refuse before any file is written. This keeps a
            // refusal from leaving a half-installed certificate.
            if (files.IsCanonical && EsApache)
            {
                var envuelto = await PlanVhostsAsync(
                    ops, material, canonicalName!, files, b.Hostname, b.Port, sitiosAdoptados, ct);
                var plan = envuelto.Plan;
                vhostPlan = plan;

                if (plan?.RefusalReason is { } refused)
                    throw new TargetOperationFailedException("path-shared-with-uncovered-site",
                        $"{refused}: hay un vhost que este certificado NO cubre apuntando a la ruta que este " +
                        "despliegue iba a escribir. Escribirla le cambiaría el certificado a un sitio que " +
                        "nadie nombró. No se modificó nada en el servidor.");

                // Sin vhost que reescribir, el certificado quedaría en un archivo que nadie sirve, salvo que
                // haya que crear el endpoint porque todavía no existe.
                if (plan?.ToRewrite is { Count: 0 } && (provisioner is null || envuelto.EndpointServido))
                    throw new TargetOperationFailedException("no-endpoint-would-serve-certificate",
                        $"Ningún sitio de este servidor va a servir este certificado en {b.Hostname}:{b.Port}. Lo que hay " +
                        "ahí es un sitio que este certificado no lo cubre, así que el producto no lo toca, y tampoco hay " +
                        "uno nuevo que crear. Instalarlo dejaría el material en un archivo que nadie nombra y el despliegue " +
                        "moriría al verificar. No se modificó nada en el servidor.");
            }

            NginxRewritePlan? serverPlan = null;
            // Nginx has no "endpoint served" check. An empty rewrite list does not abort here.
            if (files.IsCanonical && EsNginx)
            {
                var plan = await PlanServerBlocksAsync(
                    ops, material, canonicalName!, files, b.Hostname, sitiosAdoptados, ct);
                serverPlan = plan;

                if (plan?.RefusalReason is { } refused)
                    throw new TargetOperationFailedException("path-shared-with-uncovered-site",
                        $"{refused}: hay un bloque `server` que este certificado NO cubre apuntando a la ruta " +
                        "que este despliegue iba a escribir. Escribirla le cambiaría el certificado a un sitio " +
                        "que nadie nombró. No se modificó nada en el servidor.");
            }

            // The symlink check runs after planning but before the directories are created and the
            // files are written.
            await ExigirSinEnlacesAsync(ops, b, files, ct);

            // Directories are only created for canonical layouts. Explicit paths must already have
            // their directories.
            await EnsureDirectoriesAsync(ops, files, ct);

            // La cadena sin las raíces.
            var chainPem = ControlPlane.Core.Security.PemDeCertificados.SinRaices(material.ChainPem);

            // Certificate and key share one path (an HAProxy-style bundle). The joined file holds
            // the key, so it is written as secret.
            if (string.Equals(files.CertPath, files.KeyPath, StringComparison.Ordinal))
            {
                // Una sola ruta, tres partes en orden: certificado, cadena y llave.
                var partes = new List<string> { material.CertificatePem };
                // An empty chain (for example, only roots were supplied) is left out, rather than
                // adding a blank part.
                if (!string.IsNullOrEmpty(chainPem))
                    partes.Add(chainPem);
                partes.Add(keyPem);
                await ops.WriteFileAsync(files.CertPath, string.Join("\n", partes), restrictPermissions: true, ct);
            }
            else
            {
                // The key is written before the certificate.
                await ops.WriteFileAsync(files.KeyPath, keyPem, restrictPermissions: true, ct);

                // Sin ruta aparte el intermedio se concatena al certificado y se escribe en ese mismo archivo.
                // Con ruta aparte va solo en el suyo.
                if (files.ChainPath is null)
                {
                    // For example, a leaf PEM plus one intermediate gives "leaf\nintermediate" in
                    // the certificate file.
                    var certificateWithChain = string.IsNullOrEmpty(chainPem)
                        ? material.CertificatePem
                        : material.CertificatePem + "\n" + chainPem;
                    await ops.WriteFileAsync(files.CertPath, certificateWithChain, restrictPermissions: false, ct);
                }
                else
                {
                    await ops.WriteFileAsync(files.CertPath, material.CertificatePem, restrictPermissions: false, ct);
                    // With a separate chain path and no intermediates, the chain file is not
                    // written at all. Any previous content stays.
                    if (!string.IsNullOrEmpty(chainPem))
                        await ops.WriteFileAsync(files.ChainPath, chainPem, restrictPermissions: false, ct);
                }
            }

            // Configuration is rewritten only after the files it will point to exist.
            if (vhostPlan is not null)
                await new ApacheVhostRewriter(ops).ApplyAsync(
                    b.Hostname, b.Port, vhostPlan.ToRewrite, files.CertPath, files.KeyPath, canonicalName!, ct);

            if (serverPlan is not null)
                await new NginxServerRewriter(ops).ApplyAsync(
                    b.Hostname, b.Port, serverPlan.ToRewrite, files.CertPath, files.KeyPath, canonicalName!, ct);

            // HAProxy no tiene vhosts: se reescribe el «crt» de los binds que sirven estos nombres.
            if (files.IsCanonical && EsHAProxy)
                await ReescribirBindsAsync(ops, conn, b, material, files, ct);

            // Provisioning runs last, so a new endpoint references files and configuration already
            // in place.
            if (provisioner is not null)
                await provisioner.EnsureAsync(b.Hostname, b.Port, files, ct);
        }
        finally { await ops.DisposeAsync(); }
    }

    public async Task<IReadOnlyList<string>> GetCoveredNamesWithoutTlsAsync(
        TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // Only Apache and Nginx with canonical paths can report names. Other cases return an empty
        // list without opening a session.
        if (!conn.UsesCanonicalPaths || (!EsApache && !EsNginx))
            return Array.Empty<string>();

        var canonicalName = CanonicalCertificatePaths.NameFor(material.CertificatePem);
        var files = CanonicalCertificatePaths.Resolve(conn, canonicalName, EsBundleUnico);

        var ops = await AbrirAsync(conn, ct);
        try
        {
            // An empty adoption set is used because this is only a report: nothing is rewritten
            // here.
            var adoptados = new HashSet<string>();
            return EsApache
                ? (await PlanVhostsAsync(ops, material, canonicalName, files, b.Hostname, b.Port, adoptados, ct)).Plan.CoveredNamesWithoutTls
                : (await PlanServerBlocksAsync(ops, material, canonicalName, files, b.Hostname, adoptados, ct)).CoveredNamesWithoutTls;
        }
        finally { await ops.DisposeAsync(); }
    }

    private static async Task<(VhostRewritePlan Plan, bool EndpointServido)> PlanVhostsAsync(
        IFileReloadOps ops, CertificateMaterial material, string canonicalName,
        CertificateFileSet files, string hostnameDelDestino, int puertoDelDestino,
        IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
    {
        // stderr is discarded. Only the exit code and stdout are used.
        var listed = await ops.RunProbeAsync("apache2ctl -S 2>/dev/null", ct);
        if (listed.ExitCode != 0)
            throw new TargetOperationFailedException("server-config-unreadable",
                $"No se pudo leer la configuración de vhosts del servidor (apache2ctl -S devolvió {listed.ExitCode}). " +
                "Sin poder mirar antes de actuar, reescribir sería editar a ciegas la configuración de un cliente.");

        var vhosts = ApacheVirtualHostDump.Parse(listed.StandardOutput);
        var endpointServido = ApacheVirtualHostDump.Serves(vhosts, hostnameDelDestino, puertoDelDestino);

        var withTls = new List<(ApacheVirtualHost Vhost, VhostTlsDirectives? Directives)>();
        foreach (var vhost in vhosts)
        {
            // Each vhost's file is read in full. An unreadable file gives null directives, and the
            // plan builder decides what that means.
            var text = await ops.ReadTextAsync(vhost.ConfigFile, ct);
            withTls.Add((vhost, text is null ? null : ApacheVhostTlsDirectives.Read(text, vhost.ConfigLine)));
        }

        return (ApacheVhostRewritePlan.Build(
            withTls, NamesOf(material.CertificatePem), canonicalName,
            files.CertPath, files.KeyPath, hostnameDelDestino, sitiosAdoptados), endpointServido);
    }

    private static async Task<NginxRewritePlan> PlanServerBlocksAsync(
        IFileReloadOps ops, CertificateMaterial material, string canonicalName,
        CertificateFileSet files, string hostnameDelDestino,
        IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
    {
        var listed = await ops.RunProbeAsync("nginx -T 2>/dev/null", ct);
        if (listed.ExitCode != 0)
            throw new TargetOperationFailedException("server-config-unreadable",
                $"No se pudo leer la configuración del servidor (nginx -T devolvió {listed.ExitCode}). " +
                "Sin poder mirar antes de actuar, reescribir sería editar a ciegas la configuración de un cliente.");

        var bloques = new List<(NginxServerBlock Block, NginxTlsDirectives? Directives)>();
        foreach (var block in NginxConfigDump.Parse(listed.StandardOutput).ServerBlocks)
        {
            // Blocks without a known config file get no directives.
            string? text = block.ConfigFile is { } configFile
                ? await ops.ReadTextAsync(configFile, ct)
                : null;
            bloques.Add((block, text is null ? null : NginxServerTlsDirectives.Read(text, block.ConfigLine)));
        }

        return NginxServerRewritePlan.Build(
            bloques, NamesOf(material.CertificatePem), canonicalName,
            files.CertPath, files.KeyPath, hostnameDelDestino, sitiosAdoptados);
    }

    /// <summary>
    /// HAProxy no tiene vhosts ni archivo propio por nombre: se reescribe el «crt» de los binds del puerto
    /// que sirven los nombres del certificado. Sin archivo de configuración, o sin binds que reescribir, no
    /// se toca nada.
    /// </summary>
    private static async Task ReescribirBindsAsync(IFileReloadOps ops, FileReloadConnection conn, TargetBinding b,
        CertificateMaterial material, CertificateFileSet files, CancellationToken ct)
    {
        // An empty or blank ConfigPath falls back to the standard HAProxy location. Whitespace
        // around a given path is trimmed.
        var configPath = string.IsNullOrWhiteSpace(conn.ConfigPath)
            ? "/etc/haproxy/haproxy.cfg"
            : conn.ConfigPath.Trim();

        var configText = await ops.ReadTextAsync(configPath, ct);
        // A missing configuration file is not an error: the binds are simply left alone.
        if (configText is null)
            return;

        var config = HAProxyConfigParser.Parse(configText);
        // The directory falls back to "/etc/orbit/certs" when the connection gives none.
        var plan = HAProxyBindRewritePlan.Build(
            config, NamesOf(material.CertificatePem), files.CertPath,
            CanonicalCertificatePaths.Directory(conn.CertDirectory, "/etc/orbit/certs"), b.Port);

        if (plan.ToRewrite.Count == 0)
            return;

        var bloques = plan.ToRewrite.Select(r => new BloqueAEscribir(configPath, r.Bind.Linea)).ToList();
        // The marker is keyed by hostname and port. Rollback and discard use the same key to undo
        // or forget exactly these rewrites.
        await new ConfigBlockRewriter(ops).ApplyAsync(
            HAProxyBindRewriter.MarkerPath(b.Hostname, b.Port), bloques,
            (texto, linea) => HAProxyBindRewriter.Rewrite(texto, linea, files.CertPath), ct);
    }

    /// <summary>Los nombres que cubre el certificado.</summary>
    private static IReadOnlyList<string> NamesOf(string certificatePem) =>
        ControlPlane.Core.Domain.NombresDelCertificado.De(certificatePem);

    /// <summary>Crea, si faltan, las carpetas del layout canónico: la del certificado y, si es otra, la de la
    /// llave, con permisos más cerrados.</summary>
    private static async Task EnsureDirectoriesAsync(IFileReloadOps ops, CertificateFileSet files, CancellationToken ct)
    {
        if (!files.IsCanonical)
            return;

        // Con certificado y llave en el mismo archivo hay una sola carpeta.
        var carpetas = string.Equals(files.CertPath, files.KeyPath, StringComparison.Ordinal)
            ? new[] { (Directory: DirectoryOf(files.CertPath), Modo: "0755") }
            : new[] { (Directory: DirectoryOf(files.CertPath), Modo: "0755"), (Directory: DirectoryOf(files.KeyPath), Modo: "0700") };

        foreach (var (dir, modo) in carpetas)
        {
            // chmod runs on every install, so an existing directory gets its mode reset too.
            var creada = await ops.RunProbeAsync($"mkdir -p {Quote(dir)} && chmod {modo} {Quote(dir)}", ct);
            if (creada.ExitCode != 0)
                throw new TargetOperationFailedException("canonical-directory-not-created",
                    $"No se pudo crear el directorio '{dir}' del layout canónico (mkdir/chmod devolvió {creada.ExitCode}). " +
                    "Sin él no hay dónde escribir el certificado ni la llave.");
        }
    }

    private static string DirectoryOf(string filePath)
    {
        var idx = filePath.LastIndexOf('/');
        // "/etc/orbit/certs/a.pem" gives "/etc/orbit/certs". "/a.pem" (slash at index 0) and
        // "a.pem" (no slash) both give "/".
        return idx <= 0 ? "/" : filePath[..idx];
    }

    /// <summary>
    /// Only apache, nginx and haproxy are accepted, case-insensitively. Any other type that asks
    /// for provisioning throws, and nothing is written.
    /// </summary>
    private IEndpointProvisioner? ProvisionerFor(FileReloadConnection conn, IFileReloadOps ops) =>
        conn.ShouldProvisionEndpoint
            ? TargetType.ToLowerInvariant() switch
            {
                "apache" => new ApacheEndpointProvisioner(ops),
                "nginx" => new NginxEndpointProvisioner(ops),
                "haproxy" => new HAProxyEndpointProvisioner(ops),
                _ => throw new TargetOperationFailedException("endpoint-provisioning-unsupported",
                    $"El destino de tipo '{TargetType}' pide aprovisionar el endpoint, y eso sólo lo saben hacer " +
                    "los tres productos de la familia (Apache, Nginx y HAProxy). No se improvisa el equivalente en " +
                    "otro producto sobre la configuración de un cliente."),
            }
            : null;

    /// <summary>Misma condición que <see cref="ProvisionerFor"/>, pero sin lanzar: la limpieza sigue aunque
    /// el tipo de destino no sepa aprovisionar.</summary>
    private IEndpointProvisioner? CleanupProvisionerFor(FileReloadConnection conn, IFileReloadOps ops)
    {
        // This catches InvalidOperationException only.
        try { return ProvisionerFor(conn, ops); }
        catch (InvalidOperationException) { return null; }
    }

    public async Task<TargetConfigurationCheck> ValidateConfigurationAsync(
        TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);

        // A null command means "none" was configured, or the type has no default: the check is
        // reported as not run.
        var configTest = ConfigTestCommandFor(conn);
        if (configTest is null)
            return TargetConfigurationCheck.NotRun;

        // En un contenedor se revisa el archivo que el operador le dio al producto: correr la validación
        // sobre un archivo que el producto no monta sería revisar otra cosa.
        ExigirRutasEnElContenedor(conn);

        // Sin certificado escrito todavía, la validación fallaría siempre y bloquearía toda instalación.
        var files = CanonicalCertificatePaths.Resolve(conn,
            conn.UsesCanonicalPaths ? CanonicalCertificatePaths.NameFor(material.CertificatePem) : string.Empty, EsBundleUnico);
        var ops = await AbrirAsync(conn, ct);
        try
        {
            await ComprobarElMontajeAsync(ops, conn, files, ct);
            var current = await ops.ReadTextAsync(files.CertPath, ct);
            // An empty or missing certificate file means nothing is installed yet, so the
            // validation is skipped rather than failed.
            if (string.IsNullOrWhiteSpace(current))
                return TargetConfigurationCheck.NotRun;

            var probe = await ops.RunProbeAsync(configTest, ct);
            // A non-zero exit becomes a failure token that carries the code. For example, exit 1
            // gives "config-test-exit-1".
            return probe.ExitCode == 0
                ? TargetConfigurationCheck.Passed
                : TargetConfigurationCheck.Failed($"config-test-exit-{probe.ExitCode}");
        }
        finally { await ops.DisposeAsync(); }
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var ops = await AbrirAsync(conn, ct);
        try
        {
            // Si la validación falla, la recarga no se ejecuta.
            var configTest = ConfigTestCommandFor(conn);
            // RunConfigTestAsync is expected to throw on failure, which skips the reload below.
            if (configTest is not null)
                await ops.RunConfigTestAsync(configTest, ct);

            await ops.RunReloadAsync(RecargaDe(conn), ct);
        }
        finally
        {
            await ops.DisposeAsync();
        }
    }

    /// <summary>El comando de validación que corresponde a la conexión, o <c>null</c> si no se valida.</summary>
    internal string? ConfigTestCommandFor(FileReloadConnection conn)
    {
        // The value is trimmed first, so " None " also disables validation.
        var elegida = conn.ConfigTestCommand?.Trim();

        // «none» desactiva la validación.
        if (string.Equals(elegida, "none", StringComparison.OrdinalIgnoreCase))
            return null;

        // En un contenedor los procesos corren dentro, así que el comando va con el del motor delante.
        if (conn.Contenedor is { } contenedor)
            return ContenedorDocker.Validacion(TargetType, contenedor, elegida);

        if (conn.ResolvedExecutionMode == ModoDeEjecucion.WinRm)
            return ConexionPorWinRm.Validacion(conn, elegida);

        // A blank command after trimming falls through to the product default.
        if (!string.IsNullOrEmpty(elegida))
            return elegida;

        return DefaultConfigTestCommand(TargetType);
    }

    /// <summary>
    /// La validación por omisión de cada producto: <c>apachectl configtest</c> para Apache,
    /// <c>nginx -t</c> para Nginx y ninguna para los demás.
    /// </summary>
    public static string? DefaultConfigTestCommand(string targetType) => targetType.ToLowerInvariant() switch
    {
        "apache" => "apachectl configtest",
        "nginx" => "nginx -t",
        _ => null,
    };

    public async Task<string?> ManagedHostAddressAsync(TargetBinding binding, CancellationToken ct)
    {
        var conn = await ConnAsync(binding, ct);
        return ServidorAdministrado.DireccionDe(conn);
    }

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            // This contacts the live endpoint, not the files. It checks what is actually served.
            var served = await opsFactory.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
            if (served is null)
                return new VerifyResult(false, null, "tls-endpoint-no-certificate");

            // Thumbprints are compared case-insensitively, so hex case differences still match.
            var match = string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(match, served, match ? null : TlsProbeTokens.HuellaDistintaCon(served));
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
            or System.Security.Authentication.AuthenticationException or TimeoutException or OperationCanceledException)
        {
            return new VerifyResult(false, null, TlsProbeTokens.Clasificar(ex));
        }
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // The name comes from the backup, so rollback targets the files that were written even if
        // the certificate differs now.
        var files = CanonicalCertificatePaths.Resolve(conn, CanonicalNameOf(backup) ?? string.Empty, EsBundleUnico);

        var ops = await AbrirAsync(conn, ct);
        try
        {
            var deshizoAlgo = false;

            // Primero el endpoint que la instalación pudo haber creado, después las reescrituras de la
            // configuración.
            var provisioner = CleanupProvisionerFor(conn, ops);
            if (provisioner is not null)
                deshizoAlgo |= await provisioner.UndoAsync(b.Hostname, b.Port, ct);

            if (files.IsCanonical && EsApache)
                deshizoAlgo |= await new ApacheVhostRewriter(ops).UndoAsync(b.Hostname, b.Port, ct);

            if (files.IsCanonical && EsNginx)
                deshizoAlgo |= await new NginxServerRewriter(ops).UndoAsync(b.Hostname, b.Port, ct);

            if (files.IsCanonical && EsHAProxy)
                deshizoAlgo |= await new ConfigBlockRewriter(ops)
                    .UndoAsync(HAProxyBindRewriter.MarkerPath(b.Hostname, b.Port), ct);

            // Antes de restaurar, que ninguna ruta pase por un enlace.
            await ExigirSinEnlacesAsync(ops, b, files, ct);

            // Files are restored only after the symlink check.
            await ops.RestoreBackupsAsync(Paths(files), ct);

            // Si quedó el certificado o la llave, hay algo que el producto tiene que volver a leer.
            var hay = ops is OpsEnElContenedor contenedor
                ? await contenedor.HayAlgunoAsync(new[] { files.CertPath, files.KeyPath }, ct)
                : ops is WindowsFileReloadOps
                    ? (await ops.RunProbeAsync(ControlPlane.Core.Security.PowerShellDeWindows.ExisteAlguna(new[] { files.CertPath, files.KeyPath }), ct)).ExitCode == 0
                    : (await ops.RunProbeAsync($"test -e {Quote(files.CertPath)} || test -e {Quote(files.KeyPath)}", ct)).ExitCode == 0;

            // A reload runs only if something was undone or a certificate or key remains. A
            // rollback that leaves nothing skips the reload.
            if (deshizoAlgo || hay)
                await ops.RunReloadAsync(RecargaDe(conn), ct);
        }
        finally
        {
            await ops.DisposeAsync();
        }
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        FileReloadConnection conn;
        try
        {
            // A binding with an empty id is built just to read the connection through the same
            // site rules as a real deployment.
            conn = await ConnAsync(new TargetBinding("", TargetType, target.SiteName, target.Hostname, target.Port) { Site = target.Site }, ct);
        }
        catch (TargetOperationFailedException ex)
        {
            // Site and container errors keep their own tokens. Any other failure means no
            // connection record was found.
            return new ConnectionTestResult(false, ConnectionTestTokens.DelSitioOElContenedor(ex)) { Causa = ex };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, ConnectionTestTokens.ConTipo("no-connection-record", ex)) { Causa = ex };
        }

        var enWindows = conn.ResolvedExecutionMode == ModoDeEjecucion.WinRm;

        // Las pruebas van en el orden en que fallan por la causa más básica.
        int contenedores = 0;
        var abierto = false;
        try
        {
            var ops = await AbrirAsync(conn, ct);
            try
            {
                // Por WinRM se prueba httpd -v; en los demás basta con poder ejecutar algo.
                var version = await ops.RunProbeAsync(enWindows ? ConexionPorWinRm.Httpd(conn, "-v") : "true", ct);
                if (version.ExitCode != 0)
                    return new ConnectionTestResult(false, ConnectionTestTokens.ConCodigo("session-opened-cannot-execute", version.ExitCode));

                // Antes del endpoint: un contenedor sin el montaje y uno sin permiso para leer los archivos
                // se curan distinto.
                var enElHost = await ElContenedorAsync(ops, conn, ct);
                if (enElHost is not null)
                    return new ConnectionTestResult(false, ConnectionTestTokens.DelSitioOElContenedor(enElHost));

                // Containers are only counted on a plain host, not inside a container or over
                // WinRM.
                if (conn.Contenedor is null && !enWindows)
                    contenedores = await ContenedoresDelProductoAsync(ops, ct);

                // En Windows se miran las rutas y los comandos de recarga y validación.
                if (ops is WindowsFileReloadOps windows)
                {
                    try
                    {
                        var files = CanonicalCertificatePaths.Resolve(conn, string.Empty, EsBundleUnico);
                        // The result records whether the Windows location is open. It is only used
                        // as a warning on success.
                        abierto = await windows.MirarElLugarAsync(Paths(files), ct);
                        await ComprobarLosComandosDeWindowsAsync(windows, conn, ct);
                    }
                    catch (TargetOperationFailedException ex)
                    {
                        return new ConnectionTestResult(false, ConnectionTestTokens.DelSitioOElContenedor(ex)) { Causa = ex };
                    }
                }
            }
            finally { await ops.DisposeAsync(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, ConnectionTestTokens.ConTipo("management-session-not-opened", ex)) { Causa = ex };
        }

        // El sitio es opcional: sin él no hay endpoint que mirar.
        if (target.SinSitio)
            return new ConnectionTestResult(true, ConnectionTestTokens.ConElAvisoDeWindows(abierto, ConnectionTestTokens.ConLosContenedores(contenedores, "session-ok-no-site")));

        // Se conecta al endpoint y lee qué certificado está sirviendo de verdad.
        try
        {
            // A null thumbprint means the session is fine but the endpoint serves no certificate.
            return await opsFactory.GetServedThumbprintAsync(target.Hostname, target.Port, ct) is not null
                ? new ConnectionTestResult(true, ConnectionTestTokens.ConElAvisoDeWindows(abierto, ConnectionTestTokens.ConLosContenedores(contenedores, "session-and-endpoint-ok")))
                : new ConnectionTestResult(false, "tls-endpoint-no-certificate", EndpointPruebaOperativa: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, TlsProbeTokens.Clasificar(ex), EndpointPruebaOperativa: true) { Causa = ex };
        }
    }

    /// <summary>En un contenedor, comprueba rutas, montaje y que el producto pueda leer cada archivo; devuelve
    /// el fallo en lugar de lanzarlo.</summary>
    private async Task<TargetOperationFailedException?> ElContenedorAsync(IFileReloadOps ops, FileReloadConnection conn, CancellationToken ct)
    {
        if (conn.Contenedor is null)
            return null;

        try
        {
            ExigirRutasEnElContenedor(conn);

            // The name is empty because no certificate is known during a connection test.
            var files = CanonicalCertificatePaths.Resolve(conn, string.Empty, EsBundleUnico);
            await ComprobarElMontajeAsync(ops, conn, files, ct);

            var archivos = new ArchivosDelContenedor(conn.Contenedor, ops.RunProbeAsync);
            foreach (var ruta in Paths(files))
            {
                // Each file must be readable by the container's user, not only mounted.
                if (!await archivos.LoLeeElProductoAsync(ruta, ct))
                    throw new TargetOperationFailedException("docker-file-not-readable",
                        $"El usuario del contenedor «{conn.Contenedor}» no puede leer «{ruta}»: el producto no lo serviría.");
            }

            return null;
        }
        catch (TargetOperationFailedException ex)
        {
            return ex;
        }
    }

    /// <summary>Informativo: cuántos contenedores del producto corren en el host.</summary>
    private async Task<int> ContenedoresDelProductoAsync(IFileReloadOps ops, CancellationToken ct)
    {
        var listado = await ops.RunProbeAsync(ContenedorDocker.ConTope("docker ps --no-trunc --format '{{json .}}'"), ct);
        // A failed listing counts as zero containers instead of failing the test.
        return listado.ExitCode == 0 ? ContenedorDocker.DelProducto(TargetType, listado.StandardOutput).Count : 0;
    }

    public async Task DiscardCheckpointAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var files = CanonicalCertificatePaths.Resolve(conn, CanonicalNameOf(backup) ?? string.Empty, EsBundleUnico);

        var ops = await AbrirAsync(conn, ct);
        try
        {
            // En Windows, si las rutas no pasan la comprobación, no se descarta nada.
            if (ops is WindowsFileReloadOps windows)
            {
                // If the Windows path check fails, the checkpoint is kept and nothing is
                // discarded, without raising an error.
                try { await windows.MirarElLugarAsync(Paths(files), ct); }
                catch (TargetOperationFailedException) { return; }
            }

            // Backups are discarded before the endpoint and rewrite records are forgotten.
            await ops.DiscardBackupsAsync(Paths(files), ct);

            var provisioner = CleanupProvisionerFor(conn, ops);
            if (provisioner is not null)
                await provisioner.ForgetAsync(b.Hostname, b.Port, ct);

            if (files.IsCanonical && EsApache)
                await new ApacheVhostRewriter(ops).ForgetAsync(b.Hostname, b.Port, ct);

            if (files.IsCanonical && EsNginx)
                await new NginxServerRewriter(ops).ForgetAsync(b.Hostname, b.Port, ct);

            if (files.IsCanonical && EsHAProxy)
                await new ConfigBlockRewriter(ops)
                    .ForgetAsync(HAProxyBindRewriter.MarkerPath(b.Hostname, b.Port), ct);
        }
        finally
        {
            await ops.DisposeAsync();
        }
    }

    public async Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var files = CanonicalCertificatePaths.Resolve(conn, CanonicalNameOf(backup) ?? string.Empty, EsBundleUnico);
        var ops = await AbrirAsync(conn, ct);
        try
        {
            var restored = await ops.ReadThumbprintAsync(files.CertPath, ct);
            // A restore counts as complete when the current thumbprint matches the saved one. Both
            // null, meaning no certificate before or after, also counts as restored.
            return string.Equals(restored, backup.PreviousThumbprint, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            await ops.DisposeAsync();
        }
    }

    /// <summary>
    /// POSIX single-quote escaping: each ' becomes '\'' inside a single-quoted word. For example,
    /// O'Brien becomes 'O'\''Brien'. This keeps spaces and shell metacharacters in a path from
    /// being interpreted by the remote shell.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    // Una ruta en blanco cuenta como ausente.
    internal static string? NullSiEnBlanco(string? r) => string.IsNullOrWhiteSpace(r) ? null : r;
}
