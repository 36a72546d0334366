/*
 * Gives the command parsers a shared way to read an option's value and a shared error for an
 * unrecognised argument.
 */
namespace Agent.Enrollment;

/// <summary>Reads the value that follows an option, for the typed command parsers.</summary>
internal static class CommandLineArguments
{
    public static string ValueOf(string[] args, ref int index)
    {
        var option = args[index];
        // The value must exist, be non-empty and not start with "--". So "--name --gateway x"
        // fails instead of taking "--gateway" as the name.
        if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal) || args[index + 1].Length == 0)
            throw new ArgumentException($"{option} necesita un valor.");
        // Advancing the index here makes the caller's loop skip the value that was just consumed.
        return args[++index];
    }

    public static ArgumentException Unknown(string verb, string argument) =>
        new($"'{argument}' no es una opción de '{verb}'. Ver clm-agent --help.");
}
