using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Fortinet;

public sealed class FortiGateTargetInstaller : ITargetInstaller, IConnectionTester, ICheckpointDisposer
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly IFortiGateClient _fortigate;
    private readonly IPluginVault _vault;
    private readonly string _type;
    private readonly string _connPrefix;
    private readonly Func<TimeSpan, CancellationToken, Task> _dormir;
    private readonly CambiosDelDestino _cambios = new();

    /// <summary>
    /// <paramref name="dormir"/> reemplaza la pausa entre pedidos al FortiGate; por
    /// omisión es <see cref="Task.Delay(TimeSpan, CancellationToken)"/>.
    /// </summary>
    public FortiGateTargetInstaller(IFortiGateClient client, IPluginVault vault, string tipo = "FortiGate",
        string prefijoDeConexion = "fortigate-conn", Func<TimeSpan, CancellationToken, Task>? dormir = null)
    { _fortigate = client; _vault = vault; _type = tipo; _connPrefix = prefijoDeConexion; _dormir = dormir ?? Task.Delay; }

    public string TargetType => _type;

    /// <summary>
    /// La conexión guardada en el vault, completada con lo que dice el sitio del
    /// destino cuando lo hay.
    /// </summary>
    private async Task<FortiGateConnection> ConnAsync(string siteName, TargetBinding? b, CancellationToken ct)
    {
        var json = await _vault.Lease.ReadAsync(_connPrefix + ":" + siteName, ct);
        if (b is not null) json = UbicacionDelSitio.ConLaDelSitio(json, b);
        // JSON that deserializes to null is rejected here instead of failing later on a null
        // connection.
        return JsonSerializer.Deserialize<FortiGateConnection>(json, JsonOpts)
            ?? throw new InvalidOperationException("Conexión FortiGate inválida en el vault.");
    }

    /// <summary>
    /// El nombre con el que queda el certificado en el FortiGate: <c>orbit-</c>, el
    /// hostname saneado y el comienzo de la huella. Es lo que permite encontrarlo sin
    /// haberlo anotado.
    /// </summary>
    public static string NombreDeCertificado(string hostname, string thumbprint)
        => Prefijo(hostname) + thumbprint[..LargoDeLaHuella];

    // Letras ASCII, dígitos y rayas; cualquier otra cosa se vuelve una sola raya. Si
    // queda largo, se corta y se le agrega una huella corta del nombre entero, para que
    // dos que se parecían no queden iguales.
    private static string Prefijo(string hostname)
    {
        var sb = new System.Text.StringBuilder();
        var sinRaya = true;
        // sinRaya starts as true, so characters that are not allowed at the start produce no dash.
        // A run of disallowed characters becomes a single dash. A null hostname is treated as
        // empty.
        foreach (var c in (hostname ?? string.Empty).Trim().ToLowerInvariant())
            if (char.IsAsciiLetterOrDigit(c) || c == '-') { sb.Append(c); sinRaya = c == '-'; }
            else if (!sinRaya) { sb.Append('-'); sinRaya = true; }

        // With a 35-character limit this leaves 35 - 6 - 1 - 12 = 16 characters for the hostname
        // part. The full name is "orbit-", then up to 16 characters, then "-", then 12 hex
        // characters of the fingerprint, for at most 35.
        var libres = LargoDelNombre - "orbit-".Length - 1 - LargoDeLaHuella;
        // Dashes at either end are trimmed, so the part is never followed by the separator dash
        // that is added below.
        var saneado = sb.ToString().Trim('-');
        if (saneado.Length > libres)
        {
            // Four hex characters of the hash of the whole sanitized name are appended, so two
            // long hostnames that share their first characters still get different names.
            var huella = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(saneado)))[..4].ToLowerInvariant();
            // A hostname part longer than 16 characters is cut to 16 - 4 - 1 = 11 characters, with
            // trailing dashes removed, and then gets "-" and the 4-character hash. The result is
            // at most 16 characters.
            saneado = saneado[..(libres - huella.Length - 1)].TrimEnd('-') + "-" + huella;
        }
        return "orbit-" + saneado + "-";
    }

    /// <summary>
    /// Si el nombre es uno de los que este producto le pone a un certificado de este
    /// hostname: el prefijo y después la huella, en hexadecimal.
    /// </summary>
    private static bool EsDeEsteSitio(string nombre, string hostname)
    {
        var prefijo = Prefijo(hostname);
        // The exact length check plus the hex-only suffix keeps a longer hostname that merely
        // starts with this one from matching. Case is ignored in both the prefix and the hex
        // digits.
        return nombre.Length == prefijo.Length + LargoDeLaHuella
            && nombre.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)
            && nombre[prefijo.Length..].All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// Dónde va a quedar el certificado: en un servicio del FortiGate o en un VIP, que
    /// además necesita el nombre del VIP.
    /// </summary>
    private async Task<(FortiGateConnection conn, FortiGateConsumidor consumidor)> DestinoAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, b, ct);
        if (string.IsNullOrWhiteSpace(conn.Consumer))
            throw new TargetOperationFailedException("fortigate-consumer-missing",
                "El sitio no dice a qué servicio del FortiGate instalarle el certificado. " +
                "Elegí uno en el sitio (Estaciones → Sitios) y reintentá. No se subió nada ni se tocó la configuración del aparato.");
        var consumidor = FortiGateConsumidores.PorCodigo(conn.Consumer)
            ?? throw new TargetOperationFailedException("fortigate-consumer-unknown",
                $"El sitio nombra el servicio '{Acotado(conn.Consumer)}', que este producto no sabe atender. " +
                "Volvé a elegirlo en el sitio (Estaciones → Sitios). No se tocó nada.");
        if (consumidor == FortiGateConsumidores.Vip && string.IsNullOrWhiteSpace(conn.Vip))
            throw new TargetOperationFailedException("fortigate-vip-name-missing",
                "El sitio va en un VIP y no dice cuál. Escribí el nombre del VIP en el sitio (Estaciones → Sitios) " +
                "y reintentá. No se tocó nada.");
        return (conn, consumidor);
    }

    /// <summary>
    /// El VIP con su lista hecha, y que es de verdad un VIP que hace SSL offload. Se
    /// rechaza antes de subir nada: si el nombre no existe, el aparato no tiene donde
    /// poner el certificado.
    /// </summary>
    private async Task<FortiGateVip> VipAsync(FortiGateConnection conn, CancellationToken ct)
    {
        var donde = string.IsNullOrWhiteSpace(conn.Vdom) ? "el alcance global" : $"el VDOM '{Acotado(conn.Vdom)}'";
        var vip = await _fortigate.GetVipAsync(conn, conn.Vip!, ct)
            ?? throw new TargetOperationFailedException("fortigate-vip-not-found",
                $"El VIP '{Acotado(conn.Vip!)}' no existe en {donde} del FortiGate. Revisá el nombre en el sitio o el " +
                $"VDOM de la conexión. No se tocó nada.");
        if (!vip.SirveTls)
            throw new TargetOperationFailedException("fortigate-vip-not-ssl-offload",
                $"El VIP '{Acotado(vip.Nombre)}' no hace SSL offload (tiene que ser server-load-balance con un servidor HTTPS, SSL, " +
                $"IMAPS, POP3S o SMTPS): un certificado puesto ahí no lo presentaría nadie. No se tocó nada.");
        // Si la forma en que el FortiGate contesta no es conocida, no se adivina: una
        // lista reconstruida podía perder nombres, y la escritura los reemplazaría todos.
        if (!vip.FormaConocida)
            throw new TargetOperationFailedException("fortigate-vip-shape-unknown",
                $"El FortiGate contesta el certificado del VIP '{Acotado(vip.Nombre)}' en una forma que Orbit no reconoce " +
                $"(ni un nombre ni una lista de nombres), así que no se escribe para no adivinarla. No se tocó nada.");
        return vip;
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        // This is recorded before anything can throw, so RollbackAsync can tell that this binding
        // never reached the change of certificate.
        _cambios.Empezar(b);
        var (conn, consumidor) = await DestinoAsync(b, ct);

        if (consumidor == FortiGateConsumidores.Vip)
        {
            var vip = await VipAsync(conn, ct);
            // En un VIP con lista se guarda el certificado de este sitio; si no, el único
            // que tiene.
            var anterior = vip.EsLista ? vip.Certificados.FirstOrDefault(c => EsDeEsteSitio(c, b.Hostname))
                : vip.Certificados.FirstOrDefault();
            // The reference has the form "fortigate:Vip:<vip>:<cert or sin-cert>", which is the
            // form DelVip reads back.
            return new InstallBackup($"fortigate:Vip:{vip.Nombre}:{anterior ?? "sin-cert"}", null, vip.Certificados.Count == 0);
        }

        var actual = await _fortigate.GetCertificadoActualAsync(conn, consumidor, ct);
        // For a service the reference is "fortigate:<code>:<cert or sin-cert>". Rollback and
        // discard both read partes[2] from it.
        return new InstallBackup($"fortigate:{consumidor.Codigo}:{actual ?? "sin-cert"}", null, actual is null);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
    {
        var (conn, consumidor) = await DestinoAsync(b, ct);

        // Validado antes de subir nada: si en el medio se descubre que el VIP no sirve,
        // ya quedó por ahí una caja de intermedios que no sirve a nadie.
        var vip = consumidor == FortiGateConsumidores.Vip ? await VipAsync(conn, ct) : null;

        var key = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem);
        // This is the SHA-256 of the DER certificate in uppercase hex. Only its first 12
        // characters go into the name.
        var huella = Convert.ToHexString(SHA256.HashData(cert.RawData));
        var nombre = NombreDeCertificado(b.Hostname, huella);

        // Los intermedios, en el mismo orden en que la cadena los trae.
        var importoUnaCa = false;
        foreach (var intermedio in PemDeCertificados.Partir(material.ChainPem))
        {
            try
            {
                await TrasImportarUnaCaAsync(importoUnaCa,
                    () => _fortigate.ImportCaCertificateAsync(conn, consumidor, intermedio, ct), ct);
            }
            catch (TargetOperationFailedException rechazo) when (rechazo.Published == "fortigate-ca-rejected")
            {
                // importoUnaCa still describes the intermediates that succeeded before this one,
                // which decides whether the serial read waits first.
                throw await ConLaLicenciaAsync(conn, rechazo, importoUnaCa, ct);
            }
            importoUnaCa = true;
        }
        await TrasImportarUnaCaAsync(importoUnaCa,
            () => _fortigate.ImportCertificateAsync(conn, consumidor, nombre, material.CertificatePem, key, ct), ct);

        if (vip is null)
        {
            // The change is made through _cambios, so a failure before this point is recognisable
            // as "nothing changed".
            await _cambios.CambiarAsync(b, () => _fortigate.SetCertificadoAsync(conn, consumidor, nombre, ct));
            return;
        }
        // In a list, the new name goes first, every certificate of other sites stays, and earlier
        // certificates of this hostname are dropped. A VIP that holds a single certificate gets
        // only the new one.
        IReadOnlyList<string> quedan = vip.EsLista
            ? [nombre, .. vip.Certificados.Where(c => !EsDeEsteSitio(c, b.Hostname))]
            : [nombre];
        await _cambios.CambiarAsync(b, () => _fortigate.SetCertificadosDelVipAsync(conn, vip, quedan, ct));
    }

    /// <summary>
    /// Ante el rechazo de una CA, la serie del aparato dice si tiene licencia de
    /// evaluación, y eso se agrega al mensaje. Si la serie no se puede leer, queda el
    /// rechazo tal como vino.
    /// </summary>
    /// <param name="importoUnaCa"><see langword="true"/> si un intermedio anduvo antes en el mismo ciclo.</param>
    /// <param name="rechazo">El rechazo que se heredó, para devolverlo entero si la serie no se lee.</param>
    private async Task<TargetOperationFailedException> ConLaLicenciaAsync(FortiGateConnection conn,
        TargetOperationFailedException rechazo, bool importoUnaCa, CancellationToken ct)
    {
        string? serie = null;
        try
        {
            // The serial number is read under the same pause and retry rules, because a CA may
            // have been imported right before. Any failure other than cancellation leaves the
            // original rejection unchanged.
            await TrasImportarUnaCaAsync(importoUnaCa, async () => serie = await _fortigate.GetSerieAsync(conn, ct), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return rechazo; }
        if (serie is null) return rechazo;
        return FortiGateClient.EsDeEvaluacion(serie)
            ? new("fortigate-ca-rejected-evaluation",
                rechazo.Message + " El aparato tiene licencia de evaluación (serie " + serie + ").", rechazo)
            : new("fortigate-ca-rejected-licensed",
                rechazo.Message + " La serie del aparato (" + serie + ") no es de evaluación.", rechazo);
    }

    /// <summary>
    /// Espera un poco si antes se importó una CA, y reintenta las fallas pasajeras del
    /// FortiGate con pausas cada vez más largas.
    /// </summary>
    private async Task TrasImportarUnaCaAsync(bool sigueAUnaCa, Func<Task> pedido, CancellationToken ct)
    {
        // The first pause is used only when a CA was imported just before this request, not
        // between retries.
        if (sigueAUnaCa) await _dormir(EsperasTrasImportarUnaCa[0], ct);
        for (var intento = 0; ; intento++)
        {
            try
            {
                await pedido();
                return;
            }
            catch (TargetOperationFailedException falla)
                when (falla.Published is TargetFailure.CaRechazada or TargetFailure.CaSinCodigo)
            {
                // With the pauses 2, 3 and 5 seconds, the request is tried at most three times.
                // There is a 3 s pause after the first failure and a 5 s pause after the second,
                // and the third failure is rethrown. Only the two CA failure codes are retried;
                // every other exception propagates immediately.
                if (intento + 1 >= EsperasTrasImportarUnaCa.Length) throw;
                await _dormir(EsperasTrasImportarUnaCa[intento + 1], ct);
            }
        }
    }

    /// <summary>
    /// There is no separate reload step. The write that points the service or VIP at the
    /// certificate is what applies it.
    /// </summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _fortigate.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // When nothing is served (null), the result counts as a mismatch. The fingerprint
        // comparison ignores case.
        var match = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(match, served, match ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // Si la instalación no llegó a cambiar el destino, no hay nada que deshacer en
        // el aparato.
        if (_cambios.NoLlegoACambiar(b))
            throw new ElDestinoNoCambioException(
                $"La instalación en el FortiGate de '{b.Hostname}' falló antes de apuntar el servicio al certificado nuevo: " +
                "el aparato sigue sirviendo el que tenía.");

        if (DelVip(backup) is { } delVip)
        {
            // The consumer and VIP name come from the backup, not from the site's current
            // settings, which may have changed since.
            var conn = (await DestinoAsync(b, ct)).conn with { Consumer = FortiGateConsumidores.Vip.Codigo, Vip = delVip.vip };
            var vip = await VipAsync(conn, ct);
            // Solo se cambia lo que este sitio puso: cada certificado de este hostname
            // vuelve a ser el que estaba antes, y los demás quedan como están.
            IReadOnlyList<string> quedan;
            // A single-certificate VIP that had no certificate before keeps what it has now, and
            // the empty-list check below then skips writing.
            if (!vip.EsLista) quedan = delVip.antes is null ? vip.Certificados : [delVip.antes];
            else
            {
                var lista = new List<string>();
                // Certificates of this hostname are replaced by the earlier one. When there was no
                // earlier one, they become null and OfType removes them. Certificates of other
                // sites are untouched.
                lista.AddRange(vip.Certificados.Select(c => EsDeEsteSitio(c, b.Hostname) ? delVip.antes : c).OfType<string>());
                quedan = lista;
            }
            // An empty list is never written, and an unchanged list needs no write.
            if (quedan.Count == 0 || quedan.SequenceEqual(vip.Certificados)) return;
            await _fortigate.SetCertificadosDelVipAsync(conn, vip, quedan, ct);
            return;
        }

        var partes = backup.BackupReference.Split(':');
        // A reference without a third part, or one that recorded no certificate, has nothing to
        // restore.
        if (partes.Length < 3 || partes[2] == "sin-cert") return;
        var (conexion, consumidor) = await DestinoAsync(b, ct);
        await _fortigate.SetCertificadoAsync(conexion, consumidor, partes[2], ct);
    }

    /// <summary>
    /// Cuando el despliegue quedó, el certificado anterior ya no hace falta: si lo
    /// había puesto este producto, se borra del aparato. Una falla acá no deshace nada.
    /// </summary>
    public async Task DiscardCheckpointAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // The VIP form of the reference is tried first, and the service form is used as the
        // fallback.
        var anterior = DelVip(backup) is { } v ? v.antes : AnteriorDeUnUnico(backup);
        // Solo los que llevan el nombre que pone este producto; los demás no son suyos.
        if (anterior is null || !anterior.StartsWith("orbit-", StringComparison.Ordinal)) return;
        try
        {
            var (conn, consumidor) = await DestinoAsync(b, ct);
            await _fortigate.TryDeleteCertificateAsync(conn, consumidor, anterior, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    /// <summary>Lo que el respaldo de un VIP guardó: el VIP y el certificado anterior.</summary>
    private static (string vip, string? antes)? DelVip(InstallBackup backup)
    {
        // Splitting into at most 4 parts keeps any ':' inside the certificate name as part of
        // partes[3]. "fortigate:Vip:web:orbit-x-..." gives vip "web" and the earlier certificate
        // "orbit-x-...". "sin-cert" means there was none.
        var partes = backup.BackupReference.Split(':', 4);
        return partes.Length == 4 && partes[0] == "fortigate" && partes[1] == FortiGateConsumidores.Vip.Codigo
            ? (partes[2], partes[3] == "sin-cert" ? null : partes[3]) : null;
    }

    /// <summary>El certificado anterior de un servicio, según lo guardó el respaldo.</summary>
    private static string? AnteriorDeUnUnico(InstallBackup backup)
    {
        var partes = backup.BackupReference.Split(':');
        return partes.Length >= 3 && partes[2] != "sin-cert" ? partes[2] : null;
    }

    /// <summary>
    /// Prueba que se llega al FortiGate con la conexión del sitio, y dice si el aparato
    /// tiene licencia de evaluación.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        FortiGateConnection connection;
        // No binding is passed, so the vault record is used without the site overlay.
        try { connection = await ConnAsync(target.SiteName, null, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new(false, "no-connection-record") { Causa = ex }; }

        try
        {
            var serie = await _fortigate.TestConnectionAsync(connection, ct);
            var confianza = ManagementTlsPinning.TokenDeConexionOk($"fortigate:{connection.Host}", connection.ManagementCertThumbprint);
            return new(true, ConnectionTestTokens.ConLaLicenciaDeEvaluacion(FortiGateClient.EsDeEvaluacion(serie), confianza));
        }
        // Una cancelación no es una falla de la conexión: se deja subir.
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new(false, ConnectionTestTokens.Clasificar(ex)) { Causa = ex }; }
    }

    private const int LargoDelNombre = 35;
    private const int LargoDeLaHuella = 12;
    /// <summary>Las pausas: la primera tras importar una CA, las siguientes entre reintentos.</summary>
    private static readonly TimeSpan[] EsperasTrasImportarUnaCa = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5)];

    /// <summary>Sin caracteres de control y a lo sumo 64 caracteres, para un texto que vuelve al panel.</summary>
    private static string Acotado(string texto)
    {
        // Control characters are removed before the 64-character cut, so the limit counts only
        // visible text.
        var limpio = new string(texto.Where(c => !char.IsControl(c)).ToArray());
        return limpio.Length > 64 ? limpio[..64] + "…" : limpio;
    }
}
