using System.Text.Json;
using Agent.Security;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// <c>proposeIdentityKey</c>: prepares the agent's next identity (or keeps offering the one already
/// pending) and answers its public certificate, so the control plane can accept its key id and then
/// send <c>adoptIdentityKey</c>. <see cref="AgentCommandResult.Data"/> is an
/// <see cref="IdentityKeyProposal"/>: <c>{ "CertificateDerBase64": "…" }</c>.
/// </summary>
public sealed class ProposeIdentityKeyHandler(AgentIdentityStore identities)
{
    public async Task<AgentCommandResult> HandleAsync(ProposeIdentityKeyCommand cmd, CancellationToken ct)
    {
        using var next = await identities.GetOrCreateNextAsync(ct);
        return AgentCommandResult.Ok(new AgentStepResult("ProposeIdentityKey", true))
            with { Data = JsonSerializer.SerializeToElement(new IdentityKeyProposal(Convert.ToBase64String(next.RawData))) };
    }
}
