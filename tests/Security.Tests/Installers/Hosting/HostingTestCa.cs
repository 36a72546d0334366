using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Hosting;

/// <summary>The control plane's CA of the hosting tests: it signs what the agent's generateCsr asks for.</summary>
internal sealed class HostingTestCa : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly X509Certificate2 _ca;

    public HostingTestCa()
    {
        var request = new CertificateRequest("CN=Hosting Test CA", _key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        _ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>generateCsr on the agent (site1.example.test), signed here; the chain is this CA.</summary>
    public Task<(CertificateMaterial Material, string Thumbprint)> IssueAsync(AgentUnderTest agent)
        => agent.IssueAsync(_ca, _key, _ca.ExportCertificatePem());

    /// <summary>What 127.0.0.1:<paramref name="port"/> serves for <paramref name="serverName"/>.</summary>
    public static async Task<string?> ServedAsync(int port, string serverName = "127.0.0.1")
        => (await ServedCertificateProbe.ObserveAsync(serverName, port, "127.0.0.1", TimeSpan.FromSeconds(10), InicioDeTls.Implicito, default)).Sha256Thumbprint;

    public void Dispose()
    {
        _ca.Dispose();
        _key.Dispose();
    }
}
