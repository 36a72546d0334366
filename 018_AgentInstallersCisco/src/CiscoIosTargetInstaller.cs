using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cisco;

/// <summary>
/// El despliegue contra un Cisco IOS-XE: <c>crypto pki import … pkcs12 terminal</c>
/// mete la llave privada, la hoja y la emisora en un solo paso, sobre un sobre PKCS#12
/// (<see cref="CiscoPkcs12"/>). Las intermedias de más arriba se cargan antes en trustpoints de CA.
/// Después se ata al servidor HTTPS -<c>ip http secure-trustpoint</c>-, se guarda la config y la
/// verificación compara la huella que sirve el puerto HTTPS del router.
/// <para>
/// Las credenciales llegan como JSON en el vault.
/// </para>
/// </summary>
public sealed class CiscoIosTargetInstaller : ITargetInstaller, IConnectionTester, IPresupuestoDelDespliegue
{
  /// <summary>
  /// Lo que la pasarela le da al despliegue o al borrado de este producto antes de abortarlo:
  /// <see cref="CiscoDestino.Presupuesto"/>.
  /// </summary>
  public TimeSpan PresupuestoDelDespliegue => CiscoDestino.Presupuesto;

  public string TargetType => "Cisco-IOS";

  /// <summary>
  /// El trustpoint que el servidor HTTPS tenía atado antes de atar el nuevo, por sitio, para
  /// <see cref="RollbackAsync"/>.
  /// </summary>
  private readonly ConcurrentDictionary<string, string> _atados;

  /// <summary>
  /// La huella del certificado que el IOS-XE servía ANTES del despliegue, leída en
  /// <see cref="BackupAsync"/>, por sitio. Sirve para elegir dentro del par de trustpoints.
  /// </summary>
  private readonly ConcurrentDictionary<string, string> _servido;

  private ICiscoIosCliClient client;

  private readonly IPluginVault vault;

  private const string Producto = "Cisco IOS-XE";

  public CiscoIosTargetInstaller(ICiscoIosCliClient client, IPluginVault vault)
  {
    this.client = client;
    this.vault = vault;
    // Both maps are keyed by site name and live only in this instance, so a rollback can only undo
    // a binding that this same instance made.
    _atados = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
    _servido = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
  }

  /// <summary>
  /// Case-insensitive names let vault JSON with keys such as "host" or "trustpointName" bind to the
  /// record's properties.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOpts =
    new() { PropertyNameCaseInsensitive = true };



  private async Task<CiscoIosConnection> ConnAsync(string siteName, CancellationToken ct)
  {
    string raw = await vault.Lease.ReadAsync($"cisco-ios-conn:{siteName}", ct);
    // A stored JSON "null" deserializes to null and ends here as the same error as an unreadable
    // record.
    return JsonSerializer.Deserialize<CiscoIosConnection>(raw, JsonOpts)
      ?? throw new InvalidOperationException("Conexión Cisco IOS-XE inválida en el vault.");
  }

  /// <summary>
  /// El trustpoint de trabajo: el configurado (<see cref="CiscoDestino.Trustpoint"/>), o el que
  /// el servidor HTTPS tiene atado en <c>ip http secure-trustpoint</c>, o el nombre derivado del
  /// sitio. Devuelve también el que está en servicio.
  /// </summary>
  private async Task<(CiscoIosConnection conn, string target, string? enServicio)> DestinoAsync(
    TargetBinding b, CancellationToken ct)
  {
    CiscoIosConnection conn = await ConnAsync(b.SiteName, ct);

    string configurado = CiscoDestino.Trustpoint(conn.TrustpointName, Producto);
    string? candidato;
    try
    {
      // Only a rejected command is turned into a deployment failure. Connection and other errors
      // propagate unchanged.
      candidato = await client.TrustpointHttpsAsync(conn, ct);
    }
    catch (CiscoComandoRechazadoException ex)
    {
      throw ex.ComoFallo(Producto, "la lectura del trustpoint del servidor HTTPS");
    }

    // The precedence is: the configured name, then the one bound to the HTTPS server, then one
    // derived from the site name.
    string target = configurado
      ?? candidato
      ?? CiscoDestino.NombreDerivado(b.SiteName);

    return (conn, target, candidato);
  }

