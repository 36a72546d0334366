/*
 * Installs a certificate on a Tomcat target by replacing its keystore file over a session from the
 * ops factory, using a per-site connection record read from the plugin vault. Each operation
 * resolves the connection and opens a session, which is wrapped for the container when the
 * connection names one. It then checks the keystore location before backing up, writing, restoring
 * or discarding the file. Reload and rollback run the reload command, close the session and then
 * poll the served TLS thumbprint until a certificate appears or a deadline passes. The connection
 * test sorts each failure into a token according to the execution mode.
 */
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Tomcat;

public sealed class TomcatTargetInstaller : ITargetInstaller, IConnectionTester, ICheckpointDisposer, ITlsServedByManagedHost
{
    private ITomcatKeystoreOpsFactory _ops;
    private IPluginVault _vault;
    /// <summary>
    /// Optional override for the pause between polls after a restart; null means 3 seconds.
    /// </summary>
    private TimeSpan? _pausaTrasReiniciar;
    /// <summary>
    /// Optional override for the whole post-restart wait; null means the deadline is chosen by
    /// PlazoDeLaEspera.
    /// </summary>
    private TimeSpan? _plazoTrasReiniciar;

    public TomcatTargetInstaller(ITomcatKeystoreOpsFactory ops, IPluginVault vault,
        TimeSpan? pausaTrasReiniciar = null, TimeSpan? plazoTrasReiniciar = null)
    {
        _ops = ops;
        _vault = vault;
        _pausaTrasReiniciar = pausaTrasReiniciar;
        _plazoTrasReiniciar = plazoTrasReiniciar;
    }

    public string TargetType => "Tomcat";

    // Tomcat en contenedor tarda más en volver: al reinicio de Tomcat se suma el del contenedor.
    public static readonly TimeSpan PlazoTrasReiniciar = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan PlazoTrasReiniciarElContenedor = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Cuánto se espera a Tomcat tras reiniciarlo, según lo que lo reinicia.
    /// </summary>
    public static TimeSpan PlazoDeLaEspera(bool conContenedor)
        => conContenedor ? PlazoTrasReiniciarElContenedor : PlazoTrasReiniciar;

    public async Task<string?> ManagedHostAddressAsync(TargetBinding binding, CancellationToken ct)
        => ServidorAdministrado.DireccionDe(await ConnAsync(binding, ct));

