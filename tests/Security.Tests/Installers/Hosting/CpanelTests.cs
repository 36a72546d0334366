/*
 * Runs cPanel operations through the agent against the device stub, which starts per test with a
 * WHM token, an account named shop with its own token, and two vhosts on free loopback ports. Each
 * test first stores a connection (mode, user, token, pinned management certificate), then sends
 * agent commands. It checks both the step results and the stub's recorded state: the installed
 * certificate, the thumbprint actually served, the AutoSSL exclusions and the API prefix of every
 * call. InitializeAsync must finish before any store, because the connection's host uses the
 * device's port.
 */
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Devices;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Hosting;

/// <summary>
/// cPanel through the agent against stubs/Devices' cPanel/WHM: the vhost site1.example.test (alias
/// www.site1.example.test) and blog.example.test, each serving its own certificate on a loopback port.
/// </summary>
public sealed class CpanelTests : IAsyncLifetime
{
    private const string WhmToken = "WHMTOKEN0123";
    private const string AccountToken = "ACCOUNTTOKEN4567";
    private const string Site = "site1.example.test";
    /// <summary>
    /// Chosen when the class is constructed, so the port is fixed before the device starts and is
    /// shared by the device arguments and Binding.
    /// </summary>
    private readonly int _sitePort = LoopbackPort.Free();
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("cpanel-tests-");
    private RunningDevice _device = null!;

    private CpanelDevice Cpanel => (CpanelDevice)_device.Device;

    private TargetBinding Binding => new("agent-1", "cPanel", "site1", Site, _sitePort);

    public async Task InitializeAsync()
    {
        // Each vhost entry is name:port:aliases, with entries separated by commas. Site1 gets
        // _sitePort and alias www, and blog gets another free port and no alias.
        _device = await DevicesProgram.StartAsync(["cpanel", "--token", WhmToken, "--account", "shop", "--account-token", AccountToken,
            "--vhosts", $"{Site}:{_sitePort}:www.{Site},blog.example.test:{LoopbackPort.Free()}"]);
    }

    public async Task DisposeAsync()
    {
        await _device.DisposeAsync();
        _agent.Dispose();
    }

    /// <summary>
    /// A null pin defaults to the certificate the device really presents, and a null mode leaves
    /// the choice of API to the agent.
    /// </summary>
    private Task StoreAsync(string? mode, string user, string token, string? pin = null) => _agent.StoreConnectionAsync("cpanel-conn:site1",
        "cPanel", "target-connection:create", new { Host = $"127.0.0.1:{_device.Port}", Username = user, ApiToken = token,
            ManagementCertThumbprint = pin ?? _device.CertificateSha256, Mode = mode });

