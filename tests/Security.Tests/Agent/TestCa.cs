using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests.Agent;

/// <summary>
/// The control plane's test CA, which signs what generateCsr asks for: a self-signed "CN=Test CA", or with
/// <c>intermediate</c> a "CN=Test Intermediate" under a "CN=Test Root".
/// </summary>
internal sealed class TestCa : IDisposable
{
    private readonly ECDsa _rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public TestCa(bool intermediate = false)
    {
        var from = DateTimeOffset.UtcNow.AddMinutes(-5);
        Root = Request(intermediate ? "CN=Test Root" : "CN=Test CA", _rootKey).CreateSelfSigned(from, from.AddDays(1));
        (Certificate, Key) = (Root, _rootKey);
        if (!intermediate) return;
        Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Certificate = Request("CN=Test Intermediate", Key)
            .Create(Root.SubjectName, X509SignatureGenerator.CreateForECDsa(_rootKey), from, from.AddDays(1), RandomNumberGenerator.GetBytes(8));
    }

    public X509Certificate2 Root { get; }

    /// <summary>The certificate that signs, and its key.</summary>
    public X509Certificate2 Certificate { get; }

    public ECDsa Key { get; }

    /// <summary>The signing certificate, then the root when it is another.</summary>
    public string ChainPem => Certificate == Root ? Root.ExportCertificatePem() : Certificate.ExportCertificatePem() + "\n" + Root.ExportCertificatePem();

    private static CertificateRequest Request(string subject, ECDsa key)
    {
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request;
    }

    public void Dispose()
    {
        foreach (var d in new IDisposable[] { Certificate, Root, Key, _rootKey }.Distinct()) d.Dispose();
    }
}