  /// <summary>
  /// Una pista para el operador según lo que el IOS-XE contestó al import.
  /// </summary>
  private static string PistaDelImport(string detalle)
  {
    // The order matters. A reply that mentions both "corrupt" and "clock" gets the corrupt hint. A
    // reply that matches nothing adds no text to the error.
    if (detalle.Contains("corrupt", StringComparison.OrdinalIgnoreCase))
    {
      return " El router dice que el sobre le llegó dañado: no es el reloj. El syslog del router tiene el detalle.";
    }

    if (detalle.Contains("clock", StringComparison.OrdinalIgnoreCase))
    {
      return " El IOS no importa nada sin un reloj autoritativo: revisá que el router tenga NTP configurado y sincronizado (show ntp status).";
    }

    if (!detalle.Contains("Invalid input", StringComparison.OrdinalIgnoreCase))
    {
      return "";
    }

    return " El IOS contesta así a un sobre que le llegó dañado en el pegado («failed to read corrupted PKCS12» en el syslog) y a un import sin reloj autoritativo (%PKI-2-NON_AUTHORITATIVE_CLOCK: revisá el NTP con show ntp status): el syslog del router dice cuál de las dos fue.";
  }

  public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
  {
    // Un atado de un despliegue anterior no vale para este; se lee la huella que sirve el HTTPS
    // justo ANTES de importar el nuevo.
    _atados.TryRemove(b.SiteName, out _);
    string? servido = await ServedCertificateProbe.HuellaParaElRespaldoAsync(
      () => client.GetServedThumbprintAsync(b.Hostname, b.Port, ct));

    // ElegirDelParAsync reads this when both trustpoints of the pair exist on the device.
    _servido[b.SiteName] = servido;

    return new InstallBackup("cisco-ios", servido, false);
  }

