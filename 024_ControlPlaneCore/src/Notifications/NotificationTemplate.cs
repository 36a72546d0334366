namespace ControlPlane.Core.Notifications;

/// <summary>
/// Los datos de un aviso que recibe la plantilla de los correos.
/// </summary>
/// <param name="CreatedAtUtc">Cuándo ocurrió (UTC).</param>
public sealed record NotificationTemplateModel(
    string Title,
    string Detail,
    string Severity,
    string Type,
    string EntityType,
    string EntityId,
    DateTime CreatedAtUtc);

public sealed record RenderedNotification(string Subject, string Body);

/// <summary>
/// Valid always carries a null Error. Invalid always sets the message.
/// </summary>
public sealed record NotificationTemplateValidation(bool IsValid, string? Error)
{
    public static NotificationTemplateValidation Invalid(string error) => new(false, error);
    /// <summary>
    /// This is one shared instance. Records compare by value, so equality checks against it still
    /// hold.
    /// </summary>
    public static NotificationTemplateValidation Valid { get; } = new(true, null);
}

/// <summary>
/// La plantilla de los avisos no es válida.
/// </summary>
public sealed class NotificationTemplateException : Exception
{
    public NotificationTemplateException(string message) : base(message) { }
}
