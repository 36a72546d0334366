using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Agent.Installers.Tomcat;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Security.Tests.Agent;
using Security.Tests.Installers.FileReload;

namespace Security.Tests.Installers.Tomcat;

/// <summary>
/// The Tomcat target through <c>AddAgent</c> and its dispatcher (storeConn of <c>tomcat-conn:site1</c>, generateCsr
/// signed by a test CA with an intermediate, deploy, testConn) against a real Tomcat 10 on loopback: run locally,
/// reached over a local sshd, and in a container of the docker stand-in.
/// </summary>
public sealed class TomcatInstallerTests : IDisposable
{
    /// <summary>
    /// Protects Tomcat's initial keystore and goes into every stored connection as
    /// KeystorePassword; keytool opens the deployed keystore with it, so the agent must write the
    /// keystore under the same password.
    /// </summary>
    private const string Password = "changeit";

    /// <summary>
    /// The intermediate CA is what makes the deployed chain two certificates long.
    /// </summary>
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("tomcat-agent-", intermediateCa: true);

    public void Dispose() => _agent.Dispose();

    // Every refusal happens before any session opens, so the local factory is enough.
    [Theory]
    [InlineData("""{"ExecutionMode":"WinRm","Container":"tomcat","KeystorePath":"C:\\tomcat\\orbit.p12","ReloadCommand":"Restart-Service Tomcat9"}""", "winrm-not-supported-here")]
    [InlineData("""{"ExecutionMode":"WinRm","ReloadCommand":"Restart-Service Tomcat9"}""", "winrm-connection-incomplete")]
    [InlineData("""{"ExecutionMode":"WinRm","KeystorePath":"/etc/orbit/keystores/web.p12","ReloadCommand":"Restart-Service Tomcat9"}""", "windows-path-not-valid")]
    [InlineData("""{"ExecutionMode":"WinRm","KeystorePath":"C:\\tomcat\\orbit.p12","ReloadCommand":" SYSTEMCTL restart tomcat10 "}""", "winrm-connection-incomplete")]
    [InlineData("""{"ExecutionMode":"Local","KeystorePath":"C:\\tomcat\\orbit.p12"}""", "site-location-not-valid")]
    [InlineData("""{"ExecutionMode":"Telnet"}""", "no-connection-record")]
    // The WinRM checks leave an SSH target alone: it gets as far as its session.
    [InlineData("""{"ExecutionMode":"Ssh","ManagementHost":"host","SshUsername":"u","KeystorePath":"/etc/orbit/keystores/web.p12","ReloadCommand":"systemctl restart tomcat10"}""", "session-ok-no-site", true)]
    public async Task Connection_checks_refuse_what_the_mode_cannot_do(string connection, string expected, bool ok = false)
    {
        // The vault's record name tomcat-conn:web matches the target name "web" passed to
        // TestAsync.
        IConnectionTester tester = new TomcatTargetInstaller(new LocalTomcatKeystoreOpsFactory(),
            new TestVault { ["tomcat-conn:web"] = connection });

        // Host "" and port 0: refusals come from the record alone, before any endpoint is used.
        var result = await tester.TestAsync(new ConnectionTestTarget("web", "", 0), CancellationToken.None);

        // ok defaults to false, so only the Ssh row expects Ok; comparing the pair shows both
        // values when a row fails.
        Assert.Equal((ok, expected), (result.Ok, result.Message));
    }

