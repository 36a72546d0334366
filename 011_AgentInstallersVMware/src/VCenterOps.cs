using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.VMware;

/// <summary>
/// El despacho por SSH de <see cref="VCenterComandos"/> sobre una <see cref="IRemoteExecutor"/> viva.
///
/// <see cref="LimpiarAsync"/> no exige: un fallo de la limpieza no es motivo para tirar abajo
/// la instalación.
/// </summary>
public sealed class VCenterOps : IVCenterOps, IAsyncDisposable
{
    private readonly IRemoteExecutor _ejecutor;

    public VCenterOps(IRemoteExecutor executor)
    {
        _ejecutor = executor;
    }

    public Task PrepararAsync(string directorio, CancellationToken ct) =>
        ExigirAsync(VCenterComandos.PrepararDirectorio(directorio), "preparar el área de trabajo", ct);

    public Task EscribirAsync(string ruta, string contenido, bool restringido, CancellationToken ct) =>
        _ejecutor.UploadTextAsync(ruta, contenido, restringido, ct);

    public async Task<string> ReemplazarCertificadoAsync(
        IReadOnlyList<string> respuestas, CancellationToken ct)
    {
        // «certificate-manager» lee las respuestas por su entrada estándar, una por línea
        var respuestasUnidas = string.Join("\n", respuestas);
        // The quoted delimiter stops the shell from expanding $ or backticks inside the answers,
        // so passwords reach the tool literally. 2>&1 folds stderr into stdout.
        var comando =
            $"{VCenterComandos.Utilidad} <<'ORBIT_EOF' 2>&1\n{respuestasUnidas}\nORBIT_EOF";

        // The exit code is not checked here. The caller receives all output and judges it, for
        // example with VCenterComandos.PrimerError.
        var resultado = await _ejecutor.RunAsync(comando, ct);
        // Null streams become empty, so the result is never null.
        return (resultado.StandardOutput ?? string.Empty) + "\n" + (resultado.StandardError ?? string.Empty);
    }

    public async Task LimpiarAsync(string directorio, CancellationToken ct)
    {
        // Cancellation is excluded from the filter, so a cancelled install still stops here.
        try
        {
            await _ejecutor.RunAsync(VCenterComandos.BorradoSeguro(directorio), ct);
        }
        catch (Exception ex) when (ex is not System.OperationCanceledException)
        {
            // un fallo de la limpieza no detiene la instalación
        }
    }

    /// <summary>
    /// Disposing the ops disposes the executor it was given; the ops owns the remote session.
    /// </summary>
    public ValueTask DisposeAsync() => _ejecutor.DisposeAsync();

    private async Task ExigirAsync(string comando, string queHaciamos, CancellationToken ct)
    {
        var resultado = await _ejecutor.RunAsync(comando, ct);
        // Only exit code 0 counts as success. Stderr goes into the message under the
        // "command-failed" code.
        if (resultado.ExitCode != 0)
        {
            throw new TargetOperationFailedException(
                "command-failed",
                $"No se pudo {queHaciamos} en el appliance (exit code {resultado.ExitCode}): {resultado.StandardError}");
        }
    }
}

/// <summary>
/// Abre la sesión remota de <see cref="VCenterOps"/> y lee la huella que sirve el endpoint.
/// </summary>
public sealed class VCenterOpsFactory : IVCenterOpsFactory
{
    private readonly IRemoteExecutorFactory _remote;

    public VCenterOpsFactory(IRemoteExecutorFactory remote)
    {
        _remote = remote;
    }

    public async Task<IVCenterOps> AbrirAsync(VCenterConnection conexion, CancellationToken ct)
    {
        // The caller owns the returned ops and must dispose it to close the remote session.
        var executor = await _remote.ConnectAsync(
            ConexionRemotaDelDestino.AEndpointRemoto(conexion), ct);
        return new VCenterOps(executor);
    }

    /// <summary>
    /// Reads the certificate the endpoint actually serves, independently of what the REST API
    /// reports as configured.
    /// </summary>
    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
