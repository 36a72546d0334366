using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Crypto;

/// <summary>
/// The agent's vault. Entries are AES-256-GCM blobs under a random master key; the key itself is
/// kept in <c>vault-key.json</c> wrapped by a custodian (<see cref="IMasterKeyProtector"/>: tpm, os
/// or file) whose name the file records. Every entry carries the generation of the key that sealed
/// it, and every operation is written to a chained audit (<see cref="VaultAuditTrail"/>).
///
/// Entry files are named like <see cref="AesGcmFileSecretStore"/>'s: <c>named-{SHA256HEX}</c> for
/// a name, the 32-hex id for a <see cref="StoreAsync"/> reference. Nothing touches disk until the
/// first write, which creates the directory and the key (generation 1). A lock file serialises
/// operations across threads and processes, so the CLI's vault verbs can run beside the service.
/// </summary>
public sealed class OrbitVault : ISecretStore
{
    /// <summary>The prefix of every reference <see cref="StoreAsync"/> returns, followed by 32 hex digits.</summary>
    public const string RefPrefix = ReferenciaDelVault.Prefijo;

    private const string KeyFileName = "vault-key.json";
    private const string LockFileName = "vault.lock";
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    // Layout: version byte 2, generation (8 bytes, big-endian), nonce, tag, ciphertext. The first
    // nine bytes and the file name are the associated data.
    private const byte BlobVersion = 2;
    private const int HeaderSize = 1 + 8;
    private const int CiphertextOffset = HeaderSize + NonceSize + TagSize;

    private readonly string _vaultDirectory;
    private readonly VaultAuditTrail _audit;
    private IMasterKeyProtector _protector;
    private readonly Func<string, IMasterKeyProtector>? _custodianFor;
    // Unwrapped keys by their wrapped form, so a custodian that runs a process is not asked on
    // every read; a rotation, erase or reseal elsewhere changes the wrapped form and misses here.
    private readonly Dictionary<string, byte[]> _unwrapped = new(StringComparer.Ordinal);

    private sealed record KeyFile(int Version, long Generation, string Protection, string Key,
        long? PreviousGeneration = null, string? PreviousKey = null);

    /// <param name="custodianFor">
    /// When given, the custodian for the level the key file names, so a vault kept open (the
    /// service's) follows a <c>vault reseal</c> run by another process; without it such a change
    /// is refused until the vault is opened again.
    /// </param>
    public OrbitVault(string vaultDirectory, IMasterKeyProtector protector, Func<string, IMasterKeyProtector>? custodianFor = null)
    {
        _vaultDirectory = vaultDirectory;
        _protector = protector;
        _custodianFor = custodianFor;
        _audit = new VaultAuditTrail(vaultDirectory);
    }

    /// <summary>The custodian recorded for the vault in that directory, or null when it has no key yet.</summary>
    public static string? ReadProtectionLevel(string vaultDirectory) =>
        ReadKeyFile(Path.Combine(vaultDirectory, KeyFileName))?.Protection;

    /// <summary>The 32-hex entry id of a <see cref="StoreAsync"/> reference; anything else is refused.</summary>
    public static string EntryIdOf(string secretRef) => ReferenciaDelVault.EsAleatoria(secretRef)
        ? secretRef[RefPrefix.Length..]
        : throw new ArgumentException("No es una referencia aleatoria del vault.", nameof(secretRef));

