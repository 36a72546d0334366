using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;

namespace Agent.Security;

/// <summary>
/// Renueva el préstamo de un comando de la cola mientras corre: cada <c>cada</c> pide al gateway que lo
/// mantenga. Una renovación que falla o que el gateway no acepta solo se anota; nunca corta la
/// ejecución, que manda la bandeja local. Termina sin excepción cuando se cancela, porque quien lo
/// llama lo cancela y lo espera al terminar el comando.
/// </summary>
public static class RenovadorDelArriendo
{
    public static async Task RenovarAsync(Func<Guid, CancellationToken, Task<AgentQueuedLeaseReceipt>> renovar, Guid arriendo,
        TimeSpan cada, Func<TimeSpan, CancellationToken, Task> esperar, ILogger? logger, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await esperar(cada, ct);
                var recibo = await renovar(arriendo, ct);
                if (!recibo.Accepted)
                    logger?.LogWarning("El gateway no renovó el préstamo {LeaseId}: {Code}.", arriendo, recibo.ErrorCode ?? "sin código");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                logger?.LogWarning("La renovación del préstamo {LeaseId} falló ({ExceptionType}); se reintenta.", arriendo, ex.GetType().Name);
            }
        }
    }
}
