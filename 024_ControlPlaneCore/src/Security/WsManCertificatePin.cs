using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControlPlane.Core.Security;

/// <summary>
/// Normalización y comparación de la huella SHA-256 que fija un par WS-Management.
///
/// Un certificado que rota deja de hacer match y empieza a dar error de validación.
/// </summary>
public static class WsManCertificatePin
{
    /// <summary>
    /// Devuelve la huella en mayúsculas sin `:` ni espacios, o null para una pin vacía.
    /// </summary>
    public static string? Normalize(string? fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint)) return null;
        // This drops colons, spaces and any other separator. Letters that are not hex survive here
        // and fail the hex check below. For example, 32 colon-separated pairs give 64 characters.
        var limpia = new string(fingerprint.Where(char.IsLetterOrDigit).ToArray());
        // Length is checked before hex content, so a 40-character SHA-1 gets the length message.
        if (limpia.Length != 64)
            throw new ArgumentException(
                $"La huella fijada no son {32} bytes en hexadecimal. Ojo con la «huella " +
                $"digital» que muestra el almacén de Windows: ésa es SHA-1, tiene 20 bytes " +
                $"y está rota. La que va acá sale de `openssl x509 -fingerprint -sha256` o " +
                $"del SHA-256 del DER.",
                nameof(fingerprint));
        if (!limpia.All(Uri.IsHexDigit))
            throw new ArgumentException("La huella fijada tiene caracteres que no son hexadecimales.", nameof(fingerprint));
        return limpia.ToUpperInvariant();
    }

    /// <summary>
    /// ¿La huella que presentó el par es la fijada?
    ///
    /// Pura, para testearla sin un WinRM vivo. Compara sin distinguir mayúsculas y
    /// sin los espacios de los extremos.
    /// </summary>
    public static bool Matches(string? pinned, string? presented)
    {
        if (string.IsNullOrEmpty(presented)) return false;
        // Only the presented value is trimmed. The pinned value is compared as given, and a null
        // pin never matches.
        return string.Equals(pinned, presented.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Huella SHA-256 de un certificado, en las mismas mayúsculas sin cortes.</summary>
    public static string FingerprintOf(ReadOnlySpan<byte> derBytes)
    {
        var hash = SHA256.HashData(derBytes);
        // Convert.ToHexString yields uppercase with no separators: 32 bytes become 64 characters,
        // the same form Normalize returns.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Lo mismo para un certificado ya en memoria: calcula su huella SHA-256 y la compara
    /// con la fijada.
    /// </summary>
    public static bool MatchesCertificate(string? pinned, X509Certificate presented) =>
        presented is not null && Matches(pinned, FingerprintOf(presented.GetRawCertData()));
}
