using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;

namespace Agent.Installers.CheckPoint;

// El PKCS#12 que viaja en set-simple-gateway: la hoja con su llave y los intermedios del sitio, sin las raíces.
public static class CheckPointPkcs12
{
    /// <summary>Letras y dígitos: la contraseña viaja en base64 en el cuerpo JSON.</summary>
    private const string Alfabeto = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    private const int LargoDeLaContrasena = 32;

    /// <summary>32 caracteres de un alfabeto de 62, del generador criptográfico.</summary>
    public static string NuevaContrasena() => RandomNumberGenerator.GetString(Alfabeto, LargoDeLaContrasena);

    public static byte[] Armar(string certificadoPem, string clavePem, string cadenaPem, string contrasena)
    {
        // La hoja va primero, unida a su llave.
        using var identidad = X509Certificate2.CreateFromPem(certificadoPem, clavePem);
        var contenido = new X509Certificate2Collection(identidad);
        foreach (var pem in PemDeCertificados.Partir(PemDeCertificados.SinRaices(cadenaPem)))
            contenido.Add(X509Certificate2.CreateFromPem(pem));
        return SobrePkcs12.Cerrar(contenido, contrasena);
    }
}
