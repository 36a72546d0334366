/*
 * Handles a release-site command by picking the first installer whose target type matches the
 * binding, ignoring case, and using it only if it also implements ISiteReleaser. While holding a
 * "release-site" secret lease, it releases the site and turns each returned string into a
 * successful ReleaseSite step. Cancellation is rethrown, and any other exception becomes
 * TARGET_RELEASE_FAILED.
 */
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Agent.Security;

namespace Agent.Handlers;

public sealed class ReleaseSiteHandler
{
    private readonly IEnumerable<ITargetInstaller> _installers;
    private readonly SecretLeaseBroker _leases;

    public ReleaseSiteHandler(IEnumerable<ITargetInstaller> installers, SecretLeaseBroker leases)
    {
        _installers = installers;
        _leases = leases;
    }

    public async Task<AgentCommandResult> HandleAsync(ReleaseSiteCommand cmd, CancellationToken ct)
    {
        TargetBinding binding = cmd.Binding;
        // el liberador es el mismo objeto que el instalador de ese tipo de destino
        var releaser = _installers.FirstOrDefault(i =>
            string.Equals(i.TargetType, binding.TargetType, StringComparison.OrdinalIgnoreCase)) as ISiteReleaser;

        // If no installer matches, or the match cannot release, the result is
        // TARGET_RELEASE_UNSUPPORTED and no lease is opened.
        if (releaser is null)
        {
            return AgentCommandResult.Fail("TARGET_RELEASE_UNSUPPORTED");
        }

        try
        {
            // The lease is disposed when the block exits, whether the release finishes or throws.
            using var lease = _leases.Open(binding.TargetType, binding.SiteName, "release-site");
            IReadOnlyList<string> programados = await releaser.ReleaseSiteAsync(binding, ct);
            var pasos = new List<AgentStepResult>();
            pasos.AddRange(programados.Select(t => new AgentStepResult("ReleaseSite", true, t)));
            return AgentCommandResult.Ok([.. pasos]);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            return AgentCommandResult.Fail("TARGET_RELEASE_FAILED");
        }
    }
}
