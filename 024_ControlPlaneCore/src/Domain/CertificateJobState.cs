namespace ControlPlane.Core.Domain;

/// <summary>
/// Estados de un trabajo de emisión (véase <see cref="IssuanceStateMachine"/>). El camino feliz va de
/// Pending a Committed; RolledBack y Failed también terminan el trabajo.
/// </summary>
public enum CertificateJobState
{
    Pending,
    ValidatingDomain,
    Issuing,
    Deploying,
    Verifying,
    Committed,
    RolledBack,
    Failed,
}

/// <summary>Cómo acabó la acción del estado actual.</summary>
public enum StepOutcome
{
    Success,
    Failure,
}
