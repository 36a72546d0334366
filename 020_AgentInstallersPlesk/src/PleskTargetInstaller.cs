using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
#pragma warning disable CS1591
namespace Agent.Installers.Plesk;
public sealed partial class PleskTargetInstaller : ITargetInstaller, IConnectionTester, ICheckpointDisposer
{
    [GeneratedRegex("^orbit-[0-9a-f]{16}$", RegexOptions.CultureInvariant)]
    private static partial Regex FormaDeOrbit();
    [GeneratedRegex("^(?=.{1,253}\\z)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\\.)+[A-Za-z]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\\z", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex FormaDelDominio();
    private IPleskClient _client; private IPluginVault _vault;
    /// <summary>
    /// La marca del respaldo: va delante del NOMBRE del certificado que estaba asignado al dominio. Con la marca y un nombre, el rollback vuelve a
    /// ASIGNAR ese certificado; con la marca sola, no había ninguno.
    /// </summary>
    private const string MarcaDelRespaldo = "plesk:";
    /// <summary>El largo máximo de la referencia del respaldo, marca incluida: si el nombre del certificado anterior no entra, no se hace respaldo.</summary>
    private const int LargoDelRespaldo = 256;
    private readonly ConcurrentDictionary<string, string> _subidos;
    /// <summary>
    /// Ordinal keys: site names and hostnames that differ only in case are tracked as separate
    /// bindings.
    /// </summary>
    public PleskTargetInstaller(IPleskClient client, IPluginVault vault) { _client = client; _vault = vault; _subidos = new(StringComparer.Ordinal); }
    public string TargetType => "Plesk";
    /// <summary>Abreviatura determinista del SHA-256 del certificado: hexadecimal minúsculo, 16 caracteres.</summary>
    public static string NombreDeOrbit(string certificatePem)
    { using var cert = X509Certificate2.CreateFromPem(certificatePem); return "orbit-" + Convert.ToHexString(SHA256.HashData(cert.RawData))[..16].ToLowerInvariant(); }
    public static bool EsDeOrbit(string? nombre) => nombre != null && FormaDeOrbit().IsMatch(nombre);

    /// <summary>
    /// Lee cómo hablar con Plesk. Con un target, la ubicación del sitio se completa con la del target; sin él (la prueba de conexión), se usa tal cual.
    /// </summary>
    private async Task<PleskConnection> ConexionAsync(string siteName, TargetBinding? binding, CancellationToken ct)
    {
        var registro = await _vault.Lease.ReadAsync($"plesk-conn:{siteName}", ct);
        // The stored record is used as is only when there is no binding, which is the connection
        // test.
        if (binding != null) registro = UbicacionDelSitio.ConLaDelSitio(registro, binding);
        return PleskConnection.FromVaultJson(registro);
    }
    private static string DominioDe(PleskConnection conexion, TargetBinding binding)
    { var escrito = string.IsNullOrWhiteSpace(conexion.PleskDomain) ? binding.Hostname : conexion.PleskDomain;
        // For example, " Example.COM. " becomes "example.com". The trailing root dot and the case
        // would otherwise make a valid name fail the check or miss in Plesk.
        var dominio = (escrito ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        // Se rechaza lo que ni siquiera es un dominio (un comodín, espacios...) antes de preguntarle nada a Plesk.
        if (!FormaDelDominio().IsMatch(dominio))
            throw new TargetOperationFailedException("plesk-invalid-site-domain",
                $"'{Acotado(dominio)}' no es un dominio de Plesk (un comodín no lo es): escribí en el sitio el dominio de Plesk donde va el certificado. No se tocó nada.");
        return dominio; }

    /// <summary>
    /// Resuelve el dominio a su lugar en Plesk: suscripción, dominio y certificado asignado. Si se exige SSL y el dominio lo tiene apagado, o Plesk
    /// no dice si lo tiene, es una falla.
    /// </summary>
    private async Task<(PleskConnection Conexion, PleskHosting Lugar)> LugarAsync(TargetBinding binding, CancellationToken ct, bool exigirSsl = true)
    { var conexion = await ConexionAsync(binding.SiteName, binding, ct);
        var dominio = DominioDe(conexion, binding);
        var lugar = await _client.GetHostingAsync(conexion, dominio, ct)
            ?? throw new TargetOperationFailedException("plesk-domain-not-found", $"La cuenta de Plesk no ve ninguna suscripción ni dominio '{Acotado(dominio)}'.");
        // Rollback and discard must still work on a domain whose SSL was turned off after the
        // install.
        if (!exigirSsl) return (conexion, lugar); // el rollback y el descarte no exigen SSL
        // Ssl has three states. true goes on, false means SSL is off, and null means no web
        // hosting or no answer. Both of the last two stop before anything is changed.
        return lugar.Ssl == true ? (conexion, lugar)
            : lugar.Ssl == false ? throw new TargetOperationFailedException("plesk-ssl-off", $"El dominio '{Acotado(dominio)}' tiene el SSL/TLS apagado en Plesk. No se tocó nada.")
            : throw new TargetOperationFailedException("plesk-hosting-unknown", $"El dominio '{Acotado(dominio)}' no tiene hosting web en Plesk, o Plesk lo contesta sin decir si tiene SSL/TLS. No se tocó nada."); }

    /// <summary>
    /// The newlines keep the fields apart, so different site, host and port combinations never
    /// share a key. The port is part of the key, so two ports on one host are tracked separately.
    /// </summary>
    private static string Clave(TargetBinding binding) => $"{binding.SiteName}\n{binding.Hostname}\n{binding.Port}";

    /// <summary>
    /// El respaldo guarda <c>plesk:{nombre}</c> con el nombre del certificado asignado hoy al dominio, o <c>plesk:</c> solo si no hay ninguno.
    /// </summary>
    public async Task<InstallBackup> BackupAsync(TargetBinding binding, CancellationToken ct)
    {
        var (_, lugar) = await LugarAsync(binding, ct);
        var referencia = MarcaDelRespaldo + lugar.Certificado;
        // The mark is 6 characters, so the previous certificate name can be at most 250
        // characters. A 251-character name gives 257 and stops the backup before anything changes.
        if (referencia.Length > LargoDelRespaldo) // un nombre recortado restauraría otro certificado: mejor no tocar nada
            throw new TargetOperationFailedException("plesk-backup-name-too-long",
                $"El certificado que tiene hoy '{Acotado(lugar.Dominio)}' tiene un nombre de más de {LargoDelRespaldo - MarcaDelRespaldo.Length} caracteres, que no entra en el respaldo: sin él no hay " +
                "rollback. No se tocó nada.");
        // The served thumbprint is read only when a certificate was assigned. With the mark alone,
        // it stays null.
        return new InstallBackup(referencia, lugar.Certificado == null ? null : await _client.GetServedThumbprintAsync(binding.Hostname, binding.Port, ct), false);
    }

    public async Task InstallAsync(TargetBinding binding, CertificateMaterial material, IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
    {
        // Any upload record left by an earlier install on this binding is dropped first, so a
        // rollback never removes a certificate that this install did not upload.
        _subidos.TryRemove(Clave(binding), out _);
        var (conexion, lugar) = await LugarAsync(binding, ct);
        var llave = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        var nombre = NombreDeOrbit(material.CertificatePem);
        // Se sube solo si la suscripción no lo tiene ya; lo subido aquí queda anotado para que el rollback pueda retirarlo.
        if (!(await _client.ListCertificatesAsync(conexion, lugar.Suscripcion, ct)).Contains(nombre, StringComparer.Ordinal))
        {
            // The name is recorded before the upload call, so if the upload fails partway the
            // rollback still tries to clean it up. The removal only happens if the name is listed
            // in the subscription and not in use.
            _subidos[Clave(binding)] = nombre;
            await _client.InstallCertificateAsync(conexion, lugar.Suscripcion, nombre, material.CertificatePem, llave,
                string.IsNullOrWhiteSpace(material.ChainPem) ? null : material.ChainPem, ct);
        }
        await _client.AssignCertificateAsync(conexion, lugar, nombre, ct);
    }

    /// <summary>
    /// No hay nada que recargar: la asignación en Plesk ya deja el certificado en uso.
    /// </summary>
    public Task ReloadAsync(TargetBinding binding, CancellationToken ct) => Task.CompletedTask;
    public async Task<VerifyResult> VerifyAsync(TargetBinding binding, ExpectedCertificate expected, CancellationToken ct)
    {
        var servedThumbprint = await _client.GetServedThumbprintAsync(binding.Hostname, binding.Port, ct);
        // A null thumbprint means the endpoint presented no certificate. It is reported with its
        // own token rather than as a mismatch.
        if (servedThumbprint is null) return new VerifyResult(false, null, "tls-endpoint-no-certificate", null);
        // Thumbprints are compared without regard to case, so upper- and lower-case hex from
        // either side match.
        var matches = string.Equals(servedThumbprint, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(matches, servedThumbprint, matches ? null : TlsProbeTokens.HuellaDistintaCon(servedThumbprint), null);
    }

    /// <summary>
    /// El nombre del certificado que el respaldo guarda tras la marca; null si no hay marca o si no había ningún certificado.
    /// </summary>
    private static string? Anterior(InstallBackup backup) => backup.BackupReference.StartsWith(MarcaDelRespaldo, StringComparison.Ordinal) && backup.BackupReference.Length > MarcaDelRespaldo.Length
        ? backup.BackupReference[MarcaDelRespaldo.Length..]
        : null;
    /// <summary>
    /// Si el respaldo nombra un certificado, se lo vuelve a ASIGNAR. El de Orbit (el subido en este install o, si no, el asignado) se retira
    /// si sigue en la suscripción y ya no está en uso. Si no había certificado antes, el dominio queda con el de Orbit y se avisa.
    /// </summary>
    public async Task RollbackAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct)
    {
        var clave = Clave(binding);
        var (conexion, lugar) = await LugarAsync(binding, ct, exigirSsl: false);
        var anterior = Anterior(backup); // null: no había certificado asignado
        // The name uploaded by this install wins. Without one, the currently assigned certificate
        // is taken only if it has the Orbit name shape, so a certificate from elsewhere is never
        // removed.
        var nuestro = _subidos.TryGetValue(clave, out var d) ? d : (EsDeOrbit(lugar.Certificado) ? lugar.Certificado : null);
        // The previous certificate is assigned again before the in-use check below. Once it is,
        // the Orbit certificate is no longer in use and can be removed. Doing these the other way
        // round would always find it still assigned.
        if (anterior != null) await _client.AssignCertificateAsync(conexion, lugar, anterior, ct);
        if (nuestro != null && (await _client.ListCertificatesAsync(conexion, lugar.Suscripcion, ct)).Contains(nuestro, StringComparer.Ordinal)
            && !(await _client.CertificatesInUseAsync(conexion, lugar.Suscripcion, ct)).Contains(nuestro, StringComparer.Ordinal))
            await _client.RemoveCertificateAsync(conexion, lugar.Suscripcion, nuestro, ct);
        // The record is cleared whether or not a removal happened, so a later rollback on this
        // binding falls back to what is assigned.
        _subidos.TryRemove(clave, out _);
        // `lugar` was read before any reassignment. With no previous certificate nothing was
        // assigned back, so an Orbit certificate found then is still on the domain.
        if (anterior == null && lugar.Certificado != null && EsDeOrbit(lugar.Certificado))
            throw new ElRollbackDejaElNuevoException(new TargetOperationFailedException("plesk-rollback-kept-new",
                $"'{Acotado(lugar.Dominio)}' no tenía certificado asignado y quedó con '{Acotado(lugar.Certificado)}': la " +
                "XML API no permite dejarlo sin certificado."));
    }

    /// <summary>
    /// Cierra el paso en firme: si el certificado que el respaldo nombra era uno de Orbit y ya no está en uso en la suscripción, se lo retira.
    /// Cualquier falla se ignora (salvo la cancelación): el descarte no debe hacer fallar el paso.
    /// </summary>
    public async Task DiscardCheckpointAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct)
    {
        var clave = Clave(binding);
        // This is cleared outside the try, so it is dropped even when the Plesk lookup below
        // fails.
        _subidos.TryRemove(clave, out _);
        try
        {
            var (conexion, lugar) = await LugarAsync(binding, ct, exigirSsl: false);
            var anterior = Anterior(backup);
            // Only a name with the Orbit shape is ever removed here. A previous certificate from
            // elsewhere always stays in the subscription.
            if (anterior != null && EsDeOrbit(anterior) && !(await _client.CertificatesInUseAsync(conexion, lugar.Suscripcion, ct)).Contains(anterior, StringComparer.Ordinal))
                await _client.RemoveCertificateAsync(conexion, lugar.Suscripcion, anterior, ct);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        { /* el certificado sin retirar se queda donde está */ }
    }

    /// <summary>
    /// Prueba Plesk sin tocar nada: lee la conexión, busca la suscripción del dominio del sitio (o la primera de la cuenta) y lista sus certificados.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        PleskConnection conexion;
        try { conexion = await ConexionAsync(target.SiteName, null, ct); }
        catch (Exception x) when (x is not OperationCanceledException)
        { return new(false, "no-connection-record") { Causa = x }; }
        try
        {
            var escrito = string.IsNullOrWhiteSpace(conexion.PleskDomain) ? target.Hostname : conexion.PleskDomain;
            var dominio = (escrito ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
            // A domain that fails the shape check, or that Plesk does not find, does not fail the
            // test. The first subscription of the account is tried instead.
            var suscripcion = FormaDelDominio().IsMatch(dominio)
                ? (await _client.GetHostingAsync(conexion, dominio, ct))?.Suscripcion
                : null;
            suscripcion ??= (await _client.ListSubscriptionsAsync(conexion, ct)).FirstOrDefault()
                ?? throw new TargetOperationFailedException("plesk-no-subscriptions", "La cuenta de Plesk no ve ninguna suscripción.");
            // Listing certificates is read-only but needs valid credentials and access to the
            // subscription. That makes it the actual test.
            await _client.ListCertificatesAsync(conexion, suscripcion, ct);
            return new(true, ManagementTlsPinning.TokenDeConexionOk(conexion.PinningName, conexion.ManagementCertThumbprint));
        }
        catch (TargetOperationFailedException x) when (x.Published == "plesk-credentials-rejected")
        { return new(false, "management-credentials-rejected") { Causa = x }; }
        catch (TargetOperationFailedException x)
        { return new(false, ConnectionTestTokens.DePlesk(x)) { Causa = x }; }
        catch (Exception x) when (x is not OperationCanceledException)
        { return new(false, ConnectionTestTokens.Clasificar(x)) { Causa = x }; }
    }

    /// <summary>
    /// Quita los caracteres de control y recorta a 64 caracteres lo que se va a ecoar en un mensaje de falla.
    /// </summary>
    private static string Acotado(string texto)
    { var sano = new string(texto.Where(c => !char.IsControl(c)).ToArray());
        // For example, a 70-character text becomes its first 64 characters plus "…", 65 in all.
        // Control characters are removed first, so they cannot split or forge lines in the
        // message.
        return sano.Length > 64 ? sano[..64] + "…" : sano; }
}
