using ControlPlane.Core.Contracts;

namespace Agent.Installers.Exchange;

/// <summary>
/// Forma canónica de ejecución declarada en la conexión del destino Exchange.
/// </summary>
public enum ExchangeExecutionMode
{
    Local,
    WsMan,
}

/// <summary>
/// La conexión de un servidor Exchange: el modo de ejecución y el Windows al que se llega por WinRM.
/// </summary>
public sealed record ExchangeConnection
{
    public string? ExecutionMode { get; init; }
    public string? ManagementHost { get; init; }
    public string? ManagementPort { get; init; }
    public string? WinRmUsername { get; init; }
    public string? WinRmPassword { get; init; }
    public string? WinRmCertificateThumbprint { get; init; }

    /// <summary>Sin modo declarado, WsMan.</summary>
    public ExchangeExecutionMode ResolvedExecutionMode => ExecutionMode switch
    {
        null or "" => ExchangeExecutionMode.WsMan,
        _ when string.Equals(ExecutionMode, nameof(ExchangeExecutionMode.Local), StringComparison.OrdinalIgnoreCase) => ExchangeExecutionMode.Local,
        _ when string.Equals(ExecutionMode, nameof(ExchangeExecutionMode.WsMan), StringComparison.OrdinalIgnoreCase) => ExchangeExecutionMode.WsMan,
        _ => throw new InvalidOperationException($"Modo de ejecución '{ExecutionMode}' desconocido para este destino Exchange. Los valores admitidos son 'Local' y 'WsMan'."),
    };

    /// <summary>El endpoint WinRM del servidor Exchange.</summary>
    public WsManEndpoint ToWsManEndpoint()
    {
        if (string.IsNullOrWhiteSpace(ManagementHost))
            throw new InvalidOperationException("El destino Exchange no tiene host de administración.");
        if (string.IsNullOrWhiteSpace(WinRmUsername))
            throw new InvalidOperationException("El destino Exchange no tiene usuario de administración.");
        if (string.IsNullOrEmpty(WinRmPassword))
            throw new InvalidOperationException("El destino Exchange no tiene contraseña de administración.");
        return new WsManEndpoint(ManagementHost.Trim(), int.TryParse(ManagementPort, out var p) ? p : null,
            WinRmUsername.Trim(), WinRmPassword, WinRmCertificateThumbprint);
    }
}
