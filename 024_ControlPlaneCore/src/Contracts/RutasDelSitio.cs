using System.Text;
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Contracts.Plugins;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Las rutas propias de un sitio (<see cref="SiteDeployOptions.CertPath"/>, <c>KeyPath</c>,
/// <c>ChainPath</c>) y las que Orbit elige cuando el sitio no dice ninguna.
/// </summary>
public static class RutasDelSitio
{
    /// <summary>Dónde quedan los keystores de Tomcat cuando los elige Orbit.</summary>
    private const string DirectorioDeKeystores = "/etc/orbit/keystores";

    private static readonly TimeSpan TopeDeLaForma = TimeSpan.FromMilliseconds(250);

    /// <summary>Una ruta absoluta de Linux, sin saltos de línea ni segmentos <c>..</c>.</summary>
    internal static readonly FormaDelValor DeLinux = new(
        @"^(?!.*(^|/)\.\.(/|$))/[^\x00-\x1f\x7f]{0,4095}$",
        "una ruta absoluta de Linux (p. ej. /etc/ssl/sitio/cert.pem), sin «..» ni caracteres de control");

    /// <summary>Lo mismo, o una ruta absoluta de Windows con su unidad: el producto también corre en Windows.</summary>
    private static readonly FormaDelValor DeLinuxOWindows = new(
        @"^(?!.*(^|[/\\])\.\.([/\\]|$))(/[^\x00-\x1f\x7f]{0,4095}|[A-Za-z]:\\[^\x00-\x1f\x7f<>:""/|?*]{0,259})$",
        "una ruta absoluta de Linux (p. ej. /etc/ssl/sitio/cert.pem) o de Windows (p. ej. C:\\Apache24\\conf\\ssl\\sitio.crt), sin «..» ni caracteres de control");

    /// <summary>La forma que tienen que tener las rutas del sitio en ese tipo de destino.</summary>
    public static FormaDelValor FormaPara(string targetType)
        => string.Equals(targetType, "Apache", StringComparison.OrdinalIgnoreCase) ? DeLinuxOWindows : DeLinux;

    /// <summary>Por qué las rutas del sitio no se admiten, o <c>null</c> si se admiten. Una ruta en blanco no se mira.</summary>
    public static string? Motivo(SiteDeployOptions sitio, FormaDelValor forma)
    {
        ArgumentNullException.ThrowIfNull(sitio);
        foreach (var (que, ruta) in new[] { ("del certificado", sitio.CertPath), ("de la llave", sitio.KeyPath), ("de la cadena", sitio.ChainPath) })
        {
            if (!string.IsNullOrWhiteSpace(ruta) && !Regex.IsMatch(ruta, forma.Patron, RegexOptions.CultureInvariant, TopeDeLaForma))
                return $"La ruta {que} del sitio tiene que ser {forma.QueAdmite}. No se modificó nada.";
        }
        return null;
    }

    /// <summary>
    /// Un comando de <c>sh</c> que sale con 0 si ninguna de las rutas, ni ninguno de sus directorios, es un
    /// enlace simbólico, y con 1 si alguno lo es.
    /// </summary>
    public static string ComandoSinEnlaces(IEnumerable<string> rutas)
    {
        var lista = new StringBuilder();
        foreach (var ruta in rutas)
            lista.Append(' ').Append(Comillas(ruta));
        return "for p in" + lista + "; do while [ -n \"$p\" ] && [ \"$p\" != / ] && [ \"$p\" != . ]; do " +
               "if [ -L \"$p\" ]; then exit 1; fi; p=$(dirname -- \"$p\"); done; done; exit 0";
    }

    /// <summary>
    /// El keystore que Orbit elige para el sitio: <c>/etc/orbit/keystores/&lt;sitio&gt;.p12</c>, con el
    /// nombre en minúsculas, el comodín escrito <c>wildcard.</c> y lo que no va en un archivo cambiado por <c>_</c>.
    /// </summary>
    public static string KeystoreCanonicoDeTomcat(string siteName)
    {
        var nombre = (siteName ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        if (nombre.StartsWith("*.", StringComparison.Ordinal))
            nombre = "wildcard." + nombre[2..];
        var archivo = new string(nombre.Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_').ToArray()).Trim('.');
        if (archivo.Length == 0)
            throw new TargetOperationFailedException(TargetFailureTokens.NombreCanonicoVacio,
                "El sitio no tiene nombre del que sacar el del keystore: declará la ruta del keystore en la conexión.");
        return DirectorioDeKeystores + "/" + archivo + ".p12";
    }

    private static string Comillas(string valor) => "'" + valor.Replace("'", @"'\''", StringComparison.Ordinal) + "'";
}
