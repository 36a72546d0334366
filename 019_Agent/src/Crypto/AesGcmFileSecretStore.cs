/*
 * Keeps string secrets as AES-GCM encrypted files in one directory, with one random master key
 * file stored beside them. Stored secrets get a random GUID file and a reference made of RefPrefix
 * plus that id. Named secrets go to a file derived from the SHA-256 of the name, and ResolveAsync
 * accepts either form. Writes go through Protect, which loads or creates the key, encrypts, and
 * swaps a temp file into place; reads go through Unprotect. Off Windows the directory and files
 * get owner-only modes.
 */
using System.Security.Cryptography;
using System.Text;
using ControlPlane.Core.Contracts;

namespace Agent.Crypto;

/// <summary>
/// Cross-platform agent vault. Secrets are encrypted with AES-GCM using a
/// random master key stored with owner-only permissions.
///
/// Secret IDs map to files under the vault directory named after the id.
/// </summary>
public sealed partial class AesGcmFileSecretStore : ISecretStore
{
    /// <summary>
    /// Only keeps the path and creates the key lock; nothing touches disk until the first write or
    /// read.
    /// </summary>
    public AesGcmFileSecretStore(string vaultDirectory)
    {
        _vaultDirectory = vaultDirectory;
        keyLock = new object();
    }

