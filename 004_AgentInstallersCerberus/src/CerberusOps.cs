/*
 * Reaches the Windows host running Cerberus in two ways. The factory opens a WS-Man session,
 * probes the certificate the host serves, resolves names and finds the local outgoing address.
 * Each WsManCerberusOps runs a PowerShell script built by CerberusPowerShell through the remote
 * executor and parses its standard output. A non-zero exit code becomes an
 * InvalidOperationException naming the step, plus the script's own reason when it gave one.
 * Operations that must report success also pass the output through ExigirListo. The ops object
 * owns the executor and releases it on dispose.
 */
using System.Net;
using System.Net.Sockets;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cerberus;

/// <summary>Qué responde el Windows de Cerberus, o de qué lado se ve publicado.</summary>
public interface ICerberusOpsFactory
{
    Task<ICerberusOps> OpenAsync(CerberusConnection connection, CancellationToken ct);

    /// <summary>El certificado que Cerberus manda, visto desde este salto. No se confía: se reporta.</summary>
    Task<ServedCertificateObservation> ObservarAsync(string direccion, string nombre, int port, InicioDeTls inicio, TimeSpan plazo, CancellationToken ct);

    /// <summary>Las direcciones a las que resuelve el nombre.</summary>
    Task<IReadOnlySet<IPAddress>> ResolverAsync(string host, CancellationToken ct);

    /// <summary>Desde qué número sale este salto hacia ese destino, si tiene alguno.</summary>
    string? DireccionPropiaHacia(string host, int port);
}

public interface ICerberusOps : IAsyncDisposable
{
    Task<CerberusServicio> ResolverServicioAsync(string declarado, CancellationToken ct);
    Task<ProteccionDeCerberus> LeerProteccionAsync(CancellationToken ct);
    Task<IReadOnlyList<IPAddress>> LeerDireccionesPropiasAsync(CancellationToken ct);
    Task ReiniciarServicioAsync(string nombre, CancellationToken ct);
    Task EscribirArchivoDelParAsync(string nombre, byte[] contenido, string cuentaQueLee, CancellationToken ct);
    Task<ParDeCerberus> RespaldarConfiguracionAsync(string copia, CancellationToken ct);
    Task<TimeSpan?> EscribirParAsync(string servicio, string nombreDelPar, CancellationToken ct);
    Task<TimeSpan?> RestaurarParAsync(string servicio, string copia, CancellationToken ct);
    Task DescartarRespaldoAsync(string copia, CancellationToken ct);
}

public sealed class CerberusOpsFactory : ICerberusOpsFactory
{
    private readonly IWsManExecutorFactory _wsman;
    public CerberusOpsFactory(IWsManExecutorFactory wsman) => _wsman = wsman;

    /// <summary>
    /// Each call opens a new WS-Man connection and hands it to a new ops object, which the caller
    /// must dispose.
    /// </summary>
    public async Task<ICerberusOps> OpenAsync(CerberusConnection connection, CancellationToken ct) =>
        new WsManCerberusOps(await _wsman.ConnectAsync(connection.ToWsManEndpoint(), ct));

    /// <summary>
    /// The arguments are reordered for the probe, which takes name and port before address.
    /// </summary>
    public Task<ServedCertificateObservation> ObservarAsync(string direccion, string nombre, int port, InicioDeTls inicio, TimeSpan plazo, CancellationToken ct) =>
        ServedCertificateProbe.ObserveAsync(nombre, port, direccion, plazo, inicio, ct);

    public Task<IReadOnlySet<IPAddress>> ResolverAsync(string host, CancellationToken ct) =>
        ServedCertificateProbe.DireccionesAsync(host, ct);

    // «Conectar» un UDP no manda nada: solo pregunta al sistema por qué IP saldría hacia allí.
    public string? DireccionPropiaHacia(string host, int port)
    {
        try
        {
            using var socket = new Socket(SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(host, port);
            var local = socket.LocalEndPoint as IPEndPoint;
            return local?.Address.IsIPv4MappedToIPv6 == true ? local.Address.MapToIPv4().ToString() : local?.Address.ToString();
        }
        catch (SocketException)
        {
            // A name that won't resolve or a destination with no route yields null instead of an
            // exception.
            return null;
        }
    }
}

public sealed class WsManCerberusOps : ICerberusOps
{
    private readonly IRemoteExecutor _executor;
    public WsManCerberusOps(IRemoteExecutor executor) => _executor = executor;

    /// <summary>
    /// The declared name goes into the search script, and also to the interpreter along with the
    /// output.
    /// </summary>
    public async Task<CerberusServicio> ResolverServicioAsync(string declarado, CancellationToken ct) =>
        CerberusPowerShell.InterpretarServicio(await CorrerOLanzarAsync(
            CerberusPowerShell.BuscarServicio(declarado), "buscar el servicio de Cerberus", ct), declarado);

