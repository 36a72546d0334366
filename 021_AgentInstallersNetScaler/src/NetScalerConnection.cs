using ControlPlane.Core.Contracts;

namespace Agent.Installers.NetScaler;

/// <summary>
/// Datos de conexión a un appliance NetScaler: host, credenciales y ajustes opcionales
/// (huella del certificado de gestión, nombre del certkey, omisión de la comprobación de
/// dominio y virtual server).
/// </summary>
public sealed record NetScalerConnection(
    string Host,
    string Username,
    string Password,
    string? ManagementCertThumbprint = null,
    string? CertKeyName = null,
    string? SkipDomainCheck = null,
    string? VirtualServer = null)
{
    /// <summary>
    /// Null, empty or whitespace-only VirtualServer yields null, so callers test only for null; any
    /// other value is returned trimmed, e.g. " vs1 " gives "vs1".
    /// </summary>
    public string? VirtualServerResuelto =>
        string.IsNullOrWhiteSpace(VirtualServer) ? null : VirtualServer.Trim();

    /// <summary>True si hay que omitir la comprobación de dominio del NetScaler.</summary>
    public bool ShouldSkipDomainCheck => BanderaDelDestino.Resolver(
        SkipDomainCheck, "la omisión de la comprobación de dominio del NetScaler");
}
