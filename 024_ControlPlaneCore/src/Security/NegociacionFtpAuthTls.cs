using System.Globalization;
using System.Text;

namespace ControlPlane.Core.Security;

/// <summary>
/// La negociación del TLS explícito de FTP (RFC 4217) sobre la
/// conexión recién abierta.
///
/// <para><b>El orden de los bytes no puede moverse.</b> El saludo se lee
/// EN CLARO, antes de cualquier byte de TLS: el servidor explícito dice
/// su bienvenida 220 sobre la conexión plana y sólo tras «234» a
/// «AUTH TLS» se habla de otra manera.</para>
///
/// <para><b>La despedida es proporcional.</b> Un «QUIT» a una consola
/// caída se quedaría colgado en <c>ReadAsync</c>: por eso lleva su propio
/// plazo corto y un desenlace que tolera todo.</para>
///
/// <para><b>La respuesta tiene tope.</b> Leer sin tope dejaría a un
/// servidor que no cierra líneas comerse la memoria.</para>
/// </summary>
public static class NegociacionFtpAuthTls
{
    /// <summary>
    /// El comando para pasar a TLS; la aceptación esperada es 234
    /// (RFC 4217 §4).
    /// </summary>
    public const string Comando = "AUTH TLS\r\n";

    /// <summary>
    /// El tope de una respuesta. Si se supera, el servidor no parece FTP.
    /// </summary>
    public const int TopeDeLaRespuesta = 8192;

    /// <summary>
    /// La despedida de la sesión: el "QUIT\r\n".
    /// </summary>
    public const string Despedida = "QUIT\r\n";

    /// <summary>
    /// El plazo de la despedida de <see cref="DespedirseAsync"/>.
    /// </summary>
    public static readonly TimeSpan PlazoDeLaDespedida =
        TimeSpan.FromSeconds(2);

    /// <summary>
    /// La negociación desde el saludo: lee el saludo 2xx, manda
    /// <see cref="Comando"/> y lee la respuesta. Cualquier otra
    /// respuesta se avisa con una excepción que el llamador trata como
    /// su falla.
    /// </summary>
    /// <param name="conexion">La plana (<c>NetworkStream</c>).</param>
    /// <param name="ct">Acota la lectura y la escritura.</param>
    public static async Task NegociarAsync(Stream conexion, CancellationToken ct)
    {
        // The greeting must be consumed on the plain stream before any TLS byte. Otherwise it
        // would later be misread as handshake data.
        var saludo = await LeerRespuestaAsync(conexion, ct);
        // Integer division maps 220 to 2, so a 1xx preliminary greeting such as 120 is rejected.
        if (saludo / 100 != 2)
            throw new IOException(
                $"El servidor FTP saludó con {saludo} y no con un 2xx: no " +
                "aceptó la sesión.");
        // The flush ensures the command has left before the reply is awaited.
        await conexion.WriteAsync(Encoding.ASCII.GetBytes(Comando), ct);
        await conexion.FlushAsync(ct);
        var decision = await LeerRespuestaAsync(conexion, ct);
        // Only exactly 234 passes. The distinct exception type lets the caller tell "no explicit
        // TLS" apart from I/O failures.
        if (decision != 234)
            throw new System.Security.Authentication.AuthenticationException(
                $"El servidor FTP contestó {decision} a AUTH TLS: ese puerto " +
                "no ofrece TLS explícito.");
    }

    /// <summary>
    /// Manda QUIT y lee la respuesta, con <see cref="PlazoDeLaDespedida"/>
    /// como plazo propio. Los fallos de E/S, de TLS, de cancelación o de
    /// una conexión ya cerrada se ignoran.
    /// </summary>
    /// <param name="tls">El canal TLS de la sesión.</param>
    /// <param name="ct">El del que se está cerrando.</param>
    public static async Task DespedirseAsync(Stream tls, CancellationToken ct)
    {
        // Su propio plazo, enlazado al del llamador.
        using var plazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This fires after two seconds even if the caller's token is still live. Cancelling the
        // caller's token also cancels this.
        plazo.CancelAfter(PlazoDeLaDespedida);
        try
        {
            await tls.WriteAsync(Encoding.ASCII.GetBytes(Despedida), plazo.Token);
            await tls.FlushAsync(plazo.Token);
            // The reply code is ignored; the read only lets the server finish its answer.
            await LeerRespuestaAsync(tls, plazo.Token);
        }
        catch (Exception e) when (e is IOException
            or System.Security.Authentication.AuthenticationException
            or OperationCanceledException or ObjectDisposedException)
        {
            // La consola ya no está para responder: se sigue
        }
    }

    /// <summary>
    /// Lee una respuesta FTP completa y devuelve su código: maneja las
    /// respuestas multilínea de RFC 959.
    /// </summary>
    public static async Task<int> LeerRespuestaAsync(Stream conexion, CancellationToken ct)
    {
        // One counter is shared by all lines of a single reply, so the 8192-byte cap applies to
        // the whole reply.
        var leidos = new Contador();
        var linea = await LeerLineaAsync(conexion, leidos, ct);
        var codigo = Codigo(linea)
            ?? throw new IOException(
                "El servidor no contestó con una respuesta FTP (tres dígitos al comienzo).");
        // "220" alone or "220 text" is a single-line reply; "220-" opens a multiline one.
        if (linea.Length == 3 || linea[3] != '-')
            return codigo;

        // Multilínea: se lee hasta la línea de cierre "NNN …".
        var cierre = $"{codigo:000} ";
        string siguiente;
        do
        {
            siguiente = await LeerLineaAsync(conexion, leidos, ct);
        } while (!siguiente.StartsWith(cierre, StringComparison.Ordinal) &&
                 siguiente != cierre.TrimEnd());
        return codigo;
    }

    /// <summary>
    /// Tres dígitos seguidos de fin de línea, de espacio o de guion
    /// (RFC 959); si no, null.
    /// </summary>
    private static int? Codigo(string linea)
    {
        // Short-circuiting means linea[3] is only read when the line is longer than three
        // characters.
        var acepta = linea.Length >= 3
            && linea[..3].All(char.IsAsciiDigit)
            && (linea.Length == 3 || linea[3] is ' ' or '-');
        return acepta
            ? int.Parse(linea[..3], CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// De a un byte a través de Stream.ReadAsync, para no consumir nada
    /// de lo que sigue a la línea. El tope es el de la respuesta entera,
    /// no el de cada línea.
    /// </summary>
    private static async Task<string> LeerLineaAsync(
        Stream conexion, Contador contador, CancellationToken ct)
    {
        var linea = new StringBuilder();
        var uno = new byte[1];
        while (true)
        {
            // The cap is checked before each read, so at most 8192 bytes are ever consumed.
            if (contador.Leidos >= TopeDeLaRespuesta)
                throw new IOException(
                    $"La respuesta del servidor FTP pasó los " +
                    $"{TopeDeLaRespuesta} bytes.");
            // Reading one byte at a time leaves whatever follows, such as the TLS handshake after
            // 234, unread in the stream.
            var n = await conexion.ReadAsync(uno, ct);
            if (n == 0)
                throw new IOException(
                    "El servidor FTP cortó la conexión antes de terminar su respuesta.");
            contador.Leidos++;
            if (uno[0] == (byte)'\n')
                return linea.ToString().TrimEnd('\r');
            // Each byte maps straight to a char with no UTF-8 decoding. Only the first four
            // characters are interpreted.
            linea.Append((char)uno[0]);
        }
    }

    /// <summary>Los bytes leídos de la respuesta, para el tope.</summary>
    private sealed class Contador { public int Leidos; }
}
