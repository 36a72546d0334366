/*
 * Moves a certificate job one step along the chain Pending, ValidatingDomain, Issuing, Deploying,
 * Verifying, Committed, given the outcome of the current step's action. Callers feed each new
 * state back into Next until IsTerminal holds.
 */
namespace ControlPlane.Core.Domain;

public static class IssuanceStateMachine
{
    public static bool IsTerminal(CertificateJobState s) => s is
        CertificateJobState.Committed or CertificateJobState.RolledBack or CertificateJobState.Failed;

    private static bool HasBackup(CertificateJobState s) => s is
        CertificateJobState.Deploying or CertificateJobState.Verifying;

    /// <summary>Next state from the current one given the outcome of its action.</summary>
    public static CertificateJobState Next(CertificateJobState current, StepOutcome outcome)
    {
        // Committed, RolledBack and Failed end the job, so no outcome may follow them.
        if (IsTerminal(current))
            throw new InvalidOperationException($"State {current} is terminal.");

        // A failure in Deploying or Verifying ends as RolledBack, and a failure in any earlier
        // state ends as Failed.
        if (outcome == StepOutcome.Failure)
            return HasBackup(current) ? CertificateJobState.RolledBack : CertificateJobState.Failed;

        // A state outside this chain has no success step, so it throws.
        return current switch
        {
            CertificateJobState.Pending => CertificateJobState.ValidatingDomain,
            CertificateJobState.ValidatingDomain => CertificateJobState.Issuing,
            CertificateJobState.Issuing => CertificateJobState.Deploying,
            CertificateJobState.Deploying => CertificateJobState.Verifying,
            CertificateJobState.Verifying => CertificateJobState.Committed,
            _ => throw new InvalidOperationException($"No success transition from {current}."),
        };
    }
}
