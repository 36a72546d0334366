namespace ControlPlane.Core.Contracts;

/// <summary>
/// Si el agente para la autoridad sigue aceptando pedidos.
/// </summary>
/// <param name="Revoked">
/// <see langword="true"/> si el agente quedó parado; <see langword="false"/> si sigue.
/// </param>
/// <param name="FailureCode">
/// El código de la falla bajo la cual no se pudo preguntar, o <see langword="null"/> si la
/// respuesta fue tajante.
/// </param>
/// <param name="Message">
/// Lo que la auditoría y la corrida pueden mostrar.
/// </param>
/// <param name="HResult">
/// El código de retorno del agente de la autoridad, o <see langword="null"/> si no venía.
/// </param>
public sealed record AdCsAgentRevocation(bool Revoked, string? FailureCode, string Message, string? HResult = null);

/// <summary>
/// Si el agente para la autoridad <i>atiende</i> — no solo si «ya está parado».
/// </summary>
public sealed record AdCsAgentPing(bool Atiende, string? FailureCode, string Message, string? HResult = null);
