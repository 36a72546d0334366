/*
 * Declares an immutable record pairing a text with an optional URL.
 */
namespace ControlPlane.Core.Notifications;

/// <summary>
/// Url may be null, and record equality compares both Texto and Url.
/// </summary>
public sealed record BotonDeCorreo(string Texto, string? Url);
