using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;

namespace Agent.Installers.Tomcat;

/// <summary>
/// Armado del keystore PKCS#12 a partir del certificado, la llave y la cadena en PEM, sin pasar por
/// openssl: .NET los arma y los cifra por su cuenta. Los certificados autofirmados de la cadena se
/// omiten.
/// </summary>
public static class TomcatKeystore
{
    /// <summary>
    /// OID del atributo <c>friendlyName</c> (PKCS#9); Java lo lee al importar el PKCS#12 y la entrada
    /// queda con el alias indicado.
    /// </summary>
    private const string OidFriendlyName = "1.2.840.113549.1.9.20";

    /// <summary>
    /// 3-key TripleDES with SHA-1 and 2000 iterations, the PKCS#12 parameters keytool reads by
    /// default.
    /// </summary>
    private static readonly PbeParameters Pbe = new(
        PbeEncryptionAlgorithm.TripleDes3KeyPkcs12,
        HashAlgorithmName.SHA1,
        2000);

    public static byte[] Armar(
        string certificadoPem,
        string clavePem,
        string cadenaPem,
        string alias,
        string password)
    {
        // CreateFromPem pairs the key with the certificate and throws if the PEM is malformed or
        // the key does not match.
        using var leaf = X509Certificate2.CreateFromPem(certificadoPem, clavePem);
        using var privada = (AsymmetricAlgorithm?)leaf.GetRSAPrivateKey()
            ?? leaf.GetECDsaPrivateKey()
            ?? throw new InvalidOperationException(
                "El certificado no trae una llave privada RSA ni ECDSA: no se puede armar el keystore de Tomcat.");

        // A random 20-byte localKeyId is placed on both the leaf bag and the key bag; this shared
        // value is what links the key to its certificate.
        var idDeLlave = RandomNumberGenerator.GetBytes(20);

        var certificados = new Pkcs12SafeContents();
        var entrada = certificados.AddCertificate(leaf);
        entrada.Attributes.Add(new Pkcs9LocalKeyId(idDeLlave));
        entrada.Attributes.Add(NombreAmistoso(alias));

        // Only the leaf gets the id and alias; chain certificates are added bare so that the
        // keystore holds a single key entry.
        foreach (var item in PemDeCertificados.Partir(cadenaPem))
        {
            using var certificado = X509Certificate2.CreateFromPem(item);
            if (PemDeCertificados.EsAutofirmado(certificado))
            {
                continue;
            }

            certificados.AddCertificate(certificado);
        }

        var llaves = new Pkcs12SafeContents();
        // The shroud uses the store password, so the key password equals the store password.
        var entradaDeLlave = llaves.AddShroudedKey(privada, password, Pbe);
        entradaDeLlave.Attributes.Add(new Pkcs9LocalKeyId(idDeLlave));
        entradaDeLlave.Attributes.Add(NombreAmistoso(alias));

        var builder = new Pkcs12Builder();

        // La integridad del keystore (el MAC) y el cifrado de los certificados y de la llave usan la
        // misma contraseña; keytool abre PKCS#12 así de fábrica. La llave ya va cifrada en su bolsa,
        // así que su contenedor viaja sin cifrar.
        builder.AddSafeContentsEncrypted(certificados, password, Pbe);
        builder.AddSafeContentsUnencrypted(llaves);
        builder.SealWithMac(password, HashAlgorithmName.SHA1, 2000);
        return builder.Encode();
    }

    /// <summary>
    /// El <c>friendlyName</c> de un atributo de PKCS#12 es un <c>BMPString</c> (ASN.1 universal); se
    /// arma como el atributo que espera <see cref="Pkcs12SafeBag.Attributes"/>, ya codificado.
    /// </summary>
    private static Pkcs9AttributeObject NombreAmistoso(string alias)
    {
        // DER BMPString encodes the alias as UTF-16BE, which is the form the friendlyName
        // attribute takes.
        var writer = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
        writer.WriteCharacterString(System.Formats.Asn1.UniversalTagNumber.BMPString, alias);
        return new Pkcs9AttributeObject(new Oid(OidFriendlyName), writer.Encode());
    }
}
