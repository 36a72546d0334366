namespace Agent.Enrollment;

/// <summary><c>clm-agent health-check --runtime-config &lt;path&gt;</c>.</summary>
public sealed record AgentHealthCheckCommandOptions(string RuntimeConfigurationPath)
{
    public static AgentHealthCheckCommandOptions Parse(string[] args)
    {
        string? path = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--runtime-config") path = CommandLineArguments.ValueOf(args, ref i);
            else throw CommandLineArguments.Unknown("health-check", args[i]);
        }
        // Full path: the JSON configuration provider would resolve a relative one against the
        // program's directory instead of the working directory.
        return new(Path.GetFullPath(path ?? throw new ArgumentException("health-check necesita --runtime-config <path>.")));
    }
}
