/*
 * Installs certificates on a DigitalOcean target by uploading them through the client. The
 * returned certificate ID is kept in the secret store under a per-site pointer key, and connection
 * settings are read from the store as JSON on each operation. Backup records the current pointer
 * and the served thumbprint, install uploads the certificate and overwrites the pointer, and
 * verify compares the served thumbprint with the expected one. Rollback restores the pointer from
 * the backup reference. Reload does nothing, because attaching the certificate to a listener
 * happens outside this class.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.DigitalOcean;

/// <summary>
/// Instalador DigitalOcean: sube el cert por la Certificates API y guarda su ID por destino (necesario
/// para el rollback). El verify lee el thumbprint del endpoint servido.
/// </summary>
public sealed class DigitalOceanTargetInstaller : ITargetInstaller, IConnectionTester
{
    /// <summary>
    /// Case-insensitive matching lets the stored JSON use either apiToken or ApiToken style keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly IDigitalOceanClient _client;
    private readonly ISecretStore _vault;

    public DigitalOceanTargetInstaller(IDigitalOceanClient client, ISecretStore vault)
    {
        _client = client;
        _vault = vault;
    }

    public string TargetType => "DigitalOcean";

    /// <summary>
    /// Per-site key that holds the last uploaded certificate ID; for example, site "shop" gives
    /// "digitalocean-cert-id:shop".
    /// </summary>
    private static string IdPointer(string siteName) => "digitalocean-cert-id:" + siteName;

    /// <summary>
    /// Throws if the stored JSON deserializes to null; lookup and parse errors propagate unchanged.
    /// </summary>
    private async Task<DigitalOceanConnection> ConnAsync(string siteName, CancellationToken ct) =>
        JsonSerializer.Deserialize<DigitalOceanConnection>(await _vault.ResolveAsync("digitalocean-conn:" + siteName, ct), JsonOpts)
        ?? throw new InvalidOperationException("Conexión DigitalOcean inválida en el vault.");

    private async Task<string?> TryResolveAsync(string key, CancellationToken ct)
    {
        // Any lookup failure, such as no pointer before the first install, yields null, but
        // cancellation still propagates.
        try { return await _vault.ResolveAsync(key, ct); } catch (OperationCanceledException) { throw; } catch { return null; }
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        await ConnAsync(b.SiteName, ct); // valida que hay conexión
        // With no previous pointer the ID part is empty, for example "digitalocean:shop:", which
        // RollbackAsync treats as nothing to restore.
        var prevId = await TryResolveAsync(IdPointer(b.SiteName), ct) ?? "";
        var backupRef = "digitalocean:" + b.SiteName + ":" + prevId;
        var prev = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        return new InstallBackup(backupRef, prev);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var key = await _vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem);
        var thumb = Convert.ToHexString(SHA256.HashData(cert.RawData)); // SHA256 case-insensitive en la comparación
        // Nombre único por huella (sufijo: si ya existía -> 422).
        var name = (string.IsNullOrEmpty(conn.CertificateNamePrefix) ? b.SiteName + "-" : conn.CertificateNamePrefix) + thumb[..12];
        var id = await _client.CreateCertificateAsync(conn, name, material.CertificatePem, key, material.ChainPem, ct);
        // The pointer is written only after the upload returns an ID, so a failed upload leaves
        // the previous pointer in place.
        await _vault.PutNamedAsync(IdPointer(b.SiteName), id, ct); // el puntero
    }

    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask; // el enlace del listener va aparte

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        var serving = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(serving, served, serving ? null : "served=" + served + " expected=" + expected.Sha256Thumbprint);
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var parts = backup.BackupReference.Split(':'); // "digitalocean" : site : prevId
        // An empty ID means no pointer existed before the install, so nothing is rewritten.
        if (parts.Length < 3 || string.IsNullOrEmpty(parts[2])) return; // estado anterior fuera del CP
        await _vault.PutNamedAsync(IdPointer(b.SiteName), parts[2], ct);
        // Borrado del cert fallido + rebind del listener = fase de infra/despliegue.
    }

    /// <summary>
    /// Separates a missing or unreadable connection from a failing API call and reports the
    /// exception message only for the API call; cancellation is rethrown in both cases.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        DigitalOceanConnection conn;
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "No hay conexión configurada para este destino."); }
        try { await _client.TestConnectionAsync(conn, ct); return new ConnectionTestResult(true, "Conexión OK."); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, ex.Message); }
    }
}
