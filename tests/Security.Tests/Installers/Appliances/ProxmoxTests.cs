using System.Security.Cryptography;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Devices;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Appliances;

/// <summary>
/// The Proxmox target through <c>AddAgent</c> and its dispatcher against the PVE API stand-in (<c>stubs/Devices</c>,
/// kind proxmox): testConn, a deploy that uploads the custom certificate to the node (whose API port then serves it),
/// and the node the installer picks when the connection names none.
/// </summary>
public sealed class ProxmoxTests : IDisposable
{
    private const string TokenId = "root@pam!orbit";
    private const string Secret = "5f2c1a9e-0d7b-4c8e-9a31-7e6b2d4f8c10";

    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("proxmox-agent-");

    public void Dispose() => _agent.Dispose();

    private Task StoreAsync(RunningDevice device, string secret = Secret, string? node = null) =>
        _agent.StoreConnectionAsync("proxmox-conn:site1", "Proxmox", "target-connection:create", new
        {
            Host = "127.0.0.1", ApiTokenId = TokenId, ApiTokenSecret = secret, Node = node,
            Port = device.Port.ToString(), ManagementCertThumbprint = device.CertificateSha256,
        });

    [Fact]
    public async Task TestConn_and_deploy_upload_to_the_only_node_whose_API_port_then_serves_the_certificate()
    {
        await using var device = await DevicesProgram.StartAsync(["proxmox", "--token-id", TokenId, "--token-secret", Secret]);
        var binding = new TargetBinding("agent-1", "Proxmox", "site1", "127.0.0.1", device.Port);

        await StoreAsync(device, secret: "wrong");
        var refused = await _agent.RunAsync(new TestTargetConnectionCommand("Proxmox", "site1", "127.0.0.1", device.Port));
        Assert.Equal(ConnectionTestTokens.CredencialesRechazadas, refused.Error);

        await StoreAsync(device);
        var test = await _agent.RunAsync(new TestTargetConnectionCommand("Proxmox", "site1", "127.0.0.1", device.Port));
        Assert.True(test.Success, test.Error);
        Assert.Equal(ConnectionTestTokens.ConexionOk, test.Data!.Value.Deserialize<ConnectionTestResult>()!.Message);

        var (material, thumbprint) = await _agent.IssueAsync();
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(binding, material, new ExpectedCertificate("01", thumbprint)));

        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(["Backup", "Install", "Reload", "Verify"], deployed.Steps.Select(s => s.StepName));
        Assert.Equal(thumbprint, Convert.ToHexString(SHA256.HashData(((ProxmoxDevice)device.Device).CustomCertificate("pve")!.RawData)));
        Assert.Equal(thumbprint, await LoopbackPort.ServedAsync(device.Port));
    }

    // Without a node in the connection, the installer takes the only one the host lists; none, or several, stop the
    // deploy before anything is uploaded. A node named in the connection is used as it is.
    [Theory]
    [InlineData("", null, "proxmox-no-nodes")]
    [InlineData("pve1,pve2", null, "proxmox-multiple-nodes")]
    [InlineData("pve1,pve2", "pve1", null)]
    public async Task Deploy_chooses_the_node(string nodes, string? node, string? error)
    {
        await using var device = await DevicesProgram.StartAsync(["proxmox", "--token-id", TokenId, "--token-secret", Secret, "--nodes", nodes]);
        var proxmox = (ProxmoxDevice)device.Device;
        await StoreAsync(device, node: node);
        var (material, thumbprint) = await _agent.IssueAsync();

        var result = await _agent.RunAsync(new DeployCertificateCommand(new TargetBinding("agent-1", "Proxmox", "site1", "127.0.0.1", device.Port),
            material, new ExpectedCertificate("01", thumbprint)));

        Assert.Equal(error, result.Error);
        if (error is not null)
            Assert.Equal(("Rollback", true, "target-not-modified"), (result.Steps[^1].StepName, result.Steps[^1].Success, result.Steps[^1].Detail));
        Assert.Equal(error is null ? thumbprint : device.CertificateSha256, await LoopbackPort.ServedAsync(device.Port));
        Assert.Equal(error is null ? 1 : 0, nodes.Split(',', StringSplitOptions.RemoveEmptyEntries).Count(n => proxmox.CustomCertificate(n) is not null));
    }
}
