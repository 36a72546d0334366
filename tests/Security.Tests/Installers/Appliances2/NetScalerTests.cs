using System.Security.Cryptography;
using System.Text.Json;
using Agent.Installers.NetScaler;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Devices;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Appliances2;

/// <summary>
/// NetScaler through the agent against stubs/Devices' NITRO API: the SSL vserver vs_web, serving on its port the
/// certkey vs_web_cert bound to it (a self-signed certificate for site1.example.test).
/// </summary>
public sealed class NetScalerTests : IAsyncLifetime
{
    private const string Password = "nsr00t-Pass";
    private readonly int _vserverPort = LoopbackPort.Free();
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("netscaler-tests-", intermediateCa: true);
    private RunningDevice _device = null!;

    private NetScalerDevice NetScaler => (NetScalerDevice)_device.Device;

    private TargetBinding Binding => new("agent-1", "NetScaler", "site1", "127.0.0.1", _vserverPort);

    public async Task InitializeAsync()
    {
        _device = await DevicesProgram.StartAsync(["netscaler", "--username", "nsroot", "--password", Password,
            "--vservers", $"vs_web:{_vserverPort}:site1.example.test"]);
    }

    public async Task DisposeAsync()
    {
        await _device.DisposeAsync();
        _agent.Dispose();
    }

    private Task StoreAsync(string password, string? certKeyName = null) => _agent.StoreConnectionAsync("netscaler-conn:site1", "NetScaler",
        "target-connection:create", new { Host = $"127.0.0.1:{_device.Port}", Username = "nsroot", Password = password,
            ManagementCertThumbprint = _device.CertificateSha256, VirtualServer = "vs_web", CertKeyName = certKeyName });

    private Task<AgentCommandResult> DeployAsync(CertificateMaterial material, string expected)
        => _agent.RunAsync(new DeployCertificateCommand(Binding, material, new ExpectedCertificate("01", expected)));

    [Fact]
    public async Task TestConn_deploy_and_a_rollback_run_through_the_agent()
    {
        await StoreAsync("wrong");
        var refused = await _agent.RunAsync(new TestTargetConnectionCommand("NetScaler", "site1"));
        Assert.Equal("connection-test-failed=InvalidOperationException", refused.Error);

        await StoreAsync(Password);
        var test = await _agent.RunAsync(new TestTargetConnectionCommand("NetScaler", "site1"));
        Assert.True(test.Success, test.Error);
        Assert.Equal("connection-ok", test.Data!.Value.Deserialize<ConnectionTestResult>()!.Message);

        var (material, thumbprint) = await _agent.IssueAsync();
        var deployed = await DeployAsync(material, thumbprint);
        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(["Backup", "Install", "Reload", "Verify", "DiscardCheckpoint"], deployed.Steps.Select(s => s.StepName));
        // The certkey bound to the vserver points at the new files, is linked to its intermediate, and the config is saved.
        var files = NetScalerTargetInstaller.NombreDeArchivoBase("vs_web_cert", thumbprint);
        var certKey = NetScaler.GetCertKey("vs_web_cert")!;
        Assert.Equal((files + ".crt", files + ".key"), (certKey.Cert, certKey.Key));
        Assert.Equal(NetScalerTargetInstaller.NombreDeCertKeyDeCa(_agent.Ca.Certificate.GetCertHashString(HashAlgorithmName.SHA256)), certKey.Link);
        Assert.Equal(["vs_web_cert"], NetScaler.BoundTo("vs_web"));
        Assert.True(NetScaler.Saves > 0);
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(_vserverPort));
        // DiscardCheckpoint deleted the files the certkey had before.
        Assert.DoesNotContain("vs_web_cert.crt", NetScaler.Files());

        // A verify that sees another certificate: the certkey points at the files it had again.
        var (second, _) = await _agent.IssueAsync();
        var failed = await DeployAsync(second, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        Assert.False(failed.Success);
        Assert.Equal(("Rollback", true), (failed.Steps[^1].StepName, failed.Steps[^1].Success));
        Assert.Equal(files + ".crt", NetScaler.GetCertKey("vs_web_cert")!.Cert);
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(_vserverPort));
    }

    /// <summary>
    /// Which certkey a deploy renews: the one named in the connection; otherwise the only one bound to the vserver;
    /// with two bound and none named, none (nothing is uploaded).
    /// </summary>
    [Theory]
    [InlineData("vs_web_cert", "vs_web_cert")]
    [InlineData(null, null)]
    public async Task With_two_certkeys_bound_only_the_named_one_is_renewed(string? named, string? renewed)
    {
        NetScaler.BindAnother("vs_web", "other_cert", "other.example.test");
        await StoreAsync(Password, named);
        var filesBefore = NetScaler.Files().Count;

        var (material, thumbprint) = await _agent.IssueAsync();
        var result = await DeployAsync(material, thumbprint);

        if (renewed is null)
        {
            Assert.Equal("netscaler-multiple-certkeys", result.Error);
            Assert.Equal(filesBefore, NetScaler.Files().Count);
        }
        else
        {
            Assert.True(result.Success, result.Error);
            Assert.StartsWith(NetScalerTargetInstaller.NombreDeArchivoBase(renewed, thumbprint), NetScaler.GetCertKey(renewed)!.Cert);
            Assert.Equal("other_cert.crt", NetScaler.GetCertKey("other_cert")!.Cert);
        }
    }
}
