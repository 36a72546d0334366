namespace Agent.Handlers;

/// <summary>Cómo despega el runner de activación.</summary>
public sealed record ReprofileActivationLaunch(
    string FileName,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory = null,
    TimeSpan? AwaitExitWithin = null);

/// <summary>El runtime del paquete decide cómo se despega el runner.</summary>
public static class ReprofileActivationLaunchPlan
{
    public const string LinuxRuntime = "linux-x64";

    /// <summary>Lo que se espera para la partida, no para el guion.</summary>
    public static readonly TimeSpan LauncherExitBudget = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The comparison is exact and case-sensitive, so "Linux-x64" is unsupported.
    /// </summary>
    public static bool IsSupported(string runtime) => runtime == LinuxRuntime;

    /// <summary>
    /// Callers should check IsSupported first; any other runtime throws instead of returning a
    /// launch.
    /// </summary>
    public static ReprofileActivationLaunch For(string runtime, string runnerPath, string unitName, string workingDirectory)
    {
        return runtime switch
        {
            LinuxRuntime => new ReprofileActivationLaunch(
                "systemd-run",
                ["--no-ask-password", $"--unit={unitName}", "--collect", $"--property=WorkingDirectory={workingDirectory}", "/usr/bin/env", "bash", runnerPath],
                AwaitExitWithin: LauncherExitBudget),
            _ => throw new ArgumentOutOfRangeException(nameof(runtime), runtime, "Este agente no sabe activar un paquete de ese runtime."),
        };
    }
}
