using ControlPlane.Core.Notifications;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// El mensaje a notificar. Lo arma el worker con su propia plantilla (que
/// pertenece al aparato de comunicación) y lo entrega a cada canal vivo como
/// texto ya resuelto.
///
/// <paramref name="Title"/> es el asunto en correo y cabecera en la pantalla;
/// <paramref name="Detail"/> el cuerpo. Los metadatos (<paramref name="Type"/>,
/// <paramref name="EntityType"/>, <paramref name="EntityId"/>,
/// <paramref name="Severity"/>) los lleva y no los interpreta: los escribe tal
/// cual en la fila y en el TXT, que son para el operador. La página mira las
/// mismas filas.
/// </summary>
public sealed record NotificationMessage(
    string Title,
    string Detail,
    string Severity,
    string Type,
    string EntityType,
    string EntityId,

    /// <summary>
    /// Los datos del aviso, en JSON plano y del tamaño que la página pueda
    /// mostrar sin rebuscar. <see langword="null"/> o <c>"{}"</c> cuando el
    /// aviso no trae ninguno.
    /// </summary>
    string? DataJson = null,

    /// <summary>
    /// El nombre corto del tipo de entidad —<c>"Site"</c>, no el nombre
    /// completo del entorno de la CP—, para que la página escriba un enlace a
    /// esa entidad. Nulo o vacío en un aviso sin entidad: entonces no enlaza.
    /// </summary>
    string? TypeName = null,

    /// <summary>
    /// El botón que lleva el correo de los que corresponden a aprobar algo.
    /// <see langword="null"/> en el resto, y ahí el correo queda como estaba.
    /// </summary>
    BotonDeCorreo? Boton = null);

/// <summary>
/// Con qué viaja el texto a un canal, sin la identidad de nada: los destinos
/// salen de la tabla <c>notification_recipient</c> y el secreto del cifrado
/// por máquina. Por eso el par atiende a cualquier canal habilitado de la
/// tabla y no sabe que el único es el correo.
/// </summary>
/// <param name="ConfigJson">Lo no secreto, tal cual está guardado.</param>
/// <param name="Secret">Lo secreto ya descifrado en claro.</param>
/// <param name="Recipients">
/// La lista a la que se manda, y si se manda. <see langword="null"/> quiere
/// decir la lista entera del canal; una vacía, <b>ninguna</b> — la del
/// <c>All</c> de la orden, que una lectura debida a <c>OrDefault([])</c> hacía
/// mandar a todos cuando nadie pidió mandar a nadie.
/// </param>
public sealed record ChannelConfig(string ConfigJson, string Secret, IReadOnlyList<string>? Recipients = null);

/// <summary>
/// El canal de notificación no está disponible. Lleva un código público
/// estable además del mensaje humano.
/// </summary>
public sealed class NotificationChannelUnavailableException : InvalidOperationException
{
    /// <summary>
    /// The public code is kept apart from the human message so callers can match on the code while
    /// the wording changes. Deriving from InvalidOperationException means existing handlers for
    /// that type also catch this one.
    /// </summary>
    public NotificationChannelUnavailableException(string publicErrorCode, string message)
        : base(message)
    {
        // Stored exactly as passed; the constructor applies no check or normalisation to the code.
        PublicErrorCode = publicErrorCode;
    }

    /// <summary>
    /// Read-only and set only in the constructor, so the code seen by a handler is the one the
    /// thrower chose.
    /// </summary>
    public string PublicErrorCode { get; }
}
