using Agent.Handlers;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR.Client;

namespace Agent.Services;

/// <summary>
/// The reprofile pump's way to the control plane: the outcome of an activation through the gateway's hub
/// (<see cref="ReportMethod"/>), acknowledged by the hub's answer. A hub that cannot be reached acknowledges
/// nothing, so the outcome stays in the slot's journal for the next pass.
/// </summary>
public sealed class HubReprofileActivationSink(HubConnection connection) : IReprofileActivationSink
{
    /// <summary>Hub method: <c>(AgentReprofileActivationReport report) → bool</c>.</summary>
    public const string ReportMethod = "ReportReprofileActivation";

    public async Task<bool> ReportAsync(AgentReprofileActivationReport report, CancellationToken ct)
    {
        try { return await connection.InvokeAsync<bool>(ReportMethod, report, ct); }
        catch (Exception) when (!ct.IsCancellationRequested) { return false; }
    }
}
