/*
 * Routes each incoming command to its handler by pattern-matching on the command's runtime type.
 * The handler is resolved from the service provider on every call. The handler's Task is returned
 * unawaited, so its result and exceptions reach the caller directly.
 */
using ControlPlane.Core.Commands;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Handlers;

/// <summary>
/// El despachador del agente: manda cada uno de los 20 comandos a su handler. Un tipo que este
/// agente no conoce contesta <see cref="SinHandler"/>, nunca un éxito fijo.
/// </summary>
public sealed class AgentCommandDispatcher : IAgentCommandHandler
{
    /// <summary>
    /// This is returned instead of throwing, so an unknown command still gets an ordinary failure
    /// result.
    /// </summary>
    public const string SinHandler = "COMMAND_NOT_SUPPORTED";

    private readonly IServiceProvider _services;

    public AgentCommandDispatcher(IServiceProvider services) => _services = services;

    /// <summary>
    /// Ping is answered here without resolving a handler. The three internal-CA commands share
    /// AdCsHandler through its overloads. A null command matches no arm and falls to the discard
    /// arm.
    /// </summary>
    public Task<AgentCommandResult> HandleAsync(AgentCommand command, CancellationToken ct) => command switch
    {
        PingCommand => Task.FromResult(AgentCommandResult.Ok()),
        GenerateCsrCommand c => Handler<GenerateCsrHandler>().HandleAsync(c, ct),
        StoreTargetConnectionCommand c => Handler<StoreTargetConnectionHandler>().HandleAsync(c, ct),
        ProposeIdentityKeyCommand c => Handler<ProposeIdentityKeyHandler>().HandleAsync(c, ct),
        ForgetTargetConnectionCommand c => Handler<ForgetTargetConnectionHandler>().HandleAsync(c, ct),
        ForgetPendingKeyCommand c => Handler<ForgetPendingKeyHandler>().HandleAsync(c, ct),
        AdoptIdentityKeyCommand c => Handler<AdoptIdentityKeyHandler>().HandleAsync(c, ct),
        DeployCertificateCommand c => Handler<DeployCertificateHandler>().HandleAsync(c, ct),
        TestTargetConnectionCommand c => Handler<TestTargetConnectionHandler>().HandleAsync(c, ct),
        DiscoverTargetCommand c => Handler<DiscoverTargetHandler>().HandleAsync(c, ct),
        EnumerateTargetEndpointsCommand c => Handler<EnumerateTargetEndpointsHandler>().HandleAsync(c, ct),
        ReleaseSiteCommand c => Handler<ReleaseSiteHandler>().HandleAsync(c, ct),
        SetTransportCommand c => Handler<SetTransportHandler>().HandleAsync(c, ct),
        ScanEndpointsCommand c => Handler<ScanEndpointsHandler>().HandleAsync(c, ct),
        PublishHttpChallengeCommand c => Handler<PublishHttpChallengeHandler>().HandleAsync(c, ct),
        EnumerateVmsCommand c => Handler<EnumerateVmsHandler>().HandleAsync(c, ct),
        ReprofilePackageCommand c => Handler<ReprofilePackageHandler>().HandleAsync(c, ct),
        IssueFromInternalCaCommand c => Handler<AdCsHandler>().HandleAsync(c, ct),
        RevokeFromInternalCaCommand c => Handler<AdCsHandler>().HandleAsync(c, ct),
        PingInternalCaCommand c => Handler<AdCsHandler>().HandleAsync(c, ct),
        _ => Task.FromResult(AgentCommandResult.Fail(SinHandler)),
    };

    /// <summary>
    /// GetRequiredService throws InvalidOperationException when a handler type is not registered.
    /// That exception escapes synchronously, because HandleAsync is not async.
    /// </summary>
    private T Handler<T>() where T : notnull => _services.GetRequiredService<T>();
}
