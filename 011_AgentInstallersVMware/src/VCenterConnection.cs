using System.Text.Json;

namespace Agent.Installers.VMware;

/// <summary>
/// Todo lo que el instalador necesita para entrar en un vCenter.
///
/// Hay dos caminos:
/// - El REST del propio vCenter, con las credenciales de SSO.
/// - La CLI por SSH, con «certificate-manager».
/// </summary>
public sealed record VCenterConnection(
    string? ManagementHost = null,
    string? ManagementPort = null,
    // SSH (se usa cuando no hay API)
    string? SshUsername = null,
    string? SshPassword = null,
    string? SshPrivateKeyPem = null,
    string? SshPrivateKeyPassphrase = null,
    string? SshHostKeyFingerprint = null,
    string? PrivilegeMode = null,
    // Qué camino usar: API (el por defecto) o SSH
    string? ExecutionMode = null,
    // API
    string? SsoUsername = null,
    string? SsoPassword = null,
    string? ManagementCertThumbprint = null) : ControlPlane.Core.Contracts.IConexionRemotaDelDestino
{
    /// <summary>
    /// Case-insensitive matching lets the vault's JSON keys differ in case from the property names.
    /// Properties absent from the JSON keep their null defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Si el vault no dice «Ssh», se usa la API.</summary>
    public bool UsaElApi =>
        !string.Equals(ExecutionMode?.Trim(), "Ssh", StringComparison.OrdinalIgnoreCase);

    /// <summary>La cuenta de SSO; si se deja en blanco, cae a «administrator@vsphere.local».</summary>
    public string ResolvedSsoUsername =>
        !string.IsNullOrWhiteSpace(SsoUsername) ? SsoUsername.Trim() : "administrator@vsphere.local";

    /// <summary>
    /// A JSON literal null lands in this exception. Malformed JSON throws from the serializer
    /// instead.
    /// </summary>
    public static VCenterConnection FromVaultJson(string json) =>
        JsonSerializer.Deserialize<VCenterConnection>(json, Opciones)
        ?? throw new InvalidOperationException("Conexión vCenter inválida en el vault.");
}