  public async Task InstallAsync(
    TargetBinding b, CertificateMaterial material, IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
  {
    // This runs before the key is read from the vault and before any session opens.
    CiscoDestino.ExigirQueLaClaveQuepa(material.CertificatePem, Producto);
    string clavePem = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);

    // The issuer travels inside the envelope. The intermediates above it (DeArriba) are loaded
    // separately into CA trustpoints.
    CiscoCadena cadena = CiscoCadena.De(material.CertificatePem, material.ChainPem, DateTimeOffset.UtcNow);
    // 16 random bytes give a 32-character hex passphrase, fresh for each install and used only for
    // this envelope.
    string passphrase = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    string sobre = Convert.ToBase64String(
      CiscoPkcs12.Armar(material.CertificatePem, clavePem, cadena.Emisora, passphrase, OrdenPkcs12.Predeterminado));

    // Recién se abre sesión cuando el sobre cabe en el pegado del terminal.
    ExigirQueElSobreQuepa(sobre);

    (CiscoIosConnection conn, string target, string? enServicio) =
      await DestinoAsync(b, ct);

    (string trustpoint, string? viejo, bool? existiaElElegido) =
      await ElegirDelParAsync(conn, target, enServicio, b.SiteName, ct);

    // Uno de Orbit que no es el que sirve quedó de un despliegue anterior: si está en el
    // aparato, se borra antes del import.
    bool deOrbitSinServir =
      CiscoDestino.EsDeOrbit(trustpoint) &&
      !trustpoint.Equals(enServicio, StringComparison.Ordinal);

    // existiaElElegido is null when the pair was not inspected. Only then, and only for a leftover
    // Orbit trustpoint, is the device queried.
    if (deOrbitSinServir  && (existiaElElegido ?? await ExisteAsync(conn, trustpoint, ct)))
    {
      try
      {
        await client.BorrarTrustpointAsync(conn, trustpoint, ct);
      }
      catch (Exception ex) when (ex is not OperationCanceledException and not TargetOperationFailedException)
      {
        throw new TargetOperationFailedException(
          "cisco-command-rejected",
          $"El trustpoint '{trustpoint}' de Orbit quedó de un despliegue anterior y el Cisco IOS-XE no dejó borrarlo antes del import. El servidor HTTPS sigue sirviendo lo que tenía. Detalle del aparato: {ex.Message}",
          ex);
      }
    }

    // The list is read only when there are upper intermediates or an old trustpoint to clean up.
    // Otherwise it stays empty: no device call is made and CargarLasCasAsync deletes nothing.
    IReadOnlyList<string> trustpoints = cadena.DeArriba.Count > 0 || viejo is not null
      ? await LeerAsync(() => client.TrustpointsAsync(conn, ct), "la lista de los trustpoints")
      : Array.Empty<string>();

    // CA trustpoints are replaced before the import. If a CA load fails, no certificate has been
    // imported and the HTTPS binding is unchanged.
    await CargarLasCasAsync(conn, trustpoint, cadena, trustpoints, ct);

    try
    {
      await client.ImportPkcs12Async(conn, trustpoint, sobre, passphrase, deOrbitSinServir, ct);
    }
    catch (Exception ex) when (ex is not OperationCanceledException and not TargetOperationFailedException)
    {
      string legadas = cadena.DeArriba.Count > 0
        ? $" Las intermedias quedaron cargadas en los trustpoints de CA de '{trustpoint}' " +
          $"('{CiscoDestino.NombreDeLaCa(trustpoint, 1)}'…): el reintento los borra y los rehace."
        : "";

      throw new TargetOperationFailedException(
        "cisco-command-rejected",
        $"El Cisco IOS-XE rechazó la importación en el trustpoint '{trustpoint}'. Detalle del aparato: {ex.Message}{PistaDelImport(ex.Message)}{legadas}",
        ex);
    }

    // The server is rebound only when the chosen trustpoint is not the one already in service.
    if (!trustpoint.Equals(enServicio, StringComparison.Ordinal))
    {
      try
      {
        await client.AsociarHttpsAsync(conn, trustpoint, ct);
      }
      catch (Exception ex) when (ex is not OperationCanceledException and not TargetOperationFailedException)
      {
        throw new TargetOperationFailedException(
          "cisco-command-rejected",
          $"El certificado quedó importado en el trustpoint '{trustpoint}', pero el router rechazó atarlo al servidor HTTPS: hasta que se ate, sigue sirviendo un certificado autofirmado. Detalle del aparato: {ex.Message}",
          ex);
      }

      // Lo que servía antes, para el rollback.
      if (enServicio is not null)
      {
        // This is recorded only after a successful bind, so RollbackAsync acts only when this
        // process changed the binding.
        _atados[b.SiteName] = enServicio;
      }
    }

    // Sin guardar, el aparato pierde el import y el atado en el próximo reinicio.
    try
    {
      await client.SaveConfigAsync(conn, ct);
    }
    catch (Exception ex) when (ex is not OperationCanceledException and not TargetOperationFailedException)
    {
      throw new TargetOperationFailedException(
        "cisco-config-save-failed",
        "El certificado quedó importado en el trustpoint '" + trustpoint + "', pero la configuración no se pudo guardar: sin guardar, el aparato la pierde en el próximo reinicio. Guardá la configuración a mano o revisá los permisos de la cuenta. Detalle: " + ex.Message,
        ex);
    }

    // Después de guardar: el trustpoint reemplazado y sus trustpoints de CA (CiscoDestino.CasDe),
    // salvo que sea el que el rollback vuelve a atar.
    if (viejo is not null
        && !(_atados.TryGetValue(b.SiteName, out string? paraElRollback) && viejo.Equals(paraElRollback, StringComparison.Ordinal)))
    {
      // Cleanup runs last, after the save, so its failures cannot undo the install. It uses the
      // trustpoint list read before the CAs were loaded.
      await BorrarElViejoAsync(
        conn, viejo, CiscoDestino.CasDe(trustpoints, viejo), ct);
    }
  }

  private static void ExigirQueElSobreQuepa(string base64)
  {
    // Failing here means no session has been opened against the router.
    if (CiscoPegado.EntraEnElPegadoDelIos(base64.Length))
    {
      return;
    }

    throw new TargetOperationFailedException(
      "cisco-ios-envelope-too-large",
      $"El sobre PKCS#12 de este certificado pesa {base64.Length} caracteres en base64 y el Cisco IOS-XE no toma por " +
      "terminal uno de más de 7744 (unos 8 KB): lo lee cortado y lo da por " +
      "corrupto. El sobre lleva sólo la hoja, su llave y la CA que la emite, así que lo que pesa son las llaves o los certificados: usá una curva elíptica (o RSA 2048) en la política de llaves de este certificado, o una CA cuya emisora no tenga una llave RSA 4096, y volvé a emitir. No se abrió sesión contra el router.",
      null);
  }

