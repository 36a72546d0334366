/*
 * Drives the FortiGate target through an agent under test against a device started for each test.
 * StartAsync launches the device with the API token and any extra options, then stores a
 * connection for site1 and site2 that points at the device's port and certificate hash. Binding
 * builds a site binding whose location pairs say which consumer and VIP to use. DeployAsync issues
 * a certificate from a chain and runs a deploy that expects its thumbprint. ServedAsync probes the
 * loopback TLS port that the device is told to serve the VIP or SSL VPN on.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using Devices;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Appliances;

/// <summary>
/// The FortiGate target through <c>AddAgent</c> and its dispatcher against the FortiOS REST API stand-in
/// (<c>stubs/Devices</c>, kind fortigate): testConn, discoverTarget, deploys to a VIP that serves several sites, and
/// the CA imports a deploy retries (a CA store still settling, an evaluation licence that refuses RSA CAs).
/// </summary>
public sealed class FortiGateTests : IDisposable
{
    private const string Token = "k3x9Qf0s8pNw2rTz6yHbVc4d1mJ7gL";

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own agent directory,
    /// which Dispose removes, and its own free TLS port.
    /// </summary>
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("fortigate-agent-");
    private readonly int _tlsPort = LoopbackPort.Free();

    public void Dispose() => _agent.Dispose();

    private async Task<(RunningDevice Device, FortiGateDevice FortiGate)> StartAsync(params string[] options)
    {
        // Extra options are spread after the device kind and token.
        var device = await DevicesProgram.StartAsync(["fortigate", "--token", Token, .. options]);
        // Both sites get a connection so two sites can deploy to the same VIP.
        foreach (var site in new[] { "site1", "site2" })
            await StoreAsync(device, site, Token);
        return (device, (FortiGateDevice)device.Device);
    }

    /// <summary>
    /// The connection carries the device's address, the given token and the device certificate's
    /// SHA-256 as ManagementCertThumbprint.
    /// </summary>
    private Task StoreAsync(RunningDevice device, string site, string token) =>
        _agent.StoreConnectionAsync("fortigate-conn:" + site, "FortiGate", "target-connection:create",
            new { Host = "127.0.0.1:" + device.Port, ApiToken = token, ManagementCertThumbprint = device.CertificateSha256 });

    /// <summary>
    /// Location pairs become the site's Ubicacion dictionary, which is empty when none are given.
    /// </summary>
    private TargetBinding Binding(string site, string hostname, params (string, string)[] location) =>
        new("agent-1", "FortiGate", site, hostname, _tlsPort)
        {
            Site = new SiteDeployOptions("", "", "", false) { Ubicacion = location.ToDictionary(l => l.Item1, l => l.Item2) },
        };

    private async Task<(AgentCommandResult Result, string Thumbprint)> DeployAsync(TargetBinding binding, string chainPem)
    {
        var (material, thumbprint) = await _agent.IssueAsync(chainPem);
        // The deploy is told to expect the thumbprint just issued, and the method returns that
        // thumbprint so callers can check what is served.
        return (await _agent.RunAsync(new DeployCertificateCommand(binding, material, new ExpectedCertificate("01", thumbprint))), thumbprint);
    }

    private Task<string?> ServedAsync() => ServedCertificateProbe.GetServedThumbprintAsync("127.0.0.1", _tlsPort, default);

    [Fact]
    public async Task TestConn_and_discover_list_the_version_and_each_TLS_VIP()
    {
        // Three VIPs are declared; "ssh" carries a static-nat type, and the discovery report lists
        // only "web" and "shop", in the order given.
        var (device, _) = await StartAsync("--vips", $"web:{_tlsPort},ssh:2222:static-nat,shop:{LoopbackPort.Free()}");
        await using var _ = device;

        var test = await _agent.RunAsync(new TestTargetConnectionCommand("FortiGate", "site1"));
        Assert.True(test.Success, test.Error);
        Assert.Equal(ConnectionTestTokens.ConexionOk, test.Data!.Value.Deserialize<ConnectionTestResult>()!.Message);
        // Overwriting site1's connection with another token makes the next connection test report
        // rejected credentials.
        await StoreAsync(device, "site1", "wrong");
        Assert.Equal(ConnectionTestTokens.CredencialesRechazadas, (await _agent.RunAsync(new TestTargetConnectionCommand("FortiGate", "site1"))).Error);

        var discovered = await _agent.RunAsync(new DiscoverTargetCommand(Binding("site2", "127.0.0.1")));
        Assert.True(discovered.Success, discovered.Error);
        var report = discovered.Data!.Value.Deserialize<DiscoveryReport>()!;
        Assert.Equal("v7.4.3 build2573", report.ProductVersion);
        Assert.Equal(["web", "shop"], report.VirtualHosts.Select(v => v.Ubicacion!["vip"]));
        Assert.All(report.VirtualHosts, v => Assert.Equal("Vip", v.Ubicacion!["consumer"]));
        Assert.Equal(_tlsPort, report.VirtualHosts[0].Port);
    }

    // Each site's deploy puts its certificate first in the VIP's list and keeps the other sites' ones; a site's next
    // deploy replaces its own, and the previous one, no longer used, is deleted from the device.
    [Fact]
    public async Task VIP_deploys_keep_the_other_sites_certificates_and_discard_the_replaced_one()
    {
        var (device, fortiGate) = await StartAsync("--vips", $"web:{_tlsPort}");
        await using var _ = device;
        var chain = _agent.Ca.ChainPem;

        var (first, firstThumbprint) = await DeployAsync(Binding("site1", "127.0.0.1", ("consumer", "Vip"), ("vip", "web")), chain);
        Assert.True(first.Success, first.Error);
        // A VIP deploy ends with a DiscardCheckpoint step after Verify.
        Assert.Equal(["Backup", "Install", "Reload", "Verify", "DiscardCheckpoint"], first.Steps.Select(s => s.StepName));
        Assert.Equal(firstThumbprint, await ServedAsync());
        var site1First = "orbit-127-0-0-1-" + firstThumbprint[..12];
        // The new certificate goes first and the certificate already on the VIP, Fortinet_SSL,
        // stays after it.
        Assert.Equal([site1First, "Fortinet_SSL"], fortiGate.VipCertificates("web"));

        var (other, otherThumbprint) = await DeployAsync(Binding("site2", "localhost", ("consumer", "Vip"), ("vip", "web")), chain);
        Assert.True(other.Success, other.Error);
        // site2's hostname "localhost" gives "orbit-localhost-…", placed ahead of site1's
        // certificate.
        Assert.Equal(["orbit-localhost-" + otherThumbprint[..12], site1First, "Fortinet_SSL"], fortiGate.VipCertificates("web"));

        var (again, againThumbprint) = await DeployAsync(Binding("site1", "127.0.0.1", ("consumer", "Vip"), ("vip", "web")), chain);
        Assert.True(again.Success, again.Error);
        // site1's redeploy replaces its own entry and moves to the front, ahead of site2's.
        Assert.Equal(["orbit-127-0-0-1-" + againThumbprint[..12], "orbit-localhost-" + otherThumbprint[..12], "Fortinet_SSL"],
            fortiGate.VipCertificates("web"));
        Assert.Equal(againThumbprint, await ServedAsync());
        Assert.DoesNotContain(site1First, fortiGate.LocalCertificates());
        // All three deploys carried the same chain, yet the CA store lists a single subject.
        Assert.Equal(["CN=Test CA"], fortiGate.CaSubjects());
    }

    // A CA import the device refuses is retried after 3 and 5 s: a CA store still settling from the previous import
    // takes it on a retry; an evaluation licence refuses an RSA CA every time, and the deploy says so.
    [Theory]
    [InlineData("FGVM01TM24000001", false, 3, null)]
    [InlineData("FGVMEVABCDEF0123", true, 3, "fortigate-ca-rejected-evaluation")]
    public async Task Deploy_retries_a_refused_CA_and_names_an_evaluation_licence(string serial, bool rsaCa, int imports, string? error)
    {
        // The serial selects the licence case, the SSL VPN serves on the test's TLS port, and the
        // CA store is made to settle for 4000 ms.
        var (device, fortiGate) = await StartAsync("--serial", serial, "--sslvpn-port", _tlsPort.ToString(), "--ca-settle-ms", "4000");
        await using var _ = device;
        using var rsaKey = RSA.Create(2048);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // An evaluation run deploys a chain holding only the RSA CA; otherwise an EC P-256 CA is
        // appended to the test CA, so two CAs are imported back to back.
        using var other = rsaCa
            ? new CertificateRequest("CN=RSA CA", rsaKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1))
            : new CertificateRequest("CN=Other CA", otherKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        // The certificate served before the deploy is kept so a failed deploy can be shown to
        // leave it in place.
        var before = await ServedAsync();

        // The SslVpn consumer names no VIP; the deploy installs the certificate for that consumer.
        var (result, thumbprint) = await DeployAsync(Binding("site1", "127.0.0.1", ("consumer", "SslVpn")),
            rsaCa ? other.ExportCertificatePem() : _agent.Ca.ChainPem + other.ExportCertificatePem());

        Assert.Equal(error, result.Error);
        // In the evaluation case the one RSA CA is tried three times, the first attempt and two
        // retries, and each is refused.
        Assert.Equal(imports, fortiGate.CaImports);
        Assert.Equal(error is null ? thumbprint : before, await ServedAsync());
        // On success the "servercert" consumer names the new certificate; on failure it keeps
        // Fortinet_Factory.
        Assert.Equal(error is null ? "orbit-127-0-0-1-" + thumbprint[..12] : "Fortinet_Factory", fortiGate.ConsumerCertificate("servercert"));
    }
}