    /// <summary>
    /// Each call makes a new random id, so storing the same value twice gives two files and two
    /// references.
    /// </summary>
    public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var id = Guid.NewGuid().ToString("N");
        Protect(id, secretValue);
        return System.Threading.Tasks.Task.FromResult($"{RefPrefix}{id}");
    }

    /// <summary>
    /// A name always maps to the same file, so a second put with that name replaces the earlier
    /// value.
    /// </summary>
    public Task PutNamedAsync(string name, string value, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Protect(NamedFile(name), value);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A name that was never stored, or was already forgotten, is a no-op rather than an error.
    /// </summary>
    public Task ForgetNamedAsync(string name, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var path = Path.Combine(_vaultDirectory, NamedFile(name));
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A prefixed reference is used as a raw file name, so SafePath in Unprotect is what rejects
    /// something like RefPrefix + "../x". Any other string is hashed as a name, so this reads what
    /// PutNamedAsync wrote.
    /// </summary>
    public Task<string> ResolveAsync(string secretRef, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fileName = secretRef.StartsWith(RefPrefix, StringComparison.Ordinal)
            ? secretRef[RefPrefix.Length..]
            : NamedFile(secretRef);
        return System.Threading.Tasks.Task.FromResult(Unprotect(fileName, secretRef));
    }

    /// <summary>
    /// Every name becomes 70 characters ("named-" plus 64 hex digits) with no separators, whatever
    /// the name contains.
    /// </summary>
    private static string NamedFile(string name) =>
        $"named-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))}";

    private void Protect(string fileName, string value)
    {
        EnsureVaultDirectory();
        byte[] key = LoadOrCreateMasterKey();
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] plaintext = Encoding.UTF8.GetBytes(value);
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[TagSize];

        // The file name is the associated data, so a blob renamed to another file fails
        // authentication on decrypt.
        using (var aesGcm = new AesGcm(key, TagSize))
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, Encoding.UTF8.GetBytes(fileName));

        // Layout is version byte 1, then the nonce from offset 1, the tag from 13 and the
        // ciphertext from 29. These fixed offsets must stay in step with NonceSize and TagSize; a
        // 5-byte secret gives a 34-byte blob.
        byte[] blob = new byte[29 + ciphertext.Length];
        blob[0] = 1;
        nonce.CopyTo(blob.AsSpan(1, NonceSize));
        tag.CopyTo(blob.AsSpan(13, TagSize));
        ciphertext.CopyTo(blob.AsSpan(29));

        // A uniquely named temp file moved over the target means readers see the old blob or the
        // complete new one, never a partial write.
        var path = SafePath(fileName);
        var temporaryPath = SafePath($".{fileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            WriteNewRestrictedFile(temporaryPath, blob);
            File.Move(temporaryPath, path, overwrite: true);
            RestrictFile(path);
        }
        finally
        {
            // The temp file still exists only if the move did not run; the plaintext and key
            // copies are wiped either way.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private string Unprotect(string fileName, string label)
    {
        var path = SafePath(fileName);
        if (!File.Exists(path))
            throw new KeyNotFoundException($"Secret '{label}' was not found in the local vault.");

        var blob = File.ReadAllBytes(path);
        // Exactly 29 bytes passes this check and decrypts to an empty string.
        if (blob.Length < 29 || blob[0] != 1)
            throw new CryptographicException("The local vault entry has an unsupported or corrupt format.");

        // If the key file was lost, a fresh key is created here and Decrypt then fails
        // authentication.
        byte[] key = LoadOrCreateMasterKey();
        byte[] plaintext = new byte[blob.Length - 1 - NonceSize - TagSize];
        try
        {
            using var aesGcm = new AesGcm(key, TagSize);
            aesGcm.Decrypt(
                blob.AsSpan(1, NonceSize),
                blob.AsSpan(29),
                blob.AsSpan(13, TagSize),
                plaintext,
                Encoding.UTF8.GetBytes(fileName));
            return Encoding.UTF8.GetString(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private byte[] LoadOrCreateMasterKey()
    {
        // The lock serializes only callers in this process; other processes are handled by
        // CreateNew and the IOException filter.
        lock (keyLock)
        {
            EnsureVaultDirectory();
            var keyPath = SafePath(MasterKeyName);
            if (!File.Exists(keyPath))
            {
                var candidate = RandomNumberGenerator.GetBytes(KeySize);
                try
                {
                    // CreateNew fails if another writer created the key after the existence check.
                    // The filter swallows that only when the file now exists, so other IO errors
                    // propagate.
                    using (var stream = OpenNewRestrictedFile(keyPath))
                    {
                        stream.Write(candidate);
                        stream.Flush(flushToDisk: true);
                        RestrictFile(keyPath);
                    }
                }
                catch (IOException) when (File.Exists(keyPath))
                {
                    // Another process won the race. Read the persisted key below.
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(candidate);
                }
            }

            // The key is always read back from disk, so a race loser uses the persisted bytes.
            // Each call returns a fresh array that the caller must zero.
            var key = File.ReadAllBytes(keyPath);
            if (key.Length != KeySize)
                throw new CryptographicException("The local vault master key has an invalid length.");
            RestrictFile(keyPath);
            return key;
        }
    }

    /// <summary>
    /// On Unix, CreateDirectory applies mode 0700 only when it creates the directory, so
    /// SetUnixFileMode also narrows an existing one.
    /// </summary>
    private void EnsureVaultDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(_vaultDirectory);
            return;
        }

        Directory.CreateDirectory(
            _vaultDirectory,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.SetUnixFileMode(
            _vaultDirectory,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static void WriteNewRestrictedFile(string path, byte[] contents)
    {
        using var stream = OpenNewRestrictedFile(path);
        stream.Write(contents);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// CreateNew throws if the path exists. On Unix the file is created as 0600 from the start.
    /// </summary>
    private static FileStream OpenNewRestrictedFile(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);
        }

        return new FileStream(
            path,
            new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
    }

    /// <summary>
    /// Reapplied after a move and on each key load, so an existing target ends at 0600.
    /// </summary>
    private static void RestrictFile(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// The result must be the vault root itself or lie under the root plus a separator. With root
    /// /v/vault, the path /v/vault2/x is rejected, and so is "../x".
    /// </summary>
    private string SafePath(string fileName)
    {
        var vaultRoot = Path.GetFullPath(_vaultDirectory);
        var candidate = Path.GetFullPath(Path.Combine(vaultRoot, fileName));
        if (candidate != vaultRoot
            && !candidate.StartsWith(vaultRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("Secret reference escapes the vault directory.");
        }
        return candidate;
    }
}
