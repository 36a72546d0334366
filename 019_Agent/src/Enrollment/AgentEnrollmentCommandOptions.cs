/*
 * Turns the arguments of the enroll command into typed options. Each argument is matched in order,
 * and options that carry a value take the next argument through CommandLineArguments.ValueOf. The
 * required values and the allowed combinations are checked only once all arguments have been read.
 * After that, the configuration path gets its default and is made absolute. The token is never
 * read here: the only requirement is that --token-stdin is present.
 */
using Agent.Services;

namespace Agent.Enrollment;

/// <summary>
/// <c>clm-agent enroll --gateway &lt;https-url/agents&gt; --name &lt;agent-name&gt; [--vault-directory &lt;path&gt;]
/// [--configuration &lt;path&gt;] [--dev-trust-server] --token-stdin</c>. Without <c>--configuration</c> the
/// runtime configuration goes to <c>agent.json</c> beside the vault directory.
/// </summary>
public sealed record AgentEnrollmentCommandOptions(Uri GatewayUrl, string AgentName, string? VaultDirectory, string ConfigurationPath, bool DevTrustServer)
{
    public static AgentEnrollmentCommandOptions Parse(string[] args)
    {
        // If an option is repeated, the later value overwrites the earlier one, so "--name a
        // --name b" yields "b".
        string? gateway = null, name = null, vault = null, configuration = null;
        bool devTrust = false, tokenStdin = false;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--gateway": gateway = CommandLineArguments.ValueOf(args, ref i); break;
                case "--name": name = CommandLineArguments.ValueOf(args, ref i); break;
                case "--vault-directory": vault = CommandLineArguments.ValueOf(args, ref i); break;
                case "--configuration": configuration = CommandLineArguments.ValueOf(args, ref i); break;
                case "--dev-trust-server": devTrust = true; break;
                case "--token-stdin": tokenStdin = true; break;
                default: throw CommandLineArguments.Unknown("enroll", args[i]);
            }
        }
        // Uri.TryCreate returns false for a null string, so a missing --gateway fails here as
        // well. A relative URL or an http URL is rejected by the same check.
        if (!Uri.TryCreate(gateway, UriKind.Absolute, out var gatewayUrl) || gatewayUrl.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("enroll necesita --gateway con la URL https del hub del gateway (…/agents).");
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("enroll necesita --name <agent-name>.");
        // The token is only ever read from standard input; the flag makes the caller say so.
        if (!tokenStdin)
            throw new ArgumentException("enroll lee el token de la entrada estándar: falta --token-stdin.");
        if (devTrust && !gatewayUrl.IsLoopback)
            throw new ArgumentException("--dev-trust-server sólo vale para un gateway en loopback.");
        // The default is agent.json in the parent of the resolved vault directory: a vault
        // resolved to /var/lib/agent/vault gives /var/lib/agent/agent.json. If there is no parent
        // directory, "." is used.
        configuration ??= Path.Combine(
            Path.GetDirectoryName(AgentSecretStoreFactory.ResolveVaultDirectory(vault)) ?? ".", "agent.json");
        // The vault directory is passed on as the user gave it, so it may be null. The
        // configuration path is resolved against the working directory.
        return new(gatewayUrl, name.Trim(), vault, Path.GetFullPath(configuration), devTrust);
    }
}
