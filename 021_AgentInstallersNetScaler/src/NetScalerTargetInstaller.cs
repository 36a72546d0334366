/*
 * Deploys a certificate to a NetScaler sslcertkey and can undo or clean up that deploy. Each
 * operation reads the connection record from the plugin vault by site name, and DestinoAsync then
 * picks the certkey and SSL vserver. BackupAsync records the current certkey's files and link as a
 * colon-separated reference. InstallAsync registers chain intermediates as linked CA certkeys,
 * uploads the new certificate and key, creates or updates the certkey, links it to its issuer,
 * binds it when needed and saves the configuration. RollbackAsync and DiscardCheckpointAsync parse
 * the reference back to restore or delete the earlier files.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.NetScaler;

public sealed class NetScalerTargetInstaller : ITargetInstaller, IConnectionTester, ICheckpointDisposer
{
    private readonly INetScalerNitroClient nitro;
    private readonly IPluginVault vault;

    public NetScalerTargetInstaller(INetScalerNitroClient client, IPluginVault vault)
        => (nitro, this.vault) = (client, vault);

    // "-" no es el nombre de nadie: así Orbit marca el rastro cuando no quedó nada atado.
    private const string SinEnlace = "-";

    /// <summary>
    /// Case-insensitive, so the vault JSON may name properties in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public string TargetType => "NetScaler";

    /// <summary>
    /// The vault key is "netscaler-conn:" plus the site name. A JSON null becomes
    /// InvalidOperationException, which TestAsync reports as no-connection-record.
    /// </summary>
    private async Task<NetScalerConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        var json = await vault.Lease.ReadAsync("netscaler-conn:" + siteName, ct);
        return JsonSerializer.Deserialize<NetScalerConnection>(json, JsonOpts)
            ?? throw new InvalidOperationException("Conexión NetScaler inválida en el vault.");
    }

    /// <summary>
    /// Uses the first 12 hex characters of the thumbprint, lowercased, and throws if the thumbprint
    /// is shorter. The same intermediate always yields the same name, so later installs ask
    /// EnsureCaCertKeyAsync for an existing name.
    /// </summary>
    public static string NombreDeCertKeyDeCa(string thumbprint) => "orbit-ca-" + thumbprint[..12].ToLowerInvariant();

    /// <summary>
    /// Keeps ASCII letters, digits, '-', '.' and '_', and turns each run of other characters into
    /// one '-'. It then trims '-' and '.' at both ends, falls back to "orbit", caps at 200
    /// characters and appends '-' and 12 lowercase thumbprint characters. Example: " my cert/key "
    /// with thumbprint "ABCDEF123456…" gives "my-cert-key-abcdef123456".
    /// </summary>
    public static string NombreDeArchivoBase(string certKeyName, string thumbprint)
    {
        var sano = new StringBuilder();
        // Starts true so disallowed characters at the very start add no leading '-'. A null name
        // is treated as empty.
        var últimoCaracterEsGuion = true;
        foreach (var c in (certKeyName ?? string.Empty).Trim())
        {
            if (char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_')
            {
                sano.Append(c);
                últimoCaracterEsGuion = c == '-';
            }
            else if (!últimoCaracterEsGuion)
            {
                sano.Append('-');
                últimoCaracterEsGuion = true;
            }
        }

        var nombre = sano.ToString().Trim('-', '.');
        if (nombre.Length == 0) nombre = "orbit";
        if (nombre.Length > 200) nombre = nombre[..200];
        return nombre + "-" + thumbprint[..12].ToLowerInvariant();
    }

    private static string? CertKeyConfigurado(NetScalerConnection conn)
        => string.IsNullOrWhiteSpace(conn.CertKeyName) ? null : conn.CertKeyName.Trim();

    // Los objetos del aparato llevan "_"; se deriva del nombre del sitio.
    public static string NombreDerivado(string sitio)
    {
        // Unlike the file name, this keeps any Unicode letter or digit and replaces every other
        // character with '_' one for one, without collapsing runs. Example: "Mi sitio" gives
        // "orbit_Mi_sitio". Results longer than 31 characters are cut to 31.
        var saneado = new string(sitio.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        if (saneado.Length == 0) saneado = "sitio";
        var nombre = "orbit_" + saneado;
        return nombre.Length <= 31 ? nombre : nombre[..31];
    }

    // A qué certkey toca este despliegue: el configurado, si no el que ya está atado al servicio (lo que hay se
    // actualiza, no se multiplica), y si nadie lo usa, uno con nombre del sitio.
    private async Task<Destino> DestinoAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var vserver = await ResolverVServerAsync(conn, ct);
        // SNI and CA bindings are dropped, so only server-certificate bindings decide the certkey
        // and whether it is already bound.
        var atados = vserver is null
            ? new List<NetScalerBinding>()
            : (await nitro.AtadosAAsync(conn, vserver, ct))
                .Where(x => !x.EsSni && !x.EsCa)
                .ToList();

        // A configured name wins even when other certkeys are bound. DelVServer runs only when
        // none is configured and throws when two or more server certificates are bound.
        var certKey = CertKeyConfigurado(conn) ?? DelVServer(atados, vserver) ?? NombreDerivado(b.SiteName);

        var actual = await nitro.GetCertKeyAsync(conn, certKey, ct);
        // Lets InstallAsync bind the certkey only when this exact name is not already bound to the
        // vserver.
        var yaAtado = atados.Any(x => string.Equals(x.CertKeyName, certKey, StringComparison.Ordinal));
        return new Destino(conn, certKey, actual, vserver, yaAtado);
    }

    // Un vserver con un único certificado de servidor de los que hay en sus bindings: cuál es predeterminado no tiene
    // cómo preguntarse por NITRO. Con dos, Orbit no adivina a cuál le cambia el certificado.
    private static string? DelVServer(IReadOnlyList<NetScalerBinding> atados, string? vserver)
    {
        // No server bindings, including the case of no vserver at all, falls through to the
        // site-derived name.
        if (atados.Count == 0) return null;
        if (atados.Count == 1) return atados[0].CertKeyName;

        throw new TargetOperationFailedException(TargetFailureTokens.VariosCertKeysEnElVServer,
            $"El SSL vserver '{vserver}' tiene {atados.Count} certificados atados como certificado de servidor " +
            $"({string.Join(", ", atados.Select(x => x.CertKeyName))}) y el destino no dice cuál renovar. Orbit " +
            "no elige: renovar el que no era le cambia el certificado a un servicio que no nombraste. Escribí el " +
            "nombre del sslcertkey en el destino y reintentá. No se subió nada.");
    }

    private async Task<string?> ResolverVServerAsync(NetScalerConnection conn, CancellationToken ct)
    {
        // Returns null when the connection names no vserver, without listing any. A named vserver
        // must match a listed name exactly (ordinal) or the deploy stops before anything is
        // uploaded.
        var pedido = conn.VirtualServerResuelto;
        if (pedido is null) return null;

        var vservers = await nitro.ListarVServersAsync(conn, ct);
        if (vservers.Any(v => string.Equals(v.Name, pedido, StringComparison.Ordinal))) return pedido;

        throw new TargetOperationFailedException(TargetFailureTokens.VServerDeNetScalerNoExiste,
            $"Este NetScaler no tiene ningún SSL vserver llamado '{pedido}'. Los que tiene son: {(vservers.Count == 0 ? "ninguno" : string.Join(", ", vservers.Select(v => v.Name)))}. " +
            "Corregí el vserver en el destino y reintentá. No se subió nada.");
    }

    /// <summary>
    /// A certkey with no link stores SinEnlace, so the fourth field is never empty.
    /// </summary>
    private static string Respaldo(NetScalerCertKey actual)
        => $"netscaler:{actual.Files.CertFile}:{actual.Files.KeyFile}:{actual.LinkedCertKeyName ?? SinEnlace}";

    // netscaler:<certFile>:<keyFile>:<enlace|->
    private static (NetScalerFileRef Files, string? EnlaceAnterior)? LeerRespaldo(InstallBackup backup)
    {
        var partes = backup.BackupReference.Split(':');
        // The "netscaler:sin-certkey" reference splits into only two parts and yields null, so
        // rollback and discard then do nothing.
        if (partes.Length < 4 || partes[0] != "netscaler") return null;
        return (new NetScalerFileRef(partes[1], partes[2]), partes[3] == SinEnlace ? null : partes[3]);
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var destino = await DestinoAsync(b, ct);
        // With no certkey yet, there are no files or link to record, and no thumbprint.
        if (destino.Actual is null)
            return new InstallBackup("netscaler:sin-certkey", null, false);
        return new InstallBackup(Respaldo(destino.Actual), destino.Actual.Thumbprint, false);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, IReadOnlySet<string> _, CancellationToken ct)
    {
        var (conn, certKey, actual, vserver, yaAtado) = await DestinoAsync(b, ct);
        var keyPem = await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);

        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem.AsSpan());
        // SHA-256 of the DER bytes as uppercase hex. It feeds the upload file name, where it is
        // lowercased.
        var thumb = Convert.ToHexString(SHA256.HashData(cert.RawData));

        // La cadena entra antes que la hoja: el sslcertkey queda enlazado a su intermedio (-linkCertKeyName).
        var intermedios = new List<(string Name, X509Certificate2 Cert)>();
        string? emisorDeLaHoja;
        try
        {
            foreach (var pem in PemDeCertificados.Partir(material.ChainPem))
            {
                var intermedio = X509Certificate2.CreateFromPem(pem.AsSpan());
                // Self-signed certificates are skipped, so only non-self-signed chain members
                // become CA certkeys.
                if (PemDeCertificados.EsAutofirmado(intermedio)) { intermedio.Dispose(); continue; }

                // Named by the intermediate's own hash, so sending the same intermediate again
                // reuses the same certkey name.
                var nombre = NombreDeCertKeyDeCa(Convert.ToHexString(SHA256.HashData(intermedio.RawData)));
                intermedios.Add((nombre, intermedio));
                await nitro.EnsureCaCertKeyAsync(conn, nombre, pem, ct);
            }

            // Cada intermedio se enlaza con el que lo firmó, si está entre los recibidos: dos certificados no se
            // enlazan solo porque el NetScaler haya recibido los dos.
            foreach (var (nombre, certificado) in intermedios)
            {
                var emisor = EmisorEntre(certificado, intermedios);
                // Skips intermediates with no issuer among those received, and any that resolve to
                // themselves.
                if (emisor is null || emisor == nombre) continue;
                await EnlazarAsync(conn, nombre, emisor, ct);
            }

            // Must be computed here, while the intermediates are still open; the finally block
            // disposes them.
            emisorDeLaHoja = EmisorEntre(cert, intermedios);
        }
        finally
        {
            // Disposes every parsed intermediate even when a NITRO call above throws.
            foreach (var (_, intermedio) in intermedios) intermedio.Dispose();
        }

        // The file name ends with the new certificate's thumbprint, so the names follow the
        // certificate rather than only the certkey.
        var files = await nitro.UploadCertAndKeyAsync(conn, NombreDeArchivoBase(certKey, thumb), material.CertificatePem, keyPem, ct);

        if (actual is null)
        {
            try
            {
                // Appliance errors become "netscaler-certkey-does-not-exist". Cancellation and
                // already-classified failures pass through unchanged.
                await nitro.CrearCertKeyAsync(conn, certKey, files, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not TargetOperationFailedException)
            {
                throw new TargetOperationFailedException(
                    "netscaler-certkey-does-not-exist",
                    $"El NetScaler rechazó crear el sslcertkey '{certKey}'. Detalle del aparato: {ex.Message}", ex);
            }
        }

        try
        {
            // Only a certkey that existed before is updated; a newly created one was already given
            // the uploaded files.
            if (actual is not null)
                await nitro.UpdateCertKeyAsync(conn, certKey, files, conn.ShouldSkipDomainCheck, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not TargetOperationFailedException
                                   && !conn.ShouldSkipDomainCheck)
        {
            // La sugerencia de skip solo aparece si es accionable.
            throw new TargetOperationFailedException(
                "netscaler-domain-check-rejected",
                $"El NetScaler rechazó actualizar el sslcertkey '{certKey}'. El aparato exige que el dominio del certificado nuevo coincida con el del que reemplaza; si es el primer despliegue sobre un certkey que hoy tiene otro certificado, prendé «omitir la comprobación de dominio» en el destino y reintentá. Detalle del aparato: {ex.Message}", ex);
        }

        // Runs after the create or update so the link applies to the certkey holding the new
        // certificate. EnlazarAsync makes no change if the link is already right.
        if (emisorDeLaHoja is not null)
            await EnlazarAsync(conn, certKey, emisorDeLaHoja, ct);

        // Binding is skipped when no vserver is configured or the certkey was already bound to it.
        if (vserver is not null && !yaAtado)
        {
            try
            {
                await nitro.AtarAsync(conn, vserver, certKey, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not TargetOperationFailedException)
            {
                // El certificado ya está cargado en el certkey, pero el vserver sigue sirviendo el anterior
                // hasta que el operador ate a mano.
                throw new TargetOperationFailedException(
                    "command-failed",
                    $"El certificado quedó en el sslcertkey '{certKey}', pero el NetScaler rechazó atarlo " +
                    $"al SSL vserver '{vserver}': hasta que se ate, el aparato sigue sirviendo el anterior. " +
                    $"Detalle: {ex.Message}", ex);
            }
        }

        try
        {
            // Runs last, after the certificate is loaded, linked and bound.
            await nitro.SaveConfigAsync(conn, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not TargetOperationFailedException)
        {
            // El certificado ya está en el aparato y atado: perderlo al próximo reinicio por no guardar
            // es un estado distinto al de una falla de carga y hay que poder verlo a simple vista.
            throw new TargetOperationFailedException(
                "netscaler-config-save-failed",
                $"El certificado quedó instalado en el sslcertkey '{certKey}', pero la configuración del " +
                $"NetScaler no se pudo guardar: sin guardar, el aparato la pierde en el próximo reinicio. " +
                $"Guardá la configuración a mano o revisá los permisos de la cuenta NITRO. " +
                $"Detalle: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Picks the first intermediate whose subject matches the child's issuer and whose key verifies
    /// the child's signature; a matching name alone is not enough. Returns null when none
    /// qualifies.
    /// </summary>
    private static string? EmisorEntre(X509Certificate2 hijo, List<(string Name, X509Certificate2 Cert)> intermedios)
        => intermedios.Where(i => ArmadorDeCadena.MismoNombre(hijo.IssuerName, i.Cert.SubjectName)
                                && ArmadorDeCadena.FirmaVerifica(hijo, i.Cert))
                      .Select(i => i.Name)
                      .FirstOrDefault();

    private async Task EnlazarAsync(NetScalerConnection conn, string certKey, string emisor, CancellationToken ct)
    {
        // A missing certkey reads as no link. If the link already equals the target, no NITRO
        // write is made; a different existing link is removed before the new one is created.
        var vinculado = (await nitro.GetCertKeyAsync(conn, certKey, ct))?.LinkedCertKeyName;
        if (string.Equals(vinculado, emisor, StringComparison.Ordinal)) return;

        if (!string.IsNullOrEmpty(vinculado))
            await nitro.UnlinkAsync(conn, certKey, ct);
        await nitro.LinkAsync(conn, certKey, emisor, ct);
    }

    /// <summary>
    /// Does nothing: InstallAsync performs all appliance-side work, including saving the
    /// configuration.
    /// </summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct)
        => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await nitro.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // A null served thumbprint always fails. On failure the detail shows both values, with an
        // empty served value when none was read.
        var ok = served is not null
            && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : "served=" + served + " expected=" + expected.Sha256Thumbprint);
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var respaldo = LeerRespaldo(backup);
        // A reference that doesn't parse returns without contacting the appliance.
        if (respaldo is not (var files, var enlace)) return;

        var (conn, certKey, _, _, _) = await DestinoAsync(b, ct);
        // Passes true for the domain-check skip, unlike InstallAsync, which uses the connection's
        // setting.
        await nitro.UpdateCertKeyAsync(conn, certKey, files, true, ct);

        var actual = await nitro.GetCertKeyAsync(conn, certKey, ct);
        // Restores the recorded link: equal means done; otherwise any current link is removed and
        // the recorded one relinked, leaving none when the backup held SinEnlace.
        if (string.Equals(actual?.LinkedCertKeyName, enlace, StringComparison.Ordinal)) return;
        if (!string.IsNullOrEmpty(actual?.LinkedCertKeyName))
            await nitro.UnlinkAsync(conn, certKey, ct);
        if (enlace is not null)
            await nitro.LinkAsync(conn, certKey, enlace, ct);
    }

    public async Task DiscardCheckpointAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // Deletes the files the certkey used before the install. Any failure other than
        // cancellation inside the try is swallowed.
        if (LeerRespaldo(backup) is not (var files, _)) return;
        try
        {
            var conn = await ConnAsync(b.SiteName, ct);
            await nitro.TryDeleteCertAndKeyFilesAsync(conn, files, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { /* best-effort */ }
    }

    /// <summary>
    /// Reports the two failure stages separately. An unreadable vault record gives
    /// "no-connection-record", while an appliance failure is classified by ConnectionTestTokens.
    /// Success returns a token built from the host and the management certificate thumbprint.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        NetScalerConnection conn;
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "no-connection-record") { Causa = ex };
        }

        try
        {
            await nitro.TestConnectionAsync(conn, ct);
            return new ConnectionTestResult(true, ManagementTlsPinning.TokenDeConexionOk("netscaler:" + conn.Host, conn.ManagementCertThumbprint));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(ex)) { Causa = ex };
        }
    }

    /// <summary>
    /// Holds what DestinoAsync resolved. InstallAsync uses all five fields; RollbackAsync uses only
    /// the connection and certkey.
    /// </summary>
    private sealed record Destino(NetScalerConnection Conn, string CertKey, NetScalerCertKey? Actual, string? VServer, bool YaAtado);
}
