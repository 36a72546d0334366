using System.Text.Json;

namespace Agent.Installers.Cisco;

/// <summary>
/// Datos para entrar a un Cisco por su CLI.
/// </summary>
public sealed record CiscoConnection(
  string Host,
  string Username,
  string Password,
  string? EnablePassword)
{
  /// <summary>
  /// Unlike CiscoIosConnection, this record also carries an enable password and a TLS interface.
  /// </summary>
  public string? HostKeyFingerprint { get; init; }

  public string? Port { get; init; }

  public string? TrustpointName { get; init; }

  public string? TlsInterface { get; init; }
}
