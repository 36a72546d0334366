using System.Security.Cryptography.X509Certificates;

namespace ControlPlane.Core.Security;

/// <summary>
/// La descomposición de una cadena PEM concatenada en sus bloques de
/// certificado, y la poda de los autofirmados.
/// </summary>
public static class PemDeCertificados
{
    private const string Inicio = "-----BEGIN CERTIFICATE-----";
    private const string Fin = "-----END CERTIFICATE-----";

    /// <summary>
    /// Los bloques PEM completos de la cadena, en el orden en que
    /// vienen: vacía si la cadena no trae ninguno.
    /// </summary>
    public static IReadOnlyList<string> Partir(string? pem)
    {
        if (string.IsNullOrWhiteSpace(pem))
            return [];
        var bloques = new List<string>();
        var desde = 0;
        while (true)
        {
            // The search is ordinal, and any text outside the markers is discarded.
            var i = pem.IndexOf(Inicio, desde, StringComparison.Ordinal);
            if (i < 0) break;
            var e = pem.IndexOf(Fin, i, StringComparison.Ordinal);
            // A BEGIN with no matching END ends the scan. Blocks found before it are kept.
            if (e < 0) break;
            // The block includes both markers but not the newline after END.
            bloques.Add(pem[i..(e + Fin.Length)]);
            // Scanning resumes after END, so blocks never overlap.
            desde = e + Fin.Length;
        }
        return bloques;
    }

    /// <summary>
    /// Si el certificado es autofirmado: su sujeto y su emisor son
    /// iguales.
    /// </summary>
    public static bool EsAutofirmado(X509Certificate2 certificado)
        => string.Equals(
            certificado.Subject, certificado.Issuer, StringComparison.Ordinal);

    /// <summary>
    /// La cadena sin sus bloques autofirmados ni los que no se pueden
    /// leer. Los bloques restantes quedan en su orden, sin reescribirse,
    /// unidos por saltos de línea.
    /// </summary>
    public static string SinRaices(string? cadenaPem)
    {
        var hojas = new List<string>();
        foreach (var bloque in Partir(cadenaPem))
        {
            X509Certificate2 cert;
            try { cert = X509Certificate2.CreateFromPem(bloque); }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Blocks that cannot be parsed are dropped without any signal.
                continue;
            }
            // Only the parsed copy is disposed; the original text is what is kept.
            using (cert)
                if (!EsAutofirmado(cert))
                    hojas.Add(bloque);
        }
        // The result is an empty string when no block remains.
        return string.Join("\n", hojas);
    }
}
