/*
 * Turns a re-profiling activation plan into a decision and acts on it in the staged package's
 * directory. When activation is unavailable, nothing is written. A deferred activation leaves its
 * script and a deferral record for the pump to start later, and an immediate one writes the script
 * and launches it. Launch and IO failures come back as decisions rather than exceptions.
 */
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

public sealed class ReprofileActivator(ReprofileActivationLauncher launcher)
{
    /// <summary>
    /// Arranca la activación del re-perfilado cuyo paquete ya quedó preparado en staging, o la deja diferida
    /// hasta su ventana de mantenimiento.
    /// </summary>
    public ReprofileActivationDecision Begin(ReprofileActivationPlan plan, StagedPackage staged,
        string runtime, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(staged);

        var decision = ReprofileActivationPolicy.Decide(plan, runtime, nowUtc);
        if (decision.Outcome == "ACTIVATION_UNAVAILABLE")
        {
            return decision;
        }

        // The slot is the directory holding the staged package. This check sits outside the try,
        // so its exception reaches the caller.
        var stagingDirectory = Path.GetDirectoryName(staged.StagedPath)
            ?? throw new InvalidOperationException("El paquete preparado no tiene directorio de staging.");

        try
        {
            launcher.WriteScript(stagingDirectory, runtime, plan.Script);

            if (decision.Outcome == "ACTIVATION_DEFERRED")
            {
                // The deferral stores the runtime and the policy's next attempt time, which the
                // pump compares with its clock.
                ReprofileActivationJournal.WriteDeferral(stagingDirectory, new ReprofileActivationDeferral(
                    1, staged.PluginProfile, staged.Version,
                    runtime, decision.NextAttemptAtUtc!.Value));
                return decision;
            }

            // Removes any earlier deferral so the pump cannot start this activation a second time.
            ReprofileActivationJournal.ClearDeferral(stagingDirectory);
            launcher.Launch(stagingDirectory, runtime, staged.PluginProfile, staged.Version);
            return decision;
        }
        catch (ReprofileActivationLaunchRejectedException e)
        {
            // The decision keeps its NextAttemptAtUtc even when the launch is rejected.
            return new ReprofileActivationDecision(
                "ACTIVATION_LAUNCH_REJECTED",
                decision.NextAttemptAtUtc,
                e.Message);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or System.ComponentModel.Win32Exception)
        {
            // Only the exception's type name is kept as the detail.
            return new ReprofileActivationDecision(
                "ACTIVATION_LAUNCH_FAILED",
                decision.NextAttemptAtUtc,
                e.GetType().Name);
        }
    }
}
