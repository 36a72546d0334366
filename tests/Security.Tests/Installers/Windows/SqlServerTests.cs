/*
 * Deploys a certificate to a SQL Server default instance on a WinRM host. The tests check the
 * registry, firewall rules, private-key readers and services, and what the instance port serves
 * after the restart. StartAsync sets up the instance's registry entries, an optional inbound rule,
 * the old certificate with its key readable by the service account, and SQL Server Agent as a
 * dependent service. testConn must report any missing TCP or firewall before probing. Deploy
 * enables what is missing as ChainCompletion steps, and a rollback restores both the thumbprint
 * and the TCP flag.
 */
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using Security.Tests.Agent;
using WinRm;

namespace Security.Tests.Installers.Windows;

/// <summary>
/// SQL Server over WinRM through <c>AddAgent</c> and its dispatcher (storeConn of <c>sqlserver-conn:sql1</c>, testConn,
/// deploy) against the stubs/WinRm host: its registry (instances, Certificate, TCP), firewall, store, key ACLs and
/// services; the instance's port serves what the service loaded at its last start.
/// </summary>
public sealed class SqlServerTests : IDisposable
{
    /// <summary>
    /// Instance id that the instance-name registry entry maps MSSQLSERVER to.
    /// </summary>
    private const string Id = "MSSQL16.MSSQLSERVER";
    /// <summary>
    /// The service's logon account, which must be able to read the private key.
    /// </summary>
    private const string Account = @"NT Service\MSSQLSERVER";
    /// <summary>
    /// Base registry path of the instance's network settings, computed once from Id. The
    /// Certificate and Tcp values sit under it.
    /// </summary>
    private static readonly string Net = EstadoDeSqlServer.Red(Id);

    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("sqlserver-");
    private readonly X509Certificate2 _old = WindowsHost.OldCertificate("sql01.example.test");
    private readonly int _port = LoopbackPort.Free();

    public void Dispose()
    {
        _agent.Dispose();
        _old.Dispose();
    }

    [Fact]
    public async Task TestConn_passes_its_three_gates_and_reads_the_served_certificate()
    {
        // With TCP and the firewall rule both in place, every check passes and the served
        // certificate is read.
        await using var host = await StartAsync(tcp: true, firewall: true);
        await StoreAsync(host);

        var tested = await _agent.RunAsync(new TestTargetConnectionCommand("SqlServer", "sql1", "localhost", _port));

        Assert.True(tested.Success, tested.Error);
        Assert.Contains("local-config-and-endpoint-ok", tested.Data!.Value.GetRawText());
    }

    // Gate 2: what the instance lacks to serve TLS to the network, reported before any probe.
    [Theory]
    [InlineData(false, true, "sql-network-not-ready=Tcp")]
    [InlineData(true, false, "sql-network-not-ready=Firewall")]
    [InlineData(false, false, "sql-network-not-ready=TcpFirewall")]
    public async Task TestConn_names_what_the_network_lacks(bool tcp, bool firewall, string expected)
    {
        // The error lists every missing piece: both missing gives "TcpFirewall".
        await using var host = await StartAsync(tcp, firewall);
        await StoreAsync(host);

        var tested = await _agent.RunAsync(new TestTargetConnectionCommand("SqlServer", "sql1", "localhost", _port));

        Assert.False(tested.Success);
        Assert.Equal(expected, tested.Error);
    }

    [Fact]
    public async Task TestConn_of_an_instance_the_host_does_not_have()
    {
        await using var host = await StartAsync(tcp: true, firewall: true);
        // The host only knows MSSQLSERVER, so the name SQLEXPRESS has no instance entry.
        await StoreAsync(host, instance: "SQLEXPRESS");

        var tested = await _agent.RunAsync(new TestTargetConnectionCommand("SqlServer", "sql1", "localhost", _port));

        Assert.Equal("sql-instance-not-found", tested.Error);
    }

