using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Security.Tests.Agent;

namespace Security.Tests.Installers.FileReload;

/// <summary>
/// The Apache, Nginx and HAProxy targets through <c>AddAgent</c> and its dispatcher (storeConn of the sealed
/// connection, testConn, generateCsr signed by the test's CA, deploy) against the servers <see cref="LocalWebServer"/>
/// starts, checked on the host: the certificate served, the files written and the configuration rewritten.
/// One class, so the tests that touch the host's state (APACHE_CONFDIR, /etc/haproxy) run one after another.
/// </summary>
public sealed class FileReloadDeployTests : IDisposable
{
    private const string SiteName = "site1";

    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("filereload-agent-");

    public void Dispose() => _agent.Dispose();

    [Fact]
    public async Task Apache_canonical_deploy_rewrites_the_adopted_vhost_and_a_failed_check_rolls_back()
    {
        await using var apache = await LocalWebServer.StartAsync("Apache");
        // apache2ctl -S, which the installer reads the vhosts with, reads the instance that APACHE_CONFDIR names.
        Environment.SetEnvironmentVariable("APACHE_CONFDIR", apache.ApacheConfDir);
        try
        {
            var (certs, keys) = (Path.Combine(apache.Directory, "orbit-certs"), Path.Combine(apache.Directory, "orbit-private"));
            var (cert, key) = ($"{certs}/{LocalWebServer.Site}.pem", $"{keys}/{LocalWebServer.Site}.key");
            // Apache's configtest loads no key: the operator's check adds that the key is the certificate's.
            await StoreAsync("Apache", new
            {
                CertDirectory = certs, KeyDirectory = keys, apache.ReloadCommand,
                ConfigTestCommand = apache.ConfigTestCommand +
                    $" && [ \"$(openssl x509 -noout -pubkey -in '{cert}')\" = \"$(openssl pkey -pubout -in '{key}')\" ]",
            });
            await TestConnectionOkAsync("Apache", apache.Port);

            // The vhost serves a certificate of its own: the operator adopts the site for Orbit.
            var (first, firstThumbprint) = await _agent.IssueAsync();
            var deployed = await DeployAsync("Apache", apache.Port, first, firstThumbprint, [LocalWebServer.Site]);

            Assert.True(deployed.Success, deployed.Error);
            await apache.AssertServesAsync(firstThumbprint);
            var vhost = await File.ReadAllTextAsync(apache.ConfigFile);
            Assert.Contains($"SSLCertificateFile {cert}\n", vhost);
            Assert.Contains($"SSLCertificateKeyFile {key}\n", vhost);
            Assert.DoesNotContain(apache.CertPath, vhost);

            await FailedCheckRollsBackAsync(apache, firstThumbprint, cert);
        }
        finally
        {
            Environment.SetEnvironmentVariable("APACHE_CONFDIR", null);
        }
    }

    [Fact]
    public async Task Nginx_explicit_deploy_replaces_the_files_and_a_failed_check_rolls_back()
    {
        await using var nginx = await LocalWebServer.StartAsync("Nginx");
        var config = await File.ReadAllTextAsync(nginx.ConfigFile);
        await StoreAsync("Nginx", new { nginx.CertPath, nginx.KeyPath, nginx.ReloadCommand, nginx.ConfigTestCommand });
        await TestConnectionOkAsync("Nginx", nginx.Port);

        var (first, firstThumbprint) = await _agent.IssueAsync();
        var deployed = await DeployAsync("Nginx", nginx.Port, first, firstThumbprint);

        Assert.True(deployed.Success, deployed.Error);
        await nginx.AssertServesAsync(firstThumbprint);
        Assert.Equal(firstThumbprint, LocalWebServer.FileThumbprint(nginx.CertPath));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(nginx.KeyPath));
        Assert.Equal(config, await File.ReadAllTextAsync(nginx.ConfigFile));