    public async Task<ProteccionDeCerberus> LeerProteccionAsync(CancellationToken ct) =>
        CerberusPowerShell.InterpretarProteccion(await CorrerOLanzarAsync(
            CerberusPowerShell.LeerProteccion(), "leer las reglas contra abusos de Cerberus", ct));

    public async Task<IReadOnlyList<IPAddress>> LeerDireccionesPropiasAsync(CancellationToken ct) =>
        CerberusPowerShell.InterpretarDirecciones(await CorrerOLanzarAsync(
            CerberusPowerShell.LeerDirecciones(), "leer las direcciones del Windows de Cerberus", ct));

    public Task ReiniciarServicioAsync(string nombre, CancellationToken ct) =>
        CorrerYExigirAsync(CerberusPowerShell.ReiniciarServicio(nombre), "reiniciar el servicio de Cerberus", ct);

    public Task EscribirArchivoDelParAsync(string nombre, byte[] contenido, string cuentaQueLee, CancellationToken ct) =>
        CorrerYExigirAsync(CerberusPowerShell.EscribirArchivoProtegido(nombre, contenido, cuentaQueLee),
            "escribir el archivo del certificado", ct);

    public async Task<ParDeCerberus> RespaldarConfiguracionAsync(string copia, CancellationToken ct) =>
        CerberusPowerShell.InterpretarPar(await CorrerOLanzarAsync(
            CerberusPowerShell.RespaldarConfiguracion(copia), "respaldar la configuración de Cerberus", ct));

    /// <summary>
    /// Returns the span that InterpretarCorte reads from the script output, or null, after
    /// ExigirListo has accepted that output.
    /// </summary>
    public Task<TimeSpan?> EscribirParAsync(string servicio, string nombreDelPar, CancellationToken ct) =>
        ConCorteAsync(CerberusPowerShell.EscribirPar(servicio, nombreDelPar), "escribir el certificado en settings.xml", ct);

    public async Task<TimeSpan?> RestaurarParAsync(string servicio, string copia, CancellationToken ct)
    {
        var respuesta = await CorrerOLanzarAsync(
            CerberusPowerShell.RestaurarPar(servicio, copia), "volver al certificado anterior en settings.xml", ct);
        // ExigirListo runs before the nothing-to-restore check, so a script that didn't finish is
        // never taken as a restore that wasn't needed.
        CerberusPowerShell.ExigirListo(respuesta, "volver al certificado anterior en settings.xml");
        // This outcome is reported as its own exception type rather than as a restored pair, so
        // the caller can tell the target did not change.
        if (CerberusPowerShell.NoHabiaQueRestaurar(respuesta))
            throw new ElDestinoNoCambioException(
                "settings.xml ya tenía el par del respaldo y Cerberus corría: no se detuvo el servicio, y se borraron el archivo de Orbit y la copia del respaldo.");
        return CerberusPowerShell.InterpretarCorte(respuesta);
    }

    /// <summary>
    /// Shared by write and restore: run, require success, then parse the span.
    /// </summary>
    private async Task<TimeSpan?> ConCorteAsync(string script, string que, CancellationToken ct)
    {
        var respuesta = await CorrerOLanzarAsync(script, que, ct);
        CerberusPowerShell.ExigirListo(respuesta, que);
        return CerberusPowerShell.InterpretarCorte(respuesta);
    }

    public Task DescartarRespaldoAsync(string copia, CancellationToken ct) =>
        CorrerYExigirAsync(CerberusPowerShell.DescartarRespaldo(copia), "descartar el respaldo de la configuración", ct);

    /// <summary>
    /// For steps that return nothing, success means a zero exit code and output that ExigirListo
    /// accepts.
    /// </summary>
    private async Task CorrerYExigirAsync(string script, string que, CancellationToken ct) =>
        CerberusPowerShell.ExigirListo(await CorrerOLanzarAsync(script, que, ct), que);

    /// <summary>
    /// Every remote call goes through here, so any non-zero exit fails the operation. For example,
    /// exit 3 with no reason in the output gives "No se pudo escribir el archivo del certificado en
    /// el Windows de Cerberus (exit 3)."
    /// </summary>
    private async Task<string> CorrerOLanzarAsync(string script, string que, CancellationToken ct)
    {
        var r = await _executor.RunAsync(script, ct);
        if (r.ExitCode == 0) return r.StandardOutput;
        // MotivoPropio picks a reason out of the script's standard output. When it returns null,
        // the message carries only the step and the exit code.
        var motivo = CerberusPowerShell.MotivoPropio(r.StandardOutput);
        throw new InvalidOperationException(motivo != null
            ? $"No se pudo {que} en el Windows de Cerberus (exit {r.ExitCode}): {motivo}"
            : $"No se pudo {que} en el Windows de Cerberus (exit {r.ExitCode}).");
    }

    /// <summary>
    /// Disposing the ops closes the remote executor it was built with.
    /// </summary>
    public ValueTask DisposeAsync() => _executor.DisposeAsync();
}