    [Fact]
    public async Task Deploy_completes_the_network_grants_the_key_and_the_restarted_instance_serves_it()
    {
        // With TCP off and no rule, the deploy has to add both before it installs.
        await using var host = await StartAsync(tcp: false, firewall: false);
        await StoreAsync(host);
        var (material, thumbprint) = await _agent.IssueAsync();

        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding(), material, new ExpectedCertificate("01", thumbprint)));

        Assert.True(deployed.Success, string.Join(" / ", deployed.Steps.Select(s => s.StepName + ":" + s.Success + ":" + s.Detail)));
        // The three completion details, in this order: TCP enabled, firewall opened, key access
        // granted.
        Assert.Equal(["sqlserver-tcp-enabled", "sqlserver-firewall-opened", "sqlserver-privatekey-ace-granted"],
            deployed.Steps.Where(s => s.StepName == "ChainCompletion").Select(s => s.Detail));
        using var issued = X509Certificate2.CreateFromPem(material.CertificatePem);
        var state = host.Host.Estado;
        // The registry holds the SHA-1 Thumbprint in lowercase, as StartAsync wrote the old one.
        Assert.Equal(issued.Thumbprint.ToLowerInvariant(), state.Registro[Net + @"\Certificate"]);
        Assert.Equal("1", state.Registro[Net + @"\Tcp\Enabled"]);
        Assert.Contains(state.Firewall, r => r.LocalPort == _port && r.Name.Contains("SQL Server"));
        // The readers list is keyed by the uppercase Thumbprint and must now include the service
        // account for the new key.
        Assert.Contains(Account, state.SqlServer.LectoresDeLlaves[issued.Thumbprint]);
        // Every service is running again after the restart, including the dependent agent service.
        Assert.All(state.Servicios, s => Assert.Equal("Running", s.Status));
        // The restarted instance serves the new certificate, compared by its SHA-256.
        Assert.Equal(thumbprint, await WindowsHost.ServedAsync("localhost", _port));
    }

    [Fact]
    public async Task A_deploy_whose_verify_fails_writes_the_old_thumbprint_back_and_turns_tcp_off_again()
    {
        // TCP starts off, so the rollback must turn it back off after the deploy enabled it.
        await using var host = await StartAsync(tcp: false, firewall: true);
        await StoreAsync(host);
        var (material, _) = await _agent.IssueAsync();

        // An expected thumbprint other than the issued one makes Verify fail, which triggers the
        // rollback.
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding(), material, new ExpectedCertificate("01", new string('0', 64))));

        Assert.False(deployed.Success);
        Assert.Contains(("Rollback", true), deployed.Steps.Select(s => (s.StepName, s.Success)));
        Assert.Equal(_old.Thumbprint.ToLowerInvariant(), host.Host.Estado.Registro[Net + @"\Certificate"]);
        Assert.Equal("0", host.Host.Estado.Registro[Net + @"\Tcp\Enabled"]);
        Assert.Equal(WindowsHost.Sha256(_old), await WindowsHost.ServedAsync("localhost", _port));
    }

    private TargetBinding Binding() => new("agent-1", "SqlServer", "sql1", "localhost", _port);

    /// <summary>
    /// SQL01 with the default instance on the test's port, serving the old certificate (its key readable by the
    /// service's account), TCP on or off, an inbound rule for the port or none, and SQL Server Agent depending on it.
    /// </summary>
    private Task<RunningWinRm> StartAsync(bool tcp, bool firewall)
    {
        var state = new EstadoDelHost { ComputerName = "SQL01" };
        state.Registro[EstadoDeSqlServer.Instancias + "MSSQLSERVER"] = Id;
        // Stored lowercase, the form the deploy test expects for the new thumbprint too.
        state.Registro[Net + @"\Certificate"] = _old.Thumbprint.ToLowerInvariant();
        state.Registro[Net + @"\Tcp\Enabled"] = tcp ? "1" : "0";
        state.Registro[Net + @"\Tcp\IPAll\TcpPort"] = _port.ToString();
        // An empty dynamic ports value, so only the static TcpPort names the instance's port.
        state.Registro[Net + @"\Tcp\IPAll\TcpDynamicPorts"] = "";
        state.Registro[@"HKLM:\SYSTEM\CurrentControlSet\Services\MSSQLSERVER\ObjectName"] = Account;
        // The rule only counts when its LocalPort is the instance's port.
        if (firewall) state.Firewall.Add(new ReglaDeFirewall { Name = "SQL Server", LocalPort = _port });
        state.Almacenes["My"] = [CertificadoGuardado.De(_old)];
        state.SqlServer.LectoresDeLlaves[_old.Thumbprint] = [Account];
        state.Servicios.Add(new ServicioDelHost
        {
            Name = "MSSQLSERVER", DependentServices = ["SQLSERVERAGENT"],
            Tls = new TlsDelServicio { Port = _port, Origen = "registro:" + Net + @"\Certificate" },
        });
        state.Servicios.Add(new ServicioDelHost { Name = "SQLSERVERAGENT" });
        // Host files live under the agent's temp directory.
        return WindowsHost.StartAsync(Path.Combine(_agent.Directory, "host"), state);
    }

    /// <summary>
    /// A null instance leaves the name unset. The tests use null for the default MSSQLSERVER and
    /// SQLEXPRESS for an instance the host lacks.
    /// </summary>
    private Task StoreAsync(RunningWinRm host, string? instance = null)
    {
        var (mhost, mport, user, password, pin) = WindowsHost.WinRm(host);
        return _agent.StoreConnectionAsync("sqlserver-conn:sql1", "SqlServer", "target-connection:create", new
        {
            InstanceName = instance, ExecutionMode = "WsMan", ManagementHost = mhost, ManagementPort = mport,
            WinRmUsername = user, WinRmPassword = password, WinRmCertificateThumbprint = pin,
        });
    }
}
