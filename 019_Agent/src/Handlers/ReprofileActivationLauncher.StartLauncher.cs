using System.Diagnostics;

namespace Agent.Handlers;

public partial class ReprofileActivationLauncher
{
    /// <summary>
    /// Starts the launcher (<c>systemd-run</c>) and waits for it to leave, at most <see cref="ReprofileActivationLaunch.AwaitExitWithin"/>
    /// (a launcher still there then is stopped). It leaves once the unit runs; the runner goes on without it. A
    /// non-zero exit is a launch the host refused: it goes in the slot's journal, for the pump to report, and throws
    /// <see cref="ReprofileActivationLaunchRejectedException"/>. A launcher that cannot start at all throws its own
    /// exception (<see cref="System.ComponentModel.Win32Exception"/>).
    /// </summary>
    private static void StartLauncher(ReprofileActivationLaunch launch, string slotDirectory, string pluginProfile, string version)
    {
        var info = new ProcessStartInfo(launch.FileName, launch.Arguments)
        {
            WorkingDirectory = launch.WorkingDirectory ?? string.Empty,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var startedAtUtc = DateTime.UtcNow;
        using var launcher = Process.Start(info)
            ?? throw new System.ComponentModel.Win32Exception($"No arrancó el lanzador {launch.FileName}.");
        launcher.StandardInput.Close();
        var standardError = launcher.StandardError.ReadToEndAsync();
        _ = launcher.StandardOutput.ReadToEndAsync();
        if (!launcher.WaitForExit(launch.AwaitExitWithin ?? ReprofileActivationLaunchPlan.LauncherExitBudget))
        {
            try { launcher.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { /* ya se fue */ }
            launcher.WaitForExit();
        }
        if (launcher.ExitCode == 0) return;

        var error = DrainStandardError(standardError);
        ReprofileActivationJournal.WriteLaunchRejection(slotDirectory, pluginProfile, version, launcher.ExitCode, error,
            startedAtUtc, DateTime.UtcNow);
        throw new ReprofileActivationLaunchRejectedException(launch.FileName, launcher.ExitCode, error);
    }
}
