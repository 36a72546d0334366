using System.Collections.Concurrent;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Agent.Installers.Iis;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Iis;

/// <summary>
/// Installs, verifies, tests and rolls back certificates on IIS HTTPS bindings. It keeps per-site
/// state between BackupAsync, InstallAsync and RollbackAsync in two concurrent maps keyed by the
/// site name. That state lives only in this instance, so a rollback made by another instance sees
/// neither map.
/// </summary>
public sealed class IisTargetInstaller : ITargetInstaller, IRollbackStateVerifier, IConnectionTester, ITargetEndpointEnumerator, ITlsServedByManagedHost
{
    private readonly IIisOpsFactory _ops;
    private readonly IPluginVault _vault;

    /// <summary>
    /// El mensaje de la vuelta atrás que no alcanzó en `InstallAsync`, por sitio. `RollbackAsync` falla con
    /// este texto en vez de repetir una vuelta atrás idéntica.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _sinVolver;

    /// <summary>
    /// La entrada HTTPS que el binding de este nombre tomó al enlazarse en `InstallAsync`. `RollbackAsync` la
    /// vuelve a enlazar cuando el backup no tiene huella y la entrada ya no está como estaba.
    /// </summary>
    private readonly ConcurrentDictionary<string, IisHttpsBinding> _entradaTomada;

    public IisTargetInstaller(IIisOpsFactory opsFactory, IPluginVault vault)
    {
        _ops = opsFactory;
        _vault = vault;
        // Both maps compare site names ordinally, so "Web" and "web" are tracked as different
        // sites, unlike the host comparison used elsewhere in the class.
        _sinVolver = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        _entradaTomada = new ConcurrentDictionary<string, IisHttpsBinding>(StringComparer.Ordinal);
    }

    public string TargetType => "iis";

    public async Task<string?> ManagedHostAddressAsync(TargetBinding binding, CancellationToken ct)
    {
        var connection = await ConnectionAsync(binding, ct);
        return connection.ResolvedExecutionMode == IisExecutionMode.Local
            ? "localhost"
            : ServidorAdministrado.Limpia(connection.ManagementHost);
    }

    /// <summary>
    /// The vault key depends only on the site name, so every binding of one site shares one stored
    /// connection.
    /// </summary>
    public static string VaultKey(string siteName) => "iis-conn:" + siteName;

    /// <summary>
    /// La conexión a IIS guardada para el sitio. Si no hay conexión guardada, sesión local sobre los sitios
    /// de esta máquina.
    /// </summary>
    private async Task<IisConnection> ConnectionAsync(string siteName, CancellationToken ct)
    {
        return IisConnection.FromVaultJson(await ConexionGuardadaAsync(siteName, ct)) ?? new IisConnection();
    }

    /// <summary>
    /// La sesión del destino: la conexión guardada, con la ubicación del sitio del binding.
    /// </summary>
    private async Task<IisConnection> ConnectionAsync(TargetBinding b, CancellationToken ct)
    {
        var guardada = await ConexionGuardadaAsync(b.SiteName, ct);
        // An empty or missing stored connection is replaced by "{}" before the binding's site
        // location is merged in, so the merge always gets a JSON object to work on.
        var conLaDelSitio = UbicacionDelSitio.ConLaDelSitio(guardada is { Length: > 0 } ? guardada : "{}", b);
        return IisConnection.FromVaultJson(conLaDelSitio) ?? new IisConnection();
    }

    /// <summary>
    /// El JSON de conexión guardado en la bóveda, o null si no hay ninguno. `KeyNotFoundException` también
    /// cuenta como que no hay ninguno.
    /// </summary>
    private async Task<string?> ConexionGuardadaAsync(string siteName, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(siteName))
        {
            return null;
        }

        try
        {
            var read = await _vault.Lease.ReadAsync(VaultKey(siteName), ct);
            // A blank stored value counts as no connection, same as a missing key, and the caller
            // falls back to a default local connection.
            return string.IsNullOrWhiteSpace(read) ? null : read;
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }

    private async Task<IIisOps> AbrirAsync(string siteName, CancellationToken ct)
    {
        var connection = await ConnectionAsync(siteName, ct);
        return await _ops.OpenAsync(connection, ct);
    }

