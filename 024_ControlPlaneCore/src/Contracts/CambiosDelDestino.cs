using System.Collections.Concurrent;
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// El marcador de «se empezó a tocar el paquete» de cada destino, en el plano: qué destinos de una
/// corrida ya cambiaron algo y cuáles no.
/// Una bandera por nombre de sitio, no un conjunto: así el destino del reintento arranca pegado a
/// «no llegó a cambiar nada» aunque ese nombre haya marcado en un intento anterior.
/// </summary>
public sealed class CambiosDelDestino
{
    private readonly ConcurrentDictionary<string, bool> _cambio = new(StringComparer.Ordinal);

    /// <summary>Arranca el destino en blanco: un reintento no hereda «ya toqué» del intento anterior.</summary>
    public void Empezar(TargetBinding binding) => _cambio[binding.SiteName] = false;

    /// <summary>
    /// <see langword="true"/> si el destino estaba marcado y no llegó a cambiar nada.
    /// </summary>
    /// <remarks>
    /// La bandera se quita al mirarla.
    /// </remarks>
    public bool NoLlegoACambiar(TargetBinding binding) =>
        _cambio.TryRemove(binding.SiteName, out var cambio) && !cambio;

    /// <summary>
    /// La puerta por la que pasa todo paso que le toca el paquete a un destino, sin resultado.
    /// </summary>
    public Task CambiarAsync(TargetBinding binding, Func<Task> paso, Func<Exception, bool>? rechazoSinCambios = null) =>
        CambiarAsync(
            binding,
            async () =>
            {
                // A step without a result counts as a change once it completes.
                await paso();
                return true;
            },
            rechazoSinCambios);

    /// <summary>
    /// Si el error es un rechazo que el equipo llegó a contestar: una
    /// <see cref="TargetOperationFailedException"/> que el equipo rechazó, o una respuesta HTTP
    /// 4xx.
    /// </summary>
    public static bool EsUnRechazoConRespuesta(Exception ex) =>
        (ex is TargetOperationFailedException { ElEquipoLoRechazo: true }
            or HttpRequestException { StatusCode: >= System.Net.HttpStatusCode.BadRequest and < System.Net.HttpStatusCode.InternalServerError })
        is true;

    /// <summary>
    /// La puerta por la que pasa todo paso que le toca el paquete a un destino, con el resultado
    /// del paso.
    /// </summary>
    /// <typeparam name="T">El resultado del paso.</typeparam>
    /// <param name="binding">El destino que el paso toca.</param>
    /// <param name="paso">El paso que cambia el destino.</param>
    /// <param name="rechazoSinCambios">
    /// Qué fallos, además de <see cref="EsUnRechazoConRespuesta"/>, son un rechazo que no
    /// cambió nada.
    /// </param>
    public async Task<T> CambiarAsync<T>(TargetBinding binding, Func<Task<T>> paso, Func<Exception, bool>? rechazoSinCambios = null)
    {
        // The flag is added unset only when missing, so a change marked by an earlier step of the
        // same attempt is kept; Empezar clears it between attempts.
        _cambio.TryAdd(binding.SiteName, false);
        try
        {
            var resultado = await paso();
            // The flag is set only after the step has finished without throwing.
            _cambio[binding.SiteName] = true;
            return resultado;
        }
        catch (Exception ex) when (rechazoSinCambios?.Invoke(ex) == true || EsUnRechazoConRespuesta(ex))
        {
            // A rejection the device answered, or one the caller's filter recognises, is rethrown
            // with the flag left untouched.
            throw;
        }
        catch
        {
            // Any other failure may have changed the destination, so the flag is set before rethrowing.
            _cambio[binding.SiteName] = true;
            throw;
        }
    }
}
