/*
 * Derives 32-byte channel-binding values with SHA-256, either over a certificate's raw DER
 * encoding or over a host name's UTF-8 bytes.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Orbit.Transport.Channels;

public static class OrbitRelayChannelBinding
{
    public static byte[] ForCertificate(X509Certificate2 certificate) =>
        SHA256.HashData(certificate.RawData);

    public static byte[] ForHostName(string hostName) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(hostName));
}
