using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Crea el TXT que resuelve el DNS-01 y lo borra cuando ya no hace falta — en
/// el DNS que responde los NS de la zona, que es el único sitio donde ese TXT
/// surte efecto.
///
/// El camino es el mismo para todos los proveedores y lo lleva la CP, que ya
/// dispone de la caja: se publica el TXT, se espera a que esté visible en la
/// zona y se pide la validación. Uno solo: una caja que pidiera al ACME antes
/// de verlo publicado gastaría la autorización por una ventana que era
/// cuestión de segundos.
/// </summary>
public interface IDnsProvider
{
    /// <summary>
    /// La clave del proveedor en <c>DnsProviders</c> del JSON
    /// (<c>cloudflare</c>, <c>route53</c>).
    ///
    /// La lleva el propio contrato y no el llamador: así buscar el proveedor
    /// de un sitio no es un diccionario paralelo en el que añadir el cuarto
    /// proveedor a mano y poder olvidarse, sino el mismo hecho de saberse el
    /// nombre.
    /// </summary>
    string Key { get; }

    /// <summary>
    /// Publica un TXT de desafío y devuelve el registro para poder borrarlo luego.
    ///
    /// Es el único sitio donde un proveedor de DNS distingue el TXT del DNS-01
    /// del TXT del cerco —un TXT bajo <c>_acme-challenge</c> frente a un TXT en
    /// su propio nombre de dominio—, y el resto del camino —pedir el certificado,
    /// descargarlo, cerrarlo en el balanceador— es común y vive en un solo sitio.
    /// Por eso no se le pide a cada proveedor cuatro pasos que tiene que coser con
    /// margen de error.
    /// </summary>
    Task<DnsRecordHandle> UpsertTxtAsync(string zone, string recordName, string value, int ttlSeconds, CancellationToken ct);

    /// <summary>
    /// Añade un TXT bajo este nombre sin tocar los que ya hay.
    ///
    /// Para <c>_acme-challenge.&lt;sitio&gt;</c> no vale <see cref="UpsertTxtAsync"/>:
    /// un sitio con PQC se valida una vez por cada algoritmo —P-256 y Dilithium—
    /// y el pedido va con los dos dominios, cada uno con su <c>_acme-challenge</c>.
    /// Si el segundo reemplaza al primero, el ACME de ese algoritmo queda sin
    /// token cuando llega a caminar la rama de validación de su pedido.
    ///
    /// Devuelve el registro para poder borrarlo luego. Un proveedor que no lo
    /// sabe hacer lanza <see cref="NotSupportedException"/>.
    /// </summary>
    Task<DnsRecordHandle> AddTxtValueAsync(string zone, string recordName, string value, int ttlSeconds, CancellationToken ct)
        => throw new NotSupportedException(
            $"El proveedor de DNS {Key} no sabe agregar un TXT sin reemplazar los demás del nombre.");

    /// <summary>
    /// Every provider must implement this, because it has no default body, unlike the add and
    /// zone-probe members. It takes only the handle returned by UpsertTxtAsync or AddTxtValueAsync,
    /// not a zone or name, so deletion acts on the record those calls published rather than on
    /// whatever the name currently holds. That is why both publishing methods return a handle: a
    /// caller that drops it has nothing left to pass here to remove the challenge TXT.
    /// </summary>
    Task DeleteAsync(DnsRecordHandle handle, CancellationToken ct);

    /// <summary>
    /// Comprueba que la credencial guardada llega a esta zona: busca la zona y
    /// lista su TXT.
    ///
    /// Uno solo de los dos: la búsqueda sola prueba el token de la cuenta y no
    /// si sirve para ESTA zona, que es lo que falla cuando se copió un token de
    /// otra — y el TXT no sale de ahí, sale del Route 53 con otro token. Sin
    /// este botón el error no aparecía hasta abrir el estudio de un sitio.
    ///
    /// No se escribe ningún registro: leer el TXT no quita ni pone nada.
    /// </summary>
    Task ProbarZonaAsync(string zona, CancellationToken ct)
        => throw new NotSupportedException(
            $"El proveedor de DNS {Key} no sabe probar una zona.");
}