    /// <summary>
    /// Reads the vault entry "tomcat-conn:{SiteName}", merges in the binding's site location,
    /// parses it with Leer and passes it to TomcatPorWinRm.Exigir before returning it.
    /// </summary>
    private async Task<TomcatConnection> ConnAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = Leer(UbicacionDelSitio.ConLaDelSitio(
            await _vault.Lease.ReadAsync($"tomcat-conn:{b.SiteName}", ct), b));
        TomcatPorWinRm.Exigir(conn);
        return conn;
    }

    private async Task<ITomcatKeystoreOps> AbrirAsync(TomcatConnection conn, CancellationToken ct)
    {
        var sesion = await _ops.OpenAsync(conn, ct);
        // With a container name, the raw session is wrapped in KeystoreEnElContenedor, so all
        // later file and reload calls go through the wrapper.
        return conn.Contenedor is { } nombre ? new KeystoreEnElContenedor(sesion, nombre) : sesion;
    }

    /// <summary>
    /// Returns the path from RutaDelKeystore in every case. For a container, it first inspects the
    /// container with the session's probe runner and passes the result to EnElHost, whose return
    /// value is not kept.
    /// </summary>
    private static async Task<string> KeystoreAsync(ITomcatKeystoreOps sesion, TomcatConnection conn, TargetBinding b, CancellationToken ct)
    {
        var ruta = conn.RutaDelKeystore(b.SiteName);
        if (conn.Contenedor is { } contenedor)
            ContenedorDocker.EnElHost(
                await ContenedorDocker.InspeccionarAsync(contenedor, sesion.RunProbeAsync, true, ct),
                contenedor, ruta);
        return ruta;
    }

    // Tomcat carga el keystore al arrancar: recargar no es solo reiniciar.
    // El bucle mira cada 3 s y deja la espera cuando Tomcat ya sirve un certificado.
    private async Task EsperarQueVuelvaAsync(TomcatConnection conn, TargetBinding b, CancellationToken ct)
    {
        // Example: with no override and a container, the deadline is now plus 30 s; without a
        // container, it is now plus 20 s.
        var hasta = DateTimeOffset.UtcNow + (_plazoTrasReiniciar ?? PlazoDeLaEspera(conn.Contenedor is not null));
        while (true)
        {
            // Any non-null thumbprint ends the wait, even if it is not the new certificate. Probe
            // errors other than cancellation are swallowed, so a refused connection during restart
            // just leads to another poll.
            try { if (await _ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct) != null) return; }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            // Reaching the deadline returns normally, without throwing. With a 3 s pause and a 20
            // s deadline, that is roughly seven probes.
            if (DateTimeOffset.UtcNow >= hasta) return;
            // Cancellation during the pause throws out of the loop through Task.Delay.
            await Task.Delay(_pausaTrasReiniciar ?? TimeSpan.FromSeconds(3), ct);
        }
    }

    // El Tomcat desnudo se recarga con el comando de la conexión; el del contenedor,
    // reiniciando el contenedor.
    private static string? RecargaDe(TomcatConnection conn)
        => conn.Contenedor is null ? conn.ReloadCommand : ContenedorDocker.Recarga("Tomcat", conn.Contenedor);

    /// <summary>
    /// A record that does not parse becomes an InvalidOperationException, which TestAsync reports
    /// as "no-connection-record".
    /// </summary>
    private static TomcatConnection Leer(string? json)
        => TomcatConnection.FromVaultJson(json)
            ?? throw new InvalidOperationException("Conexión Tomcat inválida en el vault.");

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // The served thumbprint is captured before any session is opened, so the backup records
        // what was live before the change.
        var served = await ServedCertificateProbe.HuellaParaElRespaldoAsync(() => _ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct));
        await using var sesion = await AbrirAsync(conn, ct);
        // On Windows sessions, the reload command is also checked here, so a bad command fails
        // before anything is backed up.
        if (sesion is WindowsTomcatKeystoreOps windows) await windows.ComprobarComandoAsync(conn.ReloadCommand, ct);
        var keystore = await KeystoreAsync(sesion, conn, b, ct);
        await sesion.ComprobarElLugarAsync(keystore, ct);
        await sesion.BackupFileAsync(keystore, ct);
        // The checkpoint is identified only by "tomcat:{SiteName}" plus the served thumbprint; the
        // keystore copy itself stays on the target.
        return new InstallBackup($"tomcat:{b.SiteName}", served, false);
    }

    /// <summary>
    /// Instalar es solo sustituir el keystore: se arma aquí con el certificado, la clave y
    /// la cadena, con el alias y la contraseña de la conexión, y la recarga va en su propia
    /// operación.
    /// </summary>
    public async Task InstallAsync(TargetBinding b, CertificateMaterial material,
        IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var clave = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        // The keystore is built in memory before a session opens, so a failure while building it
        // leaves the target untouched.
        var keystore = TomcatKeystore.Armar(material.CertificatePem, clave, material.ChainPem,
            conn.ResolvedKeyAlias, conn.KeystorePassword);
        await using var sesion = await AbrirAsync(conn, ct);
        var ruta = await KeystoreAsync(sesion, conn, b, ct);
        await sesion.ComprobarElLugarAsync(ruta, ct);
        // The new file is not loaded yet: Tomcat only picks it up after ReloadAsync.
        await sesion.WriteFileAsync(ruta, keystore, ct);
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // The session is disposed before the wait, so polling the endpoint does not keep it open.
        await using (var sesion = await AbrirAsync(conn, ct))
        {
            await sesion.RunReloadAsync(RecargaDe(conn), ct);
        }
        await EsperarQueVuelvaAsync(conn, b, ct);
    }

    // Se compara la huella del certificado que sirve Tomcat con la esperada.
    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // The comparison ignores case, and a null served thumbprint never counts as a match.
        var coincide = served != null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(coincide, served,
            coincide ? null : $"served={served} expected={expected.Sha256Thumbprint}", null);
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        await using (var sesion = await AbrirAsync(conn, ct))
        {
            // Unlike backup and install, rollback takes the path straight from RutaDelKeystore,
            // without the container inspection.
            var keystore = conn.RutaDelKeystore(b.SiteName);
            await sesion.ComprobarElLugarAsync(keystore, ct);
            await sesion.RestoreBackupAsync(keystore, ct);
            await sesion.RunReloadAsync(RecargaDe(conn), ct);
        }
        await EsperarQueVuelvaAsync(conn, b, ct);
    }

    public async Task DiscardCheckpointAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        await using var sesion = await AbrirAsync(conn, ct);
        var keystore = conn.RutaDelKeystore(b.SiteName);
        // If the location check fails with TargetOperationFailedException, the discard is skipped
        // silently; other exceptions still propagate.
        try { await sesion.ComprobarElLugarAsync(keystore, ct); } catch (TargetOperationFailedException) { return; }
        await sesion.DiscardBackupAsync(keystore, ct);
    }

    // Test de conexión: un registro de conexión ilegible o ausente, el lugar del keystore
    // inaccesible y el endpoint TLS sin certificado se clasifican cada uno con su token.
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        // A binding with no identifier is built from the test target, so the shared connection
        // path can be reused.
        var b = new TargetBinding(null, "Tomcat", target.SiteName, target.Hostname, target.Port) { Site = target.Site };
        TomcatConnection conn;
        // Failures that are TargetOperationFailedException keep their own token. Any other
        // non-cancellation failure while resolving the connection counts as a missing record.
        try { conn = await ConnAsync(b, ct); }
        catch (TargetOperationFailedException ex) { return new ConnectionTestResult(false, ConnectionTestTokens.DelSitioOElContenedor(ex)) { Causa = ex }; }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new ConnectionTestResult(false, "no-connection-record") { Causa = ex }; }

        // Number of Tomcat containers seen by docker ps. It stays 0 for WinRM, for container
        // connections, and when the listing fails.
        var contenedores = 0;
        try
        {
            // Under WinRM, a directory existence probe runs first, so a missing directory gets its
            // own reason before the location and reload command checks.
            if (conn.ResolvedExecutionMode == ModoDeEjecucion.WinRm)
            {
                await using var sesion = await AbrirAsync(conn, ct);
                var directorio = await sesion.RunProbeAsync(TomcatPorWinRm.ExisteElDirectorio(conn.KeystorePath), ct);
                var motivo = TomcatPorWinRm.MotivoDelDirectorio(directorio.ExitCode, conn.KeystorePath);
                if (motivo is not null)
                    return new ConnectionTestResult(false, ConnectionTestTokens.DelSitioOElContenedor(motivo));
                try
                {
                    await sesion.ComprobarElLugarAsync(conn.KeystorePath, ct);
                    if (sesion is WindowsTomcatKeystoreOps windows)
                        await windows.ComprobarComandoAsync(conn.ReloadCommand, ct);
                }
                catch (TargetOperationFailedException ex)
                {
                    return new ConnectionTestResult(false, ConnectionTestTokens.DelSitioOElContenedor(ex)) { Causa = ex };
                }
            }
            else if (conn.ResolvedExecutionMode == ModoDeEjecucion.Ssh
                     || conn.Contenedor is not null)
            {
                await using var sesion = await AbrirAsync(conn, ct);
                // Only container-wrapped sessions take this branch; a plain SSH session goes on to
                // list containers instead.
                if (sesion is KeystoreEnElContenedor enElContenedor)
                {
                    // El keystore tiene que poder leerlo el usuario con el que corre Tomcat
                    // dentro del contenedor.
                    try
                    {
                        var ruta = await KeystoreAsync(sesion, conn, b, ct);
                        if (!await enElContenedor.LoLeeTomcatAsync(ruta, ct))
                            throw new TargetOperationFailedException("docker-file-not-readable",
                                $"El usuario del contenedor «{conn.Contenedor}» no puede leer «{ruta}»: Tomcat no lo leería.", null);
                    }
                    catch (TargetOperationFailedException ex)
                    {
                        return new ConnectionTestResult(false, ConnectionTestTokens.DelSitioOElContenedor(ex)) { Causa = ex };
                    }
                }
                else
                {
                    // A non-zero exit from docker ps leaves the count at 0 and does not fail the
                    // test.
                    var ps = await sesion.RunProbeAsync(ContenedorDocker.ConTope("docker ps --no-trunc --format '{{json .}}'"), ct);
                    if (ps.ExitCode == 0)
                        contenedores = ContenedorDocker.DelProducto("Tomcat", ps.StandardOutput).Count;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other non-cancellation failure while opening or probing is turned into a token
            // by Clasificar.
            return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(ex)) { Causa = ex };
        }

        // Without a site, the test succeeds without probing TLS. SSH and WinRM report the
        // container count, while other modes report only the local config.
        if (target.SinSitio)
            return conn.ResolvedExecutionMode is ModoDeEjecucion.Ssh or ModoDeEjecucion.WinRm
                ? new ConnectionTestResult(true, ConnectionTestTokens.ConLosContenedores(contenedores, "session-ok-no-site"))
                : new ConnectionTestResult(true, "local-config-ok-no-site");

        // Un endpoint TLS sin ningún certificado es un endpoint caído o ajeno.
        try
        {
            // A null thumbprint is a failure. An exception while probing is classified like the
            // session errors above.
            return await _ops.GetServedThumbprintAsync(target.Hostname, target.Port, ct) == null
                ? new ConnectionTestResult(false, "tls-endpoint-no-certificate")
                : new ConnectionTestResult(true, ConnectionTestTokens.ConLosContenedores(contenedores, "local-config-and-endpoint-ok"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(ex)) { Causa = ex };
        }
    }
}
