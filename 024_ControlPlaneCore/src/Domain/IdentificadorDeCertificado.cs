using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;

namespace ControlPlane.Core.Domain;

/// <summary>
/// Lo que el nombre de la lista dice de sí mismo: la forma del certificado,
/// el reto con que se demuestra su posesión y el perfil que se pide.
/// </summary>
public static class IdentificadorDeCertificado
{
    public const string RetoDns = "dns-01";
    public const string RetoHttp = "http-01";
    public const string FormaDominio = "dominio";
    public const string FormaDireccion = "direccion";

    /// <summary>
    /// Forma de un nombre con comodín (<c>*.ejemplo.com</c>).
    /// </summary>
    public const string FormaComodin = "comodin";

    /// <summary>
    /// El perfil que el pedido lleva a la autoridad cuando incluye una
    /// dirección IP.
    /// </summary>
    public const string PerfilDeVidaCorta = "shortlived";

    /// <summary>
    /// Horas de vida con que se emite un certificado para una dirección IP.
    /// </summary>
    private const int HorasDeVidaCorta = 160;

    /// <summary>
    /// Si el identificador es una dirección IP (RFC 8738).
    /// </summary>
    public static bool EsDireccionIp(string? identificador) =>
        !string.IsNullOrWhiteSpace(identificador)
        && IPAddress.TryParse(identificador, out _);

    /// <summary>True si alguno de los identificadores es una dirección IP.</summary>
    public static bool AlgunaEsDireccionIp(IReadOnlyList<string> identificadores) =>
        identificadores.Any(EsDireccionIp);

    /// <summary>
    /// La forma del identificador: dirección, comodín o dominio.
    /// </summary>
    public static string FormaDe(string identificador) =>
        EsDireccionIp(identificador) ? FormaDireccion
        : identificador is not null && AcmeIdentifier.IsWildcard(identificador) ? FormaComodin
        : FormaDominio;

    /// <summary>
    /// Los nombres que el certificado debe llevar: el principal y los
    /// añadidos, sin vacíos ni repetidos, con las direcciones en su forma
    /// canónica.
    /// </summary>
    public static IReadOnlyList<string> NombresDelPedido(string? principal, IEnumerable<string>? adicionales)
    {
        // The primary name is always kept first, even when it is empty or repeated. Only the added
        // names are trimmed, deduplicated and stripped of blanks.
        var nombres = new List<string> { DireccionIp.Canonizar(principal) };
        foreach (var nombre in adicionales ?? Array.Empty<string>())
        {
            var corto = nombre?.Trim();
            if (string.IsNullOrEmpty(corto))
                continue;
            corto = DireccionIp.Canonizar(corto);
            // Duplicates are checked without regard to case, and after canonising, so two
            // spellings of the same IP collapse into one.
            if (!nombres.Contains(corto, StringComparer.OrdinalIgnoreCase))
                nombres.Add(corto);
        }
        return nombres;
    }

    /// <summary>
    /// El primer motivo por el que alguna de las direcciones no puede
    /// emitirse. Null si ninguna lo tiene.
    /// </summary>
    public static string? MotivoDeLasDirecciones(IEnumerable<string> identificadores) =>
        identificadores
            .Where(i => !string.IsNullOrWhiteSpace(i))
            .Select(i => DireccionIp.Motivo(i))
            .FirstOrDefault(m => m is not null);

    /// <summary>
    /// El nombre que fija la forma del certificado: la primera dirección IP,
    /// si no el primer comodín, y si no el primero de la lista.
    /// </summary>
    public static string NombreQueFijaLaForma(IReadOnlyList<string> identificadores) =>
        identificadores.FirstOrDefault(EsDireccionIp)
        ?? identificadores.FirstOrDefault(AcmeIdentifier.IsWildcard)
        ?? identificadores[0];

    /// <summary>
    /// El reto que ata al pedido: con una autoridad que valida por reto, una
    /// lista con una dirección IP se valida por http-01; si no, vale el reto
    /// que se pidió.
    /// </summary>
    public static string? RetoObligatorio(IReadOnlyList<string> identificadores, string? retoPedido, bool laCaValidaPorReto)
    {
        // An IP in the list forces http-01 only when the authority validates by challenge.
        // Otherwise the requested challenge passes through unchanged, including null.
        if (!laCaValidaPorReto || !AlgunaEsDireccionIp(identificadores))
        {
            return retoPedido;
        }
        return RetoHttp;
    }

    /// <summary>
    /// El perfil que el pedido le lleva a la autoridad: el de vida corta si
    /// lleva una dirección IP. Null si no.
    /// </summary>
    public static string? PerfilAcme(IReadOnlyList<string> identificadores)
    {
        return AlgunaEsDireccionIp(identificadores) ? PerfilDeVidaCorta : null;
    }

    /// <summary>
    /// Nombres de dominio y direcciones en la misma lista: el motivo explica
    /// la mezcla sin instalar nada. Null si la lista es válida.
    /// </summary>
    public static string? MotivoDeMezcla(IReadOnlyList<string> identificadores)
    {
        // Any mix of IPs and names is rejected. An IP-only list or a name-only list returns null.
        var ip = identificadores.FirstOrDefault(EsDireccionIp);
        var nombre = identificadores.FirstOrDefault(i => !EsDireccionIp(i));
        if (ip is not null && nombre is not null)
            return $"Un certificado no puede llevar un nombre de dominio y una dirección IP a la vez: '{nombre}' y '{ip}'. Una dirección sólo se emite con vida de {HorasDeVidaCorta} horas, y eso le bajaría la vida al nombre también. Emití un certificado para cada clase.";
        return null;
    }

    /// <summary>
    /// Comodín con reto http-01: la autoridad no lo ofrece para un comodín,
    /// el dns-01 era obligatorio. Null si la lista no tiene comodín o el reto
    /// puede con él.
    /// </summary>
    public static string? MotivoDeComodinPorHttp(IReadOnlyList<string> identificadores, string? reto, bool laCaValidaPorReto)
    {
        // The check only applies when the challenge is exactly "http-01", compared
        // case-sensitively.
        if (!laCaValidaPorReto || reto != RetoHttp)
            return null;
        var comodin = identificadores.FirstOrDefault(AcmeIdentifier.IsWildcard);
        if (comodin is null)
            return null;
        return $"El nombre '{comodin}' lleva un comodín, y un comodín sólo se valida por DNS: la autoridad no ofrece el reto http-01 para un nombre con comodín (RFC 8555 §8.3). Elegí la validación dns-01, o pedí el certificado sobre nombres exactos.";
    }
}
