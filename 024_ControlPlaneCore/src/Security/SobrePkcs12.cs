using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace ControlPlane.Core.Security;

/// <summary>
/// El sobre PKCS#12 que se le entrega a un aparato: la hoja con su llave y los demás certificados de la colección,
/// en ese orden, cerrado con la contraseña dada.
/// </summary>
public static partial class SobrePkcs12
{
    /// <summary>El PKCS#12 de <paramref name="contenido"/> (la hoja, con su llave, primero) cerrado con <paramref name="contrasena"/>.</summary>
    public static byte[] Cerrar(X509Certificate2Collection contenido, string contrasena)
        => contenido.Export(X509ContentType.Pkcs12, contrasena)
           ?? throw new InvalidOperationException("No se pudo armar el PKCS#12.");

    /// <summary>
    /// El PKCS#12 de <paramref name="contenido"/> (la hoja, con su llave, primero) cifrado como dice
    /// <paramref name="perfil"/> y con sus dos partes -los certificados y la llave- en el orden de <paramref name="orden"/>.
    /// </summary>
    public static byte[] Cerrar(X509Certificate2Collection contenido, string contrasena, PerfilPkcs12 perfil, OrdenPkcs12 orden)
    {
        ArgumentNullException.ThrowIfNull(perfil);
        if (orden == OrdenPkcs12.Predeterminado)
            return contenido.ExportPkcs12(perfil.Cifrado, contrasena);

        var hoja = contenido[0];
        using AsymmetricAlgorithm llave = (AsymmetricAlgorithm?)hoja.GetRSAPrivateKey() ?? hoja.GetECDsaPrivateKey()
            ?? throw new InvalidOperationException("La hoja no trae una llave privada RSA ni ECDSA: no se puede armar el PKCS#12.");

        // El localKeyId une la llave con su certificado: va en la bolsa de la hoja y en la de la llave.
        var id = new Pkcs9LocalKeyId(SHA1.HashData(hoja.RawData));
        var certificados = new Pkcs12SafeContents();
        certificados.AddCertificate(hoja).Attributes.Add(id);
        foreach (var c in contenido.Skip(1))
            certificados.AddCertificate(c);
        var llaves = new Pkcs12SafeContents();
        llaves.AddShroudedKey(llave, contrasena, perfil.Cifrado).Attributes.Add(id);

        var sobre = new Pkcs12Builder();
        if (orden == OrdenPkcs12.CmsPrimero)
        {
            sobre.AddSafeContentsEncrypted(certificados, contrasena, perfil.Cifrado);
            sobre.AddSafeContentsUnencrypted(llaves);
        }
        else
        {
            sobre.AddSafeContentsUnencrypted(llaves);
            sobre.AddSafeContentsEncrypted(certificados, contrasena, perfil.Cifrado);
        }
        sobre.SealWithMac(contrasena, perfil.Mac, perfil.Cifrado.IterationCount);
        return sobre.Encode();
    }
}

/// <summary>Cómo se cifra un PKCS#12: el cifrado de las bolsas y el hash del MAC.</summary>
public sealed record PerfilPkcs12(PbeParameters Cifrado, HashAlgorithmName Mac)
{
    /// <summary>
    /// TripleDES de tres llaves con SHA-1 (pbeWithSHAAnd3-KeyTripleDES-CBC) y MAC SHA-1: lo que el
    /// <c>crypto ca import</c> del ASA y el <c>crypto pki import</c> del IOS leen; un sobre PBES2/AES lo dan por corrupto.
    /// </summary>
    public static PerfilPkcs12 ElCifradoQueAceptaCisco { get; } =
        new(new PbeParameters(PbeEncryptionAlgorithm.TripleDes3KeyPkcs12, HashAlgorithmName.SHA1, 2048), HashAlgorithmName.SHA1);
}

/// <summary>El orden de las dos partes del PKCS#12: el contenido cifrado (CMS) con los certificados y la bolsa de la llave.</summary>
public enum OrdenPkcs12
{
    /// <summary>El que arma la exportación de la plataforma.</summary>
    Predeterminado,

    /// <summary>Los certificados (el contenido CMS cifrado) primero y la llave después, como lo arma openssl.</summary>
    CmsPrimero,

    /// <summary>La llave de la hoja primero y los certificados después.</summary>
    HojaPrimero,
}
