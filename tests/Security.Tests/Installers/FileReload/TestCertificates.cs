/*
 * Issues self-signed RSA certificates with optional DNS and IP subject alternative names,
 * returning their PEMs and SHA-256 thumbprint, and provides a vault backed by a dictionary.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;

namespace Security.Tests.Installers.FileReload;

/// <summary>Self-signed certificates for the FileReload tests, and a vault that answers from a dictionary.</summary>
internal static class TestCertificates
{
    /// <summary>
    /// Sha256 is the hex string that GetCertHashString gives.
    /// </summary>
    public sealed record Issued(string Pem, string KeyPem, string Sha256);

    public static Issued Issue(string subject, string[]? dns = null, string? ip = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The SAN extension is added only when a DNS name or an IP is given, so Issue(subject)
        // alone yields a certificate named by its subject only.
        if (dns is not null || ip is not null)
        {
            var san = new SubjectAlternativeNameBuilder();
            foreach (var name in dns ?? []) san.AddDnsName(name);
            if (ip is not null) san.AddIpAddress(IPAddress.Parse(ip));
            request.CertificateExtensions.Add(san.Build());
        }
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(2));
        return new Issued(cert.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem(), cert.GetCertHashString(HashAlgorithmName.SHA256));
    }
}

internal sealed class TestVault : Dictionary<string, string>, IPluginVault, ISecretLease
{
    public ISecretLease Lease => this;
    /// <summary>
    /// A key that was never added throws KeyNotFoundException from the indexer rather than
    /// returning null.
    /// </summary>
    public Task<string> ReadAsync(string key, CancellationToken ct) => Task.FromResult(this[key]);
}
