using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Cisco;

/// <summary>
/// Cisco ASA (Cisco-ASA) and IOS-XE (Cisco-IOS) through <c>AddAgent</c> and its dispatcher, over SSH to the CLI
/// stand-ins of stubs/ssh: testConn, a deploy into the site's Orbit trustpoint (the TLS port then serves it), a rollback
/// that binds the previous trustpoint again, and the branches the deploy rests on.
/// </summary>
public sealed class CiscoInstallerTests : IDisposable
{
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("cisco-agent-", intermediateCa: true);
    private readonly List<IDisposable> _disposables = [];

    public void Dispose()
    {
        _agent.Dispose();
        _disposables.ForEach(d => d.Dispose());
    }

    private static string TargetType(string kind) => kind == "asa" ? "Cisco-ASA" : "Cisco-IOS";

    private static TargetBinding Binding(string kind, CiscoSshDevice device) => new("agent-1", TargetType(kind), "site1", "127.0.0.1", device.TlsPort);

    private Task StoreAsync(string kind, CiscoSshDevice device, string password)
        => _agent.StoreConnectionAsync((kind == "asa" ? "cisco-conn:" : "cisco-ios-conn:") + "site1", TargetType(kind),
            "target-connection:create", device.Connection(password));

    /// <summary>The trustpoint the device's TLS port is bound to: the ASA's <c>ssl trust-point … outside</c>, the IOS's <c>ip http secure-trustpoint</c>.</summary>
    private static string? Bound(string kind, JsonObject config)
        => (kind == "asa" ? config["ssl"]!["outside"] : config["http_trustpoint"])?.GetValue<string>();

