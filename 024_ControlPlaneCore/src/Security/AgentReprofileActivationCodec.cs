/*
 * Defines the outcome strings an agent can report for a reprofile activation, plus the record
 * carrying one report. The record holds the profile, version, exit code and timestamps kept as
 * strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ControlPlane.Core.Security;
public static class AgentReprofileActivationOutcomes
{
    public const string Activated = "ACTIVATED", RolledBack = "ROLLED_BACK", RollbackFailed = "ROLLBACK_FAILED", FailedBeforeSwap = "FAILED_BEFORE_SWAP", Unknown = "UNKNOWN";
    /// <summary>
    /// The match is exact and case-sensitive, so any other string, including null, is not known.
    /// </summary>
    public static bool IsKnown(string outcome) => outcome is Activated or RolledBack or RollbackFailed or FailedBeforeSwap or Unknown;
}
public sealed record AgentReprofileActivationReport(string PluginProfile, string Version, string Outcome, int ExitCode, string StartedAtUtc, string FinishedAtUtc);
