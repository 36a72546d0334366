using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;

namespace ControlPlane.Core.Domain;

/// <summary>
/// Los nombres que un certificado ampara: el Common Name y los SAN DNS y de
/// dirección IP. Forma única para no dispersar la lectura del X.509 por las
/// superficies.
/// </summary>
public static class NombresDelCertificado
{
    /// <summary>
    /// Los nombres de un certificado: el Common Name, los dNSName y las
    /// direcciones IP del SAN, sin repetidos (sin distinguir mayúsculas).
    /// </summary>
    public static IReadOnlyList<string> De(string certificadoPem)
    {
        // Only the first certificate in the PEM is read. A malformed PEM throws
        // CryptographicException.
        using var cert = X509Certificate2.CreateFromPem(certificadoPem);
        return De(cert);
    }

    /// <summary>
    /// Como <see cref="De(string)"/>, pero un PEM vacío o que el motor no
    /// puede interpretar se lee como sin nombres.
    /// </summary>
    public static IReadOnlyList<string> DeLoQueSePuedaLeer(string certificadoPem)
    {
        // Blank input and unparseable PEM both return an empty list, so a caller cannot tell them
        // apart.
        if (string.IsNullOrWhiteSpace(certificadoPem))
            return [];
        try
        {
            return De(certificadoPem);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return [];
        }
    }

    /// <summary>
    /// Los nombres junto con si el certificado lleva CN. El llamador decide
    /// por ello, no por la posición.
    /// </summary>
    public static (IReadOnlyList<string> Nombres, bool ConElCn) ConElCn(string certificadoPem)
    {
        using var cert = X509Certificate2.CreateFromPem(certificadoPem);
        return (De(cert), Cn(cert) is not null);
    }

    public static IReadOnlyList<string> De(X509Certificate2 certificado)
    {
        ArgumentNullException.ThrowIfNull(certificado);

        var nombres = new List<string>();
        // The CN goes first when present. RelacionDelSitioConSuCertificado treats position 0 as
        // the CN only when told to.
        var cn = Cn(certificado);
        if (cn is not null)
            nombres.Add(cn);

        var sans = certificado.Extensions.OfType<X509SubjectAlternativeNameExtension>().ToList();
        nombres.AddRange(sans.SelectMany(ext => ext.EnumerateDnsNames()).Where(n => !string.IsNullOrWhiteSpace(n)));
        nombres.AddRange(sans.SelectMany(ext => ext.EnumerateIPAddresses()).Select(ip => ip.ToString()));

        // Deduplication keeps the first occurrence, so a CN repeated in the SAN list stays at
        // position 0.
        return nombres.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string? Cn(X509Certificate2 certificado) =>
        certificado.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true)
            .Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "2.5.4.3")
            .Select(rdn => rdn.GetSingleElementValue())
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}
