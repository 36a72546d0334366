/*
 * Keeps the agent's self-signed ECDSA P-256 certificate in the secret store as a versioned payload
 * of a random PFX password and the PFX, under SecretName for the live identity and NextSecretName
 * for a prepared replacement. GetOrCreateAsync and LoadRequiredAsync load the live certificate and
 * reissue it on the same key once it falls inside RenewalWindow. GetOrCreateNextAsync prepares a
 * certificate on a new key, and AdoptNextAsync promotes it only when the given key id matches.
 * Every public read or write runs under one static lock, and the private helpers assume it is
 * already held.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Security;

/// <summary>Durably stores the agent's certificate-backed relay identity.</summary>
public sealed class AgentIdentityStore(ISecretStore secrets, Func<DateTimeOffset>? clock = null)
{
    public const string SecretName = "agent.identity.v1";
    /// <summary>A second, prepared certificate kept beside SecretName during rotation.
    /// It becomes the live identity only once the control plane has adopted its key id.</summary>
    public const string NextSecretName = "agent.identity.next.v1";
    private const string PayloadVersion = "v1";
    public static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(30);
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(365);
    private static readonly TimeSpan LongestWait = TimeSpan.FromDays(1);
    /// <summary>
    /// Shared by all instances and not reentrant, which is why LoadRequiredAsync uses
    /// TryLoadNextAsync rather than LoadNextAsync.
    /// </summary>
    private static readonly SemaphoreSlim IdentityLock = new(1, 1);
    /// <summary>
    /// Every time decision, from renewal timing to usability checks, reads this clock, which
    /// defaults to UTC wall time.
    /// </summary>
    private readonly Func<DateTimeOffset> now = clock ?? (() => DateTimeOffset.UtcNow);
    public async Task<X509Certificate2> GetOrCreateAsync(CancellationToken ct)
    {
        await IdentityLock.WaitAsync(ct);
        try
        {
            string payload;
            // Only a missing secret leads to a new identity; a payload that is present but
            // malformed throws CryptographicException from Parse instead of being overwritten.
            try { payload = await secrets.ResolveAsync(SecretName, ct); }
            catch (KeyNotFoundException)
            {
                using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                return await IssueAndStoreAsync(key, SecretName, ct);
            }
            return await LoadOrRenewAsync(payload, ct);
        }
        finally { IdentityLock.Release(); }
    }

    /// <summary>
    /// The prepared next identity, or a new one if none is pending. A pending identity
    /// whose certificate is no longer usable is discarded and replaced.
    /// </summary>
    public async Task<X509Certificate2> GetOrCreateNextAsync(CancellationToken ct)
    {
        await IdentityLock.WaitAsync(ct);
        try
        {
            var pending = await TryLoadNextAsync(ct);
            if (pending is not null)
            {
                // A pending certificate that fails the policy is disposed and then overwritten by
                // the one stored under NextSecretName below.
                if (AgentIdentityCertificatePolicy.IsUsable(pending, now())) return pending;
                pending.Dispose();
            }
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            return await IssueAndStoreAsync(key, NextSecretName, ct);
        }
        finally { IdentityLock.Release(); }
    }

    /// <summary>The prepared next identity, or null if none is pending or it does not load.</summary>
    public async Task<X509Certificate2?> LoadNextAsync(CancellationToken ct)
    {
        await IdentityLock.WaitAsync(ct);
        try { return await TryLoadNextAsync(ct); }
        finally { IdentityLock.Release(); }
    }

    /// <summary>
    /// Makes the prepared certificate the live identity - but only when its key id is the
    /// one the control plane says it adopted, so a half-completed rotation cannot install
    /// a certificate the control plane never accepted.
    /// </summary>
    public async Task<bool> AdoptNextAsync(string keyId, CancellationToken ct)
    {
        await IdentityLock.WaitAsync(ct);
        try
        {
            string payload;
            try { payload = await secrets.ResolveAsync(NextSecretName, ct); }
            catch (KeyNotFoundException) { return false; }
            using (var pending = TryLoad(payload))
            {
                // Key ids are compared ignoring case; a payload that fails to load counts as no
                // match.
                if (pending is null || !string.Equals(
                        KeyIdOf(pending), keyId, StringComparison.OrdinalIgnoreCase)) return false;
            }
            // The payload is copied verbatim, so the live identity keeps the same password and
            // PFX; writing before forgetting means a failure in between leaves both copies, which
            // ForgetNextIfAlreadyAdoptedAsync clears on the next LoadRequiredAsync.
            await secrets.PutNamedAsync(SecretName, payload, ct);
            await secrets.ForgetNamedAsync(NextSecretName, ct);
            return true;
        }
        finally { IdentityLock.Release(); }
    }

    /// <summary>
    /// The wire key id for a certificate: the Orbit relay protocol's key id of its
    /// SubjectPublicKeyInfo.
    /// </summary>
    public static string KeyIdOf(X509Certificate2 certificate)
        => Orbit.Transport.Protocol.OrbitRelayAuthProtocol.KeyId(
               certificate.PublicKey.ExportSubjectPublicKeyInfo());

    public async Task<X509Certificate2> LoadRequiredAsync(CancellationToken ct)
    {
        await IdentityLock.WaitAsync(ct);
        try
        {
            string payload;
            try { payload = await secrets.ResolveAsync(SecretName, ct); }
            catch (KeyNotFoundException ex)
            {
                // Unlike GetOrCreateAsync, this never creates a fresh identity.
                throw new InvalidOperationException("Agent identity is missing from the local vault. Run the enrollment command first.", ex);
            }
            var identity = await LoadOrRenewAsync(payload, ct);
            // Removes a next slot left behind when adoption wrote the live identity but did not
            // get to delete the pending copy.
            await ForgetNextIfAlreadyAdoptedAsync(identity, ct);
            return identity;
        }
        finally { IdentityLock.Release(); }
    }

    /// <summary>
    /// Holds until the certificate is inside RenewalWindow, so preparation happens while the
    /// live identity can still carry it rather than at the moment it expires. Re-reads the
    /// clock each pass and waits at most LongestWait at a time.
    /// </summary>
    public async Task WhenRenewalIsDueAsync(X509Certificate2 identity, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // Example: NotAfter 45 days away puts due 15 days out, reached after fifteen one-day
        // waits; an identity already inside the window returns at once. Cancellation surfaces from
        // Task.Delay.
        var due = new DateTimeOffset(identity.NotAfter.ToUniversalTime()) - RenewalWindow;
        var remaining = due - now();
        while (remaining > TimeSpan.Zero)
        {
            await Task.Delay(remaining < LongestWait ? remaining : LongestWait, ct);
            remaining = due - now();
        }
    }

    /// <summary>Drops the prepared next identity once it has become the current one.</summary>
    private async Task ForgetNextIfAlreadyAdoptedAsync(X509Certificate2 identity, CancellationToken ct)
    {
        var next = await TryLoadNextAsync(ct);
        try
        {
            if (next is not null && string.Equals(
                    KeyIdOf(next), KeyIdOf(identity), StringComparison.OrdinalIgnoreCase))
            {
                await secrets.ForgetNamedAsync(NextSecretName, ct);
            }
        }
        finally { next?.Dispose(); }
    }

    private async Task<X509Certificate2?> TryLoadNextAsync(CancellationToken ct)
    {
        try { return TryLoad(await secrets.ResolveAsync(NextSecretName, ct)); }
        catch (KeyNotFoundException) { return null; }
    }

    /// <summary>Loads a vault payload, or null when its certificate is unusable.</summary>
    private static X509Certificate2? TryLoad(string payload)
    {
        try
        {
            var (password, pfx) = Parse(payload);
            // The decoded PFX bytes are wiped whether loading succeeds or fails.
            try { return Load(pfx, password, StorageFlags); }
            finally { CryptographicOperations.ZeroMemory(pfx); }
        }
        // A malformed payload or a rejected certificate surfaces as CryptographicException
        // and counts as nothing to load.
        catch (CryptographicException) { return null; }
    }

    private async Task<X509Certificate2> LoadOrRenewAsync(string payload, CancellationToken ct)
    {
        var (password, pfx) = Parse(payload);
        try
        {
            var current = Load(pfx, password, StorageFlags);
            var createdAt = now();
            // Example: with 40 days left the certificate is checked and returned; with 10 days
            // left, or already past NotAfter since the difference is then negative, it is reissued
            // on the same key without the usability check.
            if (new DateTimeOffset(current.NotAfter.ToUniversalTime()) - createdAt >= RenewalWindow)
            {
                if (!AgentIdentityCertificatePolicy.IsUsable(current, createdAt))
                {
                    current.Dispose();
                    throw new CryptographicException("The local agent identity is invalid or expired.");
                }
                return current;
            }
            current.Dispose();
            return await RenewAsync(pfx, password, ct);
        }
        finally { CryptographicOperations.ZeroMemory(pfx); }
    }

    private async Task<X509Certificate2> RenewAsync(byte[] pfx, string password, CancellationToken ct)
    {
        // The Exportable flag is what allows the private key to be pulled out of this certificate.
        using var exportable = Load(pfx, password, StorageFlags | X509KeyStorageFlags.Exportable);
        using var stored = exportable.GetECDsaPrivateKey()
            ?? throw new CryptographicException("The local agent identity is invalid or expired.");
        // The key passes through an encrypted PKCS#8 blob under a one-off random password into a
        // standalone ECDsa that outlives the disposed certificates; one iteration is used since
        // the password is random and stays inside this method.
        var protection = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var encryptedKey = stored.ExportEncryptedPkcs8PrivateKey(protection,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1));
        try
        {
            using var key = ECDsa.Create();
            key.ImportEncryptedPkcs8PrivateKey(protection, encryptedKey, out _);
            // Confirms the re-imported key is the one the old certificate certified, so renewal
            // leaves the key id unchanged.
            if (!key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(exportable.PublicKey.ExportSubjectPublicKeyInfo()))
            {
                throw new CryptographicException("The local agent identity is invalid or expired.");
            }
            return await IssueAndStoreAsync(key, SecretName, ct);
        }
        finally { CryptographicOperations.ZeroMemory(encryptedKey); }
    }

    private async Task<X509Certificate2> IssueAndStoreAsync(ECDsa key, string secretName, CancellationToken ct)
    {
        var request = new CertificateRequest(new X500DistinguishedName("CN=CLM Agent Identity"),
            key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.2") }, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));
        var createdAt = now();
        // Back-dated five minutes so a peer with a slightly slow clock already treats it as valid;
        // with a 365-day lifetime, renewal starts about 335 days in.
        using var generated = request.CreateSelfSigned(createdAt.AddMinutes(-5), createdAt.Add(Lifetime));
        // Base64 contains no dot, so neither the password nor the PFX text can break the
        // three-part dot-separated payload that Parse splits.
        var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var pfx = generated.Export(X509ContentType.Pfx, password);
        try
        {
            await secrets.PutNamedAsync(secretName, string.Join('.', PayloadVersion, password, Convert.ToBase64String(pfx)), ct);
            // Reloaded from the exported PFX with the platform storage flags and the Load checks,
            // instead of returning the generated certificate, which is disposed on exit.
            return Load(pfx, password, StorageFlags);
        }
        finally { CryptographicOperations.ZeroMemory(pfx); }
    }

    private static X509KeyStorageFlags StorageFlags => OperatingSystem.IsWindows()
        ? X509KeyStorageFlags.DefaultKeySet
        : X509KeyStorageFlags.EphemeralKeySet;

    private static (string Password, byte[] Pfx) Parse(string payload)
    {
        // Splitting stops at three parts, so 'v1.abc.def' yields version, password and base64 PFX;
        // any other version or shape throws.
        var parts = payload.Split('.', 3);
        if (parts.Length != 3 || !string.Equals(parts[0], PayloadVersion, StringComparison.Ordinal))
            throw new CryptographicException("The local agent identity has an unsupported format.");
        try { return (parts[1], Convert.FromBase64String(parts[2])); }
        catch (FormatException ex) { throw new CryptographicException("The local agent identity is corrupt.", ex); }
    }

    private static X509Certificate2 Load(byte[] pfx, string password, X509KeyStorageFlags flags)
    {
        var certificate = X509CertificateLoader.LoadPkcs12(pfx, password, flags);
        // Disposes before throwing so a rejected certificate does not keep its key handle open.
        if (!certificate.HasPrivateKey || !AgentIdentityCertificatePolicy.IsWellFormed(certificate))
        {
            certificate.Dispose();
            throw new CryptographicException("The local agent identity is invalid or expired.");
        }
        return certificate;
    }
}
