/*
 * Holds the settings for a WinRM connection over WS-Management: host, port, credentials and an
 * optional SHA-256 certificate pin. The pin alone chooses the transport. With a pin, the URI uses
 * https and the default port is 5986. Without one, it uses http and the default is 5985. Two
 * exception types separate a pin mismatch from a credential rejection.
 */
using System;
using System.Text;
using ControlPlane.Core.Security;

namespace ControlPlane.Core.Contracts;

public sealed record WsManEndpoint
{
    public const int DefaultSealedPort = 5985;
    public const int DefaultTlsPort = 5986;

    public WsManEndpoint(string? host, int? port, string? username, string? password, string? serverCertificateSha256)
    {
        Host = host;
        Username = username;
        Password = password;
        ServerCertificateSha256 = WsManCertificatePin.Normalize(serverCertificateSha256);
        // This must come after the pin assignment, because UsesTls reads it. A null, zero,
        // negative or above-65535 port falls back to the default, so a null port with a pin gives
        // 5986.
        Port = port is > 0 and <= 65535 ? port.Value : (UsesTls ? DefaultTlsPort : DefaultSealedPort);
    }

    public string? Host { get; }
    public int Port { get; }
    public string? Username { get; }
    public string? Password { get; }
    // SHA-256 normalizado del certificado fijado; con pin el transporte usa TLS.
    public string? ServerCertificateSha256 { get; }
    public bool UsesTls => ServerCertificateSha256 is not null;
    public Uri Uri => new($"{(UsesTls ? Uri.UriSchemeHttps : Uri.UriSchemeHttp)}://{DireccionIp.HostParaUrl(Host)}:{Port}/wsman");

    /// <summary>
    /// Replaces the record's generated member printing so ToString shows *** for a password, and
    /// nothing when the password is null.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Host = ").Append(Host);
        builder.Append(", Port = ").Append(Port);
        builder.Append(", Username = ").Append(Username);
        builder.Append(", Password = ").Append(Password is null ? null : "***");
        builder.Append(", ServerCertificateSha256 = ").Append(ServerCertificateSha256);
        builder.Append(", UsesTls = ").Append(UsesTls);
        builder.Append(", Uri = ").Append(Uri);
        return true;
    }
}

public sealed class WsManCertificateMismatchException : Exception
{
    /// <summary>
    /// A null fingerprint appears as «ninguno» in the message, while the property keeps the null.
    /// </summary>
    public WsManCertificateMismatchException(string? host, string? presentedFingerprint)
        : base($"El certificado de WinRM de «{host}» no es el fijado (se presentó {presentedFingerprint ?? "ninguno"}): no se mandó nada.")
    {
        PresentedFingerprint = presentedFingerprint;
    }

    public string? PresentedFingerprint { get; }
}

// <summary>
// The managed host rejected the client's credentials (WSMan 401). Distinct from
// WsManCertificateMismatchException: auth failure proves nothing about the
// certificate.
// </summary>
public sealed class WsManAuthenticationRejectedException : InvalidOperationException
{
    public WsManAuthenticationRejectedException(string message) : base(message)
    {
    }
}
