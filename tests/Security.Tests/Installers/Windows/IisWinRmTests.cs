/*
 * Deploys and tests IIS bindings on a WinRM host. The checks cover the host's binding table, its
 * SSL certificate entries keyed by address and port, its certificate stores, and what the bound
 * port serves for a given name. StartAsync creates the site with every binding on the old
 * certificate. StoreAsync stores the connection separately, so a test can store wrong credentials.
 * The deploy tests cover the step order, the rollback to the old thumbprint, and the refusals and
 * SNI binding used beside a named neighbour.
 */
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using Security.Tests.Agent;
using WinRm;

namespace Security.Tests.Installers.Windows;

/// <summary>
/// IIS over WinRM through <c>AddAgent</c> and its dispatcher (storeConn of <c>iis-conn:site1</c>, testConn,
/// enumerateEndpoints, deploy) against the stubs/WinRm host: its IIS sites and bindings, its stores, and what its
/// bound ports serve.
/// </summary>
public sealed class IisWinRmTests : IDisposable
{
    private const string Site = "Default Web Site";

    /// <summary>
    /// The agent issues from an intermediate CA. The deploy test expects that CA certificate to be
    /// the only one in the host's CA store.
    /// </summary>
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("iis-winrm-", intermediateCa: true);
    private readonly X509Certificate2 _old = WindowsHost.OldCertificate("old.example.test");
    /// <summary>
    /// Free loopback port that every binding of the site uses.
    /// </summary>
    private readonly int _port = LoopbackPort.Free();

    public void Dispose()
    {
        _agent.Dispose();
        _old.Dispose();
    }

    [Fact]
    public async Task TestConn_opens_the_session_and_finds_the_binding_served()
    {
        // One binding named localhost with SslFlags 0, the form the other tests treat as without
        // SNI.
        await using var host = await StartAsync(("localhost", 0));
        await StoreAsync(host);

        var tested = await _agent.RunAsync(new TestTargetConnectionCommand("iis", "site1", "localhost", _port));

        Assert.True(tested.Success, tested.Error);
        Assert.Contains("local-config-and-endpoint-ok", tested.Data!.Value.GetRawText());
    }

    [Fact]
    public async Task EnumerateEndpoints_lists_the_named_https_bindings_of_the_host()
    {
        // The unnamed binding is left out of the result: only named bindings are listed, each with
        // the site's port.
        await using var host = await StartAsync(("localhost", 0), ("shop.example.test", 1), ("", 0));
        await StoreAsync(host);

        // No host name or port, only the site name "site1", which selects the stored connection.
        var listed = await _agent.RunAsync(new EnumerateTargetEndpointsCommand("iis", "", 0, "site1"));

        Assert.True(listed.Success, listed.Error);
        var endpoints = listed.Data!.Value.EnumerateArray().Select(e => (e.GetProperty("Hostname").GetString(), e.GetProperty("Port").GetInt32())).ToList();
        Assert.Equal(new (string?, int)[] { ("localhost", _port), ("shop.example.test", _port) }, endpoints);
    }

