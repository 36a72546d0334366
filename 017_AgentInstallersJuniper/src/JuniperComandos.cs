namespace Agent.Installers.Juniper;

using System.Text;
using System.Security.Cryptography;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

/// <summary>
/// Los comandos de Junos-OS que Orbit le da al Junos del borde. Puros: aquí no se conecta a
/// nada, sólo se compone el texto y se lee la respuesta.
///
/// La configuración de Junos es de dos fases: un set a secas deja el cambio en la
/// configuración candidata sin aplicarlo, así que nada corre hasta que un commit lo hace
/// activo. El certificado y la llave se dejan como archivos en <c>/var/tmp</c> y se cargan
/// con <c>request security pki local-certificate load certificate-id X filename
/// /var/tmp/X.crt key /var/tmp/X.key</c>.
/// </summary>
public static class JuniperComandos
{
    /// <summary>
    /// Todo identificador que Orbit le pone al Junos lleva este prefijo: así lo que el
    /// equipo tenga en su PKI con otros nombres queda fuera del alcance.
    /// </summary>
    public const string Prefijo = "orbit-";

    /// <summary>Dónde se deja el archivo y dónde lo lee el equipo.</summary>
    private const string AreaTemporal = "/var/tmp";

    /// <summary>
    /// Lo que se informa cuando J-Web usa un certificado que el equipo creó por su cuenta.
    /// </summary>
    public const string Autogenerado = "(system-generated)";