    [Fact]
    public async Task Whm_testConn_deploy_rollback_and_discovery_run_through_the_agent()
    {
        // Pinned to another certificate: refused, and the refusal names the one the panel presented.
        await StoreAsync(null, "root", WhmToken, pin: new string('A', 64));
        var untrusted = await _agent.RunAsync(new TestTargetConnectionCommand("cPanel", "site1", Site, _sitePort));
        // The error carries the thumbprint the panel presented, not the pinned one.
        Assert.Equal("management-cert-untrusted=" + _device.CertificateSha256, untrusted.Error);

        await StoreAsync(null, "root", WhmToken);
        var test = await _agent.RunAsync(new TestTargetConnectionCommand("cPanel", "site1", Site, _sitePort));
        Assert.True(test.Success, test.Error);

        var (material, thumbprint) = await _agent.IssueAsync();
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding, material, new ExpectedCertificate("01", thumbprint)));
        Assert.True(deployed.Success, deployed.Error);
        // The checkpoint is discarded only after Verify passed.
        Assert.Equal(["Backup", "Install", "Reload", "Verify", "DiscardCheckpoint"], deployed.Steps.Select(s => s.StepName));
        Assert.Equal(thumbprint, Cpanel.InstalledOn(Site));
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(_sitePort, Site));
        // Deploying through WHM leaves AutoSSL exclusions empty, unlike the account mode test
        // below.
        Assert.Empty(Cpanel.ExcludedFromAutoSsl);

        // The next one is not what the control plane expects: the rollback installs the first one again.
        var (second, _) = await _agent.IssueAsync();
        // An expected thumbprint of 64 zeros cannot match the issued certificate, so Verify fails
        // and a rollback follows.
        var failed = await _agent.RunAsync(new DeployCertificateCommand(Binding, second, new ExpectedCertificate("02", new string('0', 64))));
        Assert.False(failed.Success);
        // The last step is Rollback, and it succeeded.
        Assert.Equal(("Rollback", true), failed.Steps.Select(s => (s.StepName, s.Success)).Last());
        Assert.Equal(thumbprint, Cpanel.InstalledOn(Site));
        // After the rollback, both the panel and the live port are back on the first certificate.
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(_sitePort, Site));

        var discovered = await _agent.RunAsync(new DiscoverTargetCommand(Binding));
        Assert.True(discovered.Success, discovered.Error);
        var report = discovered.Data!.Value.Deserialize<DiscoveryReport>()!;
        Assert.Equal("11.124.0.5", report.ProductVersion);
        // Aliases are joined with spaces; blog has none, so its string is empty.
        Assert.Equal([("blog.example.test", ""), (Site, "www." + Site)],
            report.VirtualHosts.Select(v => (v.Name, string.Join(' ', v.Aliases))));
        // With the root user and no mode, every call made through the stub went to WHM.
        Assert.All(Cpanel.Calls, call => Assert.StartsWith("whm:", call));
    }

    [Fact]
    public async Task Account_deploy_excludes_the_domain_from_AutoSSL_and_releaseSite_includes_it_again()
    {
        // Connects as the shop account with its own token.
        await StoreAsync("Cuenta", "shop", AccountToken);
        var (material, thumbprint) = await _agent.IssueAsync();
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding, material, new ExpectedCertificate("01", thumbprint)));

        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(_sitePort, Site));
        Assert.Equal([Site], Cpanel.ExcludedFromAutoSsl);
        // The exclusion shows up as the detail of the ChainCompletion step.
        Assert.Equal(["cpanel-autossl-excluded"], deployed.Steps.Where(s => s.StepName == "ChainCompletion").Select(s => s.Detail));

        var released = await _agent.RunAsync(new ReleaseSiteCommand(Binding));
        Assert.True(released.Success, released.Error);
        // Releasing the site takes AutoSSL's exclusion back, leaving the list empty.
        Assert.Equal(["cpanel-autossl-included"], released.Steps.Select(s => s.Detail));
        Assert.Empty(Cpanel.ExcludedFromAutoSsl);
        Assert.All(Cpanel.Calls, call => Assert.StartsWith("cpanel:", call));
    }

    /// <summary>The mode picks the API and the Authorization scheme: each API takes only its own kind of token.</summary>
    [Theory]
    [InlineData("Cuenta", "shop", AccountToken, "cpanel:", true)]
    [InlineData("Whm", "shop", AccountToken, "whm:", false)]
    [InlineData("Cuenta", "root", WhmToken, "cpanel:", false)]
    public async Task The_mode_picks_the_api_and_its_credential(string? mode, string user, string token, string api, bool accepted)
    {
        await StoreAsync(mode, user, token);
        var test = await _agent.RunAsync(new TestTargetConnectionCommand("cPanel", "site1", Site, _sitePort));

        // A token given to the other API is rejected, and the error is the fixed
        // management-credentials-rejected.
        Assert.Equal(accepted, test.Success);
        if (!accepted) Assert.Equal("management-credentials-rejected", test.Error);
        // Even a rejected test only called the API its mode picked.
        Assert.All(Cpanel.Calls, call => Assert.StartsWith(api, call));
    }
}
