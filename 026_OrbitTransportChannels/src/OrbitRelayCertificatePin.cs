/*
 * Builds a TLS certificate check that pins the relay to the SHA-256 digest of its certificate,
 * with the digest given as hex.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Orbit.Transport.Channels;

public static class OrbitRelayCertificatePin
{
    /// <summary>
    /// A null or whitespace pin yields no callback, so the platform's default validation applies;
    /// invalid hex throws here, before any connection is made.
    /// </summary>
    public static RemoteCertificateValidationCallback? Validator(string? tlsPinSha256)
    {
        if (string.IsNullOrWhiteSpace(tlsPinSha256))
            return null;

        var expected = Convert.FromHexString(tlsPinSha256.Trim());
        // A null certificate is rejected; otherwise the digest is compared in fixed time.
        return (_, certificate, _, _) =>
            certificate is not null &&
            CryptographicOperations.FixedTimeEquals(
                OrbitRelayChannelBinding.ForCertificate(AsCertificate2(certificate)),
                expected);
    }

    private static X509Certificate2 AsCertificate2(X509Certificate certificate) =>
        certificate as X509Certificate2 ?? new X509Certificate2(certificate);
}
