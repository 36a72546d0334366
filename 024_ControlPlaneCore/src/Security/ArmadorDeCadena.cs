using System.Security.Cryptography.X509Certificates;

namespace ControlPlane.Core.Security;

/// <summary>
/// Lo que se arma de una cadena PEM para llevarla a un destino.
/// </summary>
public static partial class ArmadorDeCadena
{
    /// <summary>
    /// Los intermedios que el servidor tiene que servir junto a la hoja, en DER y en el orden de la
    /// cadena: ni la hoja (si la cadena la repite), ni los autofirmados (las raíces), ni los que en
    /// <paramref name="ahora"/> no están vigentes, ni los bloques que no se pueden leer.
    /// </summary>
    public static IReadOnlyList<byte[]> EslabonesQueSeSirven(string hojaPem, string? cadenaPem, DateTimeOffset ahora)
    {
        using var hoja = X509Certificate2.CreateFromPem(hojaPem);
        var eslabones = new List<byte[]>();
        foreach (var bloque in PemDeCertificados.Partir(cadenaPem))
        {
            X509Certificate2 cert;
            try { cert = X509Certificate2.CreateFromPem(bloque); }
            catch (System.Security.Cryptography.CryptographicException) { continue; }
            using (cert)
            {
                if (cert.RawData.AsSpan().SequenceEqual(hoja.RawData)
                    || PemDeCertificados.EsAutofirmado(cert)
                    || ahora < cert.NotBefore || ahora > cert.NotAfter
                    || eslabones.Any(e => e.AsSpan().SequenceEqual(cert.RawData)))
                    continue;
                eslabones.Add(cert.RawData);
            }
        }
        return eslabones;
    }
}