    [Fact]
    public async Task Local_deploy_writes_the_keystore_Tomcat_serves_it_and_a_failed_verify_restores_the_backup()
    {
        // await using stops Tomcat and deletes its base directory even when an assertion fails.
        await using var tomcat = await StartTomcatAsync();
        // ReloadCommand is TomcatLocal's script line that stops and starts this Tomcat.
        await StoreAsync(new { ExecutionMode = "Local", KeystorePath = tomcat.Keystore, KeystorePassword = Password, tomcat.ReloadCommand });
        var binding = Binding(tomcat);

        var (first, firstThumbprint) = await _agent.IssueAsync();
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(binding, first, new ExpectedCertificate("01", firstThumbprint)));
        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(new[] { "Backup", "Install", "Reload", "Verify", "DiscardCheckpoint" }, deployed.Steps.Select(s => s.StepName));
        Assert.Equal(firstThumbprint, await tomcat.ServedThumbprintAsync());
        // After DiscardCheckpoint no .clmbak copy may remain beside the keystore.
        Assert.False(File.Exists(tomcat.Keystore + ".clmbak"));
        // The root is self-signed, so the keystore's chain is the leaf and the intermediate.
        var list = await RunAsync("keytool", "-list", "-v", "-keystore", tomcat.Keystore, "-storetype", "PKCS12", "-storepass", Password);
        Assert.Contains("Your keystore contains 1 entry", list);
        Assert.Contains("Alias name: tomcat", list);
        Assert.Contains("Entry type: PrivateKeyEntry", list);
        Assert.Contains("Certificate chain length: 2", list);
        // Colons turns the hex thumbprint into keytool's colon-separated form.
        Assert.Contains(Colons(firstThumbprint), list);
        // _agent.Ca's SHA-256 fingerprint must also appear in the listing, as the chain's second
        // certificate.
        Assert.Contains(Colons(_agent.Ca.Certificate.GetCertHashString(HashAlgorithmName.SHA256)), list);

