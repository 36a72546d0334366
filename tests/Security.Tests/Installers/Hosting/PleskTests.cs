/*
 * Runs the agent's Plesk target against the Plesk device that DevicesProgram starts for each test
 * instance. That device serves a subscription and a site, each on its own loopback port.
 * InitializeAsync starts the device before every test, and DisposeAsync disposes it and then the
 * agent. Each test first stores the connection record through StoreAsync and then runs commands
 * through the agent. It checks the result's steps, then what the device reports afterwards: the
 * certificate name assigned to a domain, the names in the subscription's pool, and the thumbprint
 * the site's port serves.
 */
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Devices;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Hosting;

/// <summary>
/// Plesk through the agent against stubs/Devices' Plesk: a subscription (example.test) and its site
/// (shop.example.test), each serving its own certificate on a loopback port.
/// </summary>
public sealed class PleskTests : IAsyncLifetime
{
    /// <summary>
    /// The key the device is started with; StoreAsync with any other value makes the agent's
    /// connection test come back refused.
    /// </summary>
    private const string Key = "plesk-secret-key";
    private const string Shop = "shop.example.test";
    /// <summary>
    /// Both ports are picked when the instance is built and handed to the device through --domains;
    /// only the site's port goes into Binding and the commands.
    /// </summary>
    private readonly int _subscriptionPort = LoopbackPort.Free();
    private readonly int _shopPort = LoopbackPort.Free();
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("plesk-tests-");
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test, hence null! here.
    /// </summary>
    private RunningDevice _device = null!;

    private PleskDevice Plesk => (PleskDevice)_device.Device;

    /// <summary>
    /// Points at shop.example.test's port, so deploy and verify act on the site, not on its
    /// subscription.
    /// </summary>
    private TargetBinding Binding => new("agent-1", "Plesk", "shop", "127.0.0.1", _shopPort);

    public async Task InitializeAsync()
    {
        // The --domains value is comma-separated name:port pairs: example.test on
        // _subscriptionPort, then shop.example.test on _shopPort.
        _device = await DevicesProgram.StartAsync(["plesk", "--key", Key,
            "--domains", $"example.test:{_subscriptionPort},{Shop}:{_shopPort}"]);
    }

    public async Task DisposeAsync()
    {
        await _device.DisposeAsync();
        _agent.Dispose();
    }

    /// <summary>
    /// Host is the device's management port, pinned by the device's certificate SHA-256; only
    /// SecretKey differs between calls, under the same record name and purpose.
    /// </summary>
    private Task StoreAsync(string key) => _agent.StoreConnectionAsync("plesk-conn:shop", "Plesk", "target-connection:create",
        new { Host = $"127.0.0.1:{_device.Port}", SecretKey = key, ManagementCertThumbprint = _device.CertificateSha256, PleskDomain = Shop });

    [Fact]
    public async Task TestConn_deploy_and_discovery_run_through_the_agent_and_the_site_serves_the_new_certificate()
    {
        // A wrong key first, so the test command must fail with the credentials token before the
        // right key is tried.
        await StoreAsync("wrong-key");
        var refused = await _agent.RunAsync(new TestTargetConnectionCommand("Plesk", "shop", "127.0.0.1", _shopPort));
        Assert.Equal("management-credentials-rejected", refused.Error);

        await StoreAsync(Key);
        var test = await _agent.RunAsync(new TestTargetConnectionCommand("Plesk", "shop", "127.0.0.1", _shopPort));
        Assert.True(test.Success, test.Error);
        Assert.Equal("connection-ok", test.Data!.Value.Deserialize<ConnectionTestResult>()!.Message);

        var (material, thumbprint) = await _agent.IssueAsync();
        // The expected thumbprint is the issued certificate's own, so Verify passes.
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding, material, new ExpectedCertificate("01", thumbprint)));
        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(["Backup", "Install", "Reload", "Verify", "DiscardCheckpoint"], deployed.Steps.Select(s => s.StepName));
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(_shopPort));
        // The new certificate goes under an orbit- name with 16 hex digits, lands in the
        // subscription's pool, and the subscription keeps its initial certificate.
        var orbit = Plesk.AssignedTo(Shop);
        Assert.Matches("^orbit-[0-9a-f]{16}$", orbit);
        Assert.Contains(orbit, Plesk.Pool("example.test"));
        Assert.Equal("example.test (initial)", Plesk.AssignedTo("example.test"));

        var discovered = await _agent.RunAsync(new DiscoverTargetCommand(Binding));
        Assert.True(discovered.Success, discovered.Error);
        var report = discovered.Data!.Value.Deserialize<DiscoveryReport>()!;
        Assert.Equal("18.0.62", report.ProductVersion);
        // Discovery lists the subscription before its site.
        Assert.Equal(["example.test", Shop], report.VirtualHosts.Select(v => v.Name));
    }

    /// <summary>
    /// A verify that sees another certificate rolls back: the previous certificate is assigned again and
    /// Orbit's leaves the pool. When another removal wins the race, the panel answers 1013 and the rollback
    /// still counts as done.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_failed_verify_puts_the_previous_certificate_back(bool removedMeanwhile)
    {
        await StoreAsync(Key);
        // The site's thumbprint before the deploy, compared again after the rollback.
        var before = await LoopbackPort.ServedAsync(_shopPort);
        if (removedMeanwhile)
            Plesk.BeforeAnswering = operation =>
            {
                if (operation == "certificate/remove")
                    foreach (var name in Plesk.Pool("example.test").Where(n => n.StartsWith("orbit-")))
                        Plesk.RemoveFromPool("example.test", name);
            };

        var (material, _) = await _agent.IssueAsync();
        // The expected thumbprint is 64 hex digits that the issued certificate does not carry, so
        // Verify fails after a successful Reload.
        var failed = await _agent.RunAsync(new DeployCertificateCommand(Binding, material, new ExpectedCertificate("01", new string('0', 64))));

        Assert.False(failed.Success);
        Assert.Equal([("Backup", true), ("Install", true), ("Reload", true), ("Verify", false), ("Rollback", true)],
            failed.Steps.Select(s => (s.StepName, s.Success)));
        // Rollback reassigns the site's initial certificate in both cases of the theory.
        Assert.Equal("shop.example.test (initial)", Plesk.AssignedTo(Shop));
        Assert.DoesNotContain(Plesk.Pool("example.test"), n => n.StartsWith("orbit-"));
        Assert.Equal(before, await LoopbackPort.ServedAsync(_shopPort));
    }
}
