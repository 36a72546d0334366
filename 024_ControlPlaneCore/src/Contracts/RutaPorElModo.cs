using System.Text.RegularExpressions;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Una ruta que declara la conexión, juzgada por dónde corre el producto: de Windows, o de Linux.
/// </summary>
public static class RutaPorElModo
{
    private static readonly TimeSpan TopeDeLaForma = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Por qué <paramref name="ruta"/> no sirve, o <c>null</c> si sirve. Una ruta en blanco no se mira:
    /// la elige Orbit.
    /// </summary>
    public static string? Motivo(string etiqueta, string? ruta, bool windows)
    {
        if (string.IsNullOrWhiteSpace(ruta))
            return null;
        var forma = windows ? RutaDeWindows.Forma : RutasDelSitio.DeLinux;
        return Regex.IsMatch(ruta, forma.Patron, RegexOptions.CultureInvariant, TopeDeLaForma)
            ? null
            : $"«{etiqueta}» tiene que ser {forma.QueAdmite}.";
    }
}
