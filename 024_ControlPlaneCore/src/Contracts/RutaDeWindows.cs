using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts.Plugins;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Las rutas de un destino con Windows (por WinRM): absolutas, con su unidad, sin <c>..</c> ni
/// caracteres que Windows no admite en un nombre.
/// </summary>
public static class RutaDeWindows
{
    private static readonly TimeSpan TopeDeLaForma = TimeSpan.FromMilliseconds(250);

    /// <summary>La forma de una ruta absoluta de Windows.</summary>
    public static readonly FormaDelValor Forma = new(
        @"^(?!.*(^|[/\\])\.\.([/\\]|$))[A-Za-z]:\\[^\x00-\x1f\x7f<>:""/|?*]{0,259}$",
        @"una ruta absoluta de Windows con su unidad (p. ej. C:\Apache24\conf\ssl\sitio.crt), sin «..» ni caracteres de control");

    /// <summary>Si <paramref name="ruta"/> tiene la <see cref="Forma"/>.</summary>
    public static bool EsValida(string? ruta)
        => ruta is not null && Regex.IsMatch(ruta, Forma.Patron, RegexOptions.CultureInvariant, TopeDeLaForma);

    /// <summary>El directorio, sin barra al final, seguido de cada parte separada por <c>\</c>.</summary>
    public static string Unir(string directorio, params string[] partes)
        => string.Join('\\', partes.Prepend(directorio.TrimEnd('\\', '/')));

    /// <summary>El directorio que contiene la ruta: <c>C:\a\b.p12</c> da <c>C:\a</c>; <c>C:\b.p12</c>, <c>C:\</c>.</summary>
    public static string Directorio(string ruta)
    {
        var corte = ruta.LastIndexOf('\\');
        return corte <= 2 ? ruta[..Math.Min(ruta.Length, 3)] : ruta[..corte];
    }
}