    /// <summary>
    /// Abre la sesión del destino y resuelve el nombre del sitio TAL COMO LO VE ESA SESIÓN.
    /// </summary>
    private async Task<(IIisOps Ops, string Sitio)> AbrirAsync(TargetBinding b, CancellationToken ct)
    {
        var connection = await ConnectionAsync(b, ct);
        var ops = await _ops.OpenAsync(connection, ct);
        // The site name is resolved through the connection because the remote session may name the
        // site differently from the binding. Every later IIS call must use this resolved name, not
        // b.SiteName.
        var sitio = connection.SitioDeIis(b.SiteName);
        return (ops, sitio);
    }

    public async Task<IReadOnlyList<EnumeratedTargetEndpoint>> EnumerateEndpointsAsync(
        TargetEndpointQuery query,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var ops = await AbrirAsync(query.SiteName, ct);
        try
        {
            var bindings = await ops.EnumerateHttpsBindingsAsync(ct);
            // When a hostname is given but no HTTPS binding matches both that host and the port,
            // nothing is returned at all, not the other endpoints.
            if (!string.IsNullOrWhiteSpace(query.Hostname) &&
                !bindings.Any(b => b.Port == query.Port &&
                    string.Equals(b.Host, query.Hostname, StringComparison.OrdinalIgnoreCase)))
            {
                return Array.Empty<EnumeratedTargetEndpoint>();
            }

            var seen = new HashSet<(string, int)>(ValueTupleComparer.OrdinalIgnoreCaseOnHost);
            var results = new List<EnumeratedTargetEndpoint>();
            // Bindings with an empty host are skipped, and duplicates of the same host and port,
            // ignoring host case, are listed once with the first one found winning.
            results.AddRange(bindings.Where(b => b.Host.Length > 0 && seen.Add((b.Host, b.Port)))
                .Select(b => new EnumeratedTargetEndpoint(b.SiteName, b.Host, b.Port)));
            return results.AsReadOnly();
        }
        finally
        {
            if (ops is not null)
            {
                await ops.DisposeAsync();
            }
        }
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        // Un backup nuevo abre otro intento de instalación: nada de aquel fallo de vuelta atrás queda pendiente.
        _sinVolver.TryRemove(b.SiteName, out _);
        _entradaTomada.TryRemove(b.SiteName, out _);

        var (ops, sitio) = await AbrirAsync(b, ct);
        await using (ops)
        {
            var storeThumbprint = await ops.GetBoundThumbprintAsync(sitio, b.Hostname, b.Port, ct);
            var fingerprint = storeThumbprint is null ? null : await ops.GetCertificateSha256Async(storeThumbprint, ct);
            // The reference encodes the bound thumbprint, or "none" when nothing was bound, and
            // ReadStoreThumbprint parses it back. For example, "iis-binding-v1:none" means
            // rollback must unbind rather than rebind.
            return new InstallBackup("iis-binding-v1:" + (storeThumbprint ?? "none"), fingerprint, false);
        }
    }

