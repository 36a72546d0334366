namespace Agent.Installers.Juniper;

using System.Text.Json;

/// <summary>
/// La conexión SSH al Junos del borde, tal como se guarda en el vault.
/// </summary>
public sealed record JuniperConexion(string Host, string Username, string Password)
{
    /// <summary>La huella de la llave del host fijada para la conexión.</summary>
    public string? HostKeyFingerprint { get; init; }

    public string? CertificateId { get; init; }

    /// <summary>
    /// El puerto guardado como texto; puede faltar en conexiones guardadas antes de que
    /// existiera.
    /// </summary>
    public string? Port { get; init; }

    /// <summary>
    /// El puerto de la conexión: 22 cuando <see cref="Port"/> falta o no es un puerto válido.
    /// </summary>
    public int PuertoResuelto => int.TryParse(Port, out var puerto) && puerto is > 0 and <= 65535 ? puerto : 22;

    /// <summary>
    /// Keys in the vault JSON may come in any case; a literal null document throws instead of
    /// returning null.
    /// </summary>
    public static JuniperConexion FromVaultJson(string json)
        => JsonSerializer.Deserialize<JuniperConexion>(json, Opciones)
            ?? throw new InvalidOperationException("Conexión Juniper inválida en el vault.");

    private static readonly JsonSerializerOptions Opciones = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
