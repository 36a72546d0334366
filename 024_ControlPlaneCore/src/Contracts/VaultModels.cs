/*
 * Records for cloud vault data: connection settings with optional credentials and an
 * exportable-key flag defaulting to false, a certificate summary, and a named DER CSR.
 */
namespace ControlPlane.Core.Contracts;

/// <summary>
/// Cloud vault connection.
/// </summary>
public sealed record CloudVaultConnection(
    string Provider,
    string VaultUri,
    string? AzureTenantId,
    string? ClientId,
    string? ClientSecret,
    bool LlaveExportable = false);

public sealed record CertificadoDelVault(
    string Nombre,
    DateTimeOffset? VenceEl,
    bool Habilitado);

public sealed record VaultCsr(
    string CertificateName,
    byte[] CsrDer);