    public async Task InstallAsync(
        TargetBinding b,
        CertificateMaterial material,
        IReadOnlySet<string> sitiosAdoptados,
        CancellationToken ct)
    {
        var (ops, sitio) = await AbrirAsync(b, ct);
        await using (ops)
        {
            // El producto no crea sitios: crear uno implica grupo de aplicaciones y ruta física.
            if (!await ops.SiteExistsAsync(sitio, ct))
            {
                throw new TargetOperationFailedException(
                    "iis-site-does-not-exist",
                    $"El sitio '{sitio}' no existe en este IIS, y el producto no crea sitios: crear uno pide un grupo de " +
                    "aplicaciones y una ruta física que sólo vos podés decidir. Creá el sitio en el servidor y reintentá. " +
                    "No se importó ningún certificado ni se tocó nada.");
            }

            // El mapa de los bindings HTTPS ANTES: si enlazar cambiara el certificado de cualquier otro binding,
            // el producto lo deshace.
            var antes = await ops.EnumerateHttpsBindingsAsync(ct);

            // Con SNI el binding es puerto + nombre; una dirección IP no se puede aislar con SNI, así que se
            // rechaza antes de tocar nada.
            var sni = BindingsDeIis.ConSni(antes, sitio, b.Hostname, b.Port);
            // These rejections run before any import, so a refusal leaves both the certificate
            // store and the bindings untouched.
            if (sni && IPAddress.TryParse(b.Hostname, out _))
            {
                throw new TargetOperationFailedException(
                    "iis-shared-binding",
                    $"El binding de '{b.Hostname}:{b.Port}' comparte dirección y puerto con otros nombres sin SNI, y una " +
                    "dirección IP no se puede aislar con SNI. No se importó ningún certificado ni se tocó nada.");
            }

            // Un vecino sin SNI que comparte el certificado: http.sys le sirve el mismo, así que no se toca nada.
            var vecinoSinSni = BindingsDeIis.ElVecinoQueComparte(antes, sitio, b.Hostname, b.Port);
            if (vecinoSinSni is not null)
            {
                throw new TargetOperationFailedException(
                    "iis-neighbor-binding-without-sni",
                    $"El binding de '{b.Hostname}:{b.Port}' del sitio '{sitio}' no pide SNI y comparte el certificado con el " +
                    $"binding de '{vecinoSinSni.Host}' del sitio '{vecinoSinSni.SiteName}', que tampoco lo pide: http.sys sirve uno " +
                    $"solo para los dos, y enlazar el de este nombre le cambiaría el certificado a ese binding o lo dejaría " +
                    $"sin ninguno. Orbit no cambia bindings ajenos. Activá «Requerir indicación de nombre de servidor» (SNI) " +
                    $"en el binding de '{vecinoSinSni.Host}' en IIS, con su certificado, y cada nombre queda con el suyo; " +
                    "después reintentá. No se importó ningún certificado ni se tocó nada.");
            }

            // La clave privada se lee de la bóveda.
            var privateKeyPem = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);

            using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, privateKeyPem);
            byte[] pfx = cert.Export(X509ContentType.Pfx, password: string.Empty);
            // Los intermedios de la cadena se importan antes que la hoja.
            await ops.ImportIntermediatesAsync(ArmadorDeCadena.EslabonesQueSeSirven(material.CertificatePem, material.ChainPem, DateTimeOffset.UtcNow), ct);
            var thumbprint = await ops.ImportPfxAsync(pfx, password: string.Empty, ct);
            // La entrada que ESTE binding toma ANTES de enlazarse: si el binding propio no queda, es la que hay
            // que volver a enlazar.
            var tomada = BindingsDeIis.LaEntradaQueToma(antes, sitio, b.Hostname, b.Port, sni);
            // The taken entry is recorded before BindAsync, so RollbackAsync can restore it even
            // if binding or the later checks throw.
            if (tomada is not null)
            {
                _entradaTomada[b.SiteName] = tomada;
            }

            await ops.BindAsync(sitio, b.Hostname, b.Port, thumbprint, sni, ct);

