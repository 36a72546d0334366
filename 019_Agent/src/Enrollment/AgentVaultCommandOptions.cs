/*
 * Parses the vault subcommands. The first argument selects the operation. The remaining arguments
 * are options, and some of them are accepted only for one operation. Checks that depend on the
 * operation run after the loop, and the path is made absolute last.
 */
using Agent.Crypto;

namespace Agent.Enrollment;

/// <summary>
/// <c>clm-agent vault verify|rotate|reseal|erase --runtime-config &lt;path&gt;</c>. This parser is
/// the only guard of <c>erase</c>: it accepts it only with <c>--confirm BORRAR</c>.
/// </summary>
public sealed record AgentVaultCommandOptions(AgentVaultOperation Operation, string RuntimeConfigurationPath, string? TargetProtectionLevel)
{
    /// <summary>
    /// The comparison is ordinal, so it is case-sensitive: "borrar" is rejected.
    /// </summary>
    public const string EraseConfirmation = "BORRAR";

    public static AgentVaultCommandOptions Parse(string[] args)
    {
        // The operation must come first, which is why the option loop starts at index 1.
        if (args.Length == 0)
            throw new ArgumentException("vault necesita una operación: verify, rotate, reseal o erase.");
        var operation = args[0] switch
        {
            "verify" => AgentVaultOperation.Verify,
            "rotate" => AgentVaultOperation.Rotate,
            "reseal" => AgentVaultOperation.Reseal,
            "erase" => AgentVaultOperation.Erase,
            _ => throw new ArgumentException($"'{args[0]}' no es una operación de vault: verify, rotate, reseal o erase."),
        };
        string? path = null, confirm = null, target = null;
        for (var i = 1; i < args.Length; i++)
        {
            // On any other operation, --confirm and --to fall through to Unknown, so "vault verify
            // --to tpm" throws.
            if (args[i] == "--runtime-config") path = CommandLineArguments.ValueOf(args, ref i);
            else if (args[i] == "--confirm" && operation == AgentVaultOperation.Erase) confirm = CommandLineArguments.ValueOf(args, ref i);
            else if (args[i] == "--to" && operation == AgentVaultOperation.Reseal) target = CommandLineArguments.ValueOf(args, ref i);
            else throw CommandLineArguments.Unknown($"vault {args[0]}", args[i]);
        }
        if (path is null)
            throw new ArgumentException($"vault {args[0]} necesita --runtime-config <path>.");
        // A missing --confirm leaves confirm null, and null never equals the constant.
        if (operation == AgentVaultOperation.Erase && !string.Equals(confirm, EraseConfirmation, StringComparison.Ordinal))
            throw new ArgumentException($"vault erase es irreversible: confirmalo con --confirm {EraseConfirmation}.");
        // The target stays null unless the operation is reseal. Reseal without --to is accepted,
        // and then the target is null.
        if (target is not null and not (MasterKeyProtectionLevels.Tpm or MasterKeyProtectionLevels.Os or MasterKeyProtectionLevels.File))
            throw new ArgumentException($"--to '{target}' no es un custodio: tpm, os o file.");
        return new(operation, Path.GetFullPath(path), target);
    }
}
