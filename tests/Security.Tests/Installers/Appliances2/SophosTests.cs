using System.Security.Cryptography;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Devices;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Appliances2;

/// <summary>
/// Sophos through the agent against stubs/Devices' SFOS XML API: the WAF rule "web" (www and shop) in the group
/// "WAF rules", serving the appliance certificate on its listen port; a network rule and a WAF rule without HTTPS.
/// </summary>
public sealed class SophosTests : IAsyncLifetime
{
    private const string Password = "s0phos-Adm1n";
    private readonly int _rulePort = LoopbackPort.Free();
    private readonly int _portalPort = LoopbackPort.Free();
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("sophos-tests-", intermediateCa: true);
    private RunningDevice _device = null!;

    private SophosDevice Sophos => (SophosDevice)_device.Device;

    private TargetBinding Binding => new("agent-1", "Sophos", "site1", "127.0.0.1", _rulePort);

    public async Task InitializeAsync()
    {
        _device = await DevicesProgram.StartAsync(["sophos", "--username", "admin", "--password", Password,
            "--rules", $"web:{_rulePort}:www.example.test+shop.example.test", "--portal-port", _portalPort.ToString()]);
        Sophos.AddRule("plain", waf: true, https: false, LoopbackPort.Free(), "plain.example.test");
    }

    public async Task DisposeAsync()
    {
        await _device.DisposeAsync();
        _agent.Dispose();
    }

    private Task StoreAsync(string password, string? wafRule = "web") => _agent.StoreConnectionAsync("sophos-conn:site1", "Sophos",
        "target-connection:create", new { Host = "127.0.0.1", Port = _device.Port.ToString(), Username = "admin", Password = password,
            WafRule = wafRule, ManagementCertThumbprint = _device.CertificateSha256 });

    [Fact]
    public async Task TestConn_deploy_to_the_waf_rule_and_discovery_run_through_the_agent()
    {
        await StoreAsync("wrong");
        var refused = await _agent.RunAsync(new TestTargetConnectionCommand("Sophos", "site1"));
        Assert.Equal("sophos-request-rejected", refused.Error);

        await StoreAsync(Password);
        var test = await _agent.RunAsync(new TestTargetConnectionCommand("Sophos", "site1"));
        Assert.True(test.Success, test.Error);
        Assert.Equal("connection-ok", test.Data!.Value.Deserialize<ConnectionTestResult>()!.Message);

        var (material, thumbprint) = await _agent.IssueAsync();
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding, material, new ExpectedCertificate("01", thumbprint)));
        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(["Backup", "Install", "Reload", "Verify"], deployed.Steps.Select(s => s.StepName));
        // The rule names the uploaded certificate, sits in its group again (the update took it out) and serves it.
        Assert.Equal("orbit-waf-web-" + thumbprint[..8].ToLowerInvariant(), Sophos.RuleCertificate("web"));
        Assert.Equal(["WAF rules"], Sophos.GroupsOf("web"));
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(_rulePort));

        var discovered = await _agent.RunAsync(new DiscoverTargetCommand(Binding));
        Assert.True(discovered.Success, discovered.Error);
        var site = Assert.Single(discovered.Data!.Value.Deserialize<DiscoveryReport>()!.VirtualHosts);
        Assert.Equal(("www.example.test", _rulePort, "shop.example.test", "web"),
            (site.Name, site.Port, Assert.Single(site.Aliases), site.Ubicacion!["wafRule"]));
    }

    /// <summary>
    /// The certificate's name carries the leaf's hash: a second deploy of the same certificate finds it in the store and
    /// on the rule and uploads nothing; a deploy whose verify fails puts the rule's previous certificate back, and the
    /// rule back in its group.
    /// </summary>
    [Fact]
    public async Task The_same_certificate_is_not_uploaded_again_and_a_failed_verify_restores_the_rule()
    {
        await StoreAsync(Password);
        var (material, thumbprint) = await _agent.IssueAsync();
        var name = "orbit-waf-web-" + thumbprint[..8].ToLowerInvariant();
        for (var i = 0; i < 2; i++)
            Assert.True((await _agent.RunAsync(new DeployCertificateCommand(Binding, material, new ExpectedCertificate("01", thumbprint)))).Success);
        Assert.Equal(1, Sophos.Uploads[name]);

        var (second, _) = await _agent.IssueAsync();
        var failed = await _agent.RunAsync(new DeployCertificateCommand(Binding, second,
            new ExpectedCertificate("02", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)))));
        Assert.False(failed.Success);
        Assert.Equal(("Rollback", true), (failed.Steps[^1].StepName, failed.Steps[^1].Success));
        Assert.Equal(name, Sophos.RuleCertificate("web"));
        Assert.Equal(["WAF rules"], Sophos.GroupsOf("web"));
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(_rulePort));
    }

    /// <summary>Without a WAF rule the certificate goes to the portal, uploaded on every renewal under the site's one name.</summary>
    [Fact]
    public async Task A_portal_renewal_uploads_again_under_the_same_name()
    {
        await StoreAsync(Password, wafRule: null);
        var portal = Binding with { Port = _portalPort };
        string? last = null;
        for (var i = 0; i < 2; i++)
        {
            var (material, thumbprint) = await _agent.IssueAsync();
            var deployed = await _agent.RunAsync(new DeployCertificateCommand(portal, material, new ExpectedCertificate("01", thumbprint)));
            Assert.True(deployed.Success, deployed.Error);
            last = thumbprint;
        }
        var name = Assert.Single(Sophos.Uploads.Keys);
        Assert.StartsWith("orbit-site1-", name);
        Assert.Equal(2, Sophos.Uploads[name]);
        Assert.Equal(last, await LoopbackPort.ServedAsync(_portalPort));
    }
}
