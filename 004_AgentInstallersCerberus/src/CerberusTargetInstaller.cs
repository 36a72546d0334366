/*
 * Installs, verifies and rolls back certificates on a Cerberus host. Each operation reads the
 * connection record for the site from the vault, opens a session through the ops factory and hands
 * the certificate work to the configured strategy. TLS probes of the served endpoint go through a
 * shared GuardianDeSondas, keyed by the trimmed management host. The guardian records the host's
 * protection settings, holds probe reservations and counts open connections. BackupAsync reserves
 * a cycle of probes, which DiscardCheckpointAsync or a failed backup later releases. Install,
 * reload and rollback invalidate the guardian's knowledge of the host.
 */
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Text.Json;
using TargetOperationFailedException = ControlPlane.Core.Contracts.TargetOperationFailedException;

namespace Agent.Installers.Cerberus;

public sealed partial class CerberusTargetInstaller : ITargetInstaller, IConnectionTester, ICheckpointDisposer, IObservadorDelEndpoint, ITlsServedByManagedHost, IConexionesContadas
{
    /// <summary>
    /// Backup references take the form "cerberus-v1:&lt;strategy&gt;:&lt;backup&gt;". For strategy
    /// "x" and backup "abc" the reference is "cerberus-v1:x:abc", and LeerRespaldo splits it back
    /// apart.
    /// </summary>
    const string PrefijoDelRespaldo = "cerberus-v1:";
    /// <summary>
    /// Applies to the whole reference, prefix and strategy name included. A longer one makes
    /// BackupAsync refuse and discard the strategy's backup.
    /// </summary>
    const int TopeDelRespaldo = 256;
    /// <summary>
    /// Used whenever a binding carries a port of zero or less.
    /// </summary>
    const int PuertoPorOmision = 21;

    //                     Las direcciones de tu propio lado cambian poco: se leen del host una vez cada tanto y lo demás es memoria.
    static readonly TimeSpan VigenciaDeLasDirecciones = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Keyed by the trimmed management host, and each value holds the address set and its expiry.
    /// Concurrent misses may both resolve the host, and the last write wins.
    /// </summary>
    readonly ConcurrentDictionary<string, (IReadOnlySet<IPAddress> Direcciones, DateTimeOffset Vence)> direccionesDelServidor;

    ICerberusOpsFactory opsFactory;
    /// <summary>
    /// Does the actual backup, apply, restore and discard work, and says whether the service must
    /// be restarted afterwards.
    /// </summary>
    IAplicacionDelCertificado strategy;
    IPluginVault vault;
    /// <summary>
    /// Shared by every operation on this instance. When none is supplied, it runs on the system
    /// clock.
    /// </summary>
    readonly GuardianDeSondas guardian;

    public CerberusTargetInstaller(ICerberusOpsFactory opsFactory,
        IAplicacionDelCertificado aplicacion, IPluginVault vault, GuardianDeSondas? guardianDeSondas = null)
    {
        this.opsFactory = opsFactory;
        strategy = aplicacion;
        this.vault = vault;
        guardian = guardianDeSondas ?? new GuardianDeSondas(TimeProvider.System);
        // Case-insensitive, so "Host" and "host" share one cache entry.
        direccionesDelServidor = new(StringComparer.OrdinalIgnoreCase);
    }

    public string TargetType => "Cerberus";

    /// <summary>
    /// Reads the record under "cerberus-conn:" plus the site name. If FromVaultJson yields null,
    /// this throws rather than returning null.
    /// </summary>
    async Task<CerberusConnection> ConexionAsync(string siteName, CancellationToken ct)
        => CerberusConnection.FromVaultJson(await vault.Lease.ReadAsync("cerberus-conn:" + siteName, ct))
           ?? throw new InvalidOperationException("Conexión de Cerberus inválida en el vault.");

    /// <summary>
    /// For example, 0 becomes 21 and 990 stays 990.
    /// </summary>
    static int Puerto(int puerto) => puerto > 0 ? puerto : PuertoPorOmision;