    /// <summary>
    /// El id del certificado en el Junos a partir del nombre del sitio: el mismo sitio es el
    /// mismo id. Los caracteres fuera de letras y dígitos se pliegan a guiones y un sufijo de
    /// la huella del nombre evita que dos nombres que se pliegan igual compartan id.
    /// </summary>
    public static string IdDeCertificado(string nombreDelSitio)
    {
        // Every non-ASCII letter or digit becomes one hyphen, so the folded part keeps the length
        // of the name.
        var plegado = new StringBuilder(nombreDelSitio.Length);
        foreach (var caracter in nombreDelSitio)
            plegado.Append(char.IsAsciiLetterOrDigit(caracter) ? char.ToLowerInvariant(caracter) : '-');

        // The suffix is the first 8 hex digits of the SHA-256 of the unfolded name, so "a.b" and
        // "a_b", which both fold to "a-b", still get different ids.
        var huella = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(nombreDelSitio))).Substring(0, 8).ToLowerInvariant();
        // For example "Web.Site" becomes "orbit-web-site-" followed by its eight hash digits.
        return $"{Prefijo}{plegado}-{huella}";
    }

    /// <summary>Dónde deja y lee el equipo el certificado.</summary>
    public static string RutaDelCertificado(string id) => AreaTemporal + "/" + id + ".crt";

    /// <summary>Dónde deja y lee el equipo la llave privada: la misma base que la ruta del CRT.</summary>
    public static string RutaDeLaClave(string id) => AreaTemporal + "/" + id + ".key";

    /// <summary>
    /// El material del certificado en orden hoja-primero: la hoja del sitio y su cadena
    /// intermedia, sin las raíces.
    /// </summary>
    public static string MaterialDelCertificado(string hojaPem, string cadenaPem)
    {
        // When the chain holds only roots or is empty, the leaf goes alone instead of being
        // followed by a blank line.
        var intermedias = PemDeCertificados.SinRaices(cadenaPem).Trim();
        return intermedias.Length == 0
            ? MaterialDeLaHojaSola(hojaPem)
            : hojaPem.Trim() + "\n" + intermedias + "\n";
    }

    /// <summary>
    /// El material de un certificado cuando no hay intermedias: la hoja sola.
    /// </summary>
    public static string MaterialDeLaHojaSola(string hojaPem) => hojaPem.Trim() + "\n";

    /// <summary>Muestra el certificado local con ese id.</summary>
    public static string MostrarCertificado(string id)
        => "show security pki local-certificate certificate-id " + id;

    /// <summary>
    /// Si la salida de <see cref="MostrarCertificado"/> trae el certificado con ese id.
    /// </summary>
    public static bool DiceQueExiste(string? salida, string id)
    {
        // Empty or missing output counts as "no certificate", so a failed show reads the same as
        // an absent one.
        if (string.IsNullOrWhiteSpace(salida))
            return false;

        foreach (var linea in salida.Split('\n'))
        {
            var texto = linea.Trim();
            if (!texto.StartsWith("Certificate identifier:", StringComparison.Ordinal))
                continue;

            // El valor sigue en la misma línea detrás de los dos puntos.
            if (string.Equals(texto["Certificate identifier:".Length..].Trim(), id, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>Borra el certificado local con ese id.</summary>
    public static string BorrarCertificado(string id)
        => "clear security pki local-certificate certificate-id " + id;

    /// <summary>
    /// El borrado del par de llaves que el Junos tiene bajo un id sin certificado que lo use
    /// («key file already exists»). Opera sobre las llaves, no sobre el certificado.
    /// </summary>
    public static string BorrarParDeLlaves(string id)
        => "clear security pki key-pair certificate-id " + id;

    /// <summary>
    /// Lo que el Junos le responde al borrado del par de llaves cuando lo rechazó: una línea
    /// que empieza con <c>error:</c> o <c>unknown command</c>, o que habla de
    /// <c>syntax error</c>. <c>null</c> cuando no hay rechazo.
    /// </summary>
    public static TargetOperationFailedException? RechazoDelBorradoDelPar(string host, string id, string? salida)
    {
        // No output is not read as a rejection; the caller then finds out by retrying the load.
        if (salida is null)
            return null;

        foreach (var linea in salida.Split('\n'))
        {
            var texto = linea.Trim();

            // The first rejecting line is the one quoted in the error, and every failure is marked
            // as refused by the device.
            if (texto.StartsWith("error:", StringComparison.OrdinalIgnoreCase)
                || texto.Contains("syntax error", StringComparison.OrdinalIgnoreCase)
                || texto.StartsWith("unknown command", StringComparison.OrdinalIgnoreCase))
            {
                return new TargetOperationFailedException("juniper-key-pair-clear-rejected",
                        $"El Junos '{host}' tiene un par de llaves sin certificado bajo el id '{id}', que no deja cargar el " +
                        $"certificado, y rechazó el comando con que Orbit lo intentó borrar (`{BorrarParDeLlaves(id)}`): {texto}. No se borró nada y la carga no se repitió. Borrá el par a mano con el comando que tenga este " +
                        "Junos para eso y reintentá.")
                { ElEquipoLoRechazo = true };
            }
        }
        return null;
    }

    /// <summary>
    /// El fallo para cuando el reintento vuelve a chocar con «key file already exists»
    /// después de un borrado del par que el equipo aceptó.
    /// </summary>
    public static TargetOperationFailedException ElParSigueTrasElBorrado(
        string host,
        string id,
        string? salidaDelBorrado,
        TargetOperationFailedException carga)
        => new TargetOperationFailedException("juniper-key-pair-persists-after-clear",
                $"El Junos '{host}' aceptó `{BorrarParDeLlaves(id)}` y la carga del certificado '{id}' volvió a chocar con " +
                "«key file already exists»: el archivo de la llave sigue en el equipo. Lo que contestó el borrado: " +
                JuniperCliClient.Recortar(salidaDelBorrado),
                carga)
        { ElEquipoLoRechazo = true };

    /// <summary>
    /// Carga el certificado y la llave que <see cref="RutaDelCertificado"/> y
    /// <see cref="RutaDeLaClave"/> dejaron en el equipo.
    /// </summary>
    public static string CargarCertificado(string id)
        => $"request security pki local-certificate load certificate-id {id} " +
           $"filename {RutaDelCertificado(id)} key {RutaDeLaClave(id)}";

    /// <summary>
    /// Lo que el equipo confirma cuando carga el certificado: «loaded successfully».
    /// </summary>
    public static bool DiceQueCargo(string? salida)
        => salida is not null && salida.Contains("loaded successfully", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lo que el equipo dijo cuando no cargó el certificado, traducido en un fallo. El caso
    /// que se nombra aparte es un par de llaves con ese id y ningún certificado que lo use,
    /// que hace chocar la carga con «key file already exists».
    /// </summary>
    public static TargetOperationFailedException FalloDeLaCarga(string host, string id, string? salida)
    {
        // The match ignores case because only this phrase tells the key-pair case apart from any
        // other load failure.
        if (salida is not null && salida.Contains("key file already exists", StringComparison.OrdinalIgnoreCase))
        {
            return new TargetOperationFailedException("juniper-key-pair-without-certificate",
                    $"El Junos '{host}' no cargó el certificado '{id}': ya tiene un par de llaves con ese id y ningún " +
                    $"certificado que lo use. Se borra con `{BorrarParDeLlaves(id)}`; Orbit lo borra solo cuando el id es suyo " +
                    $"(empieza con «{Prefijo}») y no tiene certificado. {JuniperCliClient.Recortar(salida)}")
            { ElEquipoLoRechazo = true };
        }

        // This generic failure does not set ElEquipoLoRechazo, unlike the key-pair case.
        return new TargetOperationFailedException("juniper-certificate-load-failed",
            $"El Junos '{host}' no confirmó la carga del certificado '{id}': {JuniperCliClient.Recortar(salida)}");
    }

    // ---- J-Web -------------------------------------------------------------

    /// <summary>La configuración HTTPS de J-Web.</summary>
    public static string MostrarCertificadoDeJWeb() => "show configuration system services web-management https";

    /// <summary>
    /// El identificador que J-Web tiene configurado: el de <c>pki-local-certificate</c>, o
    /// <see cref="Autogenerado"/> si usa <c>system-generated-certificate</c>. <c>null</c>
    /// cuando la salida no trae ninguno de los dos.
    /// </summary>
    public static string? CertificadoDeJWeb(string? salida)
    {
        if (string.IsNullOrWhiteSpace(salida))
            return null;

        foreach (var linea in salida.Split('\n'))
        {
            // Junos ends configuration lines with ';', which is stripped before comparing.
            var hoja = linea.Trim().TrimEnd(';').Trim();

            const string pkiLocal = "pki-local-certificate";
            if (hoja.StartsWith(pkiLocal, StringComparison.Ordinal))
            {
                var id = hoja[pkiLocal.Length..].Trim();
                // A bare "pki-local-certificate" with no id is skipped and the search goes on.
                if (id.Length > 0)
                    return id;
            }

            // Whichever setting appears first in the output wins.
            if (string.Equals(hoja, "system-generated-certificate", StringComparison.Ordinal))
                return Autogenerado;
        }
        return null;
    }

    /// <summary>
    /// Si J-Web ya tiene puesto el certificado con ese id.
    /// </summary>
    public static bool YaApuntaA(string? salida, string id)
    {
        if (string.IsNullOrWhiteSpace(salida))
            return false;

        foreach (var linea in salida.Split('\n'))
        {
            var hoja = linea.Trim().TrimEnd(';').Trim();

            const string pkiLocal = "pki-local-certificate";
            if (!hoja.StartsWith(pkiLocal, StringComparison.Ordinal))
                continue;
            // Only pki-local-certificate lines count, so a system-generated certificate never
            // matches any id.
            if (string.Equals(hoja[pkiLocal.Length..].Trim(), id, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Apuntar J-Web al certificado del sitio, como bloque en dos fases: la línea va dentro
    /// de <c>configure private</c> y el cierre con <c>commit and-quit</c> la activa.
    /// </summary>
    public static string[] ApuntarJWeb(string id) =>
    [
        "configure private",
        "set system services web-management https pki-local-certificate " + id,
        "commit and-quit",
    ];

    /// <summary>Borrar un archivo del equipo.</summary>
    public static string BorrarArchivo(string ruta) => "file delete " + ruta;

    /// <summary>
    /// La apertura de la sesión del Junos: neutraliza la paginación (<c>--More--</c>), el
    /// plegado por ancho y el autocompletado para que un comando no quede partido.
    /// </summary>
    public static string[] PreambuloDeSesion() =>
    [
        // El cero deja de paginar y `screen-width` cero deja de plegar las líneas por ancho.
        "set cli screen-length 0",
        "set cli screen-width 0",
        // Apagarlo evita que el equipo complete las palabras al recibir un espacio.
        "set cli complete-on-space off",
    ];
}
