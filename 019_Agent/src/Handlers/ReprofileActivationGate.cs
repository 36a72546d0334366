using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>El dictamen de la ventana de activación de un reperfilado.</summary>
/// <remarks>
/// <paramref name="NextAttemptAtUtc"/> solo lo trae el resultado <c>ACTIVATION_DEFERRED</c>:
/// el paquete verificado queda en staging hasta entonces.
/// </remarks>
public sealed record ReprofileActivationDecision(
    string Outcome,
    DateTime? NextAttemptAtUtc,
    string Data);

/// <summary>Decide si un paquete ya verificado puede activarse con lo que manda el plan.</summary>
/// <remarks>
/// Junta la ventana de mantenimiento del plan con el runtime del paquete.
/// </remarks>
public static class ReprofileActivationPolicy
{
    public static ReprofileActivationDecision Decide(ReprofileActivationPlan? plan, string runtime, DateTime nowUtc)
    {
        // A plan with a blank script counts the same as no plan.
        if (plan is null || string.IsNullOrWhiteSpace(plan.Script))
        {
            return new ReprofileActivationDecision(
                "ACTIVATION_UNAVAILABLE",
                null,
                "el control plane no mandó plan de activación: el paquete verificado queda en staging");
        }

        // Runtime support is checked before the window, so an unsupported package is reported
        // unavailable rather than deferred.
        if (!ReprofileActivationLaunchPlan.IsSupported(runtime))
        {
            return new ReprofileActivationDecision(
                "ACTIVATION_UNAVAILABLE",
                null,
                $"este agente no sabe activar un paquete de runtime {runtime}");
        }

        // A missing NotBeforeUtc means no window restriction; a time exactly equal to now starts
        // activation, only a strictly later one defers.
        if (plan.NotBeforeUtc is { } ventana && ventana > nowUtc)
        {
            return new ReprofileActivationDecision(
                "ACTIVATION_DEFERRED",
                ventana,
                $"fuera de la ventana de mantenimiento: el paquete verificado espera hasta {ventana:O}");
        }

        return new ReprofileActivationDecision(
            "ACTIVATION_STARTED",
            null,
            "dentro de la ventana de mantenimiento");
    }
}
