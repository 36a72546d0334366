using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Cpanel;

/// <summary>Target type "cPanel": installs certificates through WHM/cPanel and, on cPanel accounts, keeps AutoSSL from
/// replacing them by excluding the names they serve.</summary>
public sealed class CpanelTargetInstaller : ITargetInstaller, IConnectionTester, ICheckpointDisposer, IChainCompletionReporter, ISiteReleaser
{
    /// <summary>How long a backup is kept in memory for a rollback.</summary>
    public static readonly TimeSpan BackupLifetime = TimeSpan.FromHours(1);
    /// <summary>Delays between probes while waiting for a restored certificate to be served.</summary>
    private static readonly TimeSpan[] RollbackProbeDelays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)];
    /// <summary>Upper bound on waiting for a restored certificate to be served.</summary>
    public static readonly TimeSpan RollbackWaitLimit = TimeSpan.FromSeconds(15);

    private ICpanelWhmClient _client;
    private IPluginVault _vault;
    private readonly TimeProvider _clock;
    private readonly ConcurrentDictionary<string, Backup> _backups;

    public CpanelTargetInstaller(ICpanelWhmClient client, IPluginVault vault, TimeProvider? clock = null)
    {
        _client = client;
        _vault = vault;
        _clock = clock ?? TimeProvider.System;
        _backups = new ConcurrentDictionary<string, Backup>(StringComparer.Ordinal);
    }

    public string TargetType => "cPanel";
    public int PendingBackupCount => _backups.Count;

    private async Task<CpanelConnection> ConnectionAsync(string siteName, CancellationToken ct) =>
        CpanelConnection.FromVaultJson(await _vault.Lease.ReadAsync($"cpanel-conn:{siteName}", ct));

    public async Task<InstallBackup> BackupAsync(
        TargetBinding binding,
        CancellationToken ct)
    {
        var domain = CpanelRequest.ValidSiteDomain(binding.Hostname);
        var connection = await ConnectionAsync(binding.SiteName, ct);
        PurgeExpired();
        var vhost = await FindVhostAsync(connection, domain, ct);
        if (vhost is null)
        {
            // With no SSL vhost for the domain, the backup records that nothing was there
            // (Previous is null). Rollback then removes the vhost only if it still carries the
            // certificate installed here.
            _backups[KeyOf(binding.SiteName, domain)] = new Backup(_clock.GetUtcNow(), null);
            return new InstallBackup($"cpanel:{domain}", null, false);
        }

        var previous = await _client.GetComponentsAsync(connection, vhost.ServerName, ct);
        var installed = CpanelRequest.ThumbprintOf(previous?.Certificate);
        // Both the components and a readable certificate thumbprint are needed. Throwing here
        // happens before anything is installed, so the site keeps its current certificate.
        if (previous is null || installed is null)
        {
            throw new TargetOperationFailedException("cpanel-backup-unavailable",
                $"cPanel/WHM no devolvió completo el certificado y la llave instalados en '{vhost.ServerName}'; sin ese respaldo no hay rollback, así que no se instaló nada.");
        }

        _backups[KeyOf(binding.SiteName, domain)] = new Backup(_clock.GetUtcNow(), previous, null);
        return new InstallBackup($"cpanel:{vhost.ServerName}", installed, false);
    }

    public async Task InstallAsync(
        TargetBinding binding,
        CertificateMaterial material,
        IReadOnlySet<string> sitiosAdoptados,
        CancellationToken ct)
    {
        var domain = CpanelRequest.ValidSiteDomain(binding.Hostname);
        var connection = await ConnectionAsync(binding.SiteName, ct);
        var key = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        var installKey = KeyOf(binding.SiteName, domain);
        // The thumbprint of the new certificate is recorded before the install call. That way a
        // rollback can still recognise our certificate if the install fails partway. Without a
        // backup from BackupAsync, nothing is recorded and rollback will fail with
        // "cpanel-rollback-backup-lost".
        if (_backups.TryGetValue(installKey, out var backup))
        {
            _backups[installKey] = backup with
            {
                InstalledThumbprint = CpanelRequest.ThumbprintOf(material.CertificatePem),
            };
        }

        await _client.InstallAsync(
            connection,
            CpanelRequest.InstallBody(domain, material.CertificatePem, material.ChainPem, key, connection.EsCuenta),
            ct);

        // On cPanel accounts the names this certificate serves go on the AutoSSL exclusion list.
        if (connection.EsCuenta)
        {
            // Collects only names whose exclusion was added by this call, for undoing on rollback.
            var added = new List<string>();
            // The domain goes on the exclusion list so AutoSSL doesn't replace our certificate, and so does any other name
            // on this certificate that the vhost also serves. Names the vhost doesn't serve are left alone.
            foreach (var name in await NombresAExcluirAsync(connection, domain, material.CertificatePem, ct))
            {
                if (await ExcluirDeAutoSslAsync(connection, name, ct))
                {
                    added.Add(name);
                }
            }
            // Only names this call actually excluded are remembered. Rollback therefore puts back
            // under AutoSSL just those names, never ones excluded by someone else. Union keeps
            // repeated installs from listing a name twice.
            if (added.Count > 0 && _backups.TryGetValue(installKey, out var saved))
            {
                _backups[installKey] = saved with { ExcluidosPorOrbit = saved.ExcluidosPorOrbit.Union(added).ToArray() };
            }
        }
    }

    /// <summary>The domain plus every other name on the new certificate that the domain's vhost also serves.</summary>
    private async Task<IReadOnlyList<string>> NombresAExcluirAsync(
        CpanelConnection connection,
        string domain,
        string certificadoPem,
        CancellationToken ct)
    {
        var delVhost = await _client.NombresDelVhostAsync(connection, domain, ct) ?? [];
        var nombres = new List<string> { domain };
        // The domain always comes first. The Ordinal comparisons rely on certificate names being
        // normalised to lowercase with no trailing dot.
        nombres.AddRange(NombresDelCertificado(certificadoPem)
            .Where(n => !string.Equals(n, domain, StringComparison.Ordinal) && delVhost.Contains(n, StringComparer.Ordinal)));
        return nombres;
    }

    private static IReadOnlyList<string> NombresDelCertificado(string certificadoPem)
    {
        using var hoja = X509Certificate2.CreateFromPem(certificadoPem);
        return hoja.Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(extension => extension.EnumerateDnsNames())
            .Select(n => n.Trim().TrimEnd('.').ToLowerInvariant())
            .Where(CpanelRequest.IsDnsName)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>Excludes the name only when AutoSSL reports it as not yet excluded; an unknown setting is left alone. Returns
    /// whether this call added the exclusion.</summary>
    private async Task<bool> ExcluirDeAutoSslAsync(CpanelConnection connection, string domain, CancellationToken ct)
    {
        try
        {
            // "is not false" leaves the name alone both when it is already excluded (true) and
            // when the setting is unknown (null). Only a definite "not excluded" adds an
            // exclusion.
            if (await _client.AutoSslExcluidoAsync(connection, domain, ct) is not false)
            {
                return false;
            }
            await _client.ExcluirDeAutoSslAsync(connection, domain, ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Reports whether this installer added AutoSSL exclusions for the site.</summary>
    public Task<IReadOnlyList<string>> GetCompletedChainChangesAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct)
    {
        // Uses the same trim, trailing-dot and lowercase form as the other lookups, but does no
        // validation, so a bad or null hostname just finds no backup instead of throwing.
        var domain = binding.Hostname?.Trim().TrimEnd('.').ToLowerInvariant() ?? string.Empty;
        IReadOnlyList<string> changes = _backups.TryGetValue(KeyOf(binding.SiteName, domain), out var b) && b.ExcluidosPorOrbit.Count > 0
            ? new[] { "cpanel-autossl-excluded" }
            : Array.Empty<string>();
        return Task.FromResult(changes);
    }

    /// <summary>On cPanel accounts, puts the domain back under AutoSSL when the site is released.</summary>
    public async Task<IReadOnlyList<string>> ReleaseSiteAsync(TargetBinding binding, CancellationToken ct)
    {
        var domain = CpanelRequest.ValidSiteDomain(binding.Hostname);
        var connection = await ConnectionAsync(binding.SiteName, ct);
        if (!connection.EsCuenta)
        {
            return Array.Empty<string>();
        }
        await _client.IncluirEnAutoSslAsync(connection, domain, ct);
        return new[] { "cpanel-autossl-included" };
    }

    public Task ReloadAsync(TargetBinding binding, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding binding, ExpectedCertificate expected, CancellationToken ct)
    {
        PurgeExpired();
        var domain = CpanelRequest.ValidSiteDomain(binding.Hostname);
        var connection = await ConnectionAsync(binding.SiteName, ct);
        var served = await _client.GetServedThumbprintAsync(connection, domain, binding.Port, ct);
        if (served is null)
        {
            return new VerifyResult(false, null, "tls-endpoint-no-certificate", null);
        }
        // A matching certificate verifies as success. AutoSSL reporting the name as not excluded
        // only adds a warning; an unknown setting (null) adds none.
        if (string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase))
        {
            var excluido = await _client.AutoSslExcluidoAsync(connection, domain, ct);
            return new VerifyResult(true, served, null,
                excluido is false ? "cpanel-autossl-not-excluded" : null);
        }

        // Says whether the vhost's installed certificate has since been replaced by another one. A reading error only
        // downgrades this to "some other certificate" rather than failing verification.
        // Only consulted on a mismatch, to tell a replaced installed certificate apart from one
        // that is installed but not yet served.
        var replaced = await ReplacedAsync(connection, domain, expected, ct);
        return new VerifyResult(false, served,
            replaced ? "cpanel-installed-cert-replaced" : TlsProbeTokens.HuellaDistintaCon(served), null);
    }

    private async Task<bool> ReplacedAsync(CpanelConnection connection, string domain, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var vhost = await FindVhostAsync(connection, domain, ct);
            if (vhost is null)
            {
                return false;
            }
            var installed = await _client.GetInstalledThumbprintAsync(connection, vhost.ServerName, ct);
            return installed is not null && !string.Equals(installed, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    public async Task RollbackAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct)
    {
        PurgeExpired();
        var domain = CpanelRequest.ValidSiteDomain(binding.Hostname);
        var key = KeyOf(binding.SiteName, domain);
        if (!_backups.TryGetValue(key, out var saved))
        {
            throw new TargetOperationFailedException(
                "cpanel-rollback-backup-lost",
                $"El respaldo de '{domain}' ya no está en el Satellite (se reinició o venció); el sitio quedó con el certificado nuevo. La huella que servía antes era {backup.PreviousThumbprint ?? "(ninguna)"}.");
        }

        var connection = await ConnectionAsync(binding.SiteName, ct);
        if (saved.Previous is null)
        {
            // There was nothing here before; remove the vhost only if it still carries the certificate we installed.
            CpanelVhost? created = null;
            // The vhost lookup and the installed-thumbprint read only run when a thumbprint was
            // recorded; && short-circuits. A failed read yields null, which never equals the
            // recorded thumbprint, so the vhost is then kept.
            if (saved.InstalledThumbprint is not null && (created = await FindVhostAsync(connection, domain, ct)) is not null &&
                string.Equals(await InstalledOrNullAsync(connection, created.ServerName, ct), saved.InstalledThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                await _client.DeleteSslVhostAsync(connection, created.ServerName, ct);
                await WaitUntilServedAsync(connection, domain, binding.Port, saved.IsRestored, ct);
            }
        }
        else
        {
            await _client.InstallAsync(
                connection,
                CpanelRequest.InstallBody(domain, saved.Previous.Certificate, saved.Previous.CaBundle, saved.Previous.Key, connection.EsCuenta),
                ct);
            await WaitUntilServedAsync(connection, domain, binding.Port, saved.IsRestored, ct);
        }

        // Names are put back under AutoSSL only after the certificate state has been restored or
        // the wait has ended.
        foreach (var excluded in saved.ExcluidosPorOrbit)
        {
            try
            {
                await _client.IncluirEnAutoSslAsync(connection, excluded, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A name that can't be put back under AutoSSL doesn't fail the rollback.
            }
        }
        // The backup is removed only after the restore steps finish. If the reinstall or the wait
        // throws, the backup stays and the rollback can be retried until it expires.
        _backups.TryRemove(key, out _);
    }

    /// <summary>A failed read counts as unknown rather than failing the rollback.</summary>
    private async Task<string?> InstalledOrNullAsync(CpanelConnection connection, string serverName, CancellationToken ct)
    {
        try
        {
            return await _client.GetInstalledThumbprintAsync(connection, serverName, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Probes until the restored state is served or RollbackWaitLimit runs out; running out is not an error here.</summary>
    private async Task WaitUntilServedAsync(
        CpanelConnection connection,
        string domain,
        int port,
        Func<string?, bool> restored,
        CancellationToken ct)
    {
        // The linked source adds the RollbackWaitLimit deadline on top of the caller's token.
        // ct.IsCancellationRequested tells the two apart: a caller cancellation rethrows, while
        // the deadline just ends the wait.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(RollbackWaitLimit);
        try
        {
            // The first probe runs before any delay. After that the waits are 1 s, 2 s and 4 s, so
            // at most four probes and about 7 s of sleeping plus probe time, all capped at 15 s.
            if (restored(await ServedOrNullAsync(connection, domain, port, deadline.Token)))
            {
                return;
            }
            foreach (var delay in RollbackProbeDelays)
            {
                await Task.Delay(delay, _clock, deadline.Token);
                if (restored(await ServedOrNullAsync(connection, domain, port, deadline.Token)))
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Ran out of time. The caller decides what that means; this only stops us asking again.
        }
    }

    /// <summary>A probe that fails, or whose deadline expires, reads as nothing served; a cancelled operation still throws.</summary>
    private async Task<string?> ServedOrNullAsync(CpanelConnection connection, string domain, int port, CancellationToken ct)
    {
        try
        {
            return await _client.GetServedThumbprintAsync(connection, domain, port, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Finalize: the target has the new certificate, nothing to undo — the checkpoint is unused from here.</summary>
    public Task DiscardCheckpointAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct)
    {
        // Never throws: a null hostname means there is no key to remove, and a missing backup is
        // ignored.
        var domain = binding.Hostname?.Trim().TrimEnd('.').ToLowerInvariant();
        if (domain is not null)
        {
            _backups.TryRemove(KeyOf(binding.SiteName, domain), out _);
        }
        return Task.CompletedTask;
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        PurgeExpired();
        CpanelConnection connection;
        try
        {
            connection = await ConnectionAsync(target.SiteName, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "no-connection-record") { Causa = ex };
        }

        // The version query comes first so bad credentials or an unreachable host fail before any
        // account-level query is made.
        try
        {
            await _client.GetVersionAsync(connection, ct);
            if (connection.EsCuenta)
            {
                // cPanel accounts also need access to the account's SSL vhosts.
                await _client.ListSslVhostsAsync(connection, ct);
            }

            var pinning = ControlPlane.Core.Security.ManagementTlsPinning.TokenDeConexionOk(connection.PinningName, connection.ManagementCertThumbprint);
            // Other vhost names are counted only on cPanel accounts, when pinning reported
            // "connection-ok", and when the hostname is a valid DNS name. Otherwise the count is
            // 0.
            var otrosNombres = connection.EsCuenta && pinning == "connection-ok" && CpanelRequest.IsDnsName(target.Hostname.Trim().TrimEnd('.').ToLowerInvariant())
                ? (await _client.NombresDelVhostAsync(connection, target.Hostname, ct))?
                    .Count(n => !string.Equals(n, target.Hostname.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase)) ?? 0
                : 0;
            return new ConnectionTestResult(true, ConnectionTestTokens.ConLosOtrosNombresDelVhost(otrosNombres, pinning));
        }
        catch (TargetOperationFailedException rejected) when (rejected.Published == "cpanel-permission-denied")
        {
            // The WHM/cPanel user lacks permission for the queries made here.
            return new ConnectionTestResult(false, "management-credentials-rejected") { Causa = rejected };
        }
        catch (TargetOperationFailedException notAllowed) when (notAllowed.Published == "cpanel-cloud-host-not-allowed")
        {
            // The host refused access from here.
            return new ConnectionTestResult(false, "management-host-not-allowed") { Causa = notAllowed };
        }
        catch (TargetOperationFailedException untrusted) when (untrusted.Published.StartsWith("cpanel-untrusted-cert", StringComparison.Ordinal))
        {
            return new ConnectionTestResult(false,
                ConnectionTestTokens.CertificadoDeGestionSinConfianzaCon(untrusted.Published.Split('=', 2) is [_, var motivo] ? motivo : null)) { Causa = untrusted };
        }
        catch (TargetOperationFailedException configuration)
        {
            return new ConnectionTestResult(false, "management-endpoint-error") { Causa = configuration };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(ex)) { Causa = ex };
        }
    }

    /// <summary>Prefers the SSL vhost named after the domain, then any vhost that serves it.</summary>
    private async Task<CpanelVhost?> FindVhostAsync(CpanelConnection connection, string domain, CancellationToken ct)
    {
        var vhosts = await _client.ListSslVhostsAsync(connection, ct);
        // An exact ServerName match, ignoring case, wins over a vhost that merely serves the
        // domain as an alias.
        return vhosts.FirstOrDefault(v => string.Equals(v.ServerName, domain, StringComparison.OrdinalIgnoreCase))
               ?? vhosts.FirstOrDefault(v => v.Serves(domain));
    }

    /// <summary>Drops backups older than BackupLifetime.</summary>
    private void PurgeExpired()
    {
        // For example, at 12:00 with a one-hour lifetime the cutoff is 11:00: a backup taken at
        // 10:59 is dropped, one taken at 11:00 is kept.
        var liveBefore = _clock.GetUtcNow() - BackupLifetime;
        foreach (var (key, backup) in _backups)
        {
            if (backup.TakenAt < liveBefore)
            {
                _backups.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// The newline separator keeps the site and domain parts distinct. For example site "a", domain
    /// "b.c" gives "a\nb.c".
    /// </summary>
    private static string KeyOf(string siteName, string domain) => $"{siteName}\n{domain}";

    private sealed record Backup(
        DateTimeOffset TakenAt,
        CpanelComponents? Previous,
        string? InstalledThumbprint = null)
    {
        /// <summary>Names this installer put on AutoSSL's exclusion list; they go back under AutoSSL on rollback.</summary>
        public IReadOnlyList<string> ExcluidosPorOrbit { get; init; } = Array.Empty<string>();

        /// <summary>With no previous certificate, restored means some certificate other than the one installed is served;
        /// otherwise it means the previous certificate is served again.</summary>
        public bool IsRestored(string? served)
            => Previous is null
                ? served is not null && !string.Equals(served, InstalledThumbprint, StringComparison.OrdinalIgnoreCase)
                : string.Equals(served, CpanelRequest.ThumbprintOf(Previous.Certificate), StringComparison.OrdinalIgnoreCase);
    }
}
