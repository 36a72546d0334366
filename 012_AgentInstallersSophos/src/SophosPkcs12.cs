using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Agent.Installers.Sophos;

// El sobre que el firewall le enseña al navegador. Lo de adentro es lo que ya tiene el sitio: la cadena entera, sin
// las raíces.
public static class SophosPkcs12
{
    /// <summary>
    /// Letters and digits only, so the password needs no escaping inside the XML request.
    /// </summary>
    private const string Alfabeto = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    private const int LargoDeLaContrasena = 32;

    /// <summary>
    /// 32 characters from a 62-symbol alphabet, drawn with the cryptographic generator.
    /// </summary>
    public static string NuevaContrasena() =>
        RandomNumberGenerator.GetString(Alfabeto, Sophos.SophosPkcs12.LargoDeLaContrasena);

    public static byte[] Armar(string certificadoPem, string clavePem, string cadenaPem, string contrasena)
    {
        // The leaf is bound to its private key and goes first in the collection.
        using var identidad = X509Certificate2.CreateFromPem(certificadoPem, clavePem);
        var contenido = new X509Certificate2Collection(identidad);
        // Roots are removed from the chain before splitting, so only the leaf and intermediates go
        // into the bundle.
        foreach (var pem in PemDeCertificados.Partir(PemDeCertificados.SinRaices(cadenaPem)))
            contenido.Add(X509Certificate2.CreateFromPem(pem));
        return SobrePkcs12.Cerrar(contenido, contrasena);
    }
}
