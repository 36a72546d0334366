using System.Text.Json;
using Agent.Services;
using Agent.Transport;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;

namespace Agent.Handlers;

/// <summary>
/// <c>setTransport</c>: the agent leaves through <see cref="SetTransportCommand.Mode"/> from its next connection on. The
/// runtime configuration is rewritten with the mode and the relays (<see cref="SetTransportCommand.Relay"/> first, then
/// the others of <see cref="SetTransportCommand.Relays"/>), as a <see cref="RuntimeConfigurationTransportTrial"/> the
/// service commits after a good reconnect through the new transport and rolls back (the previous file and transport)
/// otherwise; the episode ends (<see cref="AgentEpisodeEndSignal"/>) so that reconnect comes now.
/// <see cref="AgentCommandResult.Data"/> is the new <see cref="AgentTransportDescriptor"/>: <c>{"Mode":"OrbitRelay",
/// "RelayListSha256":"…"}</c> (<see cref="AgentRelayList.Sha256"/>), or
/// <c>{"Mode":"DirectMtls","RelayListSha256":null}</c>.
/// </summary>
public sealed class SetTransportHandler(AgentOptions options, string? runtimeConfigurationPath, AgentTransportTrials trials,
    AgentEpisodeEndSignal episodes, ILogger<SetTransportHandler> logger)
{
    public const string ModoDesconocido = "TRANSPORT_MODE_UNKNOWN";
    public const string SinRele = "TRANSPORT_RELAY_REQUIRED";
    public const string ReleInvalido = "TRANSPORT_RELAY_INVALID";
    public const string PruebaPendiente = "TRANSPORT_TRIAL_PENDING";
    public const string SinConfiguracion = "TRANSPORT_CONFIGURATION_UNAVAILABLE";

    public Task<AgentCommandResult> HandleAsync(SetTransportCommand cmd, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(cmd);
        if (cmd.Mode is not (AgentTransportModes.DirectMtls or AgentTransportModes.OrbitRelay))
            return Task.FromResult(AgentCommandResult.Fail(ModoDesconocido));
        var relays = new[] { cmd.Relay }.Concat(cmd.Relays ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r?.Url)).Distinct().ToList();
        if (cmd.Mode == AgentTransportModes.OrbitRelay && relays.Count == 0)
            return Task.FromResult(AgentCommandResult.Fail(SinRele));
        // As the service's start checks them (AgentOptionsValidator): a configuration it could not start with is not written.
        if (relays.Any(r => !AgentOptionsValidator.IsRelayUrl(r.Url)))
            return Task.FromResult(AgentCommandResult.Fail(ReleInvalido));
        if (runtimeConfigurationPath is null) return Task.FromResult(AgentCommandResult.Fail(SinConfiguracion));

        if (!trials.TryBegin(() =>
            {
                var trial = RuntimeConfigurationTransportTrial.Begin(runtimeConfigurationPath, options, cmd.Mode, relays);
                trial.Committed += () => logger.LogInformation("Transporte {Mode} confirmado tras reconectar.", cmd.Mode);
                return trial;
            }))
            return Task.FromResult(AgentCommandResult.Fail(PruebaPendiente));
        logger.LogInformation("Transporte {Mode} a prueba: se vuelve a conectar por él.", cmd.Mode);
        episodes.Request();

        var descriptor = cmd.Mode == AgentTransportModes.OrbitRelay
            ? new AgentTransportDescriptor(cmd.Mode, AgentRelayList.Sha256(relays))
            : AgentTransportDescriptor.DirectMtls;
        return Task.FromResult(AgentCommandResult.Ok(new AgentStepResult("SetTransport", true))
            with { Data = JsonSerializer.SerializeToElement(descriptor) });
    }
}
