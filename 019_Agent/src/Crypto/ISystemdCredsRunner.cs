namespace Agent.Crypto;

/// <summary>Runs systemd-creds with the given arguments and standard input.</summary>
public interface ISystemdCredsRunner
{
    /// <summary>
    /// Input bytes go through standard input, not through the argument list.
    /// </summary>
    SystemdCredsResult Run(IReadOnlyList<string> arguments, byte[] input);
}
