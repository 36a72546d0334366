using System.Security.Cryptography;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Devices;
using Security.Tests.Agent;

namespace Security.Tests.Installers.CheckPoint;

/// <summary>
/// The CheckPoint target through <c>AddAgent</c> and its dispatcher against the Management API stand-in
/// (<c>stubs/Devices</c>, kind checkpoint): testConn, a deploy that writes the portal certificate, publishes and
/// installs the policy (the gateway's portal then serves it), and the task states the deploy waits on.
/// </summary>
public sealed class CheckPointInstallerTests : IDisposable
{
    private const string Password = "s3cret";

    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("checkpoint-agent-");
    private readonly int _portalPort = LoopbackPort.Free();

    public void Dispose() => _agent.Dispose();

    private TargetBinding Binding => new("agent-1", "CheckPoint", "site1", "127.0.0.1", _portalPort);

    private async Task<RunningDevice> StartAsync(string password = Password)
    {
        var device = await DevicesProgram.StartAsync(["checkpoint", "--password", Password, "--gateway", "gw1",
            "--gateway-ip", "127.0.0.1", "--portal-port", _portalPort.ToString(), "--package", "Standard"]);
        await _agent.StoreConnectionAsync("checkpoint-conn:site1", "CheckPoint", "target-connection:create", new
        {
            ManagementHost = "127.0.0.1", ManagementPort = device.Port.ToString(), ManagementCertThumbprint = device.CertificateSha256,
            Usuario = "admin", Contrasena = password, GatewayName = "gw1", PolicyPackage = "Standard", CertificateUse = "PlatformPortal",
        });
        return device;
    }

    [Fact]
    public async Task TestConn_logs_in_and_out_and_a_wrong_password_is_refused()
    {
        await using (var device = await StartAsync())
        {
            var test = await _agent.RunAsync(new TestTargetConnectionCommand("CheckPoint", "site1", "127.0.0.1", _portalPort));
            Assert.True(test.Success, test.Error);
            Assert.Equal("connection-ok", test.Data!.Value.Deserialize<ConnectionTestResult>()!.Message);
            Assert.Equal(["login", "show-simple-gateway", "logout"], ((CheckPointDevice)device.Device).Calls);
        }

        await using (await StartAsync(password: "wrong"))
        {
            var refused = await _agent.RunAsync(new TestTargetConnectionCommand("CheckPoint", "site1", "127.0.0.1", _portalPort));
            Assert.False(refused.Success);
            Assert.Equal("checkpoint-permission-denied", refused.Data!.Value.Deserialize<ConnectionTestResult>()!.Message);
        }
    }

    [Fact]
    public async Task Deploy_writes_publishes_and_installs_the_policy_and_the_portal_serves_the_certificate()
    {
        await using var device = await StartAsync();
        var checkPoint = (CheckPointDevice)device.Device;
        var (material, thumbprint) = await _agent.IssueAsync();

        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding, material, new ExpectedCertificate("01", thumbprint)));

        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(["Backup", "Install", "Reload", "Verify"], deployed.Steps.Select(s => s.StepName));
        Assert.Equal(thumbprint, await ServedThumbprintAsync());
        Assert.Equal(thumbprint, Convert.ToHexString(SHA256.HashData(checkPoint.Gateways[0].Published["platform-portal-settings"].RawData)));
        Assert.DoesNotContain("discard", checkPoint.Calls);
        Assert.Equal("logout", checkPoint.Calls.Last());
    }

    // publish and install-policy answer a task the client polls until it ends: only "succeeded" is a success. A
    // publish that fails is discarded (the rollback finds nothing changed, which the agent reports as a restored
    // step, target-not-modified); an install-policy that fails comes after the publish, which cannot be taken back:
    // the rollback says so and the portal keeps the old certificate.
    [Theory]
    [InlineData("succeeded", "succeeded", 1, null, null)]
    [InlineData("failed", "succeeded", 0, "checkpoint-policy-install-failed", "target-not-modified")]
    [InlineData("succeeded", "failed", 0, "checkpoint-policy-install-failed", "checkpoint-no-automatic-rollback")]
    [InlineData("succeeded", "partially succeeded", 0, "checkpoint-policy-partially-installed", "checkpoint-no-automatic-rollback")]
    public async Task Deploy_follows_the_task_states(string publish, string install, int pollsInProgress, string? error, string? rollback)
    {
        await using var device = await StartAsync();
        var checkPoint = (CheckPointDevice)device.Device;
        (checkPoint.PublishStatus, checkPoint.InstallPolicyStatus, checkPoint.PollsInProgress) = (publish, install, pollsInProgress);
        var before = await ServedThumbprintAsync();
        var (material, thumbprint) = await _agent.IssueAsync();

        var result = await _agent.RunAsync(new DeployCertificateCommand(Binding, material, new ExpectedCertificate("01", thumbprint)));

        Assert.Equal(error, result.Error);
        Assert.Equal(error is null ? thumbprint : before, await ServedThumbprintAsync());
        Assert.Equal(publish == "failed", checkPoint.Calls.Contains("discard"));
        Assert.Equal(0, checkPoint.UnpublishedChanges);
        if (rollback is not null)
            Assert.Equal(("Rollback", rollback), (result.Steps[^1].StepName, result.Steps[^1].Detail));
    }

    private Task<string?> ServedThumbprintAsync() => LoopbackPort.ServedAsync(_portalPort, "site1.example.test");
}
