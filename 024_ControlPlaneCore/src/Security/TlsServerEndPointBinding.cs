using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControlPlane.Core.Security;

/// <summary>
/// Construccion del identificador RFC 5929 tls-server-end-point: una cabecera de 32 bytes con
/// la longitud y el desplazamiento de los datos de aplicación, seguida de la cadena ASCII
/// "tls-server-end-point:" y del digest del certificado del SERVIDOR. SHA-256
/// para las firmas md5, sha1 y sha256 (el caso del par autofirmado del esquema de
/// identificadores); SHA-384 o SHA-512 para las de su tamaño (RFC 5929 sección 4.1).
/// </summary>
public static class TlsServerEndPointBinding
{
    private const int HeaderLength = 32;
    private const int ApplicationDataLengthOffset = 24;
    private const int ApplicationDataOffsetOffset = 28;

    private static ReadOnlySpan<byte> Prefix => "tls-server-end-point:"u8;

    public static byte[] Build(X509Certificate2 serverCertificate)
    {
        ArgumentNullException.ThrowIfNull(serverCertificate);

        var digest = HashOf(serverCertificate);
        var buffer = new byte[HeaderLength + Prefix.Length + digest.Length];
        // BitConverter writes in machine byte order: 21 prefix bytes plus a 32-byte SHA-256 digest
        // store 53 at offset 24.
        BitConverter.TryWriteBytes(buffer.AsSpan(ApplicationDataLengthOffset), Prefix.Length + digest.Length);
        // The data offset is 32, right after the header; bytes 0..23 stay zero.
        BitConverter.TryWriteBytes(buffer.AsSpan(ApplicationDataOffsetOffset), HeaderLength);
        Prefix.CopyTo(buffer.AsSpan(HeaderLength));
        digest.CopyTo(buffer.AsSpan(HeaderLength + Prefix.Length));
        return buffer;
    }

    /// <summary>
    /// OIDs shown are sha384WithRSA, ecdsa-with-SHA384, sha512WithRSA and ecdsa-with-SHA512; every
    /// other signature, MD5 and SHA-1 included, hashes with SHA-256.
    /// </summary>
    private static byte[] HashOf(X509Certificate2 certificate)
    {
        // Se decide por el OID de la firma (Oid.Value): sha384WithRSA y ecdsa-with-SHA384 usan
        // SHA-384; sha512WithRSA y ecdsa-with-SHA512 usan SHA-512; cualquier otra firma usa
        // SHA-256.
        return certificate.SignatureAlgorithm.Value switch
        {
            "1.2.840.113549.1.1.12" or
            "1.2.840.10045.4.3.3" =>
                SHA384.HashData(certificate.RawData),
            "1.2.840.113549.1.1.13" or
            "1.2.840.10045.4.3.4" =>
                SHA512.HashData(certificate.RawData),
            _ => SHA256.HashData(certificate.RawData)
        };
    }
}