  /// <summary>
  /// Antes del import: borra los trustpoints de CA de Orbit que cuelgan del trustpoint
  /// (CiscoDestino.CasDe) y carga cada intermedia de la cadena en su trustpoint de CA.
  /// </summary>
  private async Task CargarLasCasAsync(
    CiscoIosConnection conn, string trustpoint, CiscoCadena cadena,
    IReadOnlyList<string> trustpoints, CancellationToken ct)
  {
    // A failed deletion aborts the install before any intermediate is loaded.
    foreach (string sobrante in CiscoDestino.CasDe(trustpoints, trustpoint))
    {
      try
      {
        await client.BorrarTrustpointAsync(conn, sobrante, ct);
      }
      catch (Exception ex) when (ex is not OperationCanceledException and not TargetOperationFailedException)
      {
        throw new TargetOperationFailedException(
          "cisco-command-rejected",
          $"El trustpoint de CA '{sobrante}' de Orbit quedó de un despliegue anterior y el Cisco IOS-XE no dejó borrarlo antes de cargar la cadena. El servidor HTTPS sigue sirviendo lo que tenía. Detalle del aparato: {ex.Message}",
          ex);
      }
    }

    for (int i = 0; i < cadena.DeArriba.Count; i++)
    {
      // CA trustpoints are numbered from 1: DeArriba[0] goes to NombreDeLaCa(trustpoint, 1).
      string ca = CiscoDestino.NombreDeLaCa(trustpoint, i + 1);

      try
      {
        await client.AutenticarCaAsync(conn, ca, cadena.DeArriba[i], ct);
      }
      catch (Exception ex) when (ex is not OperationCanceledException and not TargetOperationFailedException)
      {
        throw new TargetOperationFailedException(
          "cisco-command-rejected",
          $"El Cisco IOS-XE no aceptó la intermedia {i + 1} de la cadena en el trustpoint de CA '{ca}'. No " +
          $"se importó el certificado: el servidor HTTPS sigue sirviendo lo que tenía, y el reintento borra y rehace los trustpoints de CA de Orbit. Detalle del aparato: {ex.Message}",
          ex);
      }
    }
  }

  /// <summary>
  /// Elige el trustpoint del par: sin consultar el aparato si no hace falta; si no, según cuál
  /// existe y, si existen los dos, según la huella que se servía antes del despliegue
  /// (<see cref="CiscoDestino.ConLoServido"/>, <see cref="CiscoDestino.DelPar"/>). Devuelve
  /// también el viejo a borrar y si el elegido existía.
  /// </summary>
  private async Task<(string trustpoint, string? viejo, bool? existiaElElegido)> ElegirDelParAsync(
    CiscoIosConnection conn, string elegido, string? enServicio, string sitio, CancellationToken ct)
  {
    // On this path the device is never queried, so existiaElElegido is returned as null.
    if (!CiscoDestino.HayQueMirarElPar(elegido, enServicio))
    {
      (string derecho, string? viejoDerecho) = CiscoDestino.DelPar(
        elegido, enServicio, null, Producto, "el servidor HTTPS");

      return (derecho, viejoDerecho, null);
    }

    string otro = CiscoDestino.ElOtroDelPar(elegido);
    bool existeElElegido = await ExisteAsync(conn, elegido, ct);
    bool existeElOtro = await ExisteAsync(conn, otro, ct);

    // Fingerprints are read only when both trustpoints exist. If BackupAsync did not run in this
    // instance for the site, the served fingerprint passed in is null.
    string? servido =
      existeElElegido && existeElOtro
        ? CiscoDestino.ConLoServido(
            _servido.GetValueOrDefault(sitio),
            elegido,
            await HuellasAsync(conn, elegido, ct),
            otro,
            await HuellasAsync(conn, otro, ct))
        : null;

    (string trustpoint, string? viejo) = CiscoDestino.DelPar(
      elegido, enServicio, new(existeElElegido, existeElOtro, servido), Producto, "el servidor HTTPS");

    // The existence of whichever trustpoint was picked is returned, so InstallAsync does not query
    // it again.
    return (trustpoint, viejo, trustpoint.Equals(elegido, StringComparison.Ordinal) ? existeElElegido : existeElOtro);
  }

