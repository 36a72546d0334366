using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Sophos;

/// <summary>
/// Instala el certificado en un firewall a través de su API: en la regla de
/// servidor web (WAF) cuando la conexión nombra una, y si no en los ajustes
/// del portal.
///
/// <para>En la regla solo se cambia <b>el certificado</b>; los <b>grupos</b>
/// a los que está conectada se leen antes y se le devuelven después, y el
/// rollback devuelve el certificado anterior y los grupos de la regla.</para>
/// </summary>
public sealed class SophosTargetInstaller(ISophosClient client, IPluginVault vault) : ITargetInstaller, IConnectionTester
{
    public string TargetType => "Sophos";

    /// <summary>El prefijo de <see cref="InstallBackup.BackupReference"/>
    /// cuando el respaldo es el de una regla: el nombre de la regla, el
    /// certificado que traía y sus grupos (<c>"sophos-waf:{json}"</c>).</summary>
    public const string PrefijoDelRespaldoDeLaRegla = "sophos-waf:";
    private readonly CambiosDelDestino _cambios = new();

    private sealed record RespaldoDeLaRegla(
        string R,
        // Nombre del certificado de la regla; puede faltar si la regla no
        // tenía ninguno.
        string? C,
        // Los nombres de los grupos de reglas a los que estaba conectada la
        // regla cuando se respaldó. Opcional: un respaldo sin ellos trae
        // solo R y C.
        IReadOnlyList<string>? G = null);
    private const int LargoDelRespaldo = 256;

    /// <summary>Los grupos de reglas que tenía cada regla, recordados por
    /// sitio, host y puerto entre el respaldo y la escritura.</summary>
    private readonly ConcurrentDictionary<(string SiteName, string Hostname, int Port), IReadOnlyList<string>>
        _grupos = new();

    /// <summary>La conexión del firewall guardada para el sitio.</summary>
    private async Task<SophosConexion> ConnAsync(string siteName, CancellationToken ct) =>
        SophosConexion.FromVaultJson(await vault.Lease.ReadAsync($"sophos-conn:{siteName}", ct));

    /// <summary>
    /// La conexión del firewall para la tarea, completada con la del sitio
    /// (ver <c>UbicacionDelSitio.ConLaDelSitio</c>).
    /// </summary>
    private async Task<SophosConexion> ConnAsync(TargetBinding b, CancellationToken ct) =>
        SophosConexion.FromVaultJson(UbicacionDelSitio.ConLaDelSitio(
            await vault.Lease.ReadAsync($"sophos-conn:{b.SiteName}", ct), b));

    /// <inheritdoc cref="ITargetInstaller.BackupAsync"/>
    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        // Marks the start of this binding's change tracking, so a later RollbackAsync can tell
        // whether any write happened.
        _cambios.Empezar(b);
        var conn = await ConnAsync(b, ct);

        // Con una regla WAF: el respaldo mira en la regla en vivo el nombre
        // de su certificado y la lista de los grupos a los que estaba
        // conectada.
        var nombreDeLaRegla = conn.ReglaWafResuelta;
        if (nombreDeLaRegla is not null)
        {
            var regla = await ReglaWafAsync(conn, nombreDeLaRegla, ct);
            // The groups are recorded before anything is written, because repointing the
            // certificate can detach the rule from its groups; InstallAsync reads them again and
            // merges both lists.
            var grupos = Recordar(b, await client.GruposDeLaReglaAsync(conn, regla.Nombre, ct));
            var respaldo = new RespaldoDeLaRegla(
                R: regla.Nombre,
                C: regla.Certificado,
                G: grupos);
            // The reference holds the rule name, the certificate and every group name, so long or
            // numerous group names can push it past the 256-character limit.
            var backupRef = $"{PrefijoDelRespaldoDeLaRegla}{JsonSerializer.Serialize(respaldo)}";
            // Una referencia que no entra no se puede guardar: no se sigue.
            if (backupRef.Length > LargoDelRespaldo)
            {
                // This throws before any upload, so the firewall is unchanged and rollback has
                // nothing to undo.
                throw new TargetOperationFailedException(
                    "sophos-request-rejected",
                    $"La regla '{regla.Nombre}' está en grupos de reglas cuyos nombres no entran en el respaldo: Orbit no podría devolverla a ellos si algo falla. No se subió nada.");
            }
            return new InstallBackup(
                backupRef,
                await client.HuellaServidaAsync(b.Hostname, b.Port, ct));
        }

