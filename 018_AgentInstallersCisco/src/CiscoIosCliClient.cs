/*
 * Implements the IOS-XE client over SSH. Every method except GetServedThumbprintAsync follows the
 * same path: it checks cancellation, opens a new CLI session through Abrir, sends commands built
 * by CiscoComandos, parses any output with CiscoComandos' readers, and disposes the session when
 * it returns. The work runs synchronously, so the tasks come back already completed, and
 * cancellation is checked only before connecting. Sessions are never shared between calls.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cisco;

/// <summary>
/// Plugin Cisco: implementación de <c>ICiscoIosCliClient</c> por SSH, como <see cref="CiscoSshClient"/> para el ASA.
/// </summary>
/// <remarks>
/// La sesión se abre y se cierra por cada operación (<see cref="CiscoCliSesion.Abrir"/>). La cuenta entra con
/// privilegio; si el IOS la deja en <c>&gt;</c>, el <c>enable</c> va con la misma contraseña.
/// </remarks>
public sealed class CiscoIosCliClient : ICiscoIosCliClient
{
    /// <summary>Producto con el que se entra al equipo.</summary>
    private const string Producto = "Cisco IOS-XE";

    /// <summary>
    /// Opens the SSH session and logs in; on success the caller owns the returned session and must
    /// dispose it.
    /// </summary>
    private static CiscoCliSesion Abrir(CiscoIosConnection conn)
    {
        var sesion = CiscoCliSesion.Abrir(
            conn.Host, conn.Username, conn.Password, conn.HostKeyFingerprint,
            CiscoDestino.PuertoSsh(conn.Port));

        // If login throws, the caller never receives the session, so it is disposed here before
        // rethrowing; otherwise the SSH connection would stay open.
        try
        {
            CiscoApertura.Entrar(sesion.Saludo, conn.Username, Producto, conn.Password, sesion.Exigir);
            return sesion;
        }
        catch
        {
            sesion.Dispose();
            throw;
        }
    }

    public Task<bool> TrustpointExistsAsync(CiscoIosConnection conn, string trustpoint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        // The trustpoint counts as present only if the output names it with an exact ordinal
        // match, so a listing of "TP2" does not satisfy a query for "TP".
        return Task.FromResult(CiscoComandos.DiceQueExiste(
            s.Ejecutar(CiscoComandos.MostrarTrustpointIos(trustpoint)), trustpoint));
    }

    public Task<IReadOnlyList<string>> TrustpointsAsync(CiscoIosConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        return Task.FromResult(CiscoComandos.TrustpointsDe(s.Ejecutar(CiscoComandos.MostrarTrustpointsIos())));
    }

    public Task AutenticarCaAsync(CiscoIosConnection conn, string trustpoint, string pem, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        // The CA trustpoint is created with revocation-check none before its PEM is pasted for
        // authenticate.
        s.Autenticar(CiscoComandos.CrearCaEnIos(trustpoint), pem);
        return Task.CompletedTask;
    }

    public Task ImportPkcs12Async(CiscoIosConnection conn, string trustpoint, string pkcs12Base64, string passphrase, bool reemplazarLlaves, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Lo que no entra en un buffer del IOS llega cortado: no se pega.
        if (!CiscoPegado.EntraEnElPegadoDelIos(pkcs12Base64.Length))
            throw new CiscoComandoRechazadoException(
                $"el PKCS#12 ocupa {CiscoPegado.Largo(pkcs12Base64.Length)} bytes pegado y el buffer del IOS toma {CiscoPegado.TopeDelPegadoEnIos}");
        // The size check above runs before Abrir, so a PKCS#12 that is too large is refused
        // without connecting to the device.
        using var s = Abrir(conn);
        s.Importar(CiscoComandos.ImportarEnIos(trustpoint, passphrase), pkcs12Base64, passphrase, reemplazarLlaves);
        return Task.CompletedTask;
    }

    public Task BorrarTrustpointAsync(CiscoIosConnection conn, string trustpoint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        s.BorrarTrustpoint(CiscoComandos.BorrarTrustpointEnIos(trustpoint));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> HuellasDelTrustpointAsync(CiscoIosConnection conn, string trustpoint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        // Yields one uppercase SHA-256 hex fingerprint per certificate in the trustpoint's chain,
        // or an empty list if the running-config shows no chain.
        return Task.FromResult(CiscoComandos.HuellasDe(s.Ejecutar(CiscoComandos.MostrarCertificadoIos(trustpoint))));
    }

    public Task SaveConfigAsync(CiscoIosConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        // Saves the running-config as the startup config; without this, earlier changes do not
        // survive a reload.
        s.Exigir(CiscoComandos.Guardar());
        return Task.CompletedTask;
    }

    public Task<string?> TrustpointHttpsAsync(CiscoIosConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        // Returns null unless a line is exactly the four words "ip http secure-trustpoint <tp>".
        return Task.FromResult(CiscoComandos.TrustpointHttpsDe(s.Ejecutar(CiscoComandos.MostrarTrustpointHttpsIos())));
    }

    public Task AsociarHttpsAsync(CiscoIosConnection conn, string trustpoint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        // The command list binds the trustpoint and then turns the HTTPS server off and on again,
        // so it serves the new certificate.
        s.Exigir(CiscoComandos.AsociarHttpsEnIos(trustpoint));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses no SSH session and no credentials; it reads the certificate served at host:port.
    /// </summary>
    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);

    public Task TestConnectionAsync(CiscoIosConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var s = Abrir(conn);
        // A read-only command that proves the login worked and that commands run.
        s.Exigir("show clock");
        return Task.CompletedTask;
    }
}