    /// <summary>A CA certificate (P-256) under <paramref name="parent"/>, or self-signed; disposed with the test.</summary>
    private (X509Certificate2 Certificate, ECDsa Key) Ca(string subject, X509Certificate2? parent, ECDsa? parentKey, X509Extension? extra = null)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        if (extra is not null) request.CertificateExtensions.Add(extra);
        var from = DateTimeOffset.UtcNow.AddMinutes(-5);
        var certificate = parent is null
            ? request.CreateSelfSigned(from, from.AddDays(1))
            : request.Create(parent.SubjectName, X509SignatureGenerator.CreateForECDsa(parentKey!), from, from.AddDays(1), RandomNumberGenerator.GetBytes(8));
        _disposables.Add(certificate);
        _disposables.Add(key);
        return (certificate, key);
    }

    private static string[] Trustpoints(JsonObject config) => config["trustpoints"]!.AsObject().Select(t => t.Key).Order().ToArray();

    [Theory]
    [InlineData("asa")]
    [InlineData("ios")]
    public async Task TestConn_refuses_a_wrong_password_and_deploy_binds_the_sites_trustpoint(string kind)
    {
        await using var device = await CiscoSshDevice.StartAsync(kind);

        await StoreAsync(kind, device, "wrong");
        var refused = await _agent.RunAsync(new TestTargetConnectionCommand(TargetType(kind), "site1"));
        Assert.Equal("connection-test-failed=SshAuthenticationException", refused.Error);

        await StoreAsync(kind, device, CiscoSshDevice.Password);
        var test = await _agent.RunAsync(new TestTargetConnectionCommand(TargetType(kind), "site1"));
        Assert.True(test.Success, test.Error);
        Assert.Equal("connection-ok", test.Data!.Value.Deserialize<ConnectionTestResult>()!.Message);
        Assert.Contains("show clock", device.Log);

        // Root, an upper intermediate, the issuing CA: the issuer travels in the PKCS#12, the upper one is
        // authenticated into the CA trustpoint orbit-site1-c1.
        var (root, rootKey) = Ca("CN=Root", null, null);
        var (upper, upperKey) = Ca("CN=Upper Intermediate", root, rootKey);
        var (issuing, issuingKey) = Ca("CN=Issuing CA", upper, upperKey);
        var (material, thumbprint) = await _agent.IssueAsync(issuing, issuingKey,
            string.Join("\n", new[] { issuing, upper, root }.Select(c => c.ExportCertificatePem())));
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding(kind, device), material, new ExpectedCertificate("01", thumbprint)));
        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(["Backup", "Install", "Reload", "Verify"], deployed.Steps.Select(s => s.StepName));
        // Imported into the site's trustpoint, bound, saved; the port serves the new leaf.
        Assert.Equal("orbit-site1", Bound(kind, device.Running));
        Assert.Equal([upper.ExportCertificatePem()], device.Running["trustpoints"]!["orbit-site1-c1"]!["cas"]!.AsArray()
            .Select(c => c!.GetValue<string>().Trim()));
        Assert.Equal(device.Running.ToJsonString(), device.Startup.ToJsonString());
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(device.TlsPort));

        // A renewal goes into the other half, orbit-site1-b. When its verify fails, the rollback binds orbit-site1 again.
        var (renewed, renewedThumbprint) = await _agent.IssueAsync(issuing, issuingKey,
            string.Join("\n", new[] { issuing, upper, root }.Select(c => c.ExportCertificatePem())));
        var failed = await _agent.RunAsync(new DeployCertificateCommand(Binding(kind, device), renewed,
            new ExpectedCertificate("01", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)))));
        Assert.Equal(("Rollback", true), (failed.Steps[^1].StepName, failed.Steps[^1].Success));
        Assert.Equal("orbit-site1", Bound(kind, device.Running));
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(device.TlsPort));

        // Verified, it stays bound; the replaced orbit-site1 and its CA trustpoint stay for a rollback.
        var redeployed = await _agent.RunAsync(new DeployCertificateCommand(Binding(kind, device), renewed, new ExpectedCertificate("01", renewedThumbprint)));
        Assert.True(redeployed.Success, redeployed.Error);
        Assert.Equal("orbit-site1-b", Bound(kind, device.Running));
        Assert.Contains("orbit-site1", Trustpoints(device.Running));
        Assert.Contains("orbit-site1-c1", Trustpoints(device.Running));
        Assert.Contains("orbit-site1-b-c1", Trustpoints(device.Running));
        Assert.Equal(device.Running.ToJsonString(), device.Startup.ToJsonString());
        Assert.Equal(renewedThumbprint, await LoopbackPort.ServedAsync(device.TlsPort));
    }

    [Theory]
    [InlineData("asa", "ASDM_TrustPoint0")]
    [InlineData("ios", "TP-self-signed-1")]
    public async Task A_failed_verify_binds_the_previous_trustpoint_again(string kind, string factory)
    {
        await using var device = await CiscoSshDevice.StartAsync(kind);
        await StoreAsync(kind, device, CiscoSshDevice.Password);
        var before = await LoopbackPort.ServedAsync(device.TlsPort);

        var (material, _) = await _agent.IssueAsync();
        var failed = await _agent.RunAsync(new DeployCertificateCommand(Binding(kind, device), material,
            new ExpectedCertificate("01", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)))));

        Assert.False(failed.Success);
        Assert.Equal(("Rollback", true), (failed.Steps[^1].StepName, failed.Steps[^1].Success));
        Assert.Equal(factory, Bound(kind, device.Running));
        Assert.Equal(factory, Bound(kind, device.Startup));
        Assert.Equal(before, await LoopbackPort.ServedAsync(device.TlsPort));
        // The new trustpoint stays for the next try.
        Assert.Contains("orbit-site1", Trustpoints(device.Running));
    }

    /// <summary>
    /// The ASA's pair orbit-site1 / orbit-site1-b: the certificate goes into the half that does not serve, and the
    /// other half goes once the new one is saved, unless a rollback binds it again. Seeded: which trustpoint the interface binds, which halves hold the
    /// certificate served today (the factory one) and which hold another one.
    /// </summary>
    [Theory]
    [InlineData("orbit-site1", "orbit-site1", "", "orbit-site1-b", null)]
    [InlineData("ASDM_TrustPoint0", "orbit-site1-b", "orbit-site1", "orbit-site1", null)]
    [InlineData("ASDM_TrustPoint0", "orbit-site1 orbit-site1-b", "", "ASDM_TrustPoint0", "cisco-served-trustpoint-unknown")]
    public async Task The_asa_deploys_into_the_half_of_the_pair_that_does_not_serve(
        string bound, string holdingServed, string holdingOther, string expectedBound, string? expectedError)
    {
        await using var device = await CiscoSshDevice.StartAsync("asa");
        await StoreAsync("asa", device, CiscoSshDevice.Password);
        var running = device.Running;
        var factory = running["trustpoints"]!["ASDM_TrustPoint0"]!;
        using var otherKey = RSA.Create(2048);
        using var other = new CertificateRequest("CN=old", otherKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        foreach (var name in holdingServed.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            running["trustpoints"]![name] = factory.DeepClone();
        foreach (var name in holdingOther.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            running["trustpoints"]![name] = new JsonObject
            {
                ["cert"] = other.ExportCertificatePem() + "\n", ["key"] = otherKey.ExportPkcs8PrivateKeyPem() + "\n", ["cas"] = new JsonArray(),
            };
        running["ssl"]!["outside"] = bound;
        device.SetRunning(running);
        var seeded = Trustpoints(running);

        var (material, thumbprint) = await _agent.IssueAsync();
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding("asa", device), material, new ExpectedCertificate("01", thumbprint)));

        Assert.Equal(expectedError, deployed.Error);
        Assert.Equal(expectedBound, Bound("asa", device.Running));
        if (expectedError is not null)
        {
            Assert.Equal(seeded, Trustpoints(device.Running));
            return;
        }
        var otherHalf = expectedBound == "orbit-site1" ? "orbit-site1-b" : "orbit-site1";
        // The other half stays only when it is the bound one a rollback binds again.
        Assert.Equal(otherHalf == bound, Trustpoints(device.Running).Contains(otherHalf));
        Assert.Contains("ASDM_TrustPoint0", Trustpoints(device.Running));
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(device.TlsPort));
    }

    /// <summary>
    /// An envelope whose paste does not fit in the IOS terminal buffer (here: an issuer certificate of some 6 KB) is
    /// refused before any session: the router never hears of it.
    /// </summary>
    [Fact]
    public async Task The_ios_refuses_an_envelope_over_the_paste_buffer_before_logging_in()
    {
        await using var device = await CiscoSshDevice.StartAsync("ios");
        await StoreAsync("ios", device, CiscoSshDevice.Password);
        var (root, rootKey) = Ca("CN=Root", null, null);
        var (issuer, key) = Ca("CN=Fat Issuing CA", root, rootKey, new X509Extension("1.3.6.1.4.1.55555.1", RandomNumberGenerator.GetBytes(6000), false));
        var (material, thumbprint) = await _agent.IssueAsync(issuer, key, issuer.ExportCertificatePem() + "\n" + root.ExportCertificatePem());

        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding("ios", device), material, new ExpectedCertificate("01", thumbprint)));

        Assert.Equal("cisco-ios-envelope-too-large", deployed.Error);
        Assert.Empty(device.Log);
        Assert.Equal("TP-self-signed-1", Bound("ios", device.Running));
    }
}
