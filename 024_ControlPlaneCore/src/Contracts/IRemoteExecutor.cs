namespace ControlPlane.Core.Contracts;

/// <summary>
/// Un canal abierto a una máquina remota (SSH o WS-Management): corre comandos y sube o baja archivos
/// de texto.
/// </summary>
public interface IRemoteExecutor : IAsyncDisposable
{
    Task<RemoteCommandResult> RunAsync(string command, CancellationToken ct);

    /// <summary>Escribe el archivo; con <paramref name="restrictPermissions"/>, legible solo por su dueño.</summary>
    Task UploadTextAsync(string remotePath, string content, bool restrictPermissions, CancellationToken ct);

    /// <summary>El contenido del archivo, o <c>null</c> si no existe.</summary>
    Task<string?> DownloadTextAsync(string remotePath, CancellationToken ct);
}

/// <summary>Abre un canal SSH al endpoint, con la llave de host fijada.</summary>
public interface IRemoteExecutorFactory
{
    Task<IRemoteExecutor> ConnectAsync(RemoteEndpoint endpoint, CancellationToken ct);
}

/// <summary>Abre un canal WS-Management (WinRM) al endpoint.</summary>
public interface IWsManExecutorFactory
{
    Task<IRemoteExecutor> ConnectAsync(WsManEndpoint endpoint, CancellationToken ct);
}

/// <summary>
/// Un canal que sabe si el guion ya llegó al otro lado: después de un fallo, distingue «no se mandó
/// nada» de «se mandó y no se sabe qué hizo».
/// </summary>
public interface IEntregaDelGuion
{
    bool GuionEnviado { get; }
}

/// <summary>La elevación que se pide en el canal SSH: ninguna, o <c>sudo</c>.</summary>
public enum RemotePrivilegeMode
{
    None,
    Sudo,
}
