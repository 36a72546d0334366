using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;

namespace Agent.Installers.VMware;

/// <summary>
/// Ensambles del certificado según a quién se le manda:
///
/// <list type="bullet">
///   <item>El archivo para «certificate-manager»: la hoja y toda la cadena.</item>
///   <item>El que se manda a la API: la hoja y los intermedios, sin la raíz.</item>
/// </list>
/// </summary>
public static class VCenterMaterial
{
    /// <summary>
    /// El archivo del certificado: la hoja seguida de cada certificado de la cadena.
    /// </summary>
    public static string ArchivoDelCertificado(string hojaPem, string cadenaPem) =>
        string.Join("\n", new[] { hojaPem.Trim() }.Concat(PemDeCertificados.Partir(cadenaPem)))
            + "\n";

    /// <summary>
    /// El primer certificado autofirmado de la cadena, o <c>null</c> si no hay ninguno.
    /// </summary>
    public static string? RaizDeLaCadena(string? cadenaPem)
    {
        // A null or blank chain returns null before any parsing.
        if (string.IsNullOrWhiteSpace(cadenaPem))
        {
            return null;
        }

        // The first self-signed certificate in chain order wins, wherever it sits; chain "I, R"
        // gives R.
        foreach (var certificado in PemDeCertificados.Partir(cadenaPem))
        {
            // A block that does not parse throws from CreateFromPem; nothing here catches it.
            using var x509 = X509Certificate2.CreateFromPem(certificado);
            if (PemDeCertificados.EsAutofirmado(x509))
            {
                return certificado;
            }
        }

        return null;
    }

    /// <summary>Lo que se le manda a la API: la hoja y los intermedios, <b>sin la raíz</b>.</summary>
    public static string CertificadoParaElApi(string hojaPem, string cadenaPem)
    {
        // Roots are removed. If the chain held only a root, the leaf goes alone.
        var intermedios = PemDeCertificados.SinRaices(cadenaPem).Trim();
        // Leaf L with chain "I, R" yields "L\nI\n". The result always ends in exactly one newline.
        return intermedios.Length == 0 ? hojaPem.Trim() + "\n" : hojaPem.Trim() + "\n" + intermedios + "\n";
    }

    /// <summary>
    /// Los intermedios seguidos de la raíz de la cadena, siempre con la raíz <b>detrás</b>.
    ///
    /// <c>null</c> cuando la cadena no trae raíz.
    /// </summary>
    public static string? CaFirmanteParaElApi(string? cadenaPem)
    {
        var raiz = RaizDeLaCadena(cadenaPem);
        if (raiz is null)
        {
            return null;
        }

        // RaizDeLaCadena found a root, so the chain is not null here.
        var intermedios = PemDeCertificados.SinRaices(cadenaPem!).Trim();
        // Chain "R, I" still yields "I\nR\n": the root moves to the end whatever its position.
        return intermedios.Length == 0 ? raiz.Trim() + "\n" : intermedios + "\n" + raiz.Trim() + "\n";
    }

    /// <summary>
    /// Los certificados de la cadena como su propio archivo.
    /// Vacío si la cadena no trae ninguno.
    /// </summary>
    public static string ArchivoDeLaCaFirmante(string? cadenaPem)
    {
        var pedacitos = PemDeCertificados.Partir(cadenaPem);
        // An empty chain gives an empty string rather than a lone newline.
        return pedacitos.Count == 0 ? string.Empty : string.Join("\n", pedacitos) + "\n";
    }
}
