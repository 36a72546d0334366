/*
 * Holds one RSA key pair in the secret store under SecretName and uses it to unwrap envelope keys
 * sealed to its public half. GetDescriptorAsync and UnwrapKeyAsync both go through
 * LoadOrCreateAsync, which creates the key on first use, but only the descriptor path rotates a
 * key near expiry; PurgeAsync replaces it outright. A replacement carries a handover signature
 * made with the key it replaces, when that key still loads.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Security;

/// <summary>Keeps the credential-encryption key pair and unwraps envelope keys without retaining decrypted key material.</summary>
public sealed class AgentCredentialKeyStore(ISecretStore secrets)
{
    /// <summary>
    /// Static, so it serialises every instance in the process; SemaphoreSlim is not reentrant, so
    /// code holding it calls TryLoadAsync and NewKey directly rather than the public methods.
    /// </summary>
    private static readonly SemaphoreSlim KeyLock = new(1, 1);
    public const string SecretName = "agent.credential-encryption.v1";

    public async Task<AgentCredentialKeyDescriptor> GetDescriptorAsync(CancellationToken ct)
        => Describe(await LoadOrCreateAsync(rotateNearExpiry: true, ct));

    public async Task<byte[]> UnwrapKeyAsync(string keyId, byte[] wrappedKey, CancellationToken ct)
    {
        // Unwrapping never rotates, since a freshly rotated key would not match the key id the
        // envelope was sealed to.
        var stored = await LoadOrCreateAsync(rotateNearExpiry: false, ct);
        var now = DateTimeOffset.UtcNow;
        // A NotBeforeUtc up to five minutes ahead of this clock is accepted; an expired key is
        // rejected, not replaced, until GetDescriptorAsync or PurgeAsync writes a new one.
        if (stored.NotBeforeUtc > now.AddMinutes(5) || stored.ExpiresAtUtc <= now)
            throw new CredentialEnvelopeException("ENVELOPE_KEY_EXPIRED");
        if (!string.Equals(stored.KeyId, keyId, StringComparison.Ordinal))
            throw new CredentialEnvelopeException("ENVELOPE_KEY_MISMATCH");

        byte[] pkcs8;
        try { pkcs8 = Convert.FromBase64String(stored.PrivateKeyPkcs8Base64); }
        catch (FormatException) { throw new CryptographicException("The local credential key is corrupt."); }
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(pkcs8, out _);
            // The decrypted envelope key belongs to the caller; only the PKCS#8 copy is wiped
            // here.
            return rsa.Decrypt(wrappedKey, RSAEncryptionPadding.OaepSHA256);
        }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
    }

    /// <summary>Replaces the stored key with a fresh one, so envelopes sealed to the previous key can no longer be opened.</summary>
    public async Task PurgeAsync(CancellationToken ct)
    {
        await KeyLock.WaitAsync(ct);
        try
        {
            StoredKey? previous;
            // A stored key that no longer parses counts as absent, so purging still succeeds and
            // the new key gets no handover signature.
            try { previous = await TryLoadAsync(ct); }
            catch (CryptographicException) { previous = null; }
            var now = DateTimeOffset.UtcNow;
            await secrets.PutNamedAsync(SecretName, JsonSerializer.Serialize(NewKey(previous, now)), ct);
        }
        finally { KeyLock.Release(); }
    }

    private async Task<StoredKey> LoadOrCreateAsync(bool rotateNearExpiry, CancellationToken ct)
    {
        await KeyLock.WaitAsync(ct);
        try
        {
            var stored = await TryLoadAsync(ct);
            var now = DateTimeOffset.UtcNow;
            // Example: with rotation on, a key expiring in 30 hours is kept and one expiring in 20
            // hours is replaced. A corrupt secret throws from TryLoadAsync instead of being
            // overwritten.
            if (stored != null && (!rotateNearExpiry || stored.ExpiresAtUtc > now.AddDays(1))) return stored;
            stored = NewKey(stored, now);
            await secrets.PutNamedAsync(SecretName, JsonSerializer.Serialize(stored), ct);
            return stored;
        }
        finally { KeyLock.Release(); }
    }

    private async Task<StoredKey?> TryLoadAsync(CancellationToken ct)
    {
        try { return JsonSerializer.Deserialize<StoredKey>(await secrets.ResolveAsync(SecretName, ct)); }
        catch (KeyNotFoundException) { return null; }
        catch (JsonException ex) { throw new CryptographicException("The local credential key is corrupt.", ex); }
    }

    private static StoredKey NewKey(StoredKey? previous, DateTimeOffset now)
    {
        using var rsa = RSA.Create(3072);
        var privateKey = rsa.ExportPkcs8PrivateKey();
        var publicKey = rsa.ExportSubjectPublicKeyInfo();
        try
        {
            // KeyId is the lowercase hex SHA-256 of the public SPKI, 64 characters; validity spans
            // five minutes back to 90 days ahead.
            return new StoredKey(
                Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant(),
                now.AddMinutes(-5), now.AddDays(90),
                Convert.ToBase64String(privateKey), Convert.ToBase64String(publicKey),
                previous is null ? null : SignHandover(previous, publicKey));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
            CryptographicOperations.ZeroMemory(publicKey);
        }
    }

    /// <summary>
    /// Returns null rather than throwing when the old private key will not decode or import, so
    /// rotation does not fail on a damaged predecessor.
    /// </summary>
    private static string? SignHandover(StoredKey previous, byte[] nextSpki)
    {
        byte[] previousPkcs8;
        try { previousPkcs8 = Convert.FromBase64String(previous.PrivateKeyPkcs8Base64); }
        catch (FormatException) { return null; }
        try
        {
            using var previousRsa = RSA.Create();
            previousRsa.ImportPkcs8PrivateKey(previousPkcs8, out _);
            return AgentCredentialKeyHandover.Sign(previousRsa, nextSpki);
        }
        catch (CryptographicException) { return null; }
        finally { CryptographicOperations.ZeroMemory(previousPkcs8); }
    }

    private static AgentCredentialKeyDescriptor Describe(StoredKey key)
        => new("1", key.KeyId, "RSA-OAEP-256+A256GCM", key.PublicKeySpkiBase64,
            key.NotBeforeUtc, key.ExpiresAtUtc, key.HandoverSignatureBase64);

    private sealed record StoredKey(
        string KeyId,
        DateTimeOffset NotBeforeUtc,
        DateTimeOffset ExpiresAtUtc,
        string PrivateKeyPkcs8Base64,
        string PublicKeySpkiBase64,
        string? HandoverSignatureBase64 = null);
}

/// <summary>
/// Fail-closed envelope error carrying a machine-readable code.
/// </summary>
public sealed class CredentialEnvelopeException : Exception
{
    public CredentialEnvelopeException(string code) : base(code) => Code = code;
    public string Code { get; }
}
