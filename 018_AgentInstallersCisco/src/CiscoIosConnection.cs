namespace Agent.Installers.Cisco;

/// <summary>
/// Datos para entrar a un Cisco IOS-XE. Se guardan en el vault como JSON.
/// </summary>
public sealed record CiscoIosConnection(
  string Host,
  string Username,
  string Password)
{
  public string? HostKeyFingerprint { get; init; }

  /// <summary>
  /// Port is kept as the text that comes in the vault JSON, and this record never parses it.
  /// </summary>
  public string? Port { get; init; }

  /// <summary>
  /// El trustpoint donde se importa el par llave+certificado; si no viene, se usa el que tiene atado
  /// el servidor HTTPS o uno derivado del nombre del sitio.
  /// </summary>
  public string? TrustpointName { get; init; }
}