    /// <summary>
    /// A null host becomes an empty string, and trimming keeps cache and guardian keys the same
    /// despite stray spaces.
    /// </summary>
    static string Servidor(CerberusConnection conexion)
        => conexion.ManagementHost?.Trim() ?? string.Empty;

    /// <summary>
    /// Asks the factory which local address is used to reach the server on the effective port.
    /// Anotar records it next to the protection settings.
    /// </summary>
    string DireccionPropia(CerberusConnection conexion, int port)
        => opsFactory.DireccionPropiaHacia(Servidor(conexion), Puerto(port));

    public async Task<string?> ManagedHostAddressAsync(TargetBinding binding, CancellationToken ct)
        => ServidorAdministrado.Limpia((await ConexionAsync(binding.SiteName, ct)).ManagementHost);

    /// <summary>
    /// Returns the union of the management host's resolved addresses and the addresses the server
    /// reports for its own interfaces. The result is cached for five minutes. Returns null, without
    /// caching, when resolution gives null or reading the interfaces fails, so a later call tries
    /// again.
    /// </summary>
    async Task<IReadOnlySet<IPAddress>?> DireccionesDelServidorAsync(CerberusConnection conexion, CancellationToken ct)
    {
        var servidor = Servidor(conexion);

        // Expired entries are not removed here; a later successful lookup overwrites them.
        if (direccionesDelServidor.TryGetValue(servidor, out var cache) && DateTimeOffset.UtcNow < cache.Vence)
        {
            return cache.Direcciones;
        }

        var deGestion = await opsFactory.ResolverAsync(servidor, ct);

        if (deGestion is null)
        {
            return null;
        }

        //       Y lo que le responda venga de donde venga. Por sí solas no exigen nada: para
        //       llamarse el servidor tienen que aparecer en el certificado de la conexión,
        //       y es ese certificado lo que se está leyendo.
        IReadOnlyList<IPAddress> deLasInterfaces;

        try
        {
            // This session exists only to read the interfaces and is disposed before the union is
            // built.
            await using var ops = await opsFactory.OpenAsync(conexion, ct);

            deLasInterfaces = await ops.LeerDireccionesPropiasAsync(ct);
        }
        catch (Exception exc) when (!ct.IsCancellationRequested)
        {
            return null;
        }

        // Only the interface addresses pass through Canonica. ToHashSet drops duplicates that
        // appear in both sources.
        var canonicas = deGestion.Concat(deLasInterfaces.Select(ServedCertificateProbe.Canonica)).ToHashSet();

        direccionesDelServidor[servidor] = (canonicas, DateTimeOffset.UtcNow + VigenciaDeLasDirecciones);

        return canonicas;
    }

    /// <summary>
    /// Wraps one probe in the guardian, keyed by server, hostname, port and TLS start mode. The
    /// observe callback probes from the given address. The limits callback opens its own session
    /// and records protection and own address whenever the guardian needs them.
    /// </summary>
    Task<ServedCertificateObservation> ContadaAsync(
        CerberusConnection conexion, string direccion, string nombre, int puerto,
        InicioDeTls inicio, TimeSpan plazo, bool conReserva, CancellationToken ct)
        => guardian.ObservarAsync(
            Servidor(conexion), nombre, puerto, inicio,
            observar: c => opsFactory.ObservarAsync(direccion, nombre, puerto, inicio, plazo, c),
            conocerLimites: async c =>
            {
                await using var ops = await opsFactory.OpenAsync(conexion, c);
                guardian.Anotar(Servidor(conexion), await ops.LeerProteccionAsync(c), DireccionPropia(conexion, puerto));
            },
            conReserva: conReserva, ct: ct);

    /// <summary>
    /// Anotar runs before the check so the check judges the settings just read, not older ones.
    /// </summary>
    async Task LeerLaProteccionAsync(ICerberusOps ops, CerberusConnection conexion, int port, CancellationToken ct)
    {
        guardian.Anotar(Servidor(conexion), await ops.LeerProteccionAsync(ct), DireccionPropia(conexion, port));

        //    Por encima del contrato: nunca pegarle al host si tiene eso activo.
        guardian.ExigirQueNoEsteBloqueada(Servidor(conexion));
    }

