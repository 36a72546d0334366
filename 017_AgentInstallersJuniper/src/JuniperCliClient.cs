namespace Agent.Installers.Juniper;

using ControlPlane.Core.Security;

using ControlPlane.Core.Contracts;

/// <summary>
/// El Junos del borde. Cada operación abre su sesión contra el equipo y compone el comando
/// con <see cref="JuniperComandos"/>: leer lo que vuelve para saber qué pasó no es trabajo
/// del equipo sino del que comanda. Entre una operación y otra se cierra la sesión: ninguna
/// queda abierta donde no se la esté usando.
/// </summary>
public sealed class JuniperCliClient : IJuniperCliClient
{
    /// <summary>
    /// Sube el contenido a la ruta indicada del equipo; el contenido no pasa por la consola.
    /// </summary>
    public Task SubirArchivoAsync(JuniperConexion conn, string ruta, string contenido, CancellationToken ct)
    {
        // The upload goes straight through JuniperSesion, so cancellation is only checked here
        // before any transfer starts.
        ct.ThrowIfCancellationRequested();
        return JuniperSesion.SubirAsync(conn, ruta, contenido, ct);
    }

    public async Task BorrarArchivoAsync(JuniperConexion conn, string ruta, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var sesion = await JuniperSesion.AbrirAsync(conn, ct);
        // Lo que vuelva no se lee.
        sesion.Ejecutar(ct, JuniperComandos.BorrarArchivo(ruta));
    }

    public async Task<bool> TieneCertificadoAsync(JuniperConexion conn, string id, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var sesion = await JuniperSesion.AbrirAsync(conn, ct);
        return JuniperComandos.DiceQueExiste(
            sesion.Ejecutar(ct, JuniperComandos.MostrarCertificado(id)), id);
    }

    public async Task BorrarCertificadoAsync(JuniperConexion conn, string id, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var sesion = await JuniperSesion.AbrirAsync(conn, ct);
        sesion.Ejecutar(ct, JuniperComandos.BorrarCertificado(id));
    }

    /// <summary>
    /// The raw output is returned so the caller can tell whether the device rejected the key-pair
    /// clear.
    /// </summary>
    public async Task<string> BorrarParDeLlavesAsync(JuniperConexion conn, string id, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var sesion = await JuniperSesion.AbrirAsync(conn, ct);
        return sesion.Ejecutar(ct, JuniperComandos.BorrarParDeLlaves(id));
    }

    public async Task CargarCertificadoAsync(JuniperConexion conn, string id, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var sesion = await JuniperSesion.AbrirAsync(conn, ct);
        // Only "loaded successfully" counts as a load; any other output, including none, turns
        // into a failure here.
        var salida = sesion.Ejecutar(ct, JuniperComandos.CargarCertificado(id));
        if (!JuniperComandos.DiceQueCargo(salida))
            throw JuniperComandos.FalloDeLaCarga(conn.Host, id, salida);
    }

    public async Task<string> CertificadoDeJWebAsync(JuniperConexion conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var sesion = await JuniperSesion.AbrirAsync(conn, ct);
        return JuniperComandos.CertificadoDeJWeb(
            sesion.Ejecutar(ct, JuniperComandos.MostrarCertificadoDeJWeb()));
    }

    public async Task<bool> JWebApuntaAAsync(JuniperConexion conn, string id, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var sesion = await JuniperSesion.AbrirAsync(conn, ct);
        return JuniperComandos.YaApuntaA(
            sesion.Ejecutar(ct, JuniperComandos.MostrarCertificadoDeJWeb()), id);
    }

    public async Task ApuntarJWebAsync(JuniperConexion conn, string id, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Las tres líneas son una sola escritura en el equipo: `configure private`
        // abre la configuración para cambiar y el `set` corre dentro de ella; el commit se
        // revisa abajo, con el desenlace como dato y no como excepción de la librería.
        string commitDeEquipo;
        // The session is closed before the commit is judged, because the guard may open a second
        // session to read J-Web back.
        using (var sesion = await JuniperSesion.AbrirAsync(conn, ct))
        {
            commitDeEquipo = sesion.Ejecutar(ct, JuniperComandos.ApuntarJWeb(id));
        }

        // A commit that did not come out clean is not taken as lost yet: the guard can still pass
        // if J-Web already points at this id.
        await JuniperCommit.ExigirAsync(
            conn.Host,
            commitDeEquipo,
            c => JWebApuntaAAsync(conn, id, c),
            ct);
    }

    /// <summary>
    /// This probe does not use SSH; it reads the certificate the host serves on that port.
    /// </summary>
    public Task<string?> HuellaServidaAsync(string host, int puerto, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, puerto, ct);

    public async Task ProbarConexionAsync(JuniperConexion conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Opening the session is the whole test: it fails if SSH or the CLI prompt cannot be
        // reached.
        using var sesion = await JuniperSesion.AbrirAsync(conn, ct);
    }

    /// <summary>Acota una salida antes de ponerla en un detalle de error.</summary>
    internal static string Recortar(string? texto)
        => texto is null ? "(sin salida)" : texto.Length > 400 ? texto[..400] + "…" : texto;
}
