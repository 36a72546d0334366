namespace Agent.Handlers;

/// <summary>
/// Closed wire vocabulary for remediation reprofile activation outcomes
/// (agent-to-backend, <c>ActivationDisposition</c>).
/// </summary>
public static class ReprofileActivationDisposition
{
    /// <summary>
    /// Const values are inlined into callers; any change must match the strings the backend
    /// expects.
    /// </summary>
    public const string Started = "ACTIVATION_STARTED";
    public const string Deferred = "ACTIVATION_DEFERRED";
    public const string Unavailable = "ACTIVATION_UNAVAILABLE";
    public const string LaunchFailed = "ACTIVATION_LAUNCH_FAILED";
}
