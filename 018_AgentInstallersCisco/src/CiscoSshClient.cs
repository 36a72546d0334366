/*
 * Implements ICiscoSshClient over an SSH CLI session with no state kept between calls. Except for
 * GetServedThumbprintAsync, each operation checks the token, opens its own session through Abrir,
 * runs commands built by CiscoComandos, parses the output, and closes the session before returning
 * an already completed task. The work runs synchronously on the caller's thread. Abrir needs two
 * steps in order: connect, then enter privileged mode.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cisco;

/// <summary>
/// Plugin Cisco: implementación de <c>ICiscoSshClient</c> por SSH.
/// </summary>
/// <remarks>
/// La sesión se abre y se cierra por cada operación (<see cref="CiscoCliSesion.Abrir"/>).
/// </remarks>
public sealed class CiscoSshClient : ICiscoSshClient
{
    /// <summary>Producto con el que se entra al equipo.</summary>
    private const string Producto = "Cisco ASA";

    /// <summary>
    /// Abre la sesión y entra al modo privilegiado. La clave de enable es la del acceso
    /// cuando no hay una distinta.
    /// </summary>
    private static CiscoCliSesion Abrir(CiscoConnection conn)
    {
        // The port given to the session is conn.Port after passing through CiscoDestino.PuertoSsh.
        var sesion = CiscoCliSesion.Abrir(
            conn.Host, conn.Username, conn.Password, conn.HostKeyFingerprint,
            CiscoDestino.PuertoSsh(conn.Port));

        try
        {
            // Entrar gets sesion.Exigir as the command runner, so the privileged-mode login runs
            // over this same connection.
            CiscoApertura.Entrar(
                sesion.Saludo,
                conn.Username,
                Producto,
                conn.EnablePassword ?? conn.Password,
                sesion.Exigir);
            return sesion;
        }
        catch
        {
            // The caller never receives the session when entry fails, so it is disposed here;
            // without this, a rejected enable password would leave the SSH connection open. The
            // bare throw keeps the original exception and its stack.
            sesion.Dispose();
            throw;
        }
    }

    public Task<bool> TrustpointExistsAsync(CiscoConnection conn, string trustpoint, CancellationToken ct)
    {
        // The token is only checked before connecting; once the session is open, a slow device is
        // not interrupted by cancellation.
        ct.ThrowIfCancellationRequested();
        // The using declaration disposes the session after the return expression is evaluated, so
        // the output is parsed while the session is still open.
        using var s = Abrir(conn);
        return Task.FromResult(CiscoComandos.DiceQueExiste(
            s.Ejecutar(CiscoComandos.MostrarTrustpointAsa(trustpoint)), trustpoint));
    }

    public Task<IReadOnlyList<string>> TrustpointsAsync(CiscoConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        return Task.FromResult(CiscoComandos.TrustpointsDe(s.Ejecutar(CiscoComandos.MostrarTrustpointsAsa())));
    }

    public Task AutenticarCaAsync(CiscoConnection conn, string trustpoint, string pem, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        s.Autenticar(CiscoComandos.CrearCaEnAsa(trustpoint), pem);
        return Task.CompletedTask;
    }

    public Task ImportPkcs12Async(CiscoConnection conn, string trustpoint, string pkcs12Base64, string passphrase, bool reemplazarLlaves, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        // The passphrase goes both into the import command and to Importar along with the Base64
        // and the key replacement flag.
        s.Importar(CiscoComandos.ImportarEnAsa(trustpoint, passphrase), pkcs12Base64, passphrase, reemplazarLlaves);
        return Task.CompletedTask;
    }

    public Task BorrarTrustpointAsync(CiscoConnection conn, string trustpoint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        s.BorrarTrustpoint(CiscoComandos.BorrarTrustpointEnAsa(trustpoint));
        return Task.CompletedTask;
    }

    public Task<bool> BorrarLlavesAsync(CiscoConnection conn, string nombre, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        // The key list is read first; when the name is not found, it returns false without sending
        // the delete, so a missing pair is not an error for the caller.
        if (!CiscoComandos.TieneLlaves(s.Exigir(CiscoComandos.MostrarLlavesAsa()), nombre))
            return Task.FromResult(false);
        s.BorrarLlaves(CiscoComandos.BorrarLlavesEnAsa(nombre));
        return Task.FromResult(true);
    }

    public Task<IReadOnlyList<string>> HuellasDelTrustpointAsync(CiscoConnection conn, string trustpoint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        return Task.FromResult(CiscoComandos.HuellasDe(s.Ejecutar(CiscoComandos.MostrarCertificadoAsa(trustpoint))));
    }

    public Task<IReadOnlyList<string>> ListarInterfacesAsync(CiscoConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        return Task.FromResult(CiscoComandos.InterfacesDe(s.Ejecutar(CiscoComandos.MostrarInterfacesAsa())));
    }

    public Task<IReadOnlyList<(string Trustpoint, string Interfaz)>> AsociacionesAsync(CiscoConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        return Task.FromResult(CiscoComandos.AsociacionesDe(s.Ejecutar(CiscoComandos.MostrarAsociacionesAsa())));
    }

    public Task CrearTrustpointAsync(CiscoConnection conn, string trustpoint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        // Exigir is used for commands that change the device, not only for reading.
        s.Exigir(CiscoComandos.CrearTrustpointEnAsa(trustpoint));
        return Task.CompletedTask;
    }

    public Task AsociarAsync(CiscoConnection conn, string trustpoint, string interfaz, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        s.Exigir(CiscoComandos.AsociarEnAsa(trustpoint, interfaz));
        return Task.CompletedTask;
    }

    public Task SaveConfigAsync(CiscoConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        s.Exigir(CiscoComandos.Guardar());
        return Task.CompletedTask;
    }

    /// <summary>
    /// No SSH session is opened here; the served certificate is probed directly at host and port,
    /// passing the token along.
    /// </summary>
    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);

    public Task TestConnectionAsync(CiscoConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        // The test passes when connecting, entering privileged mode and running this read-only
        // command all finish without an exception.
        s.Exigir("show clock");
        return Task.CompletedTask;
    }
}
