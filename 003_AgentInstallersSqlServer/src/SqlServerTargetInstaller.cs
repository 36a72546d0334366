using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.SqlServer;

/// <summary>
/// Microsoft SQL Server TLS target installer. It completes what the instance
/// lacks to serve TLS to the network, imports the chain and the PFX, grants
/// the service read access to the private key and writes the thumbprint to
/// the instance's <c>Certificate</c> registry value; reload restarts the service.
/// </summary>
public sealed class SqlServerTargetInstaller : ITargetInstaller, IConnectionTester,
    IChainCompletionReporter, ITlsServedByManagedHost
{
    private readonly ISqlServerOpsFactory _opsFactory;
    private readonly IPluginVault _vault;

    private const string BackupPrefix   = "sqlserver-cert-v2:";
    private const string BackupPrefixV1 = "sqlserver-cert-v1:";
    private const string Ninguno        = "none";
    private const char   SeparadorDelRespaldo = '|';

    private const int DefaultPort = 1433;

    /// <summary>Separador entre las faltas de red de la instancia.</summary>
    private const string SeparadorDeFaltas = " · ";

    public SqlServerTargetInstaller(ISqlServerOpsFactory opsFactory, IPluginVault vault)
    {
        _opsFactory = opsFactory;
        _vault = vault;
    }

    public string TargetType => "SqlServer";

    /// <summary>
    /// Con conexión local el host administrado es <c>localhost</c>; si no, el
    /// host de administración de la conexión.
    /// </summary>
    public async Task<string?> ManagedHostAddressAsync(TargetBinding binding, CancellationToken ct)
    {
        var conn = await ConnAsync(binding.SiteName, ct);
        return conn.ResolvedExecutionMode == SqlServerExecutionMode.Local
            ? "localhost"
            : ServidorAdministrado.Limpia(conn.ManagementHost);
    }

    private async Task<SqlServerConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        return SqlServerConnection.FromVaultJson(await _vault.Lease.ReadAsync("sqlserver-conn:" + siteName, ct))
            ?? throw new InvalidOperationException("Conexión SQL Server inválida en el vault.");
    }

    private static int Port(TargetBinding b)
        => b.Port > 0 ? b.Port : DefaultPort;

    /// <summary>
    /// Resuelve la instancia a partir del nombre de instancia y de la clave
    /// del registro guardados en la conexión.
    /// </summary>
    private static Task<SqlServerInstancia> InstanciaAsync(
        ISqlServerCertOps ops, SqlServerConnection conn, CancellationToken ct)
        => ops.ResolverInstanciaAsync(conn.InstanceName, conn.InstanceRegistryKey, ct);

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        string? prev;
        EstadoDeRed red;
        await using (var ops = await _opsFactory.OpenAsync(conn, ct))
        {
            var instancia = await InstanciaAsync(ops, conn, ct);
            prev = await ops.ReadCertificateThumbprintAsync(instancia.InstanceRegistryKey, ct);
            red = await ops.ReadNetworkStateAsync(instancia.InstanceRegistryKey, ct);
        }
        // A failed probe yields null rather than an exception, so an instance that serves nothing
        // yet can still be backed up.
        var served = await TryServedAsync(b, ct);
        // Backup layout: "sqlserver-cert-v2:" + previous thumbprint or "none", then
        // "|tcpX|port-Y|fwZ". With no previous thumbprint, TCP off, fixed port 1433 and the
        // firewall closed this gives "sqlserver-cert-v2:none|tcp0|port-1433|fw0". LeerRespaldo and
        // Decodificar read these same fields by position, so the order must not change.
        return new InstallBackup(BackupPrefix + (string.IsNullOrEmpty(prev) ? Ninguno : prev)
            + SeparadorDelRespaldo + Codificar(red), served);
    }

    private static string Codificar(EstadoDeRed red)
    {
        var puerto = red.PuertoDinamico ? "port-dynamic"
            : red.PuertoFijo is { } p ? $"port-{p}" : "port-none";
        return string.Join(SeparadorDelRespaldo,
            red.TcpHabilitado ? "tcp1" : "tcp0", puerto, red.FirewallAbierto ? "fw1" : "fw0");
    }

    private static EstadoDeRed? Decodificar(string[] campos)
    {
        // Field 0 is the thumbprint, so a full record has four fields; fewer means no network
        // state was saved and rollback will leave TCP/IP alone.
        if (campos.Length < 4)
            return null;                     // respaldo previo: no se sabe el estado de red
        // Any token outside the known pairs drops the whole state, so a damaged record never
        // drives a change to the network setup.
        if ((campos[1] != "tcp0" && campos[1] != "tcp1") || (campos[3] != "fw0" && campos[3] != "fw1"))
            return null;
        if (!campos[2].StartsWith("port-", StringComparison.Ordinal))
            return null;
        var puerto = campos[2]["port-".Length..];
        // "port-dynamic" and "port-none" both leave PuertoFijo null, and only "dynamic" sets
        // PuertoDinamico; "port-0" or a negative number also leaves it null.
        return new EstadoDeRed(
            TcpHabilitado: campos[1] == "tcp1",
            PuertoFijo: int.TryParse(puerto, out var p) && p > 0 ? p : null,
            PuertoDinamico: puerto == "dynamic",
            FirewallAbierto: campos[3] == "fw1");
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material,
        IReadOnlySet<string> changedFields, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPassword = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);

        using var cert = System.Security.Cryptography.X509Certificates.X509Certificate2
            .CreateFromPem(material.CertificatePem, keyPassword);
        // PFX password is a throw-away random token: it protects the blob in transit.
        var pfxPassword = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        var pfx = cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, pfxPassword);

        await using var ops = await _opsFactory.OpenAsync(conn, ct);
        var (instancia, servicio) = await InstanciaAsync(ops, conn, ct);

        // The network is completed before the certificate is imported, so a failure here stops the
        // install before anything lands in the machine store.
        await CompletarLaCadenaDeRedAsync(ops, instancia, ct);

        // Intermediates first, then the leaf.
        await ops.ImportIntermediatesAsync(
            ArmadorDeCadena.EslabonesQueSeSirven(material.CertificatePem,
                material.ChainPem, DateTimeOffset.UtcNow), ct);

        var storeThumbprint = await ops.ImportPfxAsync(pfxBytes: pfx, password: pfxPassword, ct: ct);

        // Sin lectura de la llave privada el servicio no arranca: el despliegue
        // se detiene antes de cambiarle el certificado a la instancia.
        if (!await ops.TryGrantPrivateKeyReadAsync(storeThumbprint, servicio, ct))
        {
            throw new InvalidOperationException(
                "El certificado quedó en el almacén de la máquina, pero no se pudo " +
                "darle a la cuenta del servicio de SQL Server acceso de lectura a su " +
                "llave privada. Sin ese permiso el servicio no arranca, así que el " +
                "despliegue se detiene acá y no le cambia el certificado a la " +
                "instancia: la causa exacta la dejó escrita el servidor administrado.");
        }

        // The store thumbprint is normalized before it goes into the registry; the write expects
        // lowercase hex.
        var thumbprint = SqlServerPowerShell.NormalizarParaElRegistro(storeThumbprint);
        await ops.WriteCertificateThumbprintAsync(instancia, thumbprint, ct);
    }

    /// <summary>
    /// Completa lo que le falte a la instancia para servir TLS a la red: el
    /// protocolo TCP/IP y, si el puerto es fijo, su apertura en el firewall
    /// del servidor. Lo que falta lo decide
    /// <see cref="SqlServerCambioTokens.LoQueFalta"/>.
    /// </summary>
    private static async Task CompletarLaCadenaDeRedAsync(
        ISqlServerCertOps ops, string instancia, CancellationToken ct)
    {
        var red = await ops.ReadNetworkStateAsync(instancia, ct);
        var faltan = SqlServerCambioTokens.LoQueFalta(red);
        // Only what LoQueFalta reports is changed; a setting already in place is not touched.
        if (faltan.Contains("sqlserver-tcp-enabled"))
            await ops.SetTcpEnabledAsync(instancia, enabled: true, ct);
        // The firewall is opened only for a fixed port. With a dynamic port there is no number to
        // open, so that gap is left as it is.
        if (faltan.Contains("sqlserver-firewall-opened") && red.PuertoFijo is { } puerto)
            await ops.OpenFirewallAsync(puerto, ct);
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        await using var ops = await _opsFactory.OpenAsync(conn, ct);
        var servicio = (await InstanciaAsync(ops, conn, ct)).ServiceName;
        await ops.RestartServiceAsync(servicio, ct);
    }

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var served = await _opsFactory.GetServedThumbprintAsync(
                b.Hostname, Port(b), ct);
            // The comparison ignores case because the served thumbprint and the expected SHA-256
            // value may differ in hex case.
            var ok = served is not null
                     && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(
                Success: ok,
                ServedThumbprint: served,
                Error: ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
            or System.Security.Authentication.AuthenticationException
            or TimeoutException or OperationCanceledException)
        {
            return new VerifyResult(false, null, $"TLS probe failed ({ex.GetType().Name})");
        }
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // Backups in an unknown format fall back to PreviousThumbprint and carry no network state,
        // so rollback then restores only the certificate.
        var (previous, red) = LeerRespaldo(backup);

        await using var ops = await _opsFactory.OpenAsync(conn, ct);
        var (instancia, servicio) = await InstanciaAsync(ops, conn, ct);
        // Sin huella previa se escribe el valor vacío. El protocolo TCP/IP se
        // vuelve a deshabilitar solo si el respaldo muestra que faltaba.
        await ops.WriteCertificateThumbprintAsync(instancia, previous ?? string.Empty, ct);
        // TCP/IP is turned off again only when the saved state shows it was missing. The firewall
        // rule that InstallAsync may have opened is not closed here.
        if (red is not null && SqlServerCambioTokens.LoQueFalta(red)
                .Contains("sqlserver-tcp-enabled"))
        {
            await ops.SetTcpEnabledAsync(instancia, enabled: false, ct);
        }
        // The restart is needed for the restored registry values to take effect; it runs even when
        // nothing else changed.
        await ops.RestartServiceAsync(servicio, ct);
    }

    /// <summary>
    /// Prueba de conexión en tres puertas, cada una termina en un código corto:
    ///
    /// 1. Registro de conexión, resolución de la instancia y lectura de su
    ///    estado de red.
    /// 2. Lo que le falta a la instancia para servir TLS a la red.
    /// 3. Sin sitio no se sondea; con sitio, el certificado que sirve el
    ///    extremo TLS en el puerto configurado (1433 si no hay).
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(
        ConnectionTestTarget target, CancellationToken ct)
    {
        SqlServerConnection conn;
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(Ok: false, Message: "no-connection-record")
            {
                Causa = e,
            };
        }

        SqlServerInstancia instancia;
        EstadoDeRed red;
        try
        {
            await using var ops = await _opsFactory.OpenAsync(conn, ct);
            // Only InvalidOperationException is read as the instance not being found; anything
            // else falls to the outer catch as unreadable state.
            try { instancia = await InstanciaAsync(ops, conn, ct); }
            catch (InvalidOperationException)
            {
                return new ConnectionTestResult(Ok: false, Message: "sql-instance-not-found");
            }

            red = await ops.ReadNetworkStateAsync(instancia.InstanceRegistryKey, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(Ok: false, Message: "instance-state-unreadable")
            {
                Causa = e,
            };
        }

        var faltan = SqlServerCambioTokens.LoQueFalta(red);
        // The final true argument marks this failure as one the install will complete by itself.
        // The suffix lists what is missing, joined with " · ".
        if (faltan.Count > 0)
        {
            return new ConnectionTestResult(Ok: false,
                Message: ConnectionTestTokens.ConDetalle(
                    "sql-network-not-ready", SqlServerCambioTokens.SufijoDeFaltas(faltan)),
                null, true);
        }
        // Without a site there is no endpoint to probe, so a session that passes gates 1 and 2
        // counts as success.
        if (target.SinSitio)
            return new ConnectionTestResult(Ok: true, Message: "session-ok-no-site");

        try
        {
            var thumbprint = await _opsFactory.GetServedThumbprintAsync(
                target.Hostname, target.Port <= 0 ? DefaultPort : target.Port, ct);
            return thumbprint is not null
                ? new ConnectionTestResult(Ok: true, Message: "local-config-and-endpoint-ok")
                : new ConnectionTestResult(Ok: false, Message: "tls-endpoint-no-certificate");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(Ok: false,
                Message: ConnectionTestTokens.Clasificar(e))
            {
                Causa = e,
            };
        }
    }

    private async Task<string?> TryServedAsync(TargetBinding b, CancellationToken ct)
    {
        // Any failure other than cancellation is swallowed and recorded as no served thumbprint.
        try { return await _opsFactory.GetServedThumbprintAsync(b.Hostname, Port(b), ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Lo que el despliegue completó de la red de la instancia, comparando el
    /// estado del respaldo con el actual — ver
    /// <see cref="SqlServerCambioTokens.CambiosEntre"/> —, más el acceso de
    /// lectura a la llave privada.
    /// </summary>
    async Task<IReadOnlyList<string>> IChainCompletionReporter.GetCompletedChainChangesAsync(
        TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var previo = LeerRespaldo(backup).Red;
        var cambios = new List<string>(SqlServerCambioTokens.Vocabulario.Count);
        // A v1 or unknown backup has no earlier network state, so no network change can be
        // reported and no connection is opened.
        if (previo is not null)
        {
            var conn = await ConnAsync(b.SiteName, ct);
            await using var ops = await _opsFactory.OpenAsync(conn, ct);
            var instancia = await InstanciaAsync(ops, conn, ct);
            var actual = await ops.ReadNetworkStateAsync(instancia.InstanceRegistryKey, ct);
            cambios.AddRange(SqlServerCambioTokens.CambiosEntre(previo, actual));
        }

        // This is always reported, because InstallAsync throws before finishing unless the grant
        // succeeded.
        cambios.Add("sqlserver-privatekey-ace-granted");

        return cambios;
    }

    /// <summary>
    /// Formatos conocidos: v2 lleva la huella y el estado de red, v1 solo la
    /// huella; cualquier otro se queda con la huella previa que trae el
    /// respaldo y sin estado de red.
    /// </summary>
    private static (string? Previo, EstadoDeRed? Red) LeerRespaldo(InstallBackup backup)
    {
        var salvado = backup.BackupReference;
        if (salvado.StartsWith(BackupPrefix, StringComparison.Ordinal))
        {
            var campos = salvado[BackupPrefix.Length..].Split(SeparadorDelRespaldo);
            return (Campo(campos, 0), Decodificar(campos));
        }
        if (salvado.StartsWith(BackupPrefixV1, StringComparison.Ordinal))
            return (Campo([salvado[BackupPrefixV1.Length..]], 0), null);
        return (backup.PreviousThumbprint, null);
    }

    private static string? Campo(string[] campos, int i)
        => i < campos.Length && campos[i].Length > 0 && !string.Equals(campos[i], Ninguno, StringComparison.Ordinal)
            ? campos[i]
            : null;
}

/// <summary>
/// Executes SQL Server certificate and network operations against an instance.
/// </summary>
public interface ISqlServerCertOps : IAsyncDisposable
{
    /// <summary>
    /// Resuelve la instancia (clave del registro y servicio) a partir de su
    /// nombre y del identificador guardado en la conexión.
    /// </summary>
    Task<SqlServerInstancia> ResolverInstanciaAsync(string nombreDeInstancia, string? idDeclarado, CancellationToken ct);

    /// <summary>Returns the thumbprint of the imported cert (for later binding).</summary>
    Task<string> ImportPfxAsync(byte[] pfxBytes, string password, CancellationToken ct);

    /// <summary>
    /// Agrega los intermedios de la cadena al almacén de la máquina antes de
    /// importar el certificado hoja.
    /// </summary>
    Task ImportIntermediatesAsync(IReadOnlyList<byte[]> intermedios, CancellationToken ct);

    Task<string?> ReadCertificateThumbprintAsync(string instanceRegistryKey, CancellationToken ct);
    Task WriteCertificateThumbprintAsync(string instanceRegistryKey, string thumbprintLowerHex, CancellationToken ct);

    /// <summary>
    /// Le da a la cuenta del servicio acceso de lectura a la llave privada del
    /// certificado. Devuelve <c>false</c> cuando no se pudo.
    /// </summary>
    Task<bool> TryGrantPrivateKeyReadAsync(string storeThumbprint, string serviceName, CancellationToken ct);

    /// <summary>Reinicia la instancia por el nombre exacto de su servicio.</summary>
    Task RestartServiceAsync(string serviceName, CancellationToken ct);

    /// <summary>
    /// Lee el estado de red de la instancia: protocolo TCP/IP, puerto fijo o
    /// dinámico y apertura en el firewall.
    /// </summary>
    Task<EstadoDeRed> ReadNetworkStateAsync(string instanceRegistryKey, CancellationToken ct);

    /// <summary>Habilita o deshabilita el protocolo TCP/IP de la instancia.</summary>
    Task SetTcpEnabledAsync(string instanceRegistryKey, bool enabled, CancellationToken ct);

    /// <summary>Abre el puerto de la instancia en el firewall del servidor.</summary>
    Task OpenFirewallAsync(int puerto, CancellationToken ct);
}

/// <summary>
/// Ejecuta las operaciones de certificado y red en un SQL Server remoto por
/// medio de un ejecutor remoto; un código de salida distinto de cero lanza
/// <c>InvalidOperationException</c>.
/// </summary>
public sealed class WsManSqlServerCertOps : ISqlServerCertOps
{
    private readonly IRemoteExecutor _executor;
    public WsManSqlServerCertOps(IRemoteExecutor executor) => _executor = executor;

    public Task<SqlServerInstancia> ResolverInstanciaAsync(
        string nombreDeInstancia, string? idDeclarado, CancellationToken ct)
        => SqlServerDescubrimiento.ResolverAsync(_executor, nombreDeInstancia, idDeclarado, ct);

    public async Task ImportIntermediatesAsync(
        IReadOnlyList<byte[]> intermedios, CancellationToken ct)
    {
        // An empty chain skips the remote call altogether.
        if (intermedios.Count == 0) return;
        await CorrerOLanzarAsync(ControlPlane.Core.Security.IntermediosDeWindows.ScriptDePowerShell(intermedios),
            "agregar los intermedios de la cadena", ct);
    }

    public async Task<string> ImportPfxAsync(byte[] pfxBytes, string password, CancellationToken ct)
    {
        var salida = await CorrerOLanzarAsync(
            SqlServerPowerShell.ImportarPfx(pfxBytes, password),
            "importar el certificado en el almacén de la máquina", ct);
        return SqlServerPowerShell.InterpretarHuella(salida);
    }

    public async Task<string?> ReadCertificateThumbprintAsync(
        string instanceRegistryKey, CancellationToken ct)
    {
        var salida = await CorrerOLanzarAsync(
            SqlServerPowerShell.LeerCertificadoDeLaInstancia(instanceRegistryKey),
            "leer qué certificado tiene configurado hoy la instancia", ct);
        return SqlServerPowerShell.InterpretarCertificadoDeLaInstancia(salida);
    }

    public async Task WriteCertificateThumbprintAsync(
        string instanceRegistryKey, string thumbprintLowerHex, CancellationToken ct)
    {
        await CorrerOLanzarAsync(
            SqlServerPowerShell.EscribirCertificadoEnLaInstancia(instanceRegistryKey, thumbprintLowerHex),
            "escribir el certificado de la instancia", ct);
    }

    public async Task<bool> TryGrantPrivateKeyReadAsync(
        string storeThumbprint, string serviceName, CancellationToken ct)
    {
        var salida = await CorrerOLanzarAsync(
            SqlServerPowerShell.OtorgarLecturaDeLaClave(storeThumbprint, serviceName),
            "darle a la cuenta del servicio acceso de lectura a la llave privada del certificado", ct);
        return SqlServerPowerShell.InterpretarAce(salida);
    }

    public async Task RestartServiceAsync(string serviceName, CancellationToken ct)
    {
        await CorrerOLanzarAsync(SqlServerPowerShell.ReiniciarServicio(serviceName),
            "reiniciar el servicio de la instancia de SQL Server", ct);
    }

    public async Task<EstadoDeRed> ReadNetworkStateAsync(string instanceRegistryKey, CancellationToken ct)
    {
        var salida = await CorrerOLanzarAsync(
            SqlServerPowerShell.LeerEstadoDeRed(instanceRegistryKey),
            "leer qué le falta a la instancia para servir TLS a la red", ct);
        return SqlServerPowerShell.InterpretarEstadoDeRed(salida);
    }

    public async Task SetTcpEnabledAsync(string instanceRegistryKey, bool enabled, CancellationToken ct)
    {
        await CorrerOLanzarAsync(
            SqlServerPowerShell.EscribirTcpHabilitado(instanceRegistryKey, enabled),
            enabled ? "habilitar el protocolo TCP/IP de la instancia"
                    : "volver a deshabilitar el protocolo TCP/IP de la instancia", ct);
    }

    public async Task OpenFirewallAsync(int puerto, CancellationToken ct)
    {
        await CorrerOLanzarAsync(SqlServerPowerShell.AbrirFirewall(puerto),
            "abrir el puerto de la instancia en el firewall del servidor", ct);
    }

    /// <summary>
    /// Every remote script goes through here, so any nonzero exit becomes InvalidOperationException
    /// with the step in its message. ResolverInstanciaAsync does not go through here, so its errors
    /// are not covered by this rule.
    /// </summary>
    private async Task<string> CorrerOLanzarAsync(string script, string que, CancellationToken ct)
    {
        var r = await _executor.RunAsync(script, ct);
        if (r.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"No se pudo {que} en el SQL Server remoto (exit {r.ExitCode}).");
        }
        return r.StandardOutput;
    }

    /// <summary>
    /// Disposing the ops disposes the remote executor, so one opened instance serves a single
    /// sequence of calls.
    /// </summary>
    public ValueTask DisposeAsync() => _executor.DisposeAsync();
}

public interface ISqlServerOpsFactory
{
    /// <summary>Opens the operations against the instance of the connection.</summary>
    Task<ISqlServerCertOps> OpenAsync(SqlServerConnection connection, CancellationToken ct);
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
