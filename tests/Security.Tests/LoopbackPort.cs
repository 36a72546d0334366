using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;

namespace Security.Tests;

/// <summary>Loopback ports for the servers the tests start.</summary>
internal static class LoopbackPort
{
    /// <summary>A port free on 127.0.0.1 right now: nothing listens on it once this returns.</summary>
    public static int Free()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>A self-signed P-256 certificate with its key, which SslStream can serve on every platform (a PFX round trip).</summary>
    public static X509Certificate2 SelfSigned(string subject)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var certificate = new CertificateRequest(subject, key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>The SHA-256 of what 127.0.0.1:<paramref name="port"/> serves for <paramref name="serverName"/>.</summary>
    public static async Task<string?> ServedAsync(int port, string serverName = "127.0.0.1")
        => (await ServedCertificateProbe.ObserveAsync(serverName, port, "127.0.0.1", TimeSpan.FromSeconds(10), InicioDeTls.Implicito, default)).Sha256Thumbprint;
}
