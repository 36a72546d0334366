using System.Text.Json;

namespace Agent.Installers.Sophos;

/// <summary>
/// Credencial y destino ya resueltos: lo que se recupera del vault. El cliente no
/// arrastra ninguna sesión: firma cada petición con el usuario y la contraseña.
/// </summary>
public sealed record SophosConexion(string Host, string Username, string Password)
{
    /// <summary>
    /// Case-insensitive so vault JSON keys such as host or HOST still bind to the record's
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>Puerto del API. El valor por defecto es el de administración.</summary>
    public string? Port { get; init; }

    /// <summary>
    /// Puerto como número — SIEMPRE ENTRE 1 Y 65535; si no, el de administración (4444).
    /// </summary>
    public int PuertoResuelto
        => int.TryParse(Port, out var p) && p is > 0 and <= 65535 ? p : 4444;

    /// <summary>
    /// La regla del WAF CUYA identidad debe ser el certificado gestionado.
    /// </summary>
    public string? WafRule { get; init; }

    /// <summary>
    /// La regla del WAF a la que hay que poner el certificado — normalizada (sin blancos
    /// colgados) o <c>null</c> si no hay ninguna. Una cadena en blanco cuenta como ninguna.
    /// </summary>
    public string? ReglaWafResuelta
        => string.IsNullOrWhiteSpace(WafRule) ? null : WafRule.Trim();

    /// <summary>
    /// SHA-256 del certificado de GESTIÓN del firewall, en hex. Ancla el túnel
    /// (<see cref="ControlPlane.Core.Security.ManagementTlsPinning"/>).
    /// </summary>
    public string? ManagementCertThumbprint { get; init; }

    /// <summary>
    /// Credencial que usa la mecánica de Sophos (<see cref="SophosPeticion"/>).
    /// </summary>
    public SophosCredencial Credencial => new(Username, Password);

    /// <summary>Lo que se guarda en el vault bajo <c>backup_credentials</c>.</summary>
    public static SophosConexion FromVaultJson(string json)
        => JsonSerializer.Deserialize<SophosConexion>(json, Opciones)
           ?? throw new InvalidOperationException("Conexión Sophos inválida en el vault.");
}
