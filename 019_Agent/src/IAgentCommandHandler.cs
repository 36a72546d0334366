using ControlPlane.Core.Commands;

namespace Agent;

/// <summary>
/// Public surface for an agent's command dispatcher.
/// </summary>
public interface IAgentCommandHandler
{
    /// <summary>
    /// Returns one AgentCommandResult per command; ct cancels the handling.
    /// </summary>
    Task<AgentCommandResult> HandleAsync(AgentCommand command, CancellationToken ct);
}
