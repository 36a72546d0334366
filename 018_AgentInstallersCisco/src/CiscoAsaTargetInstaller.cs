using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cisco;

/// <summary>
/// Target installer for Cisco ASA (appliance): the certificate
/// is imported as a PKCS#12 into a trustpoint and attached to the TLS
/// listening interface, then the running config is written to startup-config.
///
/// Backup = the thumbprint of the certificate currently served;
/// rollback = re-attaching the previous trustpoint. A first deployment has
/// nothing to restore.
/// </summary>
public sealed class CiscoAsaTargetInstaller : ITargetInstaller, IConnectionTester, IPresupuestoDelDespliegue
{
    private const string Producto = "Cisco ASA";

    private ICiscoSshClient _client;

    private IPluginVault _vault;

    // Attachment replaced per site, for rollback:
    // the trustpoint that was attached to the interface and that interface,
    // so rollback can put it back. Lost across processes.
    private readonly ConcurrentDictionary<string, (string Trustpoint, string Interface)> _atados;

    // Lo que el aparato servía cuando el backup se tomó, por sitio: ayuda a
    // elegir del par cuando los dos trustpoints existen. Se pierde entre
    // procesos.
    private readonly ConcurrentDictionary<string, string> _servido;

    public CiscoAsaTargetInstaller(ICiscoSshClient client, IPluginVault vault)
    {
        _client = client;
        _vault = vault;
        // Site names are matched case-sensitively.
        _atados = new(StringComparer.Ordinal);
        _servido = new(StringComparer.Ordinal);
    }

    public string TargetType => "Cisco-ASA";

    public TimeSpan PresupuestoDelDespliegue => CiscoDestino.Presupuesto;

    private async Task<CiscoConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        string json = await _vault.Lease.ReadAsync($"cisco-conn:{siteName}", ct);