    /// <summary>
    /// Ordinal prefix matches, so reasons carrying extra detail after these tokens still count as
    /// the guardian's.
    /// </summary>
    static bool EsDelGuardian(string motivo)
        => motivo.StartsWith("cerberus-satellite-ip-blocked", StringComparison.Ordinal)
           || motivo.StartsWith("cerberus-satellite-ip-not-allowed", StringComparison.Ordinal)
           || motivo.StartsWith("cerberus-probe-budget-spent", StringComparison.Ordinal)
           || motivo.StartsWith("cerberus-rules-too-strict", StringComparison.Ordinal);

    public int ConexionesAbiertas(CerberusConnection conexion)
        => guardian.ConexionesAbiertas(Servidor(conexion));

    /// <summary>
    /// The first session resolves the service, checks protection and reserves a cycle of probes.
    /// The served thumbprint is then captured, and a second session lets the strategy write its
    /// backup. On success the reservation stays held for DiscardCheckpointAsync. Any failure after
    /// the reservation releases it.
    /// </summary>
    public async Task<InstallBackup> BackupAsync(TargetBinding binding, CancellationToken ct)
    {
        var conexion = await ConexionAsync(binding.SiteName, ct);

        CerberusServicio servicio;

        await using (var inicial = await opsFactory.OpenAsync(conexion, ct))
        {
            servicio = await inicial.ResolverServicioAsync(conexion.ServiceName, ct);

            await LeerLaProteccionAsync(inicial, conexion, binding.Port, ct);

            // Comes after the protection check, so a host the guardian refuses never holds a
            // reservation.
            guardian.Reservar(Servidor(conexion), GuardianDeSondas.SondasDeUnCiclo);
        }

        try
        {

            // The delegate probes with conReserva true, drawing on the reservation just taken.
            var servida = await ServedCertificateProbe.HuellaParaElRespaldoAsync(
                async () => (await ObservarAsync(conexion, binding.Hostname, binding.Port, conReserva: true, ct)).Sha256Thumbprint);

            //                     El respaldo se abre de nuevo a propósito.
            await using var ops = await opsFactory.OpenAsync(conexion, ct);

            var backup = await strategy.RespaldarAsync(ops, servicio, ct);

            try
            {
                var reference = PrefijoDelRespaldo + strategy.Estrategia + ":" + backup;

                if (reference.Length > TopeDelRespaldo)
                {
                    throw new TargetOperationFailedException("cerberus-backup-too-long",
                        $"Lo que Cerberus usa hoy no entra en los {TopeDelRespaldo} caracteres del respaldo: sin él no hay " +
                        "a qué volver, así que no se instala nada.");
                }

                return new InstallBackup(reference, servida, false);
            }
            catch (Exception exc) when (!ct.IsCancellationRequested)
            {
                try
                {
                    await strategy.DescartarAsync(ops, backup, ct);
                }
                catch (Exception anterior) when (!ct.IsCancellationRequested)
                {
                    _ = anterior;
                }
                throw;
            }
        }
        catch
        {
            guardian.Liberar(Servidor(conexion));
            throw;
        }
    }

    /// <summary>
    /// The private key is read from the vault location named in the material, and the third
    /// argument is ignored. The guardian is invalidated even when apply throws.
    /// </summary>
    public async Task InstallAsync(TargetBinding binding, CertificateMaterial material,
        IReadOnlySet<string> _, CancellationToken ct)
    {
        var conexion = await ConexionAsync(binding.SiteName, ct);

        var privateKeyPem = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);

        await using var ops = await opsFactory.OpenAsync(conexion, ct);

        var servicio = await ops.ResolverServicioAsync(conexion.ServiceName, ct);

