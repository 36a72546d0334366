using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Appliances2;

/// <summary>The control plane's CA for the appliance tests: a root and an intermediate that signs what generateCsr asks for.</summary>
internal sealed class ApplianceTestCa : IDisposable
{
    private readonly ECDsa _rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly X509Certificate2 _root;

    public ApplianceTestCa()
    {
        var from = DateTimeOffset.UtcNow.AddMinutes(-5);
        var root = new CertificateRequest("CN=Appliance Test Root", _rootKey, HashAlgorithmName.SHA256);
        root.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        _root = root.CreateSelfSigned(from, from.AddDays(1));
        var ca = new CertificateRequest("CN=Appliance Test Intermediate", _key, HashAlgorithmName.SHA256);
        ca.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        Intermediate = ca.Create(_root.SubjectName, X509SignatureGenerator.CreateForECDsa(_rootKey), from, from.AddDays(1), RandomNumberGenerator.GetBytes(8));
    }

    public X509Certificate2 Intermediate { get; }

    /// <summary>generateCsr on the agent, signed by the intermediate; the chain is the intermediate and the root.</summary>
    public Task<(CertificateMaterial Material, string Thumbprint)> IssueAsync(AgentUnderTest agent)
        => agent.IssueAsync(Intermediate, _key, Intermediate.ExportCertificatePem() + "\n" + _root.ExportCertificatePem());

    /// <summary>The SHA-256 of what 127.0.0.1:<paramref name="port"/> serves.</summary>
    public static async Task<string?> ServedAsync(int port)
        => (await ServedCertificateProbe.ObserveAsync("127.0.0.1", port, "127.0.0.1", TimeSpan.FromSeconds(10), InicioDeTls.Implicito, default)).Sha256Thumbprint;

    public void Dispose()
    {
        Intermediate.Dispose();
        _root.Dispose();
        _key.Dispose();
        _rootKey.Dispose();
    }
}
