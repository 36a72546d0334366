using System.Security.Cryptography;
using Agent.Crypto;
using ControlPlane.Core.Contracts;

namespace Agent.Services;

/// <summary>
/// Opens the agent's vault: the same <see cref="OrbitVault"/> over the same directory and custodian
/// for the service, <c>enroll</c>, <c>health-check</c> and the <c>vault</c> verbs.
/// </summary>
public static class AgentSecretStoreFactory
{
    /// <summary>The vault in <see cref="ResolveVaultDirectory"/>, under the custodian <see cref="ProtectorFor"/> picks.</summary>
    public static ISecretStore Create(string? vaultDirectory)
    {
        var directory = ResolveVaultDirectory(vaultDirectory);
        return new OrbitVault(directory, ProtectorFor(directory), ProtectorForLevel);
    }

    /// <summary>
    /// The configured directory as a full path; without one, the machine-wide default:
    /// <c>%ProgramData%\Orbit\clm-agent\vault</c> on Windows, <c>/var/lib/clm-agent/vault</c> for
    /// root elsewhere, and the user's data folder (<c>~/.local/share/clm-agent/vault</c>) otherwise.
    /// </summary>
    public static string ResolveVaultDirectory(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(configured));
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Orbit", "clm-agent", "vault");
        return Environment.IsPrivilegedProcess
            ? "/var/lib/clm-agent/vault"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "clm-agent", "vault");
    }

    /// <summary>
    /// The custodian the vault's key file names; for a vault with no key yet, the best this host
    /// offers, which then becomes the recorded one on the first write.
    /// </summary>
    public static IMasterKeyProtector ProtectorFor(string vaultDirectory) =>
        OrbitVault.ReadProtectionLevel(vaultDirectory) is { } level
            ? ProtectorForLevel(level)
            : BestAvailableProtector();

    /// <summary>
    /// The custodian named by <c>--to</c>: <c>tpm</c> (systemd-creds sealing with the TPM2),
    /// <c>os</c> (DPAPI on Windows, the systemd-creds host key elsewhere) or <c>file</c> (the key
    /// file, owner-only). A level the host cannot provide is refused with the reason.
    /// </summary>
    public static IMasterKeyProtector ProtectorForLevel(string level)
    {
        switch (level)
        {
            case MasterKeyProtectionLevels.File:
                return new FileMasterKeyProtector();
            case MasterKeyProtectionLevels.Os when OperatingSystem.IsWindows():
                return new DpapiMasterKeyProtector();
            case MasterKeyProtectionLevels.Os:
                return new SystemdCredsMasterKeyProtector(SystemdCreds(level), level);
            case MasterKeyProtectionLevels.Tpm when OperatingSystem.IsWindows():
                throw new PlatformNotSupportedException(
                    "Custodio 'tpm' no disponible: en Windows este agente sella la llave maestra con DPAPI ('os') o en fichero ('file').");
            case MasterKeyProtectionLevels.Tpm:
                var runner = SystemdCreds(level);
                if (runner.Run(["has-tpm2", "--quiet"], []).ExitCode != 0)
                    throw new PlatformNotSupportedException(
                        "Custodio 'tpm' no disponible: este host no tiene un TPM2 utilizable (systemd-creds has-tpm2). Usá --to os o --to file.");
                return new SystemdCredsMasterKeyProtector(runner, level);
            default:
                throw new ArgumentException($"Custodio '{level}' desconocido: los válidos son tpm, os y file.", nameof(level));
        }
    }

    /// <summary>
    /// The strongest custodian that works here: tpm, then os, each tried with a round trip of a
    /// throw-away key; file when neither does (no systemd-creds, no TPM, no right to the host key).
    /// </summary>
    public static IMasterKeyProtector BestAvailableProtector()
    {
        foreach (var level in new[] { MasterKeyProtectionLevels.Tpm, MasterKeyProtectionLevels.Os })
        {
            try
            {
                var protector = ProtectorForLevel(level);
                var probe = RandomNumberGenerator.GetBytes(32);
                if (CryptographicOperations.FixedTimeEquals(protector.Unprotect(protector.Protect(probe)), probe))
                    return protector;
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or CryptographicException or IOException
                or UnauthorizedAccessException or TimeoutException or System.ComponentModel.Win32Exception)
            {
                // This custodian is not usable here; the next one is tried.
            }
        }
        return new FileMasterKeyProtector();
    }

    private static SystemdCredsProcessRunner SystemdCreds(string level) =>
        new(SystemdCredsProcessRunner.Locate()
            ?? throw new PlatformNotSupportedException(
                $"Custodio '{level}' no disponible: este host no tiene systemd-creds. Usá --to file."));
}
