using System.Net;
using System.Net.Sockets;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Forma canónica de una IP escrita: la que sale de <see cref="IPAddress.ToString"/>. Una dirección
/// que no está escrita así se rechaza con un motivo legible.
/// </summary>
public static class DireccionIp
{
    /// <summary>
    /// La forma canónica si el texto es una IPv6 aceptable, el texto tal cual si no.
    /// </summary>
    public static string Canonizar(string texto)
    {
        ArgumentNullException.ThrowIfNull(texto);
        var recortado = texto.Trim();
        // Only texts containing ":" that Motivo accepts are rewritten. In every other case the
        // original, untrimmed text is returned unchanged.
        return recortado.Contains(':', StringComparison.Ordinal) && Motivo(recortado) is null
            && IPAddress.TryParse(recortado, out var numero)
            ? numero.ToString()
            : texto;
    }

    /// <summary>
    /// El host listo para ir en una URL (<c>http://[2001:db8::1]:81/</c>): una IPv6 sin corchetes se
    /// los lleva. Un nombre, una IPv4 o una IPv6 ya entre corchetes salen iguales.
    /// </summary>
    public static string HostParaUrl(string host)
    {
        ArgumentNullException.ThrowIfNull(host);
        var recortado = host.Trim();
        // The test on the first character leaves an already bracketed host alone, so brackets are
        // never doubled.
        return recortado.Length > 0 && recortado[0] is not '[' && IPAddress.TryParse(recortado, out var ip)
            && ip.AddressFamily is AddressFamily.InterNetworkV6
            ? "[" + recortado + "]"
            : host;
    }

    /// <summary>
    /// El motivo por el que un texto no es una IP bien escrita, o <c>null</c> si lo es o no pretende
    /// serlo — vacío incluido, que es de quien llame decidir si le falta.
    /// </summary>
    public static string? Motivo(string texto)
    {
        ArgumentNullException.ThrowIfNull(texto);
        var recortado = texto.Trim();
        if (recortado.Contains('[', StringComparison.Ordinal) || recortado.Contains(']', StringComparison.Ordinal))
        {
            return "Una dirección IPv6 se escribe sin corchetes: Orbit los pone donde hacen falta.";
        }

        if (recortado.Contains(':', StringComparison.Ordinal))
        {
            if (recortado.Contains('%', StringComparison.Ordinal))
            {
                return "Una dirección IPv6 con zona (%…) no se admite: la zona sólo vale dentro de una máquina.";
            }

            if (recortado.Contains('.', StringComparison.Ordinal))
            {
                // Any "." inside a text with ":" means dotted IPv4 inside IPv6 notation, which is
                // rejected even where the parser would accept it.
                return ConIpv4Adentro;
            }

            if (!IPAddress.TryParse(recortado, out var v6) || v6.AddressFamily is not AddressFamily.InterNetworkV6)
            {
                return recortado.All(c => char.IsAsciiHexDigit(c) || c == ':')
                    ? "'" + recortado + "' no es una dirección IPv6 válida."
                    : "Un nombre con «:» no es una dirección IPv6 válida: si lleva el puerto, el puerto va aparte.";
            }

            // The canonical form must not contain "." and must be all hex digits and ":", so
            // mapped forms fall under the embedded-IPv4 message.
            return !v6.IsIPv4MappedToIPv6 && Canonica(v6.ToString()) is not null
                ? null
                : ConIpv4Adentro;
        }

        // Sin «:» es una IPv4 — o un intento a medias de escribirla, que es lo que se avisa.
        var pareceIpv4 = recortado.Length > 0 && recortado.All(c => char.IsAsciiDigit(c) || c == '.')
            || (IPAddress.TryParse(recortado, out var v4) && v4.AddressFamily is AddressFamily.InterNetwork);
        return pareceIpv4 && Canonica(recortado) is null
            ? "'" + recortado + "' no es una dirección IPv4 bien escrita: son cuatro números de 0 a 255 separados por puntos, sin ceros a la izquierda."
            : null;
    }

    /// <summary>
    /// Verdadero cuando el texto es una IPv6 canónica, según <see cref="Canonica"/>.
    /// </summary>
    public static bool EsIpv6(string texto) => Canonica(texto)?.AddressFamily is AddressFamily.InterNetworkV6;

    private const string ConIpv4Adentro =
        "Una dirección IPv6 con una IPv4 adentro (como ::ffff:192.0.2.1) no se admite: escribí la IPv4 sola.";

    /// <summary>
    /// La dirección, si el texto es una IP escrita exactamente en su forma canónica; <c>null</c> si no.
    /// </summary>
    public static IPAddress? Canonica(string? texto)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return null;
        }

        if (!(texto.Contains(':', StringComparison.Ordinal)
            ? texto.All(c => char.IsAsciiHexDigit(c) || c == ':')
            : texto.All(c => char.IsAsciiDigit(c) || c == '.'))
            || !IPAddress.TryParse(texto, out var ip)
            || !string.Equals(ip.ToString(), texto, StringComparison.Ordinal))
        {
            return null;
        }

        return ip;
    }
}
