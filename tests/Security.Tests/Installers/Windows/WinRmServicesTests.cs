/*
 * Each test seeds and starts a WinRM host through StartAsync, with one service serving the old
 * certificate on the test's free port, and stores a WinRM connection for the product in the agent.
 * The connection test runs TestTargetConnectionCommand and looks for a product-specific marker in
 * the result's data. The deploy test issues new material and deploys it. It then checks the
 * thumbprint served on the port and the certificate read back from the host's files, and that no
 * .clmbak file is left. The agent directory, old certificate and port are fields, so each test
 * instance gets its own and disposes them.
 */
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using Security.Tests.Agent;
using WinRm;

namespace Security.Tests.Installers.Windows;

/// <summary>
/// Tomcat's and FileReload's (Apache) WinRM modes through <c>AddAgent</c> and its dispatcher against the stubs/WinRm
/// host: the keystore or the PEM files written on the host, the service restarted by the connection's command, and
/// the new certificate served on the service's port.
/// </summary>
public sealed class WinRmServicesTests : IDisposable
{
    /// <summary>
    /// WindowsHost.StartAsync maps these host paths under host/files by drive letter, so
    /// C:\tomcat\conf\orbit.p12 becomes host/files/C/tomcat/conf/orbit.p12.
    /// </summary>
    private const string Keystore = @"C:\tomcat\conf\orbit.p12";
    private const string CertFile = @"C:\Apache24\conf\ssl\site.crt";
    private const string KeyFile = @"C:\Apache24\conf\ssl\site.key";

    /// <summary>
    /// The host's state directory is placed under this directory as "host", which is where the
    /// deploy test looks for leftover files.
    /// </summary>
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("services-winrm-");
    /// <summary>
    /// The key is created exportable, so StartAsync can export it as a PFX keystore or as a PKCS#8
    /// PEM.
    /// </summary>
    private readonly X509Certificate2 _old = WindowsHost.OldCertificate("old.example.test");
    /// <summary>
    /// Nothing listens on this port when the test starts. The same number is the service's TLS port
    /// in the host state and the port in every command.
    /// </summary>
    private readonly int _port = LoopbackPort.Free();

    public void Dispose()
    {
        _agent.Dispose();
        _old.Dispose();
    }

    [Theory]
    [InlineData("Tomcat", "local-config-and-endpoint-ok")]
    [InlineData("Apache", "session-and-endpoint-ok")]
    public async Task TestConn_over_winrm_checks_the_place_the_commands_and_the_endpoint(string product, string expected)
    {
        await using var host = await StartAsync(product);

        var tested = await _agent.RunAsync(new TestTargetConnectionCommand(product, "site1", "localhost", _port));

        Assert.True(tested.Success, tested.Error);
        // The marker differs by product: Tomcat reports "local-config-and-endpoint-ok", Apache
        // "session-and-endpoint-ok".
        Assert.Contains(expected, tested.Data!.Value.GetRawText());
    }

    [Theory]
    [InlineData("Tomcat")]
    [InlineData("Apache")]
    public async Task Deploy_over_winrm_writes_the_files_restarts_the_service_and_it_serves_the_new_certificate(string product)
    {
        await using var host = await StartAsync(product);
        var (material, thumbprint) = await _agent.IssueAsync();

        var deployed = await _agent.RunAsync(new DeployCertificateCommand(
            new TargetBinding("agent-1", product, "site1", "localhost", _port), material, new ExpectedCertificate("01", thumbprint)));

        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(thumbprint, await WindowsHost.ServedAsync("localhost", _port));
        // Single() also asserts that the host state holds exactly one service. Tls is set for both
        // products in StartAsync.
        var tls = host.Host.Estado.Servicios.Single().Tls!;
        // Reads the certificate from the files as the host now holds them: the keystore for
        // Tomcat, the PEM pair for Apache.
        using var written = host.Host.CertificadoDeLosArchivos(tls);
        Assert.Equal(thumbprint, WindowsHost.Sha256(written));
        // No *.clmbak file may remain at any depth under the host's files.
        Assert.Empty(Directory.GetFiles(Path.Combine(_agent.Directory, "host", "files"), "*.clmbak", SearchOption.AllDirectories));
    }

    /// <summary>The host with the product's service serving the old certificate on the test's port, and its connection stored.</summary>
    private async Task<RunningWinRm> StartAsync(string product)
    {
        // Any product other than "Tomcat" gets the Apache setup.
        var tomcat = product == "Tomcat";
        var state = new EstadoDelHost
        {
            ComputerName = "WEB01",
            Servicios =
            [
                new ServicioDelHost
                {
                    Name = tomcat ? "Tomcat9" : "Apache2.4",
                    Tls = tomcat
                        ? new TlsDelServicio { Port = _port, Keystore = Keystore, KeystorePassword = "changeit" }
                        : new TlsDelServicio { Port = _port, CertificateFile = CertFile, KeyFile = KeyFile },
                },
            ],
        };
        // The Tomcat keystore is protected with the same password as the host state. Apache gets
        // an httpd.exe file under C:\Apache24, alongside the PEM certificate and key.
        var files = tomcat
            ? new Dictionary<string, byte[]> { [Keystore] = _old.Export(X509ContentType.Pfx, "changeit") }
            : new Dictionary<string, byte[]>
            {
                [@"C:\Apache24\bin\httpd.exe"] = [0x4d, 0x5a],
                [CertFile] = System.Text.Encoding.ASCII.GetBytes(_old.ExportCertificatePem()),
                [KeyFile] = System.Text.Encoding.ASCII.GetBytes(_old.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem()),
            };
        var host = await WindowsHost.StartAsync(Path.Combine(_agent.Directory, "host"), state, files);

        var (mhost, mport, user, password, pin) = WindowsHost.WinRm(host);
        // ReloadCommand restarts the service named in the host state (Tomcat9 or Apache2.4).
        object connection = tomcat
            ? new
            {
                ExecutionMode = "WinRm", KeystorePath = Keystore, KeystorePassword = "changeit", ReloadCommand = "Restart-Service Tomcat9",
                ManagementHost = mhost, ManagementPort = mport, WinRmUsername = user, WinRmPassword = password, WinRmCertificateThumbprint = pin,
            }
            : new
            {
                ExecutionMode = "WinRm", ApacheDirectory = @"C:\Apache24", CertPath = CertFile, KeyPath = KeyFile,
                ApacheService = "Apache2.4", ReloadCommand = "Restart-Service -Name 'Apache2.4'",
                ManagementHost = mhost, ManagementPort = mport, WinRmUsername = user, WinRmPassword = password, WinRmCertificateThumbprint = pin,
            };
        await _agent.StoreConnectionAsync(tomcat ? "tomcat-conn:site1" : "apache-conn:site1", product, "target-connection:create", connection);
        return host;
    }
}
