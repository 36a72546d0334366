/*
 * Bundles a certificate and its private key into one ASCII PEM file, and returns the file's bytes
 * with the uppercase hex SHA-256 of the certificate's DER. The file holds the leaf certificate,
 * then any intermediates taken from the chain, then the key converted to unencrypted PKCS#8. The
 * key is checked against the certificate before anything is written.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Agent.Installers.Cerberus;

public static class ArchivoDelPar
{
    public static (byte[] Contenido, string HuellaSha256) Armar(MaterialDeCerberus material)
    {
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem);
        var pkcs8 = Pkcs8(material.PrivateKeyPem);
        // Loading certificate and key together fails with CryptographicException when they don't
        // form a pair, so a mismatched key is rejected here with ArgumentException.
        try { using var _ = X509Certificate2.CreateFromPem(material.CertificatePem, material.PrivateKeyPem); }
        catch (CryptographicException ex) { throw new ArgumentException("La llave privada no es la del certificado.", nameof(material), ex); }
        var contenido = new StringBuilder();
        contenido.Append(PemEncoding.Write("CERTIFICATE", cert.RawData)).Append('\n');
        var cadena = new X509Certificate2Collection();
        if (!string.IsNullOrWhiteSpace(material.ChainPem)) cadena.ImportFromPem(material.ChainPem);
        foreach (var ca in cadena)
        {
            if (ca.RawData.AsSpan().SequenceEqual(cert.RawData)) continue;
            // Certificates whose subject equals their issuer, such as roots, are skipped, so only
            // the leaf and its intermediates reach the file.
            if (ca.SubjectName.RawData.AsSpan().SequenceEqual(ca.IssuerName.RawData)) continue;
            contenido.Append(PemEncoding.Write("CERTIFICATE", ca.RawData)).Append('\n');
        }
        contenido.Append(PemEncoding.Write("PRIVATE KEY", pkcs8)).Append('\n');
        return (Encoding.ASCII.GetBytes(contenido.ToString()),
            Convert.ToHexString(SHA256.HashData(cert.RawData)));
    }
    private static byte[] Pkcs8(string pem)
    {
        // An ImportFromPem that finds no RSA key throws, and the catch falls through to the EC
        // attempt. Only when both fail does the caller get an ArgumentException.
        try { using var rsa = RSA.Create(); rsa.ImportFromPem(pem); return rsa.ExportPkcs8PrivateKey(); }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException) { }
        try { using var ec = ECDsa.Create(); ec.ImportFromPem(pem); return ec.ExportPkcs8PrivateKey(); }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        { throw new ArgumentException("La llave privada no es RSA ni EC en PEM.", nameof(pem), ex); }
    }
}
