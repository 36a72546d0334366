using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using ControlPlane.Core.Contracts;

namespace ControlPlane.Core.Security;

/// <summary>Cómo empieza el TLS en el puerto: en cuanto conecta, o tras negociarlo (FTP AUTH TLS).</summary>
public enum InicioDeTls
{
    Implicito,
    Negociado,
}

/// <summary>Lo que el endpoint sirvió: la huella SHA-256 de la hoja (hexadecimal en mayúsculas) y su DER; null si no mandó certificado. <paramref name="VersionDeTls"/>: la versión que se negoció ("Tls13").</summary>
public sealed record ServedCertificateObservation(string? Sha256Thumbprint, byte[]? HojaServida, string? VersionDeTls = null);

/// <summary>
/// El sitio no llegó a conectar y el fallback del flujo no lo salvó. <see cref="ElServidorAtendio"/> dice
/// que el servidor dio una dirección y tampoco contestó ahí; si no la dio, vale el fallo del sitio
/// (<see cref="DelSitio"/>).
/// </summary>
public sealed class SitioSinConexionException(bool elServidorAtendio, Exception delSitio)
    : Exception(elServidorAtendio
        ? "Ni el sitio ni la dirección del servidor aceptaron la conexión TLS."
        : "El sitio no aceptó la conexión TLS y no hay dirección del servidor a la que recurrir.", delSitio)
{
    public bool ElServidorAtendio { get; } = elServidorAtendio;

    public Exception DelSitio { get; } = delSitio;
}

/// <summary>El servidor del fallback no contestó: no dio su dirección, o no aceptó la conexión en ella.</summary>
public sealed class ServidorDelRespaldoSinRespuestaException(Exception? causa)
    : Exception("El servidor del fallback de la sonda TLS no contestó.", causa);

/// <summary>
/// La sonda TLS: conecta, hace el apretón sin validar nada (solo observa) y devuelve el certificado que
/// el endpoint sirve. Dentro de un <see cref="TlsProbeFallback"/> abierto, un sitio que no conecta se
/// prueba en la dirección del servidor, con el mismo nombre (SNI).
/// </summary>
public static class ServedCertificateProbe
{
    /// <summary>El plazo de conexión y de apretón de las sondas que no dan el suyo.</summary>
    public static readonly TimeSpan PlazoPredeterminado = TimeSpan.FromSeconds(10);

    public static async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => (await ObserveAsync(host, port, ct)).Sha256Thumbprint;

    public static async Task<ServedCertificateObservation> ObserveAsync(string host, int port, CancellationToken ct)
    {
        var respaldo = TlsProbeFallback.Actual;
        // Con un ámbito contra el servidor abierto, se va directo a la dirección del servidor.
        if (respaldo is { VaAlServidor: true }) return await EnElServidorAsync(respaldo, host, port, null, ct);
        try { return await ObserveAsync(host, port, host, PlazoPredeterminado, InicioDeTls.Implicito, ct); }
        catch (Exception e) when (respaldo is not null && !ct.IsCancellationRequested && NoLlegoAConectar(e))
        {
            return await EnElServidorAsync(respaldo, host, port, e, ct);
        }
    }

