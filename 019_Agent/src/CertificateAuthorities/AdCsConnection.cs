/*
 * Holds a CA's management connection settings read from vault JSON and turns them into a
 * WS-Management endpoint. FromVaultJson returns null for blank input, and ToWsManEndpoint checks
 * host, user and password before building the endpoint.
 */
using System.Text.Json;
using ControlPlane.Core.Contracts;

namespace Agent.CertificateAuthorities;

/// <summary>
/// La conexión de administración de una CA del parque, leída del JSON guardado en el vault.
/// </summary>
public sealed record AdCsConnection
{
    public string? ManagementHost { get; init; }

    /// <summary>
    /// Kept as text; ToWsManEndpoint passes null when it is missing or not an integer, e.g. "5986"
    /// gives 5986, "abc" gives null.
    /// </summary>
    public string? ManagementPort { get; init; }

    public string? WinRmUsername { get; init; }

    public string? WinRmPassword { get; init; }

    public string? WinRmCertificateThumbprint { get; init; }

    /// <summary>El punto de gestión en la forma que entiende el motor WS-Management del Agente.</summary>
    public WsManEndpoint ToWsManEndpoint()
    {
        if (string.IsNullOrWhiteSpace(ManagementHost))
            throw new InvalidOperationException(
                "La cuenta de CA interna no tiene host de administración: no hay ningún Windows del dominio donde " +
                "correr `certreq`.");
        if (string.IsNullOrWhiteSpace(WinRmUsername))
            throw new InvalidOperationException(
                "La cuenta de CA interna no tiene usuario de dominio. Los permisos de ESA cuenta son los que " +
                "deciden si la CA emite.");
        // Only null or empty input fails here, so a whitespace-only password passes and is sent
        // untrimmed.
        if (string.IsNullOrEmpty(WinRmPassword))
            throw new InvalidOperationException("La cuenta de CA interna no tiene contraseña.");

        // Host and user are trimmed; password and thumbprint pass through unchanged.
        return new WsManEndpoint(
            ManagementHost.Trim(),
            int.TryParse(ManagementPort, out var p) ? p : null,
            WinRmUsername.Trim(),
            WinRmPassword,
            WinRmCertificateThumbprint);
    }

    public static AdCsConnection? FromVaultJson(string? json)
        => string.IsNullOrWhiteSpace(json)
            ? null
            : JsonSerializer.Deserialize<AdCsConnection>(json, Options);

    /// <summary>
    /// Case-insensitive matching lets a key like managementHost fill ManagementHost.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
}
