using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Devices;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Appliances;

/// <summary>
/// The PaloAlto target through <c>AddAgent</c> and its dispatcher against the PAN-OS XML API stand-in
/// (<c>stubs/Devices</c>, kind panos): testConn, a deploy that imports the chain and the leaf, points the SSL/TLS
/// service profile at it and waits on the commit job (the profile's port then serves it), the rollback of a deploy
/// whose verify fails, and the commit job states the deploy waits on.
/// </summary>
public sealed class PanOsTests : IDisposable
{
    private const string ApiKey = "LUFRPT1abc0123456789=";

    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("panos-agent-");
    private readonly int _portalPort = LoopbackPort.Free();

    public void Dispose() => _agent.Dispose();

    private TargetBinding Binding => new("agent-1", "PaloAlto", "site1", "127.0.0.1", _portalPort);

    private async Task<(RunningDevice Device, PanOsDevice PanOs)> StartAsync(string apiKey = ApiKey, string? profile = null, params string[] options)
    {
        var device = await DevicesProgram.StartAsync(["panos", "--api-key", ApiKey, "--profiles", "portal:" + _portalPort, .. options]);
        await _agent.StoreConnectionAsync("paloalto-conn:site1", "PaloAlto", "target-connection:create", new
        {
            Host = "127.0.0.1:" + device.Port, ApiKey = apiKey, SslTlsProfile = profile, ManagementCertThumbprint = device.CertificateSha256,
        });
        return (device, (PanOsDevice)device.Device);
    }

    private Task<AgentCommandResult> DeployAsync(CertificateMaterial material, string thumbprint) =>
        _agent.RunAsync(new DeployCertificateCommand(Binding, material, new ExpectedCertificate("01", thumbprint)));

    private Task<string?> ServedAsync() => LoopbackPort.ServedAsync(_portalPort);

    [Fact]
    public async Task TestConn_and_deploy_import_bind_and_commit_and_the_profile_port_serves_the_certificate()
    {
        await using (var _ = (await StartAsync(apiKey: "wrong")).Device)
        {
            var refused = await _agent.RunAsync(new TestTargetConnectionCommand("PaloAlto", "site1", "127.0.0.1", _portalPort));
            Assert.Equal(ConnectionTestTokens.CredencialesRechazadas, refused.Error);
        }

        var (device, panOs) = await StartAsync();
        await using var __ = device;
        var test = await _agent.RunAsync(new TestTargetConnectionCommand("PaloAlto", "site1", "127.0.0.1", _portalPort));
        Assert.True(test.Success, test.Error);
        Assert.Equal(ConnectionTestTokens.ConexionOk, test.Data!.Value.Deserialize<ConnectionTestResult>()!.Message);

        var (material, thumbprint) = await _agent.IssueAsync();
        var deployed = await DeployAsync(material, thumbprint);

        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(["Backup", "Install", "Reload", "Verify"], deployed.Steps.Select(s => s.StepName));
        Assert.Equal("site1-" + thumbprint[..12], panOs.ProfileCertificate("portal"));
        Assert.Equal(thumbprint, await ServedAsync());
    }

    [Fact]
    public async Task A_deploy_whose_verify_fails_puts_the_previous_certificate_back_in_the_profile()
    {
        var (device, panOs) = await StartAsync(options: ["--keep-old-certificate", "yes"]);
        await using var _ = device;
        var before = await ServedAsync();
        var (material, thumbprint) = await _agent.IssueAsync();

        var result = await DeployAsync(material, thumbprint);

        Assert.False(result.Success);
        Assert.Equal([("Backup", true), ("Install", true), ("Reload", true), ("Verify", false), ("Rollback", true)],
            result.Steps.Select(s => (s.StepName, s.Success)));
        Assert.Equal("panos-profile-not-assigned-after-5-retries", result.Steps.Single(s => s.StepName == "Verify").Detail);
        Assert.Equal("portal-default", panOs.ProfileCertificate("portal", candidate: true));
        Assert.Equal("portal-default", panOs.ProfileCertificate("portal"));
        Assert.Equal(before, await ServedAsync());
    }

    // The commit answers a job the installer polls every 2 s until it ends: FIN/OK, the candidate runs; FIN/FAIL (here
    // an administrator's uncommitted profile names a certificate that does not exist) fails the install, and the
    // profile names its previous certificate again. When the profile is the management one, the commit ends restarting
    // the web server with the new certificate, here after 16 s of polls: the installer waits for it and polls again.
    [Theory]
    [InlineData(3, false, null, "")]
    [InlineData(0, true, "panos-commit-failed", "")]
    [InlineData(8, false, null, "portal")]
    public async Task Deploy_waits_on_the_commit_job(int pollsActive, bool brokenCandidate, string? error, string managementProfile)
    {
        var (device, panOs) = await StartAsync(profile: "portal",
            options: ["--commit-polls", pollsActive.ToString(), "--management-profile", managementProfile]);
        await using var _ = device;
        if (brokenCandidate) panOs.SetCandidateProfile("other", "missing-cert");
        var before = await ServedAsync();
        var (material, thumbprint) = await _agent.IssueAsync();

        var result = await DeployAsync(material, thumbprint);

        Assert.Equal(error, result.Error);
        Assert.Equal(pollsActive + (managementProfile == "" ? 1 : 2), panOs.JobPolls);
        Assert.Equal(error is null ? thumbprint : before, await ServedAsync());
        Assert.Equal(error is null ? "site1-" + thumbprint[..12] : "portal-default", panOs.ProfileCertificate("portal", candidate: true));
    }
}
