using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace Agent.Handlers;

// El olvido de un secreto del vault corre en el AGENTE — el plano de
// control no lo fuerza sobre archivos de otra máquina, solo emite el comando.
//
// ForgetPendingKeyHandler: el olvido de la private-key-ref PENDIENTE de un deploy
// abortado. Error "PENDING_KEY_REF_INVALID" (sin \n ni :) si la ref no matchea.
public sealed class ForgetPendingKeyHandler
{
    private readonly ISecretStore _vault;
    private readonly ILogger<ForgetPendingKeyHandler>? _logger;
    public const string ReferenciaInvalida = "PENDING_KEY_REF_INVALID";

    public ForgetPendingKeyHandler(ISecretStore vault, ILogger<ForgetPendingKeyHandler>? logger = null)
    { _vault = vault; _logger = logger; }

    public async Task<AgentCommandResult> HandleAsync(ForgetPendingKeyCommand cmd, CancellationToken ct)
    {
        // Defensa en profundidad: un comando reencolado puede llegar forjado o
        // viejo; una referencia que no es aleatoria se rechaza en la puerta del agente.
        if (!ReferenciaDelVault.EsAleatoria(cmd.PrivateKeyLocationRef))
            return AgentCommandResult.Fail(ReferenciaInvalida);
        // Cancellation is rethrown by the catch below instead of being reported as a failed
        // forget, so a shutdown is never recorded as a vault error.
        try
        {
            await _vault.ForgetReferenceAsync(cmd.PrivateKeyLocationRef, ct);
            return AgentCommandResult.Ok(new AgentStepResult("ForgetPendingKey", true));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Only the exception type name is logged, so the message cannot carry the key
            // reference or vault content into the logs.
            _logger?.LogWarning("La llave pendiente no se pudo olvidar del vault ({Excepcion}).",
                ex.GetType().Name);
            // This code differs from ReferenciaInvalida, so the control plane can tell a rejected
            // reference from a vault call that failed.
            return AgentCommandResult.Fail("FORGET_PENDING_KEY_FAILED");
        }
    }
}

// El olvido de una referencia POR NOMBRE corre EN EL AGENTE con ForgetNamedAsync.
public sealed class ForgetTargetConnectionHandler
{
    private readonly ISecretStore _vault;
    public ForgetTargetConnectionHandler(ISecretStore vault) => _vault = vault;

    public async Task<AgentCommandResult> HandleAsync(
        ForgetTargetConnectionCommand cmd, CancellationToken ct)
    {
        try
        {
            await _vault.ForgetNamedAsync(cmd.VaultKey, ct);
            return AgentCommandResult.Ok(new AgentStepResult("ForgetConnection", true));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // The failure detail is just the exception type name after the colon, with no
            // exception message.
            return AgentCommandResult.Fail("FORGET_FAILED:" + ex.GetType().Name);
        }
    }
}