        try
        {
            await strategy.AplicarAsync(ops, servicio,
                new MaterialDeCerberus(material.CertificatePem, privateKeyPem, material.ChainPem), ct);
        }
        finally
        {
            //       Aplicado o no, lo dejado ya no son los limites que habia antes.
            guardian.Invalidar(Servidor(conexion));
        }
    }

    /// <summary>
    /// When the strategy asks for a restart, the service is restarted by its resolved name. The
    /// guardian is then invalidated only if the restart succeeds.
    /// </summary>
    public async Task ReloadAsync(TargetBinding binding, CancellationToken ct)
    {
        //           Y si la estrategia aplica sin reiniciar. No se toca nada.
        if (!strategy.PideReiniciarElServicio)
        {
            return;
        }

        var conexion = await ConexionAsync(binding.SiteName, ct);

        await using var ops = await opsFactory.OpenAsync(conexion, ct);

        //     El nombre viene del servicio que Cerberus reporta, no del que el solicitante envía
        var servicio = await ops.ResolverServicioAsync(conexion.ServiceName, ct);

        await ops.ReiniciarServicioAsync(servicio.Nombre, ct);
        guardian.Invalidar(Servidor(conexion));
    }

    /// <summary>
    /// Guardian refusals become failed results carrying their reason; any other exception
    /// propagates. The thumbprint comparison ignores case, so "AB12" matches "ab12".
    /// </summary>
    public async Task<VerifyResult> VerifyAsync(TargetBinding binding, ExpectedCertificate expected, CancellationToken ct)
    {
        var conexion = await ConexionAsync(binding.SiteName, ct);

        string? served;

        try
        {
            served = (await ObservarAsync(conexion, binding.Hostname, binding.Port, conReserva: true, ct)).Sha256Thumbprint;
        }
        catch (TargetOperationFailedException exc) when (EsDelGuardian(exc.Published))
        {
            //         Distinto de una huella mala: ahí el deployment falla, acá la corrida no
            //         puede terminar y el trabajo queda en vuelo.
            return new VerifyResult(false, null, exc.Published);
        }

        if (served is null)
        {
            // A probe that saw no certificate fails verification with its own reason, not a
            // mismatch.
            return new VerifyResult(false, null, "tls-endpoint-no-certificate");
        }

        var match = string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);

        //        Para los destinos que muestran la huella servida, para no volver a darle la vuelta
        //        al servidor sólo por el resumen.
        return new VerifyResult(match, served,
            match
                ? null
                : TlsProbeTokens.HuellaDistintaCon(served));
    }

    /// <summary>
    /// The reference is parsed and its strategy checked before the vault is read or a session
    /// opened. A malformed reference throws from LeerRespaldo. The restart follows the strategy's
    /// flag, and invalidation happens even when restoring fails.
    /// </summary>
    public async Task RollbackAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct)
    {
        var (backupEstrategia, respaldo) = LeerRespaldo(backup.BackupReference);

        //     Antes de tocar nada: un respaldo ajeno que se aplique como si fuera de esta
        //     estrategia borra el certificado del sitio sin más que un aviso de cambio de config.
        if (!string.Equals(backupEstrategia, strategy.Estrategia, StringComparison.Ordinal))
        {
            throw new TargetOperationFailedException("cerberus-backup-other-strategy",
                "El respaldo de este despliegue lo escribió otra forma de aplicar el certificado en Cerberus, y ésta no sabe leerlo. No se tocó nada en el servidor.");
        }

        var conexion = await ConexionAsync(binding.SiteName, ct);

        await using var ops = await opsFactory.OpenAsync(conexion, ct);

        var servicio = await ops.ResolverServicioAsync(conexion.ServiceName, ct);
        try
        {
            await strategy.RestaurarAsync(ops, servicio, respaldo, ct);

            if (strategy.PideReiniciarElServicio)
            {
                await ops.ReiniciarServicioAsync(servicio.Nombre, ct);
            }
        }
        finally
        {
            guardian.Invalidar(Servidor(conexion));
        }
    }

    /// <summary>
    /// The positional true is conReserva.
    /// </summary>
    public async Task<ServedCertificateObservation?> ObservarElEndpointAsync(
        TargetBinding binding, CancellationToken ct)
    {
        var conexion = await ConexionAsync(binding.SiteName, ct);

        return await ObservarAsync(conexion, binding.Hostname, binding.Port, true, ct);
    }

    /// <summary>
    /// A malformed reference throws, but a reference from another strategy is ignored without
    /// error, unlike in RollbackAsync.
    /// </summary>
    public async Task DiscardCheckpointAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct)
    {
        var (backupEstrategia, respaldo) = LeerRespaldo(backup.BackupReference);

        if (!string.Equals(backupEstrategia, strategy.Estrategia, StringComparison.Ordinal))
        {
            return;
        }

        var conexion = await ConexionAsync(binding.SiteName, ct);
        // Released before the session opens, so the reservation is freed even if the discard then
        // fails.
        guardian.Liberar(Servidor(conexion));
        await using var ops = await opsFactory.OpenAsync(conexion, ct);

        await strategy.DescartarAsync(ops, respaldo, ct);
    }

    /// <summary>
    /// Splits at the first colon after the prefix, so the strategy name cannot contain one but the
    /// backup can. "cerberus-v1:x:a:b" gives ("x", "a:b"). An empty strategy name or no colon at
    /// all throws.
    /// </summary>
    static (string Estrategia, string Respaldo) LeerRespaldo(string referencia)
    {
        if (referencia.StartsWith(PrefijoDelRespaldo, StringComparison.Ordinal))
        {
            var resto = referencia[PrefijoDelRespaldo.Length..];
            var raya = resto.IndexOf(':');

            if (raya > 0)
            {
                return (resto[..raya], resto[(raya + 1)..]);
            }
        }

        throw new TargetOperationFailedException("cerberus-backup-other-strategy",
            "El respaldo de este despliegue no tiene la forma del plugin de Cerberus. No se tocó nada en el servidor.");
    }

    /// <summary>
    /// Checks in stages: the vault record, then the session, service state and protection, and
    /// finally a TLS probe unless the target has no site. Each failure becomes a result with a
    /// reason token and its cause, while cancellation propagates.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        CerberusConnection conexion;

        try
        {
            conexion = await ConexionAsync(target.SiteName, ct);
        }
        catch (Exception exc) when (exc is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "no-connection-record") { Causa = exc };
        }

        try
        {
            await using var ops = await opsFactory.OpenAsync(conexion, ct);

            // A stopped service is reported before protection is read.
            if (!(await ops.ResolverServicioAsync(conexion.ServiceName, ct)).Corriendo)
            {
                return new ConnectionTestResult(false, "cerberus-service-stopped");
            }

            await LeerLaProteccionAsync(ops, conexion, target.Port, ct);
        }
        catch (TargetOperationFailedException exc)
        {
            return new ConnectionTestResult(false, ConnectionTestTokens.DeCerberus(exc)) { Causa = exc };
        }
        catch (Exception exc) when (exc is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(exc)) { Causa = exc };
        }

        if (target.SinSitio)
        {
            return new ConnectionTestResult(true, "session-ok-no-site");
        }

        try
        {
            // Passes false so the probe does not draw on any reservation.
            var endpoint = await ObservarAsync(conexion, target.Hostname, target.Port, false, ct);

            // Succeeds only when a thumbprint was served. The TLS version is reported either way.
            return new ConnectionTestResult(
                endpoint.Sha256Thumbprint is not null,
                endpoint.Sha256Thumbprint is not null
                    ? "local-config-and-endpoint-ok"
                    : "tls-endpoint-no-certificate",
                TlsVersion: endpoint.VersionDeTls);
        }
        catch (TargetOperationFailedException exc)
        {
            return new ConnectionTestResult(false, ConnectionTestTokens.DeCerberus(exc)) { Causa = exc };
        }
        catch (Exception exc) when (exc is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(exc)) { Causa = exc };
        }
    }
}