        // A JSON null literal deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<CiscoConnection>(json, JsonOpts)
            ?? throw new InvalidOperationException("Conexión Cisco ASA inválida en el vault.");
    }

    /// <summary>
    /// Lo que hace falta para operar el destino: la conexión, el trustpoint,
    /// la interfaz TLS, el trustpoint que está atado a ella, y las
    /// asociaciones del aparato.
    /// </summary>
    private async Task<Destino> DestinoAsync(TargetBinding b, CancellationToken ct)
    {
        CiscoConnection conn = await ConnAsync(b.SiteName, ct);

        // Lo configurado; si no hay, el trustpoint que la interfaz ya sirve;
        // y si tampoco, el nombre que Orbit se deriva del sitio.
        string configurado = CiscoDestino.Trustpoint(conn.TrustpointName, Producto);

        IReadOnlyList<(string Trustpoint, string Interface)> asociaciones =
            await LeerAsync(() => _client.AsociacionesAsync(conn, ct), "la lectura de las asociaciones ssl trust-point");

        string interfaz = await ResolverInterfazAsync(conn, asociaciones, ct);

        // FirstOrDefault on a value tuple yields (null, null) when no association names this
        // interface, so Atado is null rather than an exception being thrown.
        string? atado = asociaciones
            .FirstOrDefault(a => string.Equals(a.Interface, interfaz, StringComparison.Ordinal))
            .Trustpoint;

        string trustpoint = configurado ?? atado
            ?? CiscoDestino.NombreDerivado(b.SiteName);

        return new Destino(conn, trustpoint, interfaz, atado, asociaciones);
    }

    /// <summary>
    /// La interfaz TLS: la que el destino declara, si el aparato la tiene; si
    /// no declara ninguna, la única que tenga un certificado atado. Con varias
    /// o con ninguna no se adivina.
    /// </summary>
    private async Task<string> ResolverInterfazAsync(
        CiscoConnection conn,
        IReadOnlyList<(string Trustpoint, string Interface)> asociaciones, CancellationToken ct)
    {
        IReadOnlyList<string> existentes =
            await LeerAsync(() => _client.ListarInterfacesAsync(conn, ct), "la lectura de las interfaces (show nameif)");

        // The declared name is trimmed and matched case-sensitively against show nameif. A
        // mismatch throws before anything is changed.
        if (!string.IsNullOrWhiteSpace(conn.TlsInterface))
        {
            string declarada = conn.TlsInterface.Trim();

            if (existentes.Contains(declarada, StringComparer.Ordinal))
            {
                return declarada;
            }

            throw new TargetOperationFailedException(
                "cisco-interface-not-found",
                $"Este Cisco ASA no tiene ninguna interfaz llamada '{declarada}'. {LasQueTiene(existentes)} " +
                "Corregí la interfaz TLS en el destino y reintentá. No se tocó nada.");
        }

        // Distinct counts an interface listed in several associations once. Exactly one attached
        // interface is taken; zero or more than one throws.
        List<string> atadas = asociaciones.Select(a => a.Interface).Distinct(StringComparer.Ordinal).ToList();

        if (atadas.Count == 1)
        {
            return atadas[0];
        }

        throw new TargetOperationFailedException(
            "cisco-no-tls-interface",
            atadas.Count == 0
                ? $"Este Cisco ASA no tiene ninguna interfaz con un certificado atado, así que Orbit no puede deducir por cuál se sirve éste. {LasQueTiene(existentes)} Escribí la interfaz TLS en el destino y reintentá. No se tocó nada."
                : $"Este Cisco ASA sirve certificados por {atadas.Count} interfaces ({Enumerar(atadas)}) y el destino no dice " +
                  "por cuál va éste. Escribí la interfaz TLS en el destino y reintentá. No se tocó nada.");
    }

    private static string Enumerar(IEnumerable<string> xs) => string.Join(", ", xs);

    private static string LasQueTiene(IReadOnlyList<string> existentes) => existentes.Count == 0
        ? "Orbit no pudo leer ninguna interfaz con nombre en la salida de show nameif."
        : $"Las que tiene son: {Enumerar(existentes)}.";

    /// <summary>
    /// Una lectura agrega sólo qué dato era; el fallo del aparato viaja con
    /// su diagnóstico.
    /// </summary>
    private static async Task<T> LeerAsync<T>(Func<Task<T>> leer, string que)
    {
        // Only a rejected command gets the context of what was being read. Transport errors and
        // cancellation propagate unchanged.
        try
        {
            return await leer();
        }
        catch (CiscoComandoRechazadoException e)
        {
            throw e.ComoFallo(Producto, que);
        }
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        // Clears any rollback state left by an earlier run, so a rollback after this backup can
        // only re-attach a trustpoint replaced by the install that follows it.
        _atados.TryRemove(b.SiteName, out _);

        // El respaldo es la huella del certificado que el aparato sirve.
        string? huella = await ControlPlane.Core.Security.ServedCertificateProbe.HuellaParaElRespaldoAsync(
            () => _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct));

        // Overwritten on every backup. ElegirDelParAsync reads it only when both trustpoints of
        // the pair exist, to tell which one the appliance was serving.
        _servido[b.SiteName] = huella;

        return new InstallBackup("cisco-asa", huella, false);
    }

    public async Task InstallAsync(
        TargetBinding b, CertificateMaterial material, IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
    {
        // Runs before the vault or appliance is read, so this rejection changes nothing.
        CiscoDestino.ExigirQueLaClaveQuepa(material.CertificatePem, Producto);

        Destino d = await DestinoAsync(b, ct);
        CiscoConnection conn = d.Conn;

        // Qué trustpoint recibe el certificado, y cuál deja de servir la
        // interfaz (si hay que destacar alguno).
        (string trustpoint, string? viejo, bool? existeElNuevo) =
            await ElegirDelParAsync(d, b.SiteName, ct);

        string keyPem = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);

        // Las CA intermedias no entran al trustpoint de la hoja: cada una va a
        // su trustpoint de CA.
        CiscoCadena cadena = CiscoCadena.De(
            material.CertificatePem, material.ChainPem, DateTimeOffset.UtcNow);

        // Runs before any delete, create or import, so a name collision aborts with the appliance
        // untouched.
        ExigirQueLosDeCaNoEstenEnServicio(d, trustpoint, cadena);

        // Un trustpoint de Orbit que no está atado a esta interfaz ni lo sirve
        // otra es resto de un despliegue anterior: se borra antes del import.
        bool deOrbitSinServir = CiscoDestino.EsDeOrbit(trustpoint)
            && !string.Equals(trustpoint, d.Atado, StringComparison.Ordinal)
            && !d.LoSirveOtraInterfaz(trustpoint);

        // ElegirDelParAsync returns null here when it did not consult the appliance. Only then is
        // existence queried, so the trustpoint is never checked twice.
        bool existe = existeElNuevo ?? await LeerAsync(() => _client.TrustpointExistsAsync(conn, trustpoint, ct),
            $"la consulta del trustpoint '{trustpoint}'");

        if (existe && deOrbitSinServir)
        {
            try
            {
                await _client.BorrarTrustpointAsync(conn, trustpoint, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException and not TargetOperationFailedException)
            {
                throw new TargetOperationFailedException(
                    "cisco-command-rejected",
                    $"El trustpoint '{trustpoint}' de Orbit quedó de un despliegue anterior y el Cisco ASA no dejó " +
                    $"borrarlo antes del import. La interfaz '{d.Interfaz}' sigue sirviendo lo que tenía. Detalle del " +
                    $"aparato: {e.Message}", e);
            }

            // The trustpoint is gone now, so it is recreated below, and loCreoOrbit makes the
            // import-failure message report it as left empty.
            existe = false;
        }

        // El par de llaves es de Orbit como el trustpoint que lo nombra: con él
        // en el aparato, un import nuevo ahí no entra ("a pair already exists").
        if (deOrbitSinServir)
        {
            // This runs whether or not the trustpoint existed. A key pair under this name is
            // removed even when its trustpoint was absent.
            try
            {
                await _client.BorrarLlavesAsync(conn, trustpoint, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException and not TargetOperationFailedException)
            {
                throw new TargetOperationFailedException(
                    "cisco-command-rejected",
                    $"El par de llaves '{trustpoint}' de Orbit quedó de un despliegue anterior y el Cisco ASA no dejó " +
                    $"borrarlo antes del import: con ese par en el aparato, el import en '{trustpoint}' no entra. La " +
                    $"interfaz '{d.Interfaz}' sigue sirviendo lo que tenía. Detalle del aparato: {e.Message}", e);
            }
        }

        // La lista se pide recién cuando algo va a necesitarla.
        IReadOnlyList<string> trustpoints = cadena.DeArriba.Count > 0 || viejo is not null
            ? await LeerAsync(() => _client.TrustpointsAsync(conn, ct), "la lista de los trustpoints")
            : Array.Empty<string>();

        // Una corrida anterior pudo fallar a la mitad y dejar trustpoints de CA
        // con una intermedia vieja cargada: se borran y se rehacen.
        await CargarLasCasAsync(d, trustpoint, cadena, trustpoints, ct);

        bool loCreoOrbit = !existe;

        if (loCreoOrbit)
        {
            try
            {
                await _client.CrearTrustpointAsync(conn, trustpoint, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException and not TargetOperationFailedException)
            {
                throw new TargetOperationFailedException(
                    "cisco-command-rejected",
                    $"El Cisco ASA rechazó la creación del trustpoint '{trustpoint}'. Detalle del aparato: {e.Message}", e);
            }
        }

        // Auxiliar de importación efímera, no el destino (no se persiste y la
        // transferencia va cifrada sobre SSH).
        string pkcs12Password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        // Only the issuing CA travels inside the PKCS#12. The other intermediates were loaded into
        // CA trustpoints by CargarLasCasAsync.
        byte[] pkcs12 = CiscoPkcs12.Armar(
            material.CertificatePem, keyPem, cadena.Emisora, pkcs12Password, OrdenPkcs12.HojaPrimero);

        string certificadoB64 = Convert.ToBase64String(pkcs12);

        try
        {
            await _client.ImportPkcs12Async(conn, trustpoint, certificadoB64, pkcs12Password, deOrbitSinServir, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException and not TargetOperationFailedException)
        {
            // Lo que queda en el aparato se dice para la corrida siguiente.
            string pista = loCreoOrbit ? $" Orbit había creado el trustpoint '{trustpoint}' para este despliegue y " +
                $"quedó VACÍO en el aparato: el próximo reintento lo reusa, o borralo a mano si abandonás este destino." : "";

            // The CA trustpoints were loaded before the import, so they remain whether or not the
            // import succeeds.
            if (cadena.DeArriba.Count > 0)
            {
                pista += $" Las intermedias quedaron cargadas en los trustpoints de CA de '{trustpoint}' " +
                    $"('{CiscoDestino.NombreDeLaCa(trustpoint, 1)}'…): el reintento los borra y los rehace.";
            }

            throw new TargetOperationFailedException(
                "cisco-command-rejected",
                $"El Cisco ASA rechazó la importación en el trustpoint '{trustpoint}'. Detalle del aparato: {e.Message}{pista}", e);
        }

        // Se ata a la interfaz sólo si no es el que ya sirve; el anterior se
        // recuerda para el rollback.
        if (!string.Equals(trustpoint, d.Atado, StringComparison.Ordinal))
        {
            try
            {
                await _client.AsociarAsync(conn, trustpoint, d.Interfaz, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException and not TargetOperationFailedException)
            {
                throw new TargetOperationFailedException(
                    "cisco-command-rejected",
                    $"El certificado quedó importado en el trustpoint '{trustpoint}', pero el Cisco ASA rechazó " +
                    $"atarlo a la interfaz '{d.Interfaz}': hasta que se ate, el aparato sigue sirviendo el " +
                    $"anterior. Detalle del aparato: {e.Message}", e);
            }

            // With nothing previously attached, as on a first deployment, no entry is written and
            // RollbackAsync returns without doing anything.
            if (d.Atado is { } previo)
            {
                _atados[b.SiteName] = (previo, d.Interfaz);
            }
        }

        // The old trustpoint is deleted only after this save succeeds. If saving fails, the
        // previous trustpoint is still on the appliance for RollbackAsync to re-attach.
        try
        {
            await _client.SaveConfigAsync(conn, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException and not TargetOperationFailedException)
        {
            // Sin copy running-config startup-config el aparato sirve el vigente
            // y pierde esto en el próximo reinicio.
            throw new TargetOperationFailedException(
                "cisco-config-save-failed",
                $"El certificado quedó importado en el trustpoint '{trustpoint}', pero la configuración no se " +
                $"pudo guardar: sin guardar, el aparato la pierde en el próximo reinicio. Guardá la " +
                $"configuración a mano o revisá los permisos de la cuenta. Detalle: {e.Message}", e);
        }

        // Con el servicio ya arriba, el viejo se borra si ninguna otra interfaz
        // lo sirve y el rollback no lo necesita; si el aparato lo niega, queda.
        if (viejo is not null && !d.LoSirveOtraInterfaz(viejo)
            && !(_atados.TryGetValue(b.SiteName, out var paraElRollback)
                && string.Equals(paraElRollback.Trustpoint, viejo, StringComparison.Ordinal)))
        {
            // CA trustpoints that some interface serves are filtered out. BorrarElViejoAsync
            // swallows its failures, so cleanup never fails an install that already saved.
            await BorrarElViejoAsync(conn, viejo, DeCaSinAtar(d, CiscoDestino.CasDe(trustpoints, viejo)), ct);
        }
    }

    /// <summary>
    /// Ningún trustpoint de CA de esta corrida puede llamarse como uno que
    /// alguna interfaz sirve: Orbit no escribe en un trustpoint en servicio.
    /// </summary>
    private static void ExigirQueLosDeCaNoEstenEnServicio(
        Destino d, string trustpoint, CiscoCadena cadena)
    {
        // Numbering starts at 1, matching the i + 1 that CargarLasCasAsync uses, so both check the
        // same CA trustpoint names.
        for (int i = 1; i <= cadena.DeArriba.Count; i++)
        {
            string nombre = CiscoDestino.NombreDeLaCa(trustpoint, i);
            (string Trustpoint, string Interface) usa = d.Asociaciones
                .FirstOrDefault(a => string.Equals(a.Trustpoint, nombre, StringComparison.Ordinal));

            // No match yields the default tuple, whose Trustpoint is null.
            if (usa.Trustpoint is not null)
            {
                throw new TargetOperationFailedException(
                    "cisco-ca-trustpoint-in-use",
                    $"Orbit carga la intermedia {i} de la cadena de '{trustpoint}' en el trustpoint de CA '{nombre}', y ése es " +
                    $"un trustpoint que la interfaz '{usa.Interface}' sirve: es el de otro destino cuyo nombre se cruza con " +
                    "éste. Orbit no escribe en un trustpoint en servicio. Poné en uno de los dos destinos un trustpoint con otro " +
                    "nombre y reintentá. No se tocó nada.");
            }
        }
    }

    /// <summary>
    /// De los trustpoints de CA dados, los que ninguna interfaz sirve.
    /// </summary>
    private static IReadOnlyList<string> DeCaSinAtar(Destino d, IReadOnlyList<string> cas)
        => cas.Where(c => d.Asociaciones.All(
                a => !string.Equals(a.Trustpoint, c, StringComparison.Ordinal)))
            .ToList();

    private async Task CargarLasCasAsync(
        Destino d, string trustpoint, CiscoCadena cadena, IReadOnlyList<string> trustpoints, CancellationToken ct)
    {
        // Primero se borran los trustpoints de CA de una corrida anterior que
        // ninguna interfaz sirve.
        foreach (string sobrante in DeCaSinAtar(d, CiscoDestino.CasDe(trustpoints, trustpoint)))
        {
            try
            {
                await _client.BorrarTrustpointAsync(d.Conn, sobrante, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException and not TargetOperationFailedException)
            {
                throw new TargetOperationFailedException(
                    "cisco-command-rejected",
                    $"El trustpoint de CA '{sobrante}' de Orbit quedó de un despliegue anterior y el Cisco ASA no dejó " +
                    $"borrarlo antes de cargar la cadena. La interfaz '{d.Interfaz}' sigue sirviendo lo que tenía. " +
                    $"Detalle del aparato: {e.Message}", e);
            }
        }

        // DeArriba[0] goes to CA trustpoint 1, and so on. The stale ones were deleted above, so
        // each name holds only this chain's intermediate.
        for (int i = 0; i < cadena.DeArriba.Count; i++)
        {
            string nombre = CiscoDestino.NombreDeLaCa(trustpoint, i + 1);

            try
            {
                await _client.AutenticarCaAsync(d.Conn, nombre, cadena.DeArriba[i], ct);
            }
            catch (Exception e) when (e is not OperationCanceledException and not TargetOperationFailedException)
            {
                throw new TargetOperationFailedException(
                    "cisco-command-rejected",
                    $"El Cisco ASA no aceptó la intermedia {i + 1} de la cadena en el trustpoint de CA '{nombre}'. No se " +
                    $"importó el certificado: la interfaz '{d.Interfaz}' sigue sirviendo lo que tenía, y el reintento " +
                    $"borra y rehace los trustpoints de CA de Orbit. Detalle del aparato: {e.Message}", e);
            }
        }
    }

    /// <summary>
    /// El par de trustpoints del despliegue: el que recibe el certificado y, si
    /// hay que destacar uno del servicio, el viejo. La regla vive en
    /// <see cref="CiscoDestino.DelPar"/>; aquí sólo se le da lo que hay en el
    /// aparato cuando hace falta mirarlo. El tercer valor dice si el elegido
    /// existe, cuando se consultó.
    /// </summary>
    private async Task<(string Trustpoint, string? Viejo, bool? ExisteElDelRegistro)> ElegirDelParAsync(
        Destino d, string sitio, CancellationToken ct)
    {
        // Used only in the messages CiscoDestino.DelPar builds.
        string servicio = $"la interfaz '{d.Interfaz}'";

        // Sin necesidad de mirar el par, la regla decide sin preguntarle nada
        // al aparato.
        if (!CiscoDestino.HayQueMirarElPar(d.Trustpoint, d.Atado))
        {
            (string elegido, string? aDestacar) = CiscoDestino.DelPar(d.Trustpoint, d.Atado, null, Producto, servicio);
            return (elegido, aDestacar, null);
        }

        string otro = CiscoDestino.ElOtroDelPar(d.Trustpoint);

        bool existeElElegido = await ExisteAsync(d.Conn, d.Trustpoint, ct);
        bool existeElOtro = await ExisteAsync(d.Conn, otro, ct);

        // Thumbprints are read only when both trustpoints exist. _servido has no entry when no
        // backup ran in this process, and ConLoServido then decides without it.
        string? delRegistro = existeElElegido && existeElOtro
            ? CiscoDestino.ConLoServido(
                _servido.GetValueOrDefault(sitio), d.Trustpoint, await HuellasAsync(d.Conn, d.Trustpoint, ct),
                otro, await HuellasAsync(d.Conn, otro, ct))
            : null;

        (string trustpoint, string? viejo) = CiscoDestino.DelPar(
            d.Trustpoint, d.Atado, new CiscoDestino.ElParEnElAparato(existeElElegido, existeElOtro, delRegistro), Producto, servicio);

        // Reports existence for whichever trustpoint was chosen, so InstallAsync can skip its own
        // query.
        return (trustpoint, viejo, string.Equals(trustpoint, d.Trustpoint, StringComparison.Ordinal) ? existeElElegido : existeElOtro);
    }

    private Task<bool> ExisteAsync(CiscoConnection conn, string trustpoint, CancellationToken ct)
        => LeerAsync(() => _client.TrustpointExistsAsync(conn, trustpoint, ct),
            $"la consulta del trustpoint '{trustpoint}'");

    private async Task<IReadOnlyList<string>> HuellasAsync(CiscoConnection conn, string trustpoint, CancellationToken ct)
    {
        try
        {
            return await _client.HuellasDelTrustpointAsync(conn, trustpoint, ct);
        }
        catch (CiscoComandoRechazadoException)
        {
            // A rejected read counts as a trustpoint with no thumbprints instead of failing the
            // install.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Borra el trustpoint viejo, su par de llaves y sus trustpoints de CA, y
    /// guarda la configuración. Si el aparato niega el borrado del trustpoint,
    /// se deja como está.
    /// </summary>
    private async Task BorrarElViejoAsync(
        CiscoConnection conn, string viejo, IReadOnlyList<string> susCas, CancellationToken ct)
    {
        try
        {
            await _client.BorrarTrustpointAsync(conn, viejo, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // When the trustpoint itself cannot be deleted, its key pair and CA trustpoints are
            // kept as well, and nothing is saved.
            return; // uso de otro: que quede; reconciliación no impide nada de lo hecho
        }

        // El par de llaves del viejo también se borra.
        try
        {
            await _client.BorrarLlavesAsync(conn, viejo, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
        }

        foreach (string c in susCas)
        {
            try
            {
                await _client.BorrarTrustpointAsync(conn, c, ct);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
            }
        }

        // Saves only the deletions. A failure here is ignored because the new attachment was
        // already saved by InstallAsync.
        try
        {
            await _client.SaveConfigAsync(conn, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
        }
    }

    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask; // appliance: nothing to reload

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        string? actual = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // A null thumbprint never verifies. Case is ignored because both sides are hex strings
        // that may differ only in letter case.
        bool ok = actual is not null && string.Equals(actual, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);

        return new VerifyResult(ok, actual, ok ? null : $"served={actual} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // Rollback re-attaches the previous trustpoint to its interface, taken
        // from the in-memory state (lost on restart). The
        // state is consumed up front; with nothing to restore (no trustpoint
        // replaced) there is nothing to do.
        if (!_atados.TryRemove(b.SiteName, out var atado))
        {
            return;
        }

        CiscoConnection conn = await ConnAsync(b.SiteName, ct);

        // Checked before re-attaching. A vanished previous trustpoint ends the rollback quietly,
        // and the rollback state is already consumed.
        if (!await _client.TrustpointExistsAsync(conn, atado.Trustpoint, ct))
        {
            // El trustpoint de antes ya no está en el aparato: atarlo sólo
            // habría traído un rechazo.
            return;
        }

        // Saved so the restored attachment survives a reboot of the appliance.
        await _client.AsociarAsync(conn, atado.Trustpoint, atado.Interface, ct);
        await _client.SaveConfigAsync(conn, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        CiscoConnection conn;

        try
        {
            conn = await ConnAsync(target.SiteName, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any failure reading or deserializing the stored connection, other than cancellation,
            // is reported as a missing record.
            return new ConnectionTestResult(Ok: false, Message: "no-connection-record") { Causa = e };
        }

        try
        {
            await _client.TestConnectionAsync(conn, ct);
            return new ConnectionTestResult(Ok: true, Message: "connection-ok");
        }
        catch (CiscoComandoRechazadoException e)
        {
            // Wrapped first so the token is classified from the same failure type an install would
            // raise.
            return new ConnectionTestResult(Ok: false, Message: ConnectionTestTokens.Clasificar(e.ComoFallo(Producto, "un comando de la prueba"))) { Causa = e };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(Ok: false, Message: ConnectionTestTokens.Clasificar(e)) { Causa = e };
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Qué hay en el aparato en este momento para el destino, y hacia dónde
    /// apuntan sus trustpoints.
    /// </summary>
    private sealed record Destino(
        CiscoConnection Conn,
        string Trustpoint,
        string Interfaz,
        string? Atado,
        IReadOnlyList<(string Trustpoint, string Interface)> Asociaciones)
    {
        /// <summary>
        /// The interface being deployed is excluded because its attachment is about to be replaced.
        /// Only other interfaces keep a trustpoint in service.
        /// </summary>
        public bool LoSirveOtraInterfaz(string trustpoint)
            => Asociaciones.Any(a =>
                string.Equals(a.Trustpoint, trustpoint, StringComparison.Ordinal) &&
                !string.Equals(a.Interface, Interfaz, StringComparison.Ordinal));
    }
}
