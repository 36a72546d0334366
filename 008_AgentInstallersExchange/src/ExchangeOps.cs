using ControlPlane.Core.Contracts;

namespace Agent.Installers.Exchange;

/// <summary>Abre las operaciones contra un Exchange y lee el certificado que sirve un endpoint.</summary>
public interface IExchangeOpsFactory
{
    Task<IExchangePowerShellOps> OpenAsync(ExchangeConnection connection, CancellationToken ct);
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

/// <summary>Las operaciones del Exchange Management Shell que usa un despliegue; al descartarlas se cierra la sesión.</summary>
public interface IExchangePowerShellOps : IAsyncDisposable
{
    Task<EstadoPrevioExchange> LeerEstadoPrevioAsync(string service, string huellaAImportar, CancellationToken ct);
    Task<string> ImportarYHabilitarAsync(byte[] pfx, string password, IReadOnlyList<string> services, CancellationToken ct);
    Task RehabilitarYQuitarAsync(string? huellaARehabilitar, string? huellaAQuitar, IReadOnlyList<string> services, CancellationToken ct);
    Task ReiniciarIisAsync(CancellationToken ct);
}

/// <summary>Qué certificado tenía habilitado el servicio antes del despliegue, y si el entrante ya estaba en el almacén.</summary>
public sealed record EstadoPrevioExchange(string? HuellaHabilitada, bool YaEstabaEnAlmacen);

/// <summary>
/// Las operaciones por el ejecutor remoto: el Management Shell se carga con el primero de
/// <see cref="ExchangeSnapIn.CaminosConocidos"/> que funcione (una vez por sesión). Un guion que falla sube con el
/// token de <see cref="ExchangeCausaTokens"/> si su salida coincide con uno; si no, sin la salida.
/// </summary>
public sealed class WsManExchangeOps(IRemoteExecutor executor) : IExchangePowerShellOps
{
    private string? _snapIn;

    public async Task<EstadoPrevioExchange> LeerEstadoPrevioAsync(string service, string huellaAImportar, CancellationToken ct)
        => ExchangePowerShell.InterpretarEstadoPrevio(await CorrerAsync(
            ExchangePowerShell.LeerEstadoPrevio(service, huellaAImportar, await SnapInAsync(ct)), "leer el estado previo del Exchange", ct));

    public async Task<string> ImportarYHabilitarAsync(byte[] pfx, string password, IReadOnlyList<string> services, CancellationToken ct)
        => ExchangePowerShell.InterpretarHuella(await CorrerAsync(
            ExchangePowerShell.ImportAndEnable(pfx, password, services, await SnapInAsync(ct)), "importar y habilitar el certificado", ct));

    public async Task RehabilitarYQuitarAsync(string? huellaARehabilitar, string? huellaAQuitar, IReadOnlyList<string> services, CancellationToken ct)
        => await CorrerAsync(ExchangePowerShell.RehabilitarYQuitar(huellaARehabilitar, huellaAQuitar, services, await SnapInAsync(ct)),
            "volver al certificado anterior del Exchange", ct);

    public async Task ReiniciarIisAsync(CancellationToken ct)
        => await CorrerAsync(ExchangePowerShell.RestartIis(), "reiniciar IIS en el Exchange", ct);

    private async Task<string> SnapInAsync(CancellationToken ct)
        => _snapIn ??= await ExchangeSnapIn.ResolverAsync(executor, declarado: null, ct);

    private async Task<string> CorrerAsync(string script, string que, CancellationToken ct)
    {
        var r = await executor.RunAsync(script, ct);
        if (r.ExitCode == 0) return r.StandardOutput;
        var mensaje = $"No se pudo {que} (exit {r.ExitCode}).";
        throw ExchangeCausaTokens.Clasificar(r.StandardOutput + "\n" + r.StandardError) is { } token
            ? new TargetOperationFailedException(token, mensaje)
            : new InvalidOperationException(mensaje + " " + ExchangeCausaTokens.FaltaUnToken);
    }

    public ValueTask DisposeAsync() => executor.DisposeAsync();
}
