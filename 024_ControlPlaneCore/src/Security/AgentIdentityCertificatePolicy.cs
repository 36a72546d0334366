/*
 * Checks whether an agent's X.509 certificate may be used: IsUsable tests its validity window
 * against a supplied time, then IsWellFormed tests key strength and extensions, turning
 * cryptographic or state exceptions into false.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControlPlane.Core.Security;

public static class AgentIdentityCertificatePolicy
{
    public const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";

    public static bool IsUsable(X509Certificate2 certificate, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var notBefore = new DateTimeOffset(certificate.NotBefore.ToUniversalTime());
        var notAfter = new DateTimeOffset(certificate.NotAfter.ToUniversalTime());
        // The start may be up to five minutes ahead: with now at 12:00, a NotBefore of 12:04
        // passes and 12:06 fails; expiry must be strictly later than now.
        return notBefore <= now.AddMinutes(5) && notAfter > now && IsWellFormed(certificate);
    }

    public static bool IsWellFormed(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        try { return IsWellFormedCore(certificate); }
        catch (CryptographicException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
    private static bool IsWellFormedCore(X509Certificate2 certificate)
    {
        using ECDsa? ec = certificate.GetECDsaPublicKey();
        // An EC key needs at least 256 bits; otherwise an RSA key of at least 2048 bits is
        // required, and any other key fails.
        if (ec is null)
        {
            using var rsa = certificate.GetRSAPublicKey();
            if (rsa is null || rsa.KeySize < 2048) return false;
        }
        else if (ec.KeySize < 256) return false;
        // Each of the three extensions must appear exactly once.
        var ca = certificate.Extensions.OfType<X509BasicConstraintsExtension>().ToArray();
        if (ca.Length != 1 || ca[0].CertificateAuthority) return false;
        var keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().ToArray();
        if (keyUsage.Length != 1 || !keyUsage[0].KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature)) return false;
        var eku = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().ToArray();
        return eku.Length == 1 && eku[0].EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>()
            .Any(oid => string.Equals(oid.Value, ClientAuthenticationOid, StringComparison.Ordinal));
    }
}