            // Si enlazar cambió el certificado de OTRO binding, se vuelve atrás.
            var despues = await ops.EnumerateHttpsBindingsAsync(ct);
            var cambio = BindingsDeIis.ElQueCambio(antes, despues, sitio, b.Hostname, b.Port, sni);
            if (cambio is not null)
            {
                var queCambio =
                    $"Después de enlazar '{b.Hostname}:{b.Port}', el binding de '{cambio.Host}' del sitio " +
                    $"'{cambio.SiteName}' quedó con otro certificado del que tenía.";
                var (sinEste, causa) = await VolverAtrasAsync(ops, antes, despues, sitio, b, sni);
                if (sinEste is null)
                {
                    // Se recompuso este binding y los del puerto que habían cambiado.
                    throw new TargetOperationFailedException(
                        "iis-other-binding-changed",
                        $"{queCambio} Se dejaron como estaban el binding de este nombre y los del puerto que habían " +
                        $"cambiado; el certificado nuevo quedó en el almacén sin enlazar.");
                }

                var mensaje =
                    $"{queCambio} La vuelta atrás no alcanzó: el binding de '{sinEste.Host}' del sitio " +
                    $"'{sinEste.SiteName}' no quedó como estaba. Revisá en IIS los bindings HTTPS del puerto {b.Port}.";
                // The message is stored so that a later RollbackAsync reports it instead of
                // repeating the same rollback.
                _sinVolver[b.SiteName] = mensaje;
                throw new TargetOperationFailedException("iis-other-binding-not-restored", mensaje, causa);
            }
        }
    }

    /// <summary>
    /// La vuelta atrás de <see cref="InstallAsync"/>. Devuelve el binding que no quedó como estaba — o null si
    /// quedó — y lo que impidió completarla, si algo lo impidió.
    /// </summary>
    private static async Task<(IisHttpsBinding? SinEste, Exception? Causa)> VolverAtrasAsync(
        IIisOps ops, IReadOnlyList<IisHttpsBinding> antes, IReadOnlyList<IisHttpsBinding> despues,
        string sitio, TargetBinding b, bool sni)
    {
        // This stands for this binding when the real outcome cannot be read back; it carries no
        // thumbprint.
        var sinLeer = new IisHttpsBinding(sitio, b.Hostname, b.Port, false, null, null);
        Exception? causa = null;
        try
        {
            // El propio y los que cambiaron se recomponen como estaban.
            var propio = BindingsDeIis.ElPropio(antes, sitio, b.Hostname, b.Port);
            if (propio is null)
            {
                // Rollback steps use CancellationToken.None so that cancellation cannot stop a
                // restore halfway.
                await ops.UnbindAsync(sitio, b.Hostname, b.Port, CancellationToken.None);
                // La entrada que ESTE binding tomó al enlazarse.
                var tomada = BindingsDeIis.LaEntradaQueToma(antes, sitio, b.Hostname, b.Port, sni);
                if (tomada is not null)
                {
                    // The taken entry is rebound without SNI.
                    await ops.BindAsync(tomada.SiteName, tomada.Host, tomada.Port, tomada.Huella, false, CancellationToken.None);
                }
            }
            else if (BindingsDeIis.SePuedeVolverAEnlazar(propio))
            {
                await ops.BindAsync(sitio, b.Hostname, b.Port, propio.Huella, propio.Sni, CancellationToken.None);
            }

            // Each changed binding is restored only if SePuedeVolverAEnlazar allows it; any others
            // are left as they are and show up in the re-read below.
            foreach (var (recompuesto, _) in BindingsDeIis.LosQueCambiaron(antes, despues, sitio, b.Hostname, b.Port, sni))
            {
                if (BindingsDeIis.SePuedeVolverAEnlazar(recompuesto))
                {
                    await ops.BindAsync(
                        recompuesto.SiteName, recompuesto.Host, recompuesto.Port, recompuesto.Huella, recompuesto.Sni, CancellationToken.None);
                }
            }
        }
        catch (Exception ex)
        {
            causa = ex;
        }

        // Se vuelve a leer cuál quedó realmente, y con eso se decide el final: si la recomposición alcanzó, no
        // hay error; si no, se comunica el binding que no volvió o, si hubo una causa, el propio.
        try
        {
            // The outcome is decided from a fresh read rather than from which steps succeeded. An
            // exception with nothing left unrestored still reports this binding. A failed re-read
            // reports this binding and keeps the first cause.
            var quedaron = await ops.EnumerateHttpsBindingsAsync(CancellationToken.None);
            return (BindingsDeIis.ElQueNoVolvio(antes, quedaron, sitio, b.Hostname, b.Port, sni)
                ?? (causa is null ? null : sinLeer), causa);
        }
        catch (Exception relectura)
        {
            return (sinLeer, causa ?? relectura);
        }
    }

    /// <summary>
    /// There is nothing to reload, so this always completes at once.
    /// </summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            var conexion = await ConnectionAsync(
                new TargetBinding(null, TargetType, target.SiteName, target.Hostname, target.Port) { Site = target.Site },
                ct);

            // El sitio con el que se prueba es el que nombra ESTA conexión.
            var sitio = conexion.SitioDeIis(target.SiteName);
            var ops = await _ops.OpenAsync(conexion, ct);
            await using (ops)
            {
                // With no site, the test passes when the site exists or when the connection names
                // no IIS site.
                if (target.SinSitio)
                {
                    var existeElSitio = await ops.SiteExistsAsync(sitio, ct);
                    return existeElSitio || string.IsNullOrWhiteSpace(conexion.IisSite)
                        ? new ConnectionTestResult(true, "session-ok-no-site")
                        : new ConnectionTestResult(false, ConnectionTestTokens.SitioInexistenteCon(sitio));
                }

                var binding = await ops.GetBoundThumbprintAsync(sitio, target.Hostname, target.Port, ct);
                if (binding is null)
                {
                    var existeElSitio = await ops.SiteExistsAsync(sitio, ct);
                    return existeElSitio
                        // La sesión corre y el sitio existe, pero el binding HTTPS todavía no está.
                        ? new ConnectionTestResult(true, "management-ok-no-https-binding")
                        : new ConnectionTestResult(false, ConnectionTestTokens.SitioInexistenteCon(sitio));
                }

                // The served certificate is probed through the factory by hostname and port, not
                // through the opened session.
                var served = await _ops.GetServedThumbprintAsync(target.Hostname, target.Port, ct);
                return served is null
                    ? new ConnectionTestResult(false, "tls-endpoint-no-certificate")
                    : new ConnectionTestResult(true, "local-config-and-endpoint-ok");
            }
        }
        catch (WsManCertificateMismatchException ex)
        {
            return new ConnectionTestResult(false, "winrm-thumbprint-mismatch") { Causa = ex };
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            return new ConnectionTestResult(false, "tls-endpoint-timeout") { Causa = ex };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(ex)) { Causa = ex };
        }
    }

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var served = await _ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
            if (served is null)
            {
                return new VerifyResult(false, null, "tls-endpoint-no-certificate", null);
            }

            // The served value is compared to the expected SHA-256 thumbprint, ignoring case.
            var ok = string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(ok, served, ok ? null : TlsProbeTokens.HuellaDistintaCon(served), null);
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
            or AuthenticationException or TimeoutException or OperationCanceledException)
        {
            return new VerifyResult(false, null, TlsProbeTokens.Clasificar(ex), null);
        }
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // Si la vuelta atrás de la instalación no alcanzó, se informa lo que quedó en vez de repetirla.
        if (_sinVolver.TryRemove(b.SiteName, out var noVolvio))
        {
            throw new TargetOperationFailedException("iis-other-binding-not-restored", "El rollback no tocó los bindings. " + noVolvio);
        }

        var (ops, sitio) = await AbrirAsync(b, ct);
        await using (ops)
        {
                var storeThumbprint = ReadStoreThumbprint(backup);
                if (storeThumbprint is null)
                {
                    // La instalación creó este binding; la vuelta atrás lo vuelve a quitar y, si el enlace había
                    // tomado la entrada de otro binding, se la devuelve.
                    await ops.UnbindAsync(sitio, b.Hostname, b.Port, ct);
                    // The taken entry is rebound only when the current bindings show it changed,
                    // so a restore that already happened is not repeated.
                    if (_entradaTomada.TryGetValue(b.SiteName, out var tomada)
                        && !BindingsDeIis.EstaComoEstaba(await ops.EnumerateHttpsBindingsAsync(ct), tomada))
                    {
                        await ops.BindAsync(
                            tomada.SiteName, tomada.Host, tomada.Port, tomada.Huella, false, ct);
                    }
                }
                else
                {
                    var bound = await ops.GetBoundThumbprintAsync(sitio, b.Hostname, b.Port, ct);
                    if (!string.Equals(bound, storeThumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        var antes = await ops.EnumerateHttpsBindingsAsync(ct);
                        // The restore uses SNI only if the binding had SNI and no neighbour
                        // without SNI shares its certificate.
                        var nadieLaTomo = BindingsDeIis.ConSni(antes, sitio, b.Hostname, b.Port)
                            && BindingsDeIis.ElVecinoQueComparte(antes, sitio, b.Hostname, b.Port) is null;
                        await ops.BindAsync(sitio, b.Hostname, b.Port, storeThumbprint, nadieLaTomo, ct);
                    }
                }

            }
    }

    public async Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var (ops, sitio) = await AbrirAsync(b, ct);
        await using (ops)
        {
            var bound = await ops.GetBoundThumbprintAsync(sitio, b.Hostname, b.Port, ct);
            var storeThumbprint = ReadStoreThumbprint(backup);
            if (!string.Equals(bound, storeThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // When the backup had a thumbprint, or no entry was taken, a matching thumbprint is
            // enough. The taken entry is checked only when the install created the binding.
            if (storeThumbprint is not null || !_entradaTomada.TryGetValue(b.SiteName, out var tomada))
            {
                return true;
            }

            // Sin huella en el backup, la entrada que el binding había tomado tiene que estar como estaba.
            return BindingsDeIis.EstaComoEstaba(await ops.EnumerateHttpsBindingsAsync(ct), tomada);
        }
    }

    private static string? ReadStoreThumbprint(InstallBackup backup)
    {
        // A reference without the prefix falls back to the backup's PreviousThumbprint.
        if (!backup.BackupReference.StartsWith("iis-binding-v1:", StringComparison.Ordinal))
        {
            return backup.PreviousThumbprint;
        }

        var value = backup.BackupReference["iis-binding-v1:".Length..];
        // The literal "none" means nothing was bound. Any other suffix is returned as the
        // thumbprint.
        return string.Equals(value, "none", StringComparison.Ordinal) ? null : value;
    }

    private sealed class ValueTupleComparer : IEqualityComparer<(string Host, int Port)>
    {
        public static readonly ValueTupleComparer OrdinalIgnoreCaseOnHost = new();

        public bool Equals((string Host, int Port) x, (string Host, int Port) y) =>
            x.Port == y.Port && string.Equals(x.Host, y.Host, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The host hash ignores case so that it stays consistent with Equals.
        /// </summary>
        public int GetHashCode((string Host, int Port) obj) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Host), obj.Port);
    }
}
