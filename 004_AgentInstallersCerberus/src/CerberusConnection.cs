using System.Text.Json;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.Cerberus;

/// <summary>
/// Lo que el operador fija como Connection de la Estación Cerberus: cómo se le
/// llega al servidor Windows y por dónde anda Cerberus allí.
///
/// El Management es el servidor Windows al que se llega por WinRM. El nombre del
/// sitio es el que atiende a los clientes y puede ser otra máquina; no se usa aquí.
/// </summary>
public sealed record CerberusConnection
{
    /// <summary>
    /// Case-insensitive so stored keys like "managementhost" still bind to these properties.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>El servidor Windows por el que se le llega y del que se leen los certificados.</summary>
    public string? ManagementHost { get; init; }

    /// <summary>El puerto de WinRM; si no es un número, el de siempre.</summary>
    public string? ManagementPort { get; init; }

    /// <summary>El usuario con el que se entra por WinRM.</summary>
    public string? WinRmUsername { get; init; }

    public string? WinRmPassword { get; init; }

    /// <summary>La huella del certificado que se pasa al endpoint de WinRM.</summary>
    public string? WinRmCertificateThumbprint { get; init; }

    /// <summary>El servicio de Windows de Cerberus en el servidor.</summary>
    public string? ServiceName { get; init; }

    /// <summary>
    /// El servicio de Cerberus del que cuelga el certificado, uno de
    /// <see cref="ServicioDeCerberus.Todos"/>. Vacío deja que mande el puerto.
    /// </summary>
    public string? CerberusService { get; init; }

    /// <summary>El endpoint de WinRM del servidor Windows.</summary>
    public WsManEndpoint ToWsManEndpoint()
    {
        // The site name is never used as a fallback, since it may point at a different machine
        // than the one WinRM reaches.
        if (string.IsNullOrWhiteSpace(ManagementHost))
            throw new InvalidOperationException(
                "La Estación Cerberus no tiene el servidor Windows al que se llega por WinRM. " +
                "No se usa el nombre del sitio: es el que atiende a los clientes y puede ser otra máquina.");

        if (string.IsNullOrWhiteSpace(WinRmUsername))
            throw new InvalidOperationException("La Estación Cerberus no tiene el usuario de WinRM.");

        // Only null or empty is rejected here, unlike host and user; a password of spaces passes
        // and is sent untrimmed.
        if (string.IsNullOrEmpty(WinRmPassword))
            throw new InvalidOperationException("La Estación Cerberus no tiene la contraseña de WinRM.");

        // Host and user are trimmed but the password and thumbprint are passed as given. A port
        // such as "abc" or empty becomes null, leaving the endpoint its default.
        return new WsManEndpoint(
            ManagementHost.Trim(),
            int.TryParse(ManagementPort, out var port) ? port : null,
            WinRmUsername.Trim(),
            WinRmPassword,
            WinRmCertificateThumbprint);
    }

    /// <summary>
    /// Blank or whitespace input yields null rather than a deserialize error; the literal "null"
    /// also yields null, so callers must handle both.
    /// </summary>
    public static CerberusConnection? FromVaultJson(string json) =>
        string.IsNullOrWhiteSpace(json)
            ? null
            : JsonSerializer.Deserialize<CerberusConnection>(json, Options);

    /// <summary>Sin la contraseña ni la huella.</summary>
    public override string ToString() =>
        "CerberusConnection { " +
        $"ManagementHost = {ManagementHost}, ManagementPort = {ManagementPort}, " +
        $"WinRmUsername = {WinRmUsername}, ServiceName = {ServiceName}, CerberusService = {CerberusService}" +
        " }";
}
