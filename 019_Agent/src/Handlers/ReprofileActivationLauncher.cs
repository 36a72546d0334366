namespace Agent.Handlers;

public partial class ReprofileActivationLauncher(ReprofileActivationOptions options)
{
    /// <summary>
    /// Only writes the script and starts nothing. A deferred activation uses this alone and
    /// launches later from the slot.
    /// </summary>
    public void WriteScript(string slotDirectory, string runtime, string script)
    {
        Directory.CreateDirectory(slotDirectory);
        File.WriteAllText(ReprofileActivationJournal.ScriptPath(slotDirectory, runtime), script);
    }

    public ReprofileActivationLaunch Launch(string slotDirectory, string runtime, string script,
        string pluginProfile, string version)
    {
        WriteScript(slotDirectory, runtime, script);
        return Launch(slotDirectory, runtime, pluginProfile, version);
    }

    /// <summary>
    /// The runner is rewritten on every launch, so it always carries the current grace period and
    /// the profile and version being activated.
    /// </summary>
    public virtual ReprofileActivationLaunch Launch(string slotDirectory, string runtime,
        string pluginProfile, string version)
    {
        var scriptPath = ReprofileActivationJournal.ScriptPath(slotDirectory, runtime);
        if (!File.Exists(scriptPath))
        {
            throw new FileNotFoundException("No hay script de activación en el staging.", scriptPath);
        }

        // El script no se ejecuta tal cual: lo envuelve el arnés. Los dos conviven en el slot y `activate.sh`
        // queda intacto.
        var runnerPath = ReprofileActivationJournal.RunnerPath(slotDirectory, runtime);
        File.WriteAllText(runnerPath, ReprofileActivationRunner.Build(
            runtime, options.LaunchGrace, scriptPath, slotDirectory, pluginProfile, version));

        // The working directory is set to the slot, whatever the plan itself chose.
        var launch = ReprofileActivationLaunchPlan.For(runtime, runnerPath,
            UnitName(pluginProfile, version), slotDirectory) with { WorkingDirectory = slotDirectory };

        StartLauncher(launch, slotDirectory, pluginProfile, version);
        return launch;
    }

    /// <summary>
    /// Waits at most two seconds for stderr. A timeout or a failed read gives an empty string,
    /// which the rejection exception turns into its placeholder text.
    /// </summary>
    private static string DrainStandardError(Task<string> read)
    {
        try
        {
            return read.Wait(TimeSpan.FromSeconds(2)) ? read.Result : string.Empty;
        }
        catch (Exception)
        {
            // El lanzador ya se fue y los pipes con él; lo que faltara no cambia la causa que se reporta.
            return string.Empty;
        }
    }

    /// <summary>
    /// The unit name is built from the current UTC time as well as the profile and version.
    /// </summary>
    private static string UnitName(string pluginProfile, string version)
        => ControlPlane.Core.Commands.ReprofileActivationUnit.Name(pluginProfile, version, DateTime.UtcNow);
}