    /// <summary>
    /// Conecta a <paramref name="direccion"/> (nombre o IP) dentro de <paramref name="plazo"/>, empieza el TLS
    /// como dice <paramref name="inicio"/> y presenta <paramref name="nombre"/> como SNI.
    /// </summary>
    public static async Task<ServedCertificateObservation> ObserveAsync(
        string nombre, int puerto, string direccion, TimeSpan plazo, InicioDeTls inicio, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nombre);
        ArgumentException.ThrowIfNullOrWhiteSpace(direccion);
        using var tcp = new TcpClient();
        using (var conexion = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            conexion.CancelAfter(plazo);
            try { await tcp.ConnectAsync(direccion, puerto, conexion.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new PlazoDeConexionVencidoException(direccion, puerto, plazo); }
        }
        using var apreton = CancellationTokenSource.CreateLinkedTokenSource(ct);
        apreton.CancelAfter(plazo);
        try
        {
            var red = tcp.GetStream();
            // El saludo y el AUTH TLS van en claro, antes de cualquier byte de TLS.
            if (inicio == InicioDeTls.Negociado) await NegociacionFtpAuthTls.NegociarAsync(red, apreton.Token);
            await using var tls = new SslStream(red, leaveInnerStreamOpen: true, (_, _, _, _) => true);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = nombre }, apreton.Token);
            var hoja = tls.RemoteCertificate?.GetRawCertData();
            if (inicio == InicioDeTls.Negociado) await NegociacionFtpAuthTls.DespedirseAsync(tls, ct);
            return new ServedCertificateObservation(hoja is null ? null : Convert.ToHexString(SHA256.HashData(hoja)), hoja, tls.SslProtocol.ToString());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"'{direccion}:{puerto}' aceptó la conexión pero no terminó el apretón TLS en {plazo.TotalSeconds:0.#} s.");
        }
    }

    /// <summary>Las direcciones del nombre, canónicas; una IP se devuelve a sí misma.</summary>
    public static async Task<IReadOnlySet<IPAddress>> DireccionesAsync(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var ip)) return new HashSet<IPAddress> { Canonica(ip) };
        return (await Dns.GetHostAddressesAsync(host, ct)).Select(Canonica).ToHashSet();
    }

    /// <summary>Una IPv4 escrita como IPv6 (<c>::ffff:a.b.c.d</c>) vuelve a ser IPv4: una dirección, una forma.</summary>
    public static IPAddress Canonica(IPAddress direccion) =>
        direccion.IsIPv4MappedToIPv6 ? direccion.MapToIPv4() : direccion;

    /// <summary>
    /// Si la sonda falló sin llegar a tener conexión: el nombre no resolvió, nadie escuchaba, no hubo ruta
    /// o venció el plazo de conexión. Un corte o un apretón rechazado sí tuvieron conexión.
    /// </summary>
    public static bool NoLlegoAConectar(Exception excepcion)
    {
        for (Exception? actual = excepcion; actual is not null; actual = actual.InnerException)
        {
            if (actual is PlazoDeConexionVencidoException or SitioSinConexionException or ServidorDelRespaldoSinRespuestaException)
                return true;
            if (actual is SocketException socket)
                return socket.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
                    or SocketError.ConnectionRefused or SocketError.TimedOut or SocketError.NetworkDown
                    or SocketError.NetworkUnreachable or SocketError.HostUnreachable or SocketError.AddressNotAvailable;
        }
        return false;
    }

    /// <summary>
    /// La huella que guarda un respaldo antes de instalar: si el endpoint todavía no sirve TLS o no se
    /// llega a él, no hay huella que guardar (null) y el despliegue sigue. Cualquier otro fallo sube.
    /// </summary>
    public static async Task<string?> HuellaParaElRespaldoAsync(Func<Task<string?>> leer)
    {
        try { return await leer(); }
        catch (Exception e) when (e is not OperationCanceledException && (NoLlegoAConectar(e) || TlsProbeTokens.DiceQueNoSirveTls(e)))
        {
            return null;
        }
    }

    private static async Task<ServedCertificateObservation> EnElServidorAsync(
        TlsProbeFallback respaldo, string host, int puerto, Exception? delSitio, CancellationToken ct)
    {
        string? direccion;
        try { direccion = await respaldo.DireccionAsync(ct); }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            respaldo.AnotarUso(sinConexion: true);
            throw new ServidorDelRespaldoSinRespuestaException(e);
        }
        if (direccion is null)
        {
            respaldo.AnotarUso(sinConexion: true);
            throw delSitio is null ? new ServidorDelRespaldoSinRespuestaException(null) : new SitioSinConexionException(false, delSitio);
        }
        respaldo.AnotarUso(sinConexion: false);
        var (destino, puertoDelServidor) = Separar(direccion, puerto);
        try { return await ObserveAsync(host, puertoDelServidor, destino, PlazoPredeterminado, InicioDeTls.Implicito, ct); }
        catch (Exception e) when (!ct.IsCancellationRequested && NoLlegoAConectar(e))
        {
            throw delSitio is null ? new ServidorDelRespaldoSinRespuestaException(e) : new SitioSinConexionException(true, delSitio);
        }
    }

    /// <summary>La dirección del servidor puede traer su puerto: <c>host:443</c> o <c>[::1]:443</c>.</summary>
    private static (string Direccion, int Puerto) Separar(string direccion, int puerto)
    {
        if (IPAddress.TryParse(direccion, out _) && !direccion.StartsWith('[')) return (direccion, puerto);
        var dosPuntos = direccion.LastIndexOf(':');
        if (dosPuntos > 0 && int.TryParse(direccion[(dosPuntos + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var p)
            && p is > 0 and <= 65535 && (direccion.IndexOf(':') == dosPuntos || direccion[dosPuntos - 1] == ']'))
            return (direccion[..dosPuntos].Trim('[', ']'), p);
        return (direccion.Trim('[', ']'), puerto);
    }
}
