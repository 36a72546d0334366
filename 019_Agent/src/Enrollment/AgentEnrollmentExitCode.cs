namespace Agent.Enrollment;

/// <summary>
/// The mode's contract with the instaladores, expressed as exit codes, so that callers do not have
/// to infer failure from phrases inside stderr.
/// </summary>
/// <remarks>
/// Ten is a dead token. Eleven, twelve and thirteen are server-side conditions that re-running the
/// same command cannot fix.
/// </remarks>
public static class AgentEnrollmentExitCode
{
    /// <summary>
    /// Zero is reserved for success so the instaladores can treat any non-zero code as a failure.
    /// </summary>
    public const int Enrolled = 0;

    /// <summary>The token is dead; an operator can fix this by pasting another one.</summary>
    public const int TokenRejected = 10;

    /// <summary>This customer already has a Satellite with this name.</summary>
    public const int NameInUse = 11;

    /// <summary>This server already has a Satellite identity registered under a different customer.</summary>
    public const int IdentityInUse = 12;

    /// <summary>The subscription quantity for this resource is spent.</summary>
    public const int EntitlementExceeded = 13;

    /// <summary>
    /// Whether an operator could fix the condition by entering a different token — the only one offered
    /// the retry.
    /// </summary>
    public static bool IsRetryable(int exitCode) => exitCode == TokenRejected;
}
