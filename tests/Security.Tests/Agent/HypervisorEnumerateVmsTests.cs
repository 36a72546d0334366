/*
 * Exercises enumerateVms end to end. Each test starts an in-process device listener, seeds it with
 * VMs, and seals a Hypervisor connection record into the agent's vault. It then runs the command
 * through the agent. Successful runs deserialize the result's Data into DiscoveredVmInfo records
 * and also require the device to report zero open sessions afterwards, so the client has to end
 * its session after listing. The theory and the missing-name fact check that each failure surfaces
 * as a specific error code in the result.
 */
using System.Text.Json;
using Agent.Handlers;
using Agent.Hypervisors;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using Devices;

namespace Security.Tests.Agent;

/// <summary>
/// enumerateVms through the dispatcher: the connection sealed into the vault (storeConn, type Hypervisor), then the
/// Citrix and VMware clients against the XenServer and vSphere stand-ins of stubs/Devices.
/// </summary>
public sealed class HypervisorEnumerateVmsTests : IDisposable
{
    private const string Password = "s3cret";
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("enumerate-vms-");

    public void Dispose() => _agent.Dispose();

    [Fact]
    public async Task Citrix_lists_the_guest_vms_with_their_address_and_os_and_logs_out()
    {
        await using var device = await DevicesProgram.StartAsync(["xenserver", "--username", "root", "--password", Password]);
        var xen = (XenServerDevice)device.Device;
        xen.AddVm(new("web01", "Running", "10.0.0.11", "Ubuntu 22.04"));
        xen.AddVm(new("db01", "Halted", "10.0.0.12", "Debian 12"));
        // XenAPI always listens on 443: the client takes the host as it is, so the stand-in's port goes with it.
        await StoreAsync("xen", $"127.0.0.1:{device.Port}", null, "root", Password, device.CertificateSha256);

        var vms = await EnumerateAsync("Citrix", "xen");

        // Only the running VM keeps its address and OS in the expected list; halted db01 is
        // expected with both null, even though the device was given values for them.
        Assert.Equal([new("web01", "10.0.0.11", "Running", "Ubuntu 22.04"), new DiscoveredVmInfo("db01", null, "Halted", null)], vms);
        Assert.Equal(0, xen.OpenSessions);
    }

    [Fact]
    public async Task VMware_lists_the_vms_with_their_address_and_os_and_deletes_the_session()
    {
        await using var device = await DevicesProgram.StartAsync(["vsphere", "--username", "administrator@vsphere.local", "--password", Password]);
        var vcenter = (VsphereDevice)device.Device;
        vcenter.AddVm(new("web01", "POWERED_ON", "10.0.0.21", "Ubuntu Linux (64-bit)"));
        vcenter.AddVm(new("db01", "POWERED_OFF", "10.0.0.22", "Debian GNU/Linux 12 (64-bit)"));
        await StoreAsync("vc", "127.0.0.1", device.Port.ToString(), "administrator@vsphere.local", Password, device.CertificateSha256);

        var vms = await EnumerateAsync("VMware", "vc");

        // As with Citrix, the powered-off VM is expected with no address and no OS.
        Assert.Equal([new("web01", "10.0.0.21", "POWERED_ON", "Ubuntu Linux (64-bit)"), new DiscoveredVmInfo("db01", null, "POWERED_OFF", null)], vms);
        Assert.Equal(0, vcenter.OpenSessions);
    }

    [Theory]
    // The Citrix client has no code of its own for a XenAPI error: the refused login is the agent's generic token.
    [InlineData("xenserver", "Citrix", "wrong", true, "installer-failed")]
    [InlineData("vsphere", "VMware", "wrong", true, VmwareVsphereClient.CuentaRechazada)]
    [InlineData("vsphere", "VMware", Password, false, "HYPERVISOR_TLS_REJECTED")]
    [InlineData("vsphere", "HyperV-Gen3", Password, true, EnumerateVmsHandler.TipoDesconocido)]
    public async Task A_refused_login_a_foreign_certificate_or_an_unknown_type_answers_its_code(
        string kind, string typeCode, string password, bool pinned, string expected)
    {
        await using var device = await DevicesProgram.StartAsync([kind, "--username", "admin", "--password", Password]);
        // XenServer gets the port inside the host string, while vSphere gets it in Port. Unpinned
        // rows store a 64-character thumbprint other than the device certificate's SHA-256, and
        // they expect HYPERVISOR_TLS_REJECTED.
        await StoreAsync("h1", kind == "xenserver" ? $"127.0.0.1:{device.Port}" : "127.0.0.1", device.Port.ToString(), "admin", password,
            pinned ? device.CertificateSha256 : new string('A', 64));

        // The HyperV-Gen3 row has the right password and pin, so only its type code can produce
        // TipoDesconocido.
        var result = await _agent.RunAsync(new EnumerateVmsCommand(typeCode, "h1"));

        Assert.Equal((false, expected), (result.Success, result.Error));
    }

    [Fact]
    public async Task A_connection_that_is_not_in_the_vault_answers_not_found()
    {
        var result = await _agent.RunAsync(new EnumerateVmsCommand("VMware", "missing"));

        Assert.Equal(EnumerateVmsHandler.SinConexion, result.Error);
    }

    /// <summary>
    /// The stored key is hypervisor-conn: plus the bare name that the tests later pass to
    /// EnumerateVmsCommand; the anonymous object's property names become the record's fields.
    /// </summary>
    private Task StoreAsync(string name, string host, string? port, string username, string password, string thumbprint) =>
        _agent.StoreConnectionAsync("hypervisor-conn:" + name, "Hypervisor", "target-connection:create",
            new { Host = host, Port = port, Username = username, Password = password, ManagementCertThumbprint = thumbprint });

    private async Task<List<DiscoveredVmInfo>> EnumerateAsync(string typeCode, string name)
    {
        var result = await _agent.RunAsync(new EnumerateVmsCommand(typeCode, name));
        Assert.True(result.Success, result.Error);
        // The null-forgiving operators rely on the Success assertion just above: Data holds the
        // JSON list of VMs.
        return result.Data!.Value.Deserialize<List<DiscoveredVmInfo>>()!;
    }
}