    public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A fresh id on every call: the logical name is not part of the entry.
        var id = Guid.NewGuid().ToString("N");
        Locked(create: true, () => Audited(VaultAuditOperation.Put, id, () => Seal(id, secretValue)));
        return Task.FromResult(RefPrefix + id);
    }

    public Task PutNamedAsync(string name, string value, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var file = NamedFile(name);
        Locked(create: true, () => Audited(VaultAuditOperation.Put, file, () => Seal(file, value)));
        return Task.CompletedTask;
    }

    public Task<string> ResolveAsync(string secretRef, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var file = secretRef.StartsWith(RefPrefix, StringComparison.Ordinal) ? EntryIdOf(secretRef) : NamedFile(secretRef);
        if (!File.Exists(KeyPath))
            throw new KeyNotFoundException($"Secret '{secretRef}' was not found in the local vault.");
        return Task.FromResult(Locked(create: false, () => Audited(VaultAuditOperation.Get, file, () => Open(file, secretRef))));
    }

    public Task ForgetNamedAsync(string name, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Forget(NamedFile(name));
        return Task.CompletedTask;
    }

    /// <summary>Deletes the entry a <see cref="StoreAsync"/> reference names; a missing entry is not an error.</summary>
    public Task ForgetReferenceAsync(string secretRef, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Forget(EntryIdOf(secretRef));
        return Task.CompletedTask;
    }

    /// <summary>Walks the current generation's audit window. Writes nothing.</summary>
    public VaultAuditVerification VerifyAudit() => _audit.Verify(CurrentGeneration);

    public VaultAuditHead ReadAuditHead() => _audit.ReadHead(CurrentGeneration);

    /// <summary>
    /// Wraps the SAME master key (and the previous one, mid-rotation) with <paramref name="target"/>.
    /// The generation and the entries are not touched. Returns the custodian now in charge.
    /// </summary>
    public Task<string> ResealAsync(IMasterKeyProtector target, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Locked(create: false, () =>
        {
            var record = RequiredKeyFile();
            var resealed = record with
            {
                Protection = target.ProtectionLevel,
                Key = Rewrap(record.Key, target),
                PreviousKey = record.PreviousKey is null ? null : Rewrap(record.PreviousKey, target),
            };
            WriteKeyFile(resealed);
            var from = _protector.ProtectionLevel;
            _protector = target;
            _audit.Append(record.Generation, VaultAuditOperation.Reseal, VaultAuditOutcome.Ok, $"{from}->{target.ProtectionLevel}");
            return target.ProtectionLevel;
        }));
    }

    /// <summary>
    /// A new master key for the next generation, with every entry re-encrypted under it: the
    /// secrets stay readable. The new key is recorded beside the old one before any entry moves,
    /// so a rotation that stops halfway leaves every entry readable and is finished by the next.
    /// Returns the new generation.
    /// </summary>
    public Task<long> RotateMasterKeyAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Locked(create: false, () =>
        {
            var record = RequiredKeyFile();
            if (record.PreviousKey is not null) record = FinishRotation(record);
            var head = _audit.ReadHead(record.Generation);
            var next = RandomNumberGenerator.GetBytes(KeySize);
            try
            {
                var rotating = record with
                {
                    Generation = record.Generation + 1,
                    Key = Convert.ToBase64String(_protector.Protect(next)),
                    PreviousGeneration = record.Generation,
                    PreviousKey = record.Key,
                };
                WriteKeyFile(rotating);
                FinishRotation(rotating);
            }
            finally { CryptographicOperations.ZeroMemory(next); }
            _audit.Append(record.Generation + 1, VaultAuditOperation.Rotate, VaultAuditOutcome.Ok, $"g{record.Generation}:{head.Hash}");
            return record.Generation + 1;
        }));
    }

    /// <summary>
    /// A new master key for the next generation WITHOUT re-encrypting: the old key is replaced, so
    /// no entry can be decrypted again. The undecryptable entry files are then deleted, which
    /// leaves an empty vault the agent can enroll into again. Returns the new generation.
    /// </summary>
    public Task<long> CryptoEraseAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Locked(create: false, () =>
        {
            var record = RequiredKeyFile();
            var head = _audit.ReadHead(record.Generation);
            var next = RandomNumberGenerator.GetBytes(KeySize);
            try
            {
                WriteKeyFile(new KeyFile(1, record.Generation + 1, _protector.ProtectionLevel,
                    Convert.ToBase64String(_protector.Protect(next))));
            }
            finally { CryptographicOperations.ZeroMemory(next); }
            ForgetCachedKeys();
            foreach (var entry in EntryFiles()) File.Delete(entry);
            _audit.Append(record.Generation + 1, VaultAuditOperation.Erase, VaultAuditOutcome.Ok, $"g{record.Generation}:{head.Hash}");
            return record.Generation + 1;
        }));
    }

    private string KeyPath => Path.Combine(_vaultDirectory, KeyFileName);

    /// <summary>The generation whose audit counts: the key file's, or 1 (the one a first write creates).</summary>
    private long CurrentGeneration => ReadKeyFile(KeyPath)?.Generation ?? 1;

    private static string NamedFile(string name) =>
        $"named-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))}";

    private void Forget(string file)
    {
        if (!File.Exists(KeyPath)) return;
        Locked(create: false, () => Audited(VaultAuditOperation.Forget, file, () =>
        {
            var path = SafePath(file);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }, existed => existed ? VaultAuditOutcome.Ok : VaultAuditOutcome.NotFound));
    }

    /// <summary>Runs an operation and records it, with its outcome, in the current generation's audit.</summary>
    private T Audited<T>(string operation, string subject, Func<T> body, Func<T, string>? outcomeOf = null)
    {
        T result;
        try { result = body(); }
        catch (KeyNotFoundException)
        {
            _audit.Append(CurrentGeneration, operation, VaultAuditOutcome.NotFound, subject);
            throw;
        }
        catch (Exception) when (File.Exists(KeyPath))
        {
            _audit.Append(CurrentGeneration, operation, VaultAuditOutcome.Error, subject);
            throw;
        }
        _audit.Append(CurrentGeneration, operation, outcomeOf?.Invoke(result) ?? VaultAuditOutcome.Ok, subject);
        return result;
    }

    private bool Seal(string file, string value)
    {
        var record = ReadKeyFile(KeyPath) ?? CreateKeyFile();
        var key = KeyOf(record, record.Generation);
        var plaintext = Encoding.UTF8.GetBytes(value);
        try { WriteEntry(file, Encrypt(key, record.Generation, file, plaintext)); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
        return true;
    }

    private string Open(string file, string label)
    {
        var path = SafePath(file);
        if (!File.Exists(path))
            throw new KeyNotFoundException($"Secret '{label}' was not found in the local vault.");
        var plaintext = Decrypt(RequiredKeyFile(), file, File.ReadAllBytes(path));
        try { return Encoding.UTF8.GetString(plaintext); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    /// <summary>
    /// Moves every entry still sealed under the previous key to the current one, then drops the
    /// previous key from the key file. Entries of a generation that no key covers any more (left by
    /// an erase) are unreadable already and stay as they are.
    /// </summary>
    private KeyFile FinishRotation(KeyFile record)
    {
        var key = KeyOf(record, record.Generation);
        foreach (var path in EntryFiles())
        {
            var file = Path.GetFileName(path);
            var blob = File.ReadAllBytes(path);
            if (BlobGeneration(blob) != record.PreviousGeneration) continue;
            var plaintext = Decrypt(record, file, blob);
            try { WriteEntry(file, Encrypt(key, record.Generation, file, plaintext)); }
            finally { CryptographicOperations.ZeroMemory(plaintext); }
        }
        var finished = record with { PreviousGeneration = null, PreviousKey = null };
        WriteKeyFile(finished);
        return finished;
    }

    private static byte[] Encrypt(byte[] key, long generation, string file, ReadOnlySpan<byte> plaintext)
    {
        var blob = new byte[CiphertextOffset + plaintext.Length];
        blob[0] = BlobVersion;
        BinaryPrimitives.WriteInt64BigEndian(blob.AsSpan(1, 8), generation);
        RandomNumberGenerator.Fill(blob.AsSpan(HeaderSize, NonceSize));
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(blob.AsSpan(HeaderSize, NonceSize), plaintext, blob.AsSpan(CiphertextOffset),
            blob.AsSpan(HeaderSize + NonceSize, TagSize), AssociatedData(blob, file));
        return blob;
    }

    private byte[] Decrypt(KeyFile record, string file, byte[] blob)
    {
        if (blob.Length < CiphertextOffset || blob[0] != BlobVersion)
            throw new CryptographicException("The local vault entry has an unsupported or corrupt format.");
        var key = KeyOf(record, BlobGeneration(blob));
        var plaintext = new byte[blob.Length - CiphertextOffset];
        using var aes = new AesGcm(key, TagSize);
        // Throws on any change to the blob, on another key, and on a blob moved to another file name.
        aes.Decrypt(blob.AsSpan(HeaderSize, NonceSize), blob.AsSpan(CiphertextOffset),
            blob.AsSpan(HeaderSize + NonceSize, TagSize), plaintext, AssociatedData(blob, file));
        return plaintext;
    }

    private static long BlobGeneration(byte[] blob) =>
        blob.Length >= HeaderSize ? BinaryPrimitives.ReadInt64BigEndian(blob.AsSpan(1, 8)) : -1;

    private static byte[] AssociatedData(byte[] blob, string file) =>
        [.. blob.AsSpan(0, HeaderSize), .. Encoding.UTF8.GetBytes(file)];

    /// <summary>The unwrapped key of that generation: the current one, or the previous one mid-rotation.</summary>
    private byte[] KeyOf(KeyFile record, long generation)
    {
        EnsureCustodian(record);
        var wrapped = generation == record.Generation ? record.Key
            : generation == record.PreviousGeneration ? record.PreviousKey
            : null;
        if (wrapped is null)
            throw new CryptographicException(
                $"La entrada es de la generación {generation}, cuya llave ya no existe en este vault (generación {record.Generation}).");
        // Keys this record no longer names (rotated, erased or resealed away) are dropped first.
        foreach (var stale in _unwrapped.Keys.Where(k => k != record.Key && k != record.PreviousKey).ToList())
        {
            CryptographicOperations.ZeroMemory(_unwrapped[stale]);
            _unwrapped.Remove(stale);
        }
        if (_unwrapped.TryGetValue(wrapped, out var cached)) return cached;
        var key = _protector.Unprotect(Convert.FromBase64String(wrapped));
        if (key.Length != KeySize)
            throw new CryptographicException("The local vault master key has an invalid length.");
        _unwrapped[wrapped] = key;
        return key;
    }

    /// <summary>The key file's custodian must be the one this vault wraps and unwraps with.</summary>
    private void EnsureCustodian(KeyFile record)
    {
        if (record.Protection != _protector.ProtectionLevel && _custodianFor is not null)
            _protector = _custodianFor(record.Protection);
        if (record.Protection != _protector.ProtectionLevel)
            throw new InvalidOperationException(
                $"La llave maestra de este vault la custodia '{record.Protection}', no '{_protector.ProtectionLevel}'.");
    }

    private string Rewrap(string wrapped, IMasterKeyProtector target)
    {
        var key = _protector.Unprotect(Convert.FromBase64String(wrapped));
        try
        {
            var rewrapped = target.Protect(key);
            // The new custodian must give the key back before the old wrapping is replaced.
            var back = target.Unprotect(rewrapped);
            var same = CryptographicOperations.FixedTimeEquals(back, key);
            CryptographicOperations.ZeroMemory(back);
            if (!same) throw new CryptographicException($"El custodio '{target.ProtectionLevel}' no devolvió la misma llave maestra.");
            return Convert.ToBase64String(rewrapped);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private void ForgetCachedKeys()
    {
        foreach (var key in _unwrapped.Values) CryptographicOperations.ZeroMemory(key);
        _unwrapped.Clear();
    }

    private KeyFile CreateKeyFile()
    {
        var key = RandomNumberGenerator.GetBytes(KeySize);
        try
        {
            var record = new KeyFile(1, 1, _protector.ProtectionLevel, Convert.ToBase64String(_protector.Protect(key)));
            WriteKeyFile(record);
            _audit.Append(1, VaultAuditOperation.Create, VaultAuditOutcome.Ok, _protector.ProtectionLevel);
            return record;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private KeyFile RequiredKeyFile()
    {
        var record = ReadKeyFile(KeyPath)
            ?? throw new InvalidOperationException($"No hay vault en '{_vaultDirectory}': el agente todavía no guardó nada.");
        EnsureCustodian(record);
        return record;
    }

    private static KeyFile? ReadKeyFile(string path)
    {
        if (!File.Exists(path)) return null;
        var record = JsonSerializer.Deserialize<KeyFile>(File.ReadAllText(path));
        if (record is not { Version: 1, Generation: > 0, Protection: not null, Key: not null })
            throw new CryptographicException("The local vault key file has an unsupported or corrupt format.");
        return record;
    }

    private void WriteKeyFile(KeyFile record) => WriteAtomically(KeyFileName, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record)));

    private void WriteEntry(string file, byte[] blob) => WriteAtomically(file, blob);

    /// <summary>
    /// Written owner-only to a dotted temp file and moved over the target, so a reader sees either
    /// the old file or the new one.
    /// </summary>
    private void WriteAtomically(string file, byte[] contents)
    {
        var path = SafePath(file);
        var temporary = SafePath($".{file}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = VaultFileSecurity.CreateRestricted(temporary))
            {
                stream.Write(contents);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Entry files only: hashed names and 32-hex ids; the key, the audit and temp files are not entries.</summary>
    private IEnumerable<string> EntryFiles() =>
        Directory.Exists(_vaultDirectory)
            ? Directory.GetFiles(_vaultDirectory).Where(path =>
            {
                var name = Path.GetFileName(path);
                return (name.StartsWith("named-", StringComparison.Ordinal) && name.Length == 70)
                    || (name.Length == 32 && name.All(Uri.IsHexDigit));
            })
            : [];

    private T Locked<T>(bool create, Func<T> body)
    {
        if (create) EnsureVaultDirectory();
        // No key yet means nothing to guard: the body finds no vault and says so.
        else if (!File.Exists(KeyPath)) return body();
        using var gate = AcquireLock();
        return body();
    }

    /// <summary>
    /// An exclusive handle on the lock file (flock on Unix, a sharing violation on Windows) is the
    /// vault's mutex; a busy vault is retried for half a minute.
    /// </summary>
    private FileStream AcquireLock()
    {
        var path = SafePath(LockFileName);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                var options = new FileStreamOptions { Mode = FileMode.OpenOrCreate, Access = FileAccess.ReadWrite, Share = FileShare.None };
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                return new FileStream(path, options);
            }
            catch (IOException ex) when (ex is not DirectoryNotFoundException && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
        }
    }

    private void EnsureVaultDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(_vaultDirectory);
            return;
        }
        const UnixFileMode ownerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        Directory.CreateDirectory(_vaultDirectory, ownerOnly);
        // The create mode applies only to a new directory; this also tightens one that existed.
        File.SetUnixFileMode(_vaultDirectory, ownerOnly);
    }

    private string SafePath(string fileName)
    {
        var vaultRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_vaultDirectory));
        var candidate = Path.GetFullPath(Path.Combine(vaultRoot, fileName));
        if (!candidate.StartsWith(vaultRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Secret reference escapes the vault directory.");
        return candidate;
    }
}
