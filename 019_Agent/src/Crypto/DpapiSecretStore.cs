/*
 * Keeps string secrets as DPAPI-protected files in one directory, using the LocalMachine scope and
 * no extra entropy. Stored secrets get a random GUID file and a reference made of RefPrefix plus
 * that id. Named secrets go to a file built from the SHA-256 hex of the name, and ResolveAsync
 * accepts either form. Writes go through Protect, which swaps a temp file into place, and reads go
 * through Unprotect. Both throw PlatformNotSupportedException off Windows.
 */
using System.Security.Cryptography;
using System.Text;
using ControlPlane.Core.Contracts;

namespace Agent.Crypto;

/// <summary>
/// Windows-only ISecretStore backed by DPAPI. Secret bytes encrypted with the
/// LocalMachine scope are each stored under the vault directory, in a file
/// named after the secret id.
/// </summary>
public sealed partial class DpapiSecretStore : ISecretStore
{
    public DpapiSecretStore(string vaultDirectory) => _vaultDirectory = vaultDirectory;

    /// <summary>
    /// Creates the directory first, because Protect does not create it. A new GUID per call means
    /// repeated stores never overwrite each other.
    /// </summary>
    public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct)
    {
        Directory.CreateDirectory(_vaultDirectory);
        var id = Guid.NewGuid().ToString("N");
        Protect(id, secretValue);
        return Task.FromResult($"{RefPrefix}{id}");
    }

    public Task PutNamedAsync(string name, string value, CancellationToken ct)
    {
        Directory.CreateDirectory(_vaultDirectory);
        Protect(NamedFile(name), value);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A missing file is a no-op rather than an error.
    /// </summary>
    public Task ForgetNamedAsync(string name, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var path = Path.Combine(_vaultDirectory, NamedFile(name));
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A prefixed reference is taken as a raw file name and checked by SafePath in Unprotect; any
    /// other string is hashed as a name.
    /// </summary>
    public Task<string> ResolveAsync(string secretRef, CancellationToken ct)
    {
        var fileName = secretRef.StartsWith(RefPrefix, StringComparison.Ordinal)
            ? secretRef[RefPrefix.Length..]
            : NamedFile(secretRef);
        return Task.FromResult(Unprotect(fileName, secretRef));
    }

    private static string NamedFile(string name) =>
        $"named-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))}";

    private void Protect(string fileName, string value)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI agent vault is only available on Windows.");

        byte[] plaintext = Encoding.UTF8.GetBytes(value);
        // LocalMachine scope ties the bytes to this machine rather than to one user account, so
        // the file will not decrypt on another machine.
        byte[] protectedBytes = ProtectedData.Protect(
            plaintext, optionalEntropy: null, DataProtectionScope.LocalMachine);

        var path = SafePath(fileName);
        // Writing a temp file and moving it over the target leaves the target either old or
        // complete. The finally block removes the temp file only if the move did not run.
        var temporaryPath = SafePath($".{fileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    private string Unprotect(string fileName, string label)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI agent vault is only available on Windows.");

        var path = SafePath(fileName);
        if (!File.Exists(path))
            throw new KeyNotFoundException($"Secret '{label}' no encontrado en el vault.");

        byte[] protectedBytes = File.ReadAllBytes(path);
        // Corrupt bytes, or bytes protected on another machine, make this throw a
        // CryptographicException.
        byte[] plaintext = ProtectedData.Unprotect(
            protectedBytes, optionalEntropy: null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(plaintext);
    }

    /// <summary>
    /// The full path must be the vault root or lie under the root plus a separator; otherwise the
    /// call throws UnauthorizedAccessException.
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