    [Fact]
    public async Task Deploy_imports_the_pfx_binds_it_and_the_host_serves_it()
    {
        await using var host = await StartAsync(("localhost", 0));
        await StoreAsync(host);
        var (material, thumbprint) = await _agent.IssueAsync();

        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding("localhost"), material, new ExpectedCertificate("01", thumbprint)));

        Assert.True(deployed.Success, deployed.Error);
        // Exact step order. A missing or extra step fails the test.
        Assert.Equal(new[] { "Backup", "Install", "Reload", "Verify" }, deployed.Steps.Select(s => s.StepName));
        using var issued = X509Certificate2.CreateFromPem(material.CertificatePem);
        Assert.Equal(issued.Thumbprint, host.Host.Estado.Iis!.SslCert[$"0.0.0.0:{_port}"]);
        Assert.Contains(host.Host.Almacen("My"), c => c.Thumbprint == issued.Thumbprint);
        // The chain's CA certificate is imported into the host's CA store and is the only
        // certificate there.
        Assert.Equal([_agent.Ca.Certificate.Thumbprint], host.Host.Almacen("CA").Select(c => c.Thumbprint));
        Assert.Equal(thumbprint, await WindowsHost.ServedAsync("localhost", _port));
    }

    [Fact]
    public async Task A_deploy_whose_verify_fails_binds_the_old_thumbprint_again()
    {
        await using var host = await StartAsync(("localhost", 0));
        await StoreAsync(host);
        var (material, _) = await _agent.IssueAsync(_agent.Ca.Certificate.ExportCertificatePem());

        // An expected thumbprint other than the issued one makes Verify fail.
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding("localhost"), material, new ExpectedCertificate("01", new string('0', 64))));

        Assert.False(deployed.Success);
        // Rollback must be the last step and must succeed, after which the shared entry and the
        // served certificate are the old ones again.
        Assert.Equal(("Rollback", true), deployed.Steps.Select(s => (s.StepName, s.Success)).Last());
        Assert.Equal(_old.Thumbprint, host.Host.Estado.Iis!.SslCert[$"0.0.0.0:{_port}"]);
        Assert.Equal(WindowsHost.Sha256(_old), await WindowsHost.ServedAsync("localhost", _port));
    }

    [Theory]
    [InlineData(@"WEB01\intruso", WindowsHost.Password)]
    [InlineData(WindowsHost.User, "otra-clave")]
    public async Task A_wrong_winrm_user_or_password_is_refused_by_the_host(string user, string password)
    {
        await using var host = await StartAsync(("localhost", 0));
        await StoreAsync(host, user, password);

        var tested = await _agent.RunAsync(new TestTargetConnectionCommand("iis", "site1", "localhost", _port));

        Assert.False(tested.Success);
        // The error names the exception type the WinRM session threw.
        Assert.Equal("connection-test-failed=WsManAuthenticationRejectedException", tested.Error);
    }

    // The install's refusals: a named neighbour without SNI on the same address and port.
    [Theory]
    // Own binding without SNI that shares its entry with the neighbour: binding it would change the neighbour's.
    [InlineData("localhost", true, true, "iis-neighbor-binding-without-sni")]
    // An IP address cannot be told apart with SNI.
    [InlineData("127.0.0.1", false, true, "iis-shared-binding")]
    // An IIS before 8 has no SNI (the script exits 68).
    [InlineData("localhost", false, false, "iis-shared-binding")]
    public async Task Deploy_beside_a_named_neighbour_without_sni_leaves_the_bindings(string hostname, bool ownExists, bool iisHasSni, string expected)
    {
        // With ownExists, the site already has the target's own binding beside the named
        // neighbour. Otherwise the neighbour is the only binding.
        var bindings = ownExists ? new[] { (hostname, 0), ("shop.example.test", 0) } : new[] { ("shop.example.test", 0) };
        await using var host = await StartAsync(bindings);
        // Set after the host starts and before the deploy runs. False makes the host report an IIS
        // without SNI.
        host.Host.Estado.Iis!.Sni = iisHasSni;
        await StoreAsync(host);
        var (material, thumbprint) = await _agent.IssueAsync(_agent.Ca.Certificate.ExportCertificatePem());

        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding(hostname), material, new ExpectedCertificate("01", thumbprint)));

        Assert.False(deployed.Success);
        Assert.StartsWith(expected, deployed.Error);
        Assert.Equal(new Dictionary<string, string> { [$"0.0.0.0:{_port}"] = _old.Thumbprint }, host.Host.Estado.Iis.SslCert);
        // No binding was added or removed.
        Assert.Equal(bindings.Length, host.Host.Estado.Iis.Sites.SelectMany(s => s.Bindings).Count());
    }

    [Fact]
    public async Task Beside_a_named_neighbour_the_binding_is_made_with_sni_and_the_neighbour_keeps_its_certificate()
    {
        await using var host = await StartAsync(("shop.example.test", 0));
        await StoreAsync(host);
        var (material, thumbprint) = await _agent.IssueAsync(_agent.Ca.Certificate.ExportCertificatePem());

        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding("localhost"), material, new ExpectedCertificate("01", thumbprint)));

        Assert.True(deployed.Success, deployed.Error);
        // The new binding for localhost is made with SNI, so it gets its own entry instead of
        // taking the neighbour's.
        var own = host.Host.Estado.Iis!.Sites.SelectMany(s => s.Bindings).Single(b => b.Host == "localhost");
        Assert.True(own.EsSni);
        // The shared entry keeps the old certificate, so the neighbour is not affected.
        Assert.Equal(_old.Thumbprint, host.Host.Estado.Iis.SslCert[$"0.0.0.0:{_port}"]);
        Assert.Equal(thumbprint, await WindowsHost.ServedAsync("localhost", _port));
        Assert.Equal(WindowsHost.Sha256(_old), await WindowsHost.ServedAsync("127.0.0.1", _port));
    }

    [Fact]
    public async Task A_shared_entry_taken_by_the_install_is_given_back_by_the_rollback_and_verified()
    {
        // An unnamed binding without SNI holds *:port; a new name without SNI takes that entry.
        await using var host = await StartAsync(("", 0));
        await StoreAsync(host);
        var (material, _) = await _agent.IssueAsync(_agent.Ca.Certificate.ExportCertificatePem());

        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding("localhost"), material, new ExpectedCertificate("01", new string('0', 64))));

        Assert.False(deployed.Success);
        Assert.Equal(("Rollback", true), deployed.Steps.Select(s => (s.StepName, s.Success)).Last());
        // The rollback removes the binding the install added and leaves only the unnamed one.
        var left = host.Host.Estado.Iis!.Sites.SelectMany(s => s.Bindings).ToList();
        Assert.Equal([""], left.Select(b => b.Host));
        Assert.Equal(_old.Thumbprint, host.Host.Estado.Iis.SslCert[$"0.0.0.0:{_port}"]);
        Assert.Equal(WindowsHost.Sha256(_old), await WindowsHost.ServedAsync("127.0.0.1", _port));
    }

    private TargetBinding Binding(string hostname) => new("agent-1", "iis", "site1", hostname, _port);

    /// <summary>The host with IIS: "Default Web Site" with an https binding per (host, SslFlags) on the test's port, all on the old certificate.</summary>
    private Task<RunningWinRm> StartAsync(params (string Host, int SslFlags)[] bindings)
    {
        // Each binding is "*:port:host". An empty host gives the unnamed binding.
        var state = new EstadoDelHost
        {
            ComputerName = "WEB01",
            Iis = new IisDelHost
            {
                Sites = [new SitioDeIis { Name = Site, Bindings = bindings.Select(b => new BindingDeIis { BindingInformation = $"*:{_port}:{b.Host}", SslFlags = b.SslFlags }).ToList() }],
            },
        };
        foreach (var b in state.Iis.Sites[0].Bindings) state.Iis.SslCert[b.EntradaSsl] = _old.Thumbprint;
        // The old certificate is in My, so a rollback can bind its thumbprint again.
        state.Almacenes["My"] = [CertificadoGuardado.De(_old)];
        return WindowsHost.StartAsync(Path.Combine(_agent.Directory, "host"), state);
    }

    /// <summary>
    /// Defaults to the host's own credentials. The credential theory passes a wrong user or
    /// password instead.
    /// </summary>
    private Task StoreAsync(RunningWinRm host, string user = WindowsHost.User, string password = WindowsHost.Password)
    {
        var (mhost, mport, _, _, pin) = WindowsHost.WinRm(host);
        return _agent.StoreConnectionAsync("iis-conn:site1", "IIS", "target-connection:create", new
        {
            IisSite = Site, ExecutionMode = "WsMan", ManagementHost = mhost, ManagementPort = mport,
            WinRmUsername = user, WinRmPassword = password, WinRmCertificateThumbprint = pin,
        });
    }
}
