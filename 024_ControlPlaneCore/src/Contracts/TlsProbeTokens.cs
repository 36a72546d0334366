using System;
using System.Linq;
using System.Net.Sockets;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Tokens con que se publica por qué falló la sonda TLS de un destino.
/// </summary>
public static class TlsProbeTokens
{
    public const string NombreNoResuelve = "tls-endpoint-name-not-resolved";
    public const string ConexionRechazada = "tls-endpoint-connection-refused";
    public const string ServidorDelRespaldoSinRespuesta = "tls-endpoint-fallback-no-answer";
    public const string SitioSinConexionYServidorSinRespuesta = "tls-endpoint-and-fallback-failed";
    public const string SinRuta = "tls-endpoint-unreachable";
    public const string TiempoAgotado = "tls-endpoint-timeout";
    public const string ConexionCortada = "tls-endpoint-closed-connection";
    public const string HandshakeRechazado = "tls-handshake-rejected";
    public const string SinCertificado = "tls-endpoint-no-certificate";
    public const string SondaCancelada = "tls-probe-cancelled";
    /// <summary>
    /// This length matches the 16 used for cloud thumbprints, so both suffixes have the same shape.
    /// </summary>
    private const int LargoDeLaHuella = 16;

    private const string Prefijo = "tls-probe-failed";
    /// <summary>
    /// This token has no "tls-probe-failed" prefix, unlike the tokens from SinClasificar.
    /// </summary>
    public const string HuellaDistinta = "served-thumbprint-mismatch";

    /// <summary>
    /// El servidor sí respondió, pero con otro certificado del que se cargó. La huella que vio
    /// se arrastra en el código, recortada y en mayúsculas.
    /// </summary>
    public static string HuellaDistintaCon(string huellaServida)
    {
        // Only ASCII letters and digits survive the filter. A null thumbprint is treated as empty.
        var soloLetrasYDigitos = new System.Collections.Generic.List<char>();
        soloLetrasYDigitos.AddRange((huellaServida ?? string.Empty).Where(char.IsAsciiLetterOrDigit));
        var huella = new string([.. soloLetrasYDigitos]);
        // A served thumbprint with nothing usable gives the bare token.
        if (huella.Length == 0) return HuellaDistinta;
        // At most 16 characters are kept, then upper-cased. For example, "ab cd ef" gives
        // "served-thumbprint-mismatch=ABCDEF".
        var recortada = huella.Length <= LargoDeLaHuella ? huella : huella[..LargoDeLaHuella];
        return HuellaDistinta + "=" + recortada.ToUpperInvariant();
    }

    /// <summary>Para la excepción que todavía no tenemos traducida: queda el nombre, que al menos ubica.</summary>
    public static string SinClasificar(string nombreDelTipo)
        => Prefijo + "=" + nombreDelTipo;

    /// <summary>
    /// Traduce la excepción de la sonda a un token.
    /// </summary>
    public static string Clasificar(Exception excepcion)
    {
        // A null exception throws instead of being classified.
        ArgumentNullException.ThrowIfNull(excepcion);
        // Cancellation is checked first, so a cancelled probe is never reported as a timeout or a
        // network error.
        if (excepcion is OperationCanceledException) return SondaCancelada;
        // The fallback-server case is tested before the site case. When the site case's server did
        // not answer, it recurses into the site's own exception.
        if (excepcion is Security.ServidorDelRespaldoSinRespuestaException) return ServidorDelRespaldoSinRespuesta;
        if (excepcion is Security.SitioSinConexionException sitioSinConexion)
            // Si el servidor sí atendió, el mensaje ya no es "sitio sin conexión": son los dos.
            return sitioSinConexion.ElServidorAtendio
                ? SitioSinConexionYServidorSinRespuesta
                : Clasificar(sitioSinConexion.DelSitio);
        // A TimeoutException is matched by type before the inner-exception walk, so any
        // SocketException inside it is not consulted.
        if (excepcion is TimeoutException) return TiempoAgotado;
        // A rejected handshake is matched by type. This check precedes the SocketException search.
        if (excepcion is System.Security.Authentication.AuthenticationException) return HandshakeRechazado;

        // Los errores de red suelen venir envueltos; se busca la SocketException
        // en la cadena de excepciones internas.
        var socket = PrimeraDeSocket(excepcion);
        // Only the first SocketException found in the inner chain decides the code. Codes missing
        // from the switch become "tls-probe-failed=SocketException".
        if (socket is not null)
        {
            return socket.SocketErrorCode switch
            {
                SocketError.HostNotFound
                or SocketError.TryAgain
                or SocketError.NoData => NombreNoResuelve,
                SocketError.ConnectionRefused => ConexionRechazada,
                SocketError.TimedOut => TiempoAgotado,
                SocketError.NetworkDown
                or SocketError.NetworkUnreachable
                or SocketError.HostUnreachable => SinRuta,
                SocketError.ConnectionAborted
                or SocketError.ConnectionReset
                or SocketError.Shutdown => ConexionCortada,
                _ => SinClasificar(nameof(SocketException))
            };
        }

        // Un corte a mitad del intercambio TLS no siempre es una SocketException.
        if (excepcion is System.IO.IOException) return ConexionCortada;

        // Only the type name is published, never the message. For example, this gives
        // "tls-probe-failed=HttpRequestException".
        return SinClasificar(excepcion.GetType().Name);
    }

    /// <summary>
    /// ¿Esta causa significa que el endpoint no sirve TLS?
    /// </summary>
    public static bool DiceQueNoSirveTls(string? motivo)
        => motivo == ConexionRechazada
           || motivo == ConexionCortada
           || motivo == HandshakeRechazado
           || motivo == SinCertificado;

    /// <summary>¿Esa causa, viniendo de una excepción, significa que el certificado no se sirve?</summary>
    public static bool DiceQueNoSirveTls(Exception excepcion)
        => (excepcion is System.Net.Sockets.SocketException
            or System.IO.IOException
            or System.Security.Authentication.AuthenticationException)
           && DiceQueNoSirveTls(Clasificar(excepcion));

    /// <summary>
    /// Un fallo de red rara vez es una SocketException sola: suele venir envuelta.
    /// Bajamos por la cadena y nos quedamos con la primera SocketException.
    /// </summary>
    private static SocketException? PrimeraDeSocket(Exception excepcion)
    {
        // The walk follows InnerException only. It returns null when the chain holds no
        // SocketException.
        for (Exception? actual = excepcion; actual is not null; actual = actual.InnerException)
            if (actual is SocketException socket)
                return socket;
        return null;
    }
}
