/*
 * Lists a Hyper-V host's virtual machines with the agent's enumerateVms command over WinRM, and
 * checks the codes that come back when the role is missing or the account lacks rights. StartAsync
 * builds the host from the given Hyper-V state, where null means no role, and stores the
 * hypervisor connection before the command runs.
 */
using System.Text.Json;
using Agent.Hypervisors;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using Security.Tests.Agent;
using WinRm;

namespace Security.Tests.Installers.Windows;

/// <summary>
/// enumerateVms with TypeCode HyperV through <c>AddAgent</c> and its dispatcher (off Windows: HyperVWinRmClient) against
/// the stubs/WinRm host's Hyper-V role and its virtual machines.
/// </summary>
public sealed class HyperVTests : IDisposable
{
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("hyperv-");

    public void Dispose() => _agent.Dispose();

    [Fact]
    public async Task EnumerateVms_lists_the_hosts_vms_with_their_first_ipv4_and_guest_os()
    {
        var hyperV = new EstadoDeHyperV
        {
            Vms =
            [
                new MaquinaVirtual { Name = "web01", IPAddresses = ["fe80::1", "10.0.0.31"], GuestOs = "Windows Server 2022 Datacenter" },
                new MaquinaVirtual { Name = "db01", State = "Off" },
            ],
        };
        await using var host = await StartAsync(hyperV);

        var listed = await _agent.RunAsync(new EnumerateVmsCommand("HyperV", "hv1"));

        Assert.True(listed.Success, listed.Error);
        Assert.Equal([new("web01", "10.0.0.31", "Running", "Windows Server 2022 Datacenter"), new DiscoveredVmInfo("db01", null, "Off", null)],
            listed.Data!.Value.Deserialize<List<DiscoveredVmInfo>>());
    }

    // The script's own exits: no Hyper-V role (70), an account in neither Administrators nor Hyper-V Administrators (71).
    [Theory]
    [InlineData(false, true, HyperVWinRmClient.RolAusente)]
    [InlineData(true, false, HyperVWinRmClient.SinPermiso)]
    public async Task EnumerateVms_answers_the_hosts_refusal_with_its_code(bool role, bool authorized, string expected)
    {
        // Without the role, the state is null and authorized is never used. With the role,
        // CuentaAutorizada decides the permission check.
        await using var host = await StartAsync(role ? new EstadoDeHyperV { CuentaAutorizada = authorized } : null);

        var listed = await _agent.RunAsync(new EnumerateVmsCommand("HyperV", "hv1"));

        Assert.False(listed.Success);
        Assert.Equal(expected, listed.Error);
    }

    private async Task<RunningWinRm> StartAsync(EstadoDeHyperV? hyperV)
    {
        var host = await WindowsHost.StartAsync(Path.Combine(_agent.Directory, "host"), new EstadoDelHost { ComputerName = "HV01", HyperV = hyperV });
        var (mhost, mport, user, password, pin) = WindowsHost.WinRm(host);
        // Stored as "hypervisor-conn:hv1", matching the command's HyperV type and hv1 name. This
        // connection uses Host, Port, Username, Password and ManagementCertThumbprint fields.
        await _agent.StoreConnectionAsync("hypervisor-conn:hv1", "Hypervisor", "target-connection:create", new
        {
            Host = mhost, Port = mport, Username = user, Password = password, ManagementCertThumbprint = pin,
        });
        return host;
    }
}
