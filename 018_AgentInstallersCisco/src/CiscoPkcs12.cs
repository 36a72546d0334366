using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cisco;

/// <summary>
/// Arma el PKCS#12 de Cisco.
/// </summary>
/// <remarks>
/// <see cref="Armar"/> devuelve <c>byte[]</c> y el Base64 lo hace el que arma el
/// pegado (<see cref="CiscoPegado"/>).
/// </remarks>
public static class CiscoPkcs12
{
    /// <summary>El RSA más grande, en bits, que se acepta en el IOS.</summary>
    public const int MaximoBitsRsaEnIos = 2048;

    /// <summary>
    /// Arma el PKCS#12 completo -certificado, llave y cadena- con la plataforma.
    /// </summary>
    public static byte[] Armar(
        string certificadoPem,
        string clavePem,
        string cadenaPem,
        string passphrase,
        OrdenPkcs12 orden = OrdenPkcs12.CmsPrimero)
    {
        // The leaf is built together with its private key and goes into the collection first, so
        // it leads the chain.
        using var cert = X509Certificate2.CreateFromPem(certificadoPem, clavePem);
        var cadena = new X509Certificate2Collection(cert);
        // Each certificate in cadenaPem is added after the leaf, in the order it appears.
        foreach (var pem in PemDeCertificados.Partir(cadenaPem))
            cadena.Add(X509Certificate2.CreateFromPem(pem));

        return SobrePkcs12.Cerrar(cadena, passphrase, PerfilPkcs12.ElCifradoQueAceptaCisco, orden);
    }

    /// <summary>
    /// Tamaño de la llave RSA del certificado del servidor.
    /// </summary>
    /// <remarks>
    /// Devuelve <see langword="null"/> cuando la llave no es RSA.
    /// </remarks>
    public static int? BitsRsaDe(string certificadoPem)
    {
        // Only the public certificate is parsed, so no private key is needed here.
        using var cert = X509Certificate2.CreateFromPem(certificadoPem);
        using var pub = cert.GetRSAPublicKey();
        // GetRSAPublicKey gives null for non-RSA keys, which becomes the null result.
        return pub?.KeySize;
    }
}