        // Without a WAF rule, the backup keeps only the site and the served fingerprint, because
        // the API cannot return the old certificate's private key.
        var anteriorHuella = await client.HuellaServidaAsync(b.Hostname, b.Port, ct);
        return new InstallBackup(
            BackupReference: $"sophos:{b.SiteName}",
            PreviousThumbprint: anteriorHuella);
    }

    /// <summary>
    /// Recuerda los grupos de la regla del sitio: se suman a los ya
    /// recordados, sin repetir.
    /// </summary>
    private IReadOnlyList<string> Recordar(TargetBinding b, IReadOnlyList<string> grupos) =>
        _grupos.AddOrUpdate(
            (b.SiteName, b.Hostname.ToLowerInvariant(), b.Port),
            grupos,
            (_, antes) => antes.Union(grupos, StringComparer.Ordinal).ToList());

    /// <summary>
    /// La regla con ese nombre, comprobando que es de servidor web (WAF) y
    /// que termina HTTPS.
    /// </summary>
    private async Task<SophosRegla> ReglaWafAsync(SophosConexion conn, string nombre, CancellationToken ct)
    {
        // The name comparison is ordinal and case-sensitive; if several rules share a name, the
        // first one wins.
        var regla = (await client.LeerReglasAsync(conn, ct))
            .FirstOrDefault(r => string.Equals(r.Nombre, nombre, StringComparison.Ordinal));
        if (regla is null)
            throw new TargetOperationFailedException(
                "sophos-waf-rule-not-found",
                $"El firewall '{conn.Host}' no tiene una regla que se llame '{nombre}'. No se subió nada.");
        if (!regla.EsWaf)
            throw new TargetOperationFailedException(
                "sophos-rule-not-waf",
                $"La regla '{nombre}' no es de servidor web (WAF): no presenta ningún certificado. No se subió nada.");
        if (!regla.Https)
            throw new TargetOperationFailedException(
                "sophos-waf-rule-not-https",
                $"La regla '{nombre}' no termina HTTPS: no presenta ningún certificado. No se subió nada.");
        return regla;
    }

    /// <summary>
    /// Sube el certificado como PKCS#12 y lo pone en servicio: en la regla
    /// WAF si la conexión nombra una, y si no en los ajustes del portal.
    /// </summary>
    public async Task InstallAsync(
        TargetBinding b, CertificateMaterial material, IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // A connection that resolves to a WAF rule never touches the portal settings.
        if (conn.ReglaWafResuelta is { } nombreDeLaRegla)
        {
            await InstalarEnLaReglaAsync(b, conn, nombreDeLaRegla, material, ct);
            return;
        }

        var privateKeyPem = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        var ajustes = await client.LeerAjustesDelPortalAsync(conn, ct);
        // The portal certificate name depends only on the site, so every renewal uploads under the
        // same name.
        var nombre = SophosPeticion.NombreDelCertificado(b.SiteName);
        var contrasena = SophosPkcs12.NuevaContrasena();
        var p12 = SophosPkcs12.Armar(material.CertificatePem, privateKeyPem, material.ChainPem, contrasena);
        // Uploads and rule writes go through _cambios so RollbackAsync knows a write happened; a
        // failure before this point leaves NoLlegoACambiar true.
        await _cambios.CambiarAsync(
            b, () => client.SubirCertificadoAsync(conn, nombre, p12, contrasena, ct));
        // El portal solo se apunta si todavía no sirve ese certificado.
        if (!string.Equals(ajustes.Certificado, nombre, StringComparison.Ordinal))
        {
            await client.ApuntarElPortalAsync(conn, ajustes, nombre, ct);
        }
    }

    /// <summary>
    /// La instalación en la regla de servidor web: el nombre del certificado
    /// lleva la huella SHA-256 de la hoja
    /// (<see cref="SophosPeticion.NombreDelCertificadoDeLaRegla"/>). Si la
    /// regla ya sirve ese nombre no se escribe nada más que la vuelta a los
    /// grupos; si el certificado ya está en el almacén no se vuelve a subir.
    /// </summary>
    private async Task InstalarEnLaReglaAsync(
        TargetBinding b, SophosConexion conn, string nombreDeLaRegla, CertificateMaterial material, CancellationToken ct)
    {
        var regla = await ReglaWafAsync(conn, nombreDeLaRegla, ct);
        // Los grupos antes de escribir (ver Recordar).
        var grupos = Recordar(b, await client.GruposDeLaReglaAsync(conn, regla.Nombre, ct));
        using var hoja = X509Certificate2.CreateFromPem(material.CertificatePem);
        // The name includes the leaf's SHA-256, so re-running with the same certificate finds it
        // already in the store and on the rule, and skips the upload and the repoint.
        var nombre = SophosPeticion.NombreDelCertificadoDeLaRegla(regla.Nombre, Convert.ToHexString(SHA256.HashData(hoja.RawData)));
        // Comparison is ordinal, so a certificate name that differs only by case counts as a
        // change and is repointed.
        if (!string.Equals(regla.Certificado, nombre, StringComparison.Ordinal))
        {
            if (!await client.ExisteElCertificadoAsync(conn, nombre, ct))
            {
                var privateKeyPem = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
                var contrasena = SophosPkcs12.NuevaContrasena();
                var p12 = SophosPkcs12.Armar(material.CertificatePem, privateKeyPem, material.ChainPem, contrasena);
                await _cambios.CambiarAsync(b, () => client.SubirCertificadoAsync(conn, nombre, p12, contrasena, ct));
            }
            await _cambios.CambiarAsync(b, () => client.ApuntarLaReglaAsync(conn, regla, nombre, ct));
        }
        // This runs even when the rule already served the certificate, so a rule detached by an
        // earlier partial run is still put back in its groups.
        await _cambios.CambiarAsync(b, () => client.DevolverALosGruposAsync(conn, regla.Nombre, grupos, ct));
        // Consumir el recuerdo tras escribir bien.
        _grupos.TryRemove((b.SiteName, b.Hostname.ToLowerInvariant(), b.Port), out _);
    }

    /// <summary>
    /// Sin reinicio: el firewall aplica el cambio por sí mismo.
    /// </summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Compara la huella del certificado que sirve el puerto TLS con la
    /// esperada.
    /// </summary>
    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var huellaDelPuerto = await client.HuellaServidaAsync(b.Hostname, b.Port, ct);
        if (huellaDelPuerto is null)
            return new VerifyResult(false, null, Error: "tls-endpoint-no-certificate");
        // The thumbprint comparison ignores case, since hex can come back in either case.
        var coincide = string.Equals(huellaDelPuerto, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(coincide, huellaDelPuerto, coincide ? null : TlsProbeTokens.HuellaDistintaCon(huellaDelPuerto));
    }

    /// <inheritdoc cref="ITargetInstaller.RollbackAsync"/>
    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // Si la instalación no llegó a escribir nada, no hay nada que volver.
        if (_cambios.NoLlegoACambiar(b))
        {
            // Rollback is refused here because there is nothing to restore, not because restoring
            // failed.
            throw new ElDestinoNoCambioException(
                $"La instalación en el firewall de '{b.Hostname}' falló antes de escribir nada: el firewall sigue con el certificado que tenía.");
        }
        if (backup.BackupReference.StartsWith(PrefijoDelRespaldoDeLaRegla, StringComparison.Ordinal)
            && JsonSerializer.Deserialize<RespaldoDeLaRegla>(backup.BackupReference[PrefijoDelRespaldoDeLaRegla.Length..]) is { } respaldo)
        {
            var conn = await ConnAsync(b, ct);
            // Se vuelve a poner el certificado que tenía la regla, si tenía
            // uno, y se la devuelve a sus grupos.
            if (respaldo.C is { Length: > 0 } anterior)
            {
                // The rule is read again live, because ApuntarLaReglaAsync keeps the rest of the
                // rule as it is now, not as it was at backup time.
                var laRegla = await ReglaWafAsync(conn, respaldo.R, ct);
                await client.ApuntarLaReglaAsync(conn, laRegla, anterior, ct);
            }
            // The groups are restored even when there is no earlier certificate; an older backup
            // without G restores an empty list.
            await client.DevolverALosGruposAsync(conn, respaldo.R, respaldo.G ?? [], ct);
            if (respaldo.C is { Length: > 0 })
            {
                return;
            }
            // Restoring the groups still counts as a failed rollback when the rule had no
            // certificate, because the new one stays in service.
            throw new TargetOperationFailedException(
                "sophos-no-automatic-rollback",
                $"La regla '{respaldo.R}' no tenía certificado cuando se respaldó, así que no hay uno anterior que volver a poner: el nuevo sigue en la regla. Si hacía falta volver atrás, elegí otro certificado en la regla desde la consola del firewall.");
        }

        // Portal backups ("sophos:{site}") always end here: there is no automatic rollback for the
        // portal.
        throw SinRollback(b, backup);
    }

    private static TargetOperationFailedException SinRollback(TargetBinding b, InstallBackup backup) =>
        new TargetOperationFailedException(
            "sophos-no-automatic-rollback",
            $"El certificado quedó en servicio en el portal de '{b.Hostname}' y este destino no tiene rollback automático: el API no devuelve la llave privada del certificado anterior. El anterior sigue en el almacén del firewall y se puede volver a elegir a mano. La huella que servía antes era {backup.PreviousThumbprint ?? "(desconocida)"}.");

    /// <inheritdoc cref="IConnectionTester.TestAsync"/>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        SophosConexion conn;
        try
        {
            // Reads only the site record, without the task-specific connection, because a
            // connection test has no binding.
            conn = await ConnAsync(target.SiteName, ct);
        }
        catch (Exception conSecreto) when (conSecreto is not OperationCanceledException)
        {
            // La causa se conserva aparte del token.
            return new ConnectionTestResult(false, "no-connection-record") { Causa = conSecreto };
        }
        try
        {
            await client.ProbarConexionAsync(conn, ct);
            // The success token carries the management certificate thumbprint for pinning, and it
            // is built only after the firewall has accepted the connection.
            return new ConnectionTestResult(true, ManagementTlsPinning.TokenDeConexionOk($"sophos:{conn.Host}", conn.ManagementCertThumbprint));
        }
        catch (Exception conSecreto) when (conSecreto is not OperationCanceledException)
        {
            // Ningún mensaje del firewall ni del cliente se le entrega al
            // portal: solo el token clasificado y la causa aparte.
            return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(conSecreto)) { Causa = conSecreto };
        }
    }

}
