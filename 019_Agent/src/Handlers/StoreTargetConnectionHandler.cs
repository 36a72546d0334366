using Agent.Security;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// <c>storeConn</c>: opens the connection credentials the control plane sealed for this agent's
/// credential key and keeps them in the vault under the command's key. A rejected envelope
/// answers the <see cref="CredentialEnvelopeException.Code"/> of the step that refused it.
/// </summary>
public sealed class StoreTargetConnectionHandler(AgentCredentialEnvelopeProcessor envelopes)
{
    public async Task<AgentCommandResult> HandleAsync(StoreTargetConnectionCommand cmd, CancellationToken ct)
    {
        try
        {
            await envelopes.StoreAsync(cmd, ct);
            return AgentCommandResult.Ok(new AgentStepResult("StoreConnection", true));
        }
        catch (CredentialEnvelopeException ex) { return AgentCommandResult.Fail(ex.Code); }
    }
}
