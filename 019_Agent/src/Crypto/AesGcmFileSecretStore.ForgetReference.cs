namespace Agent.Crypto;

/// <summary>
/// The other half of the AES-GCM file vault: its layout constants, its state and forgetting an
/// entry by the reference <see cref="StoreAsync"/> returned.
/// </summary>
public sealed partial class AesGcmFileSecretStore
{
    /// <summary>Same prefix as <see cref="OrbitVault"/>, so a reference reads the same in either store.</summary>
    private const string RefPrefix = OrbitVault.RefPrefix;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const string MasterKeyName = "master.key";

    private readonly string _vaultDirectory;
    private readonly object keyLock;

    /// <summary>
    /// Deletes the entry a <see cref="StoreAsync"/> reference names; a missing entry is ignored.
    /// Names are refused here: they are forgotten with <see cref="ForgetNamedAsync"/>.
    /// </summary>
    public Task ForgetReferenceAsync(string secretRef, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var path = SafePath(OrbitVault.EntryIdOf(secretRef));
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
}
