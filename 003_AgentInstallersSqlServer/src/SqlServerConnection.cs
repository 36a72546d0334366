using System.Text.Json;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.SqlServer;

/// <summary>Forma canónica de ejecución declarada en el ConnectionString del destino.</summary>
public enum SqlServerExecutionMode { Local, WsMan }

/// <summary>
/// Connection data for one SQL Server instance, parsed from the target's Vault <c>ConnectionString</c>
/// (canonical JSON). The vault entry is the single source of truth; this record only reads it.
/// </summary>
public sealed record SqlServerConnection
{
    /// <summary>
    /// null! only quiets the compiler. JSON lacking these properties leaves them null.
    /// </summary>
    public string InstanceRegistryKey { get; init; } = null!;
    public string ServiceName { get; init; } = null!;
    public string? InstanceName { get; init; }
    public string? ExecutionMode { get; init; }
    public string? ManagementHost { get; init; }
    public string? ManagementPort { get; init; }
    public string? WinRmUsername { get; init; }
    public string? WinRmPassword { get; init; }
    public string? WinRmCertificateThumbprint { get; init; }

    /// <summary>
    /// Property names match regardless of case, so "serviceName" and "ServiceName" both bind.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Resuelve la forma canónica del modo sin perder compatibilidad con datos previos.</summary>
    public SqlServerExecutionMode ResolvedExecutionMode => ExecutionMode switch
    {
        null or "" => SqlServerExecutionMode.WsMan,
        _ when string.Equals(ExecutionMode, nameof(SqlServerExecutionMode.Local), StringComparison.OrdinalIgnoreCase)
            => SqlServerExecutionMode.Local,
        _ when string.Equals(ExecutionMode, nameof(SqlServerExecutionMode.WsMan), StringComparison.OrdinalIgnoreCase)
            => SqlServerExecutionMode.WsMan,
        _ => throw new InvalidOperationException($"Modo de ejecución '{ExecutionMode}' desconocido para este destino SQL Server. Los valores admitidos son 'Local' y 'WsMan'."),
    };

    /// <summary>
    /// Endpoint WSMan de administración. En modo remoto no se usa el Hostname del destino: éste es
    /// el endpoint TLS que se verifica y puede ser un servidor distinto del que conserva el canal de
    /// administración.
    /// </summary>
    public WsManEndpoint ToWsManEndpoint()
    {
        // The checks run in order, and the first failure throws.
        if (string.IsNullOrWhiteSpace(ManagementHost))
            throw new InvalidOperationException("El destino SQL Server declara modo WsMan pero no tiene host de administración. No se usa el Hostname del destino: ése es el endpoint TLS que se verifica y puede ser otro servidor.");
        if (string.IsNullOrWhiteSpace(WinRmUsername))
            throw new InvalidOperationException("El destino SQL Server declara modo WsMan pero no tiene usuario de administración.");
        // The password is checked only for null or empty. A password of spaces passes and, unlike
        // host and user, is passed on untrimmed.
        if (string.IsNullOrEmpty(WinRmPassword))
            throw new InvalidOperationException("El destino SQL Server declara modo WsMan pero no tiene contraseña de administración.");

        // A missing, blank or non-numeric ManagementPort becomes null rather than failing.
        return new WsManEndpoint(
            ManagementHost.Trim(),
            int.TryParse(ManagementPort, out var p) ? p : null,
            WinRmUsername.Trim(),
            WinRmPassword,
            WinRmCertificateThumbprint);
    }

    /// <summary>Returns null when the vault entry is missing or blank.</summary>
    public static SqlServerConnection? FromVaultJson(string? json)
    {
        // A null or blank entry gives null. The literal "null" also gives null. Malformed JSON
        // throws JsonException.
        if (string.IsNullOrWhiteSpace(json)) return null;
        return JsonSerializer.Deserialize<SqlServerConnection>(json, Options);
    }
}
