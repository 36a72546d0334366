using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControlPlane.Core.Security;

/// <summary>
/// Quién firmó a quién dentro de una cadena: el nombre del emisor del hijo contra el sujeto del candidato, y la firma
/// del hijo comprobada con la llave pública del candidato.
/// </summary>
public static partial class ArmadorDeCadena
{
    /// <summary>Si dos nombres distinguidos son el mismo (la codificación DER exacta, o el texto sin distinguir mayúsculas).</summary>
    public static bool MismoNombre(X500DistinguishedName a, X500DistinguishedName b)
        => a.RawData.AsSpan().SequenceEqual(b.RawData)
           || string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Si la firma de <paramref name="hijo"/> se verifica con la llave pública de <paramref name="emisor"/> (RSA
    /// PKCS#1 v1.5 o ECDSA, con SHA-1/256/384/512). Una firma que no se sabe comprobar no verifica.
    /// </summary>
    public static bool FirmaVerifica(X509Certificate2 hijo, X509Certificate2 emisor)
    {
        ReadOnlyMemory<byte> tbs;
        string algoritmo;
        byte[] firma;
        try
        {
            // Certificate ::= SEQUENCE { tbsCertificate, signatureAlgorithm, signatureValue }
            var certificado = new AsnReader(hijo.RawData, AsnEncodingRules.DER).ReadSequence();
            tbs = certificado.ReadEncodedValue();
            algoritmo = certificado.ReadSequence().ReadObjectIdentifier();
            firma = certificado.ReadBitString(out _);
        }
        catch (AsnContentException) { return false; }

        HashAlgorithmName? hash = algoritmo switch
        {
            "1.2.840.113549.1.1.5" or "1.2.840.10045.4.1" => HashAlgorithmName.SHA1,
            "1.2.840.113549.1.1.11" or "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
            "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
            "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
            _ => null,
        };
        if (hash is not { } h) return false;
        try
        {
            if (algoritmo.StartsWith("1.2.840.113549.1.1.", StringComparison.Ordinal))
            {
                using var rsa = emisor.GetRSAPublicKey();
                return rsa is not null && rsa.VerifyData(tbs.Span, firma, h, RSASignaturePadding.Pkcs1);
            }
            using var ecdsa = emisor.GetECDsaPublicKey();
            return ecdsa is not null && ecdsa.VerifyData(tbs.Span, firma, h, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException) { return false; }
    }
}