        await FailedCheckRollsBackAsync(nginx, firstThumbprint, nginx.CertPath);
    }

    [Fact]
    public async Task HAProxy_canonical_deploy_rewrites_the_bind_and_a_failed_check_rolls_back()
    {
        await using var haproxy = await LocalWebServer.StartAsync("HAProxy");
        var certs = Path.Combine(haproxy.Directory, "orbit-certs");
        var bundle = $"{certs}/{LocalWebServer.Site}.pem";
        await StoreAsync("HAProxy", new { CertDirectory = certs, ConfigPath = haproxy.ConfigFile, haproxy.ReloadCommand, haproxy.ConfigTestCommand });
        await TestConnectionOkAsync("HAProxy", haproxy.Port);

        var (first, firstThumbprint) = await _agent.IssueAsync();
        var deployed = await DeployAsync("HAProxy", haproxy.Port, first, firstThumbprint);

        Assert.True(deployed.Success, deployed.Error);
        await haproxy.AssertServesAsync(firstThumbprint);
        Assert.Contains($"    bind 127.0.0.1:{haproxy.Port} ssl crt {bundle}\n", await File.ReadAllTextAsync(haproxy.ConfigFile));
        Assert.Contains("PRIVATE KEY", await File.ReadAllTextAsync(bundle));

        await FailedCheckRollsBackAsync(haproxy, firstThumbprint, bundle);
    }

    [Fact]
    public async Task HAProxy_provisions_the_TLS_frontend_of_a_site_served_in_clear()
    {
        // Debian's own haproxy.cfg, with the site in clear on its port; the target asks for TLS on another.
        const string systemConfig = "/etc/haproxy/haproxy.cfg";
        await using var haproxy = await LocalWebServer.StartAsync("HAProxy", haproxyConfig: systemConfig);
        var before = await File.ReadAllTextAsync(systemConfig);
        var port = LoopbackPort.Free();
        var certs = Path.Combine(haproxy.Directory, "orbit-certs");
        await StoreAsync("HAProxy", new { CertDirectory = certs, haproxy.ReloadCommand, haproxy.ConfigTestCommand, ProvisionEndpoint = "true" });

        var (first, firstThumbprint) = await _agent.IssueAsync();
        var deployed = await DeployAsync("HAProxy", port, first, firstThumbprint);

        Assert.True(deployed.Success, deployed.Error);
        await haproxy.AssertServesAsync(firstThumbprint, port);
        var frontend = $"orbit-clm-127.0.0.1-{port}";
        var after = await File.ReadAllTextAsync(systemConfig);
        Assert.StartsWith(before, after);
        Assert.Contains($"frontend {frontend}\n    mode http\n    bind :{port} ssl crt {certs}/{LocalWebServer.Site}.pem\n# <<< orbit-clm {frontend}\n",
            after[before.Length..]);
        // The deploy succeeded, so the endpoint is no longer the deploy's to undo: its record is gone.
        Assert.False(File.Exists($"/etc/haproxy/{frontend}.clmprov"));

        // A failed deploy on the port whose digits begin this one's undoes its own frontend, and this one stays.
        var failed = await DeployAsync("HAProxy", port / 10, first, Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));
        Assert.Equal(("Rollback", true), (failed.Steps[^1].StepName, failed.Steps[^1].Success));
        Assert.Equal(after, await File.ReadAllTextAsync(systemConfig));
    }

    [Fact]
    public async Task Apache_deploy_over_ssh_writes_the_explicit_files_through_the_pinned_session()
    {
        await using var sshd = await LocalSshd.StartAsync();
        await using var apache = await LocalWebServer.StartAsync("Apache");
        await StoreAsync("Apache", new
        {
            ExecutionMode = "Ssh", ManagementHost = "127.0.0.1", ManagementPort = sshd.Port.ToString(), SshUsername = LocalSshd.User,
            SshHostKeyFingerprint = sshd.HostKeyFingerprint, SshPrivateKeyPem = sshd.PrivateKeyPem,
            apache.CertPath, apache.KeyPath, apache.ReloadCommand, apache.ConfigTestCommand,
        });
        await TestConnectionOkAsync("Apache", apache.Port);

        var (first, firstThumbprint) = await _agent.IssueAsync();
        var deployed = await DeployAsync("Apache", apache.Port, first, firstThumbprint);

        Assert.True(deployed.Success, deployed.Error);
        Assert.Contains(deployed.Steps, s => s is { StepName: "ValidateConfiguration", Success: true });
        await apache.AssertServesAsync(firstThumbprint);
        Assert.Equal(firstThumbprint, LocalWebServer.FileThumbprint(apache.CertPath));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(apache.KeyPath));
    }

    [Fact]
    public async Task Nginx_deploy_in_a_container_writes_through_the_mount_and_reloads_inside()
    {
        DockerStub.OnPath();
        var container = "filereload-nginx-" + Guid.NewGuid().ToString("N")[..8];
        await using var nginx = await LocalWebServer.StartAsync("Nginx", container);
        // The paths are the container's own (/etc/nginx/...), mounted from the server's directory here.
        await StoreAsync("Nginx", new { Container = container, nginx.CertPath, nginx.KeyPath, nginx.ReloadCommand });
        await TestConnectionOkAsync("Nginx", nginx.Port);

        var (first, firstThumbprint) = await _agent.IssueAsync();
        var deployed = await DeployAsync("Nginx", nginx.Port, first, firstThumbprint);

        Assert.True(deployed.Success, deployed.Error);
        Assert.Contains(deployed.Steps, s => s is { StepName: "ValidateConfiguration", Success: true });
        await nginx.AssertServesAsync(firstThumbprint);
        Assert.Equal(firstThumbprint, LocalWebServer.FileThumbprint(Path.Combine(nginx.Directory, "site.pem")));
    }

    [Fact]
    public async Task Connection_tests_name_the_host_they_cannot_reach()
    {
        var closed = LoopbackPort.Free();

        // The session (local) opens; nothing answers on the endpoint.
        await StoreAsync("Nginx", new { CertPath = "/etc/nginx/tls/site.pem", KeyPath = "/etc/nginx/tls/site.key", ReloadCommand = "nginx -s reload" });
        var endpoint = await _agent.RunAsync(new TestTargetConnectionCommand("Nginx", SiteName, "127.0.0.1", closed));
        Assert.Equal((false, TlsProbeTokens.ConexionRechazada), (endpoint.Success, endpoint.Error));

        // Nothing answers on the management host's SSH port: the session does not open.
        await StoreAsync("HAProxy", new
        {
            ExecutionMode = "Ssh", ManagementHost = "127.0.0.1", ManagementPort = closed.ToString(), SshUsername = "root",
            SshHostKeyFingerprint = "SHA256:" + new string('A', 43), SshPassword = "unused", ReloadCommand = "systemctl reload haproxy",
        });
        var session = await _agent.RunAsync(new TestTargetConnectionCommand("HAProxy", SiteName, "127.0.0.1", closed));
        Assert.False(session.Success);
        // The token names the exception's type after '='; SshExecutor reports any failure before the host key
        // is checked (here a refused connection) as a key mismatch.
        Assert.StartsWith("management-session-not-opened=", session.Error);
    }

    /// <summary>
    /// The next deploy brings a certificate with another certificate's key: the configuration check fails, the
    /// rollback puts the files and the configuration back, and the server still serves <paramref name="served"/>.
    /// </summary>
    private async Task FailedCheckRollsBackAsync(LocalWebServer server, string served, string certFile)
    {
        var config = await File.ReadAllTextAsync(server.ConfigFile);
        var (other, _) = await _agent.IssueAsync();
        var (next, nextThumbprint) = await _agent.IssueAsync();

        var failed = await DeployAsync(server.Product, server.Port, next with { PrivateKeyLocationRef = other.PrivateKeyLocationRef }, nextThumbprint);

        Assert.Equal((false, "config-test-exit-1"), (failed.Success, failed.Error));
        Assert.Equal(new[] { ("Backup", true), ("Install", true), ("ValidateConfiguration", false), ("Rollback", true) },
            failed.Steps.Select(s => (s.StepName, s.Success)));
        Assert.Equal(config, await File.ReadAllTextAsync(server.ConfigFile));
        Assert.Equal(served, LocalWebServer.FileThumbprint(certFile));
        await server.AssertServesAsync(served);
    }

    private Task StoreAsync(string product, object connection) =>
        _agent.StoreConnectionAsync($"{product.ToLowerInvariant()}-conn:{SiteName}", product, "target-connection:create", connection);

    private async Task TestConnectionOkAsync(string product, int port)
    {
        var tested = await _agent.RunAsync(new TestTargetConnectionCommand(product, SiteName, "127.0.0.1", port));
        Assert.True(tested.Success, tested.Error);
        Assert.True(tested.Data!.Value.Deserialize<ConnectionTestResult>()!.Ok);
    }

    private Task<AgentCommandResult> DeployAsync(string product, int port, CertificateMaterial material, string thumbprint,
        IReadOnlyList<string>? adoptedSites = null) =>
        _agent.RunAsync(new DeployCertificateCommand(new TargetBinding("agent-1", product, SiteName, "127.0.0.1", port), material,
            new ExpectedCertificate("01", thumbprint), AdoptedSites: adoptedSites));
}
