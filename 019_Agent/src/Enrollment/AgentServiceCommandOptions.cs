using Agent.Services;

namespace Agent.Enrollment;

/// <summary>
/// <c>clm-agent [--runtime-config &lt;path&gt;]</c>, the service. Without <c>--runtime-config</c> it reads the
/// file <c>enroll</c> writes by default: <c>agent.json</c> beside the default vault directory.
/// </summary>
public sealed record AgentServiceCommandOptions(string RuntimeConfigurationPath)
{
    public static AgentServiceCommandOptions Parse(string[] args)
    {
        string? path = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--runtime-config") path = CommandLineArguments.ValueOf(args, ref i);
            else throw CommandLineArguments.Unknown("clm-agent (servicio)", args[i]);
        }
        path ??= Path.Combine(Path.GetDirectoryName(AgentSecretStoreFactory.ResolveVaultDirectory(null)) ?? ".", "agent.json");
        return new(Path.GetFullPath(path));
    }
}