  private Task<bool> ExisteAsync(CiscoIosConnection conn, string trustpoint, CancellationToken ct) =>
    LeerAsync(() => client.TrustpointExistsAsync(conn, trustpoint, ct), $"la consulta del trustpoint '{trustpoint}'");

  /// <summary>
  /// Las huellas de los certificados de un trustpoint. Si el aparato rechaza la lectura, ninguna.
  /// </summary>
  private async Task<IReadOnlyList<string>> HuellasAsync(
    CiscoIosConnection conn, string trustpoint, CancellationToken ct)
  {
    try
    {
      return await client.HuellasDelTrustpointAsync(conn, trustpoint, ct);
    }
    catch (CiscoComandoRechazadoException)
    {
      // Only a rejection yields an empty list. Other errors propagate.
      return Array.Empty<string>();
    }
  }

  /// <summary>
  /// Borra el trustpoint reemplazado y sus trustpoints de CA y guarda la config. Ningún fallo
  /// aborta el despliegue; si no se pudo borrar el viejo, no se sigue.
  /// </summary>
  private async Task BorrarElViejoAsync(
    CiscoIosConnection conn, string viejo, IReadOnlyList<string> susCas, CancellationToken ct)
  {
    // Every failure here except cancellation is swallowed. If the old trustpoint cannot be
    // deleted, its CA trustpoints and the save are skipped.
    try
    {
      await client.BorrarTrustpointAsync(conn, viejo, ct);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      return;
    }

    foreach (string ca in susCas)
    {
      try
      {
        await client.BorrarTrustpointAsync(conn, ca, ct);
      }
      catch (Exception ex) when (ex is not OperationCanceledException)
      {
      }
    }

    try
    {
      await client.SaveConfigAsync(conn, ct);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
    }
  }

  /// <summary>
  /// Traduce un comando rechazado durante una lectura al fallo del despliegue.
  /// </summary>
  private static async Task<T> LeerAsync<T>(Func<Task<T>> leer, string que)
  {
    try
    {
      // Only CiscoComandoRechazadoException is translated. Every other exception propagates as is.
      return await leer();
    }
    catch (CiscoComandoRechazadoException rechazo)
    {
      throw rechazo.ComoFallo(Producto, que);
    }
  }

  // No hay nada que reiniciar.
  public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

  public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
  {
    string? servido = await client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
    // Thumbprints are compared ignoring case, so a lower-case hex value still matches. If nothing
    // is served, verification fails.
    bool ok = servido is not null && string.Equals(servido, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
    return new VerifyResult(ok, servido, ok ? null : $"served={servido} expected={expected.Sha256Thumbprint}", null);
  }

  /// <summary>
  /// Reata el servidor HTTPS al trustpoint que servía ANTES, si este proceso ató uno nuevo
  /// (<see cref="_atados"/>) y el anterior sigue existiendo en el aparato, y guarda la config.
  /// No borra el trustpoint nuevo.
  /// </summary>
  public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
  {
    // TryRemove makes a binding roll back at most once.
    if (!_atados.TryRemove(b.SiteName, out string? anterior))
    {
      return;
    }

    CiscoIosConnection conn = await ConnAsync(b.SiteName, ct);

    // If the previous trustpoint is gone, the new binding stays and nothing is saved.
    if (!await client.TrustpointExistsAsync(conn, anterior, ct))
    {
      return;
    }

    // Failures here are not translated and reach the caller as the client threw them.
    await client.AsociarHttpsAsync(conn, anterior, ct);
    await client.SaveConfigAsync(conn, ct);
  }

  async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
  {
    CiscoIosConnection conn;
    try
    {
      conn = await ConnAsync(target.SiteName, ct);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      // A missing or unreadable record is reported as a result, not thrown. Cancellation still
      // propagates.
      return new ConnectionTestResult(false, "no-connection-record", null, null, null) { Causa = ex };
    }

    try
    {
      await client.TestConnectionAsync(conn, ct);
      return new ConnectionTestResult(true, "connection-ok", null, null, null);
    }
    catch (CiscoComandoRechazadoException rechazo)
    {
      // A rejection is classified through the same failure that a deployment would raise.
      return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(rechazo.ComoFallo(Producto, "un comando de la prueba")), null, null, null) { Causa = rechazo };
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(ex), null, null, null) { Causa = ex };
    }
  }
}
