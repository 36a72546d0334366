using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Agent.Crypto;

/// <summary>The custodian names that <c>vault reseal --to</c> takes and the key file records.</summary>
public static class MasterKeyProtectionLevels
{
    public const string Tpm = "tpm";
    public const string Os = "os";
    public const string File = "file";
}

/// <summary>
/// Custodian "file": the master key is kept as it is, and what guards it is the vault's key file,
/// written owner-only (0600, or the restricted ACL on Windows).
/// </summary>
public sealed class FileMasterKeyProtector : IMasterKeyProtector
{
    public string ProtectionLevel => MasterKeyProtectionLevels.File;
    public byte[] Protect(ReadOnlySpan<byte> masterKey) => masterKey.ToArray();
    public byte[] Unprotect(ReadOnlySpan<byte> blob) => blob.ToArray();
}

/// <summary>
/// Custodian "os" on Windows: DPAPI with the LocalMachine scope, like <see cref="DpapiSecretStore"/>,
/// so the service account that wrote the key and the administrator running the CLI both unwrap it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiMasterKeyProtector : IMasterKeyProtector
{
    /// <summary>Entropy ties the blob to this use, so another LocalMachine DPAPI blob cannot stand in.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("orbit-vault-master");

    public string ProtectionLevel => MasterKeyProtectionLevels.Os;

    public byte[] Protect(ReadOnlySpan<byte> masterKey)
    {
        var clear = masterKey.ToArray();
        try { return ProtectedData.Protect(clear, Entropy, DataProtectionScope.LocalMachine); }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    public byte[] Unprotect(ReadOnlySpan<byte> blob) =>
        ProtectedData.Unprotect(blob.ToArray(), Entropy, DataProtectionScope.LocalMachine);
}

/// <summary>
/// Custodians "os" and "tpm" on Linux: <c>systemd-creds</c> seals the master key with the host
/// key (/var/lib/systemd/credential.secret) or with the TPM2. The credential carries a fixed
/// name, so a credential sealed for something else is refused on decrypt.
/// </summary>
public sealed class SystemdCredsMasterKeyProtector(ISystemdCredsRunner runner, string protectionLevel) : IMasterKeyProtector
{
    private const string CredentialName = "orbit-vault-master";

    public string ProtectionLevel => protectionLevel;

    public byte[] Protect(ReadOnlySpan<byte> masterKey) =>
        Run("encrypt", masterKey,
            $"--with-key={(protectionLevel == MasterKeyProtectionLevels.Tpm ? "tpm2" : "host")}");

    // --newline=no: the key comes back byte for byte, never with a trailing newline.
    public byte[] Unprotect(ReadOnlySpan<byte> blob) => Run("decrypt", blob, "--newline=no");

    private byte[] Run(string verb, ReadOnlySpan<byte> input, string option)
    {
        var bytes = input.ToArray();
        try
        {
            var result = runner.Run([verb, $"--name={CredentialName}", option, "-", "-"], bytes);
            if (result.ExitCode != 0)
                throw new CryptographicException(
                    $"systemd-creds {verb} falló (código {result.ExitCode}): {result.StandardError.Trim()}");
            return result.StandardOutput;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