        // Next renewal: Tomcat serves the new certificate, but the control plane expected another one.
        var keystore = await File.ReadAllBytesAsync(tomcat.Keystore);
        var (second, _) = await _agent.IssueAsync();
        // A random 32-byte thumbprint, so Verify fails after the new keystore has been installed
        // and reloaded.
        var failed = await _agent.RunAsync(new DeployCertificateCommand(binding, second,
            new ExpectedCertificate("02", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)))));
        Assert.False(failed.Success);
        Assert.Equal(new[] { ("Backup", true), ("Install", true), ("Reload", true), ("Verify", false), ("Rollback", true) },
            failed.Steps.Select(s => (s.StepName, s.Success)));
        // Rollback restores the backed-up file exactly, and after it Tomcat serves the first
        // certificate again.
        Assert.Equal(keystore, await File.ReadAllBytesAsync(tomcat.Keystore));
        Assert.Equal(firstThumbprint, await tomcat.ServedThumbprintAsync());
    }

    [Fact]
    public async Task Ssh_deploy_writes_the_keystore_through_the_pinned_session()
    {
        // sshd starts first and is disposed last, after Tomcat.
        await using var sshd = await LocalSshd.StartAsync();
        await using var tomcat = await StartTomcatAsync();
        // Fingerprint and private key come from the running sshd, so the session is pinned to its
        // host key; ManagementPort goes in as a string.
        await StoreAsync(new
        {
            ExecutionMode = "Ssh", ManagementHost = "127.0.0.1", ManagementPort = sshd.Port.ToString(), SshUsername = LocalSshd.User,
            SshPrivateKeyPem = sshd.PrivateKeyPem, SshHostKeyFingerprint = sshd.HostKeyFingerprint,
            KeystorePath = tomcat.Keystore, KeystorePassword = Password, tomcat.ReloadCommand,
        });

        var (material, thumbprint) = await _agent.IssueAsync();
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding(tomcat), material, new ExpectedCertificate("01", thumbprint)));

        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(thumbprint, await tomcat.ServedThumbprintAsync());
        // The keystore travelled through the session's staging area, in the sshd's HOME.
        Assert.True(Directory.Exists(Path.Combine(sshd.Home, ".orbit-staging")));
    }

    [Fact]
    public async Task Container_deploy_copies_the_keystore_into_the_mount_and_restarts_the_container()
    {
        await using var tomcat = await StartTomcatAsync(container: true);
        // In a container the reload is docker restart: the connection's command is not run.
        await StoreAsync(new { Container = tomcat.Container, KeystorePath = tomcat.Keystore, KeystorePassword = Password, ReloadCommand = "false" });

        var (material, thumbprint) = await _agent.IssueAsync();
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding(tomcat), material, new ExpectedCertificate("01", thumbprint)));

        Assert.True(deployed.Success, deployed.Error);
        Assert.Equal(thumbprint, await tomcat.ServedThumbprintAsync());
        // keytool reads KeystoreOnHost, the mount's source, to show the copy reached the host-side
        // file.
        Assert.Contains(Colons(thumbprint), await RunAsync("keytool", "-list", "-v", "-keystore", tomcat.KeystoreOnHost, "-storepass", Password));
    }

    // Only in a container does the agent check the keystore's directory before a deploy: it has to be
    // mounted from the host.
    [Fact]
    public async Task TestConn_answers_ok_for_the_keystore_and_the_installer_token_for_a_directory_not_there()
    {
        await using var tomcat = await StartTomcatAsync(container: true);
        // Built once and run twice, against the first record and then the updated one.
        var command = new TestTargetConnectionCommand("Tomcat", "site1", "127.0.0.1", tomcat.Port);

        await StoreAsync(new { Container = tomcat.Container, KeystorePath = tomcat.Keystore, KeystorePassword = Password, ReloadCommand = "false" });
        var ok = await _agent.RunAsync(command);
        Assert.True(ok.Success, ok.Error);
        Assert.Equal((true, "local-config-and-endpoint-ok"), Answer(ok));

        // Base/missing is never created by StartTomcatAsync, so this keystore directory is neither
        // present nor mounted.
        var missing = Path.Combine(tomcat.Base, "missing", "orbit.p12");
        // The second store uses the update purpose, since the record already exists.
        await StoreAsync(new { Container = tomcat.Container, KeystorePath = missing, KeystorePassword = Password, ReloadCommand = "false" }, "target-connection:update");
        var refused = await _agent.RunAsync(command);
        Assert.Equal((false, "docker-path-not-mounted"), Answer(refused));
        // The refusal token is carried both in Data's message and in Error.
        Assert.Equal("docker-path-not-mounted", refused.Error);
    }

    private static (bool, string) Answer(AgentCommandResult result)
    {
        // Throws when the result carries no Data, so every command passed to Answer must return a
        // ConnectionTestResult.
        var answer = result.Data!.Value.Deserialize<ConnectionTestResult>()!;
        return (answer.Ok, answer.Message);
    }

    /// <summary>Tomcat serving a self-signed certificate of its own, as before Orbit.</summary>
    private static Task<TomcatLocal> StartTomcatAsync(bool container = false)
    {
        // A CN=localhost certificate from outside the agent's CA, so the first deploy visibly
        // changes what Tomcat serves.
        var own = TestCertificates.Issue("CN=localhost");
        return TomcatLocal.StartAsync(TomcatKeystore.Armar(own.Pem, own.KeyPem, "", "tomcat", Password), Password,
            container ? "tomcat-" + Guid.NewGuid().ToString("N")[..12] : null);
    }

    private Task StoreAsync(object connection, string purpose = "target-connection:create") =>
        _agent.StoreConnectionAsync("tomcat-conn:site1", "Tomcat", purpose, connection);

    /// <summary>
    /// The target name site1 matches the tomcat-conn:site1 record that StoreAsync writes.
    /// </summary>
    private static TargetBinding Binding(TomcatLocal tomcat) => new("agent-1", "Tomcat", "site1", "127.0.0.1", tomcat.Port);

    /// <summary>
    /// Splits into pairs and joins them, so "A1B2C3" becomes "A1:B2:C3".
    /// </summary>
    private static string Colons(string hex) => string.Join(':', hex.Chunk(2).Select(c => new string(c)));

    private static async Task<string> RunAsync(string file, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is read to the end before waiting for exit; standard error is read only
        // for the failure message.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        // A non-zero exit fails the test with both outputs as the message.
        Assert.True(process.ExitCode == 0, output + await process.StandardError.ReadToEndAsync());
        return output;
    }
}
