using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Agent.Installers.Tomcat;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Security.Tests.Installers.Tomcat;

public sealed class TomcatInstallerTests
{
    private const string Password = "changeit";

    [Fact]
    public async Task Keystore_reads_in_keytool_as_the_tomcat_alias_with_its_chain()
    {
        using var rootKey = RSA.Create(2048);
        using var root = Issue("CN=Test Root", rootKey, null, null, ca: true);
        using var intermediateKey = RSA.Create(2048);
        using var intermediate = Issue("CN=Test Intermediate", intermediateKey, root, rootKey, ca: true);
        using var leafKey = RSA.Create(2048);
        using var leaf = Issue("CN=localhost", leafKey, intermediate, intermediateKey, ca: false);

        var file = Path.GetTempFileName();
        try
        {
            // The root is self-signed, so Armar leaves it out: the chain is leaf + intermediate.
            await File.WriteAllBytesAsync(file, TomcatKeystore.Armar(leaf.ExportCertificatePem(),
                leafKey.ExportPkcs8PrivateKeyPem(), intermediate.ExportCertificatePem() + root.ExportCertificatePem(),
                "tomcat", Password));
            var list = await RunAsync("keytool", "-list", "-v", "-keystore", file, "-storetype", "PKCS12", "-storepass", Password);

            Assert.Contains("Your keystore contains 1 entry", list);
            Assert.Contains("Alias name: tomcat", list);
            Assert.Contains("Entry type: PrivateKeyEntry", list);
            Assert.Contains("Certificate chain length: 2", list);
            Assert.Contains(Colons(leaf.GetCertHashString(HashAlgorithmName.SHA256)), list);
            Assert.Contains(Colons(intermediate.GetCertHashString(HashAlgorithmName.SHA256)), list);
        }
        finally
        {
            File.Delete(file);
        }
    }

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
        IConnectionTester tester = new TomcatTargetInstaller(new LocalTomcatKeystoreOpsFactory(),
            new TestVault { ["tomcat-conn:web"] = connection });

        var result = await tester.TestAsync(new ConnectionTestTarget("web", "", 0), CancellationToken.None);

        Assert.Equal((ok, expected), (result.Ok, result.Message));
    }

    [Fact]
    public async Task Local_deploy_changes_the_served_certificate_and_a_failed_verify_restores_the_backup()
    {
        var (certA, keyA) = SelfSigned();
        var (certB, keyB) = SelfSigned();
        var (certC, keyC) = SelfSigned();
        await using var tomcat = await TomcatLocal.StartAsync(TomcatKeystore.Armar(certA, keyA, "", "tomcat", Password), Password);
        var vault = new TestVault
        {
            ["tomcat-conn:web"] = JsonSerializer.Serialize(new
            {
                ExecutionMode = "Local", KeystorePath = tomcat.Keystore, KeystorePassword = Password, ReloadCommand = tomcat.ReloadCommand,
            }),
            ["key-b"] = keyB,
            ["key-c"] = keyC,
        };
        var installer = new TomcatTargetInstaller(new LocalTomcatKeystoreOpsFactory(), vault,
            TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(60));
        var binding = new TargetBinding("agent", "Tomcat", "web", "127.0.0.1", tomcat.Port);
        var ct = CancellationToken.None;

        var backup = await installer.BackupAsync(binding, ct);
        Assert.Equal(Thumbprint(certA), backup.PreviousThumbprint);
        await installer.InstallAsync(binding, new CertificateMaterial(certB, "", "key-b"), new HashSet<string>(), ct);
        await installer.ReloadAsync(binding, ct);
        Assert.True((await installer.VerifyAsync(binding, new ExpectedCertificate("", Thumbprint(certB)), ct)).Success);
        Assert.Equal(Thumbprint(certB), await tomcat.ServedThumbprintAsync());

        // Next renewal: C is installed, but the control plane expected another certificate.
        var keystoreB = await File.ReadAllBytesAsync(tomcat.Keystore);
        backup = await installer.BackupAsync(binding, ct);
        await installer.InstallAsync(binding, new CertificateMaterial(certC, "", "key-c"), new HashSet<string>(), ct);
        await installer.ReloadAsync(binding, ct);
        var verify = await installer.VerifyAsync(binding, new ExpectedCertificate("", Thumbprint(certA)), ct);
        Assert.Equal((false, Thumbprint(certC)), (verify.Success, verify.ServedThumbprint));
        await installer.RollbackAsync(binding, backup, ct);

        Assert.Equal(keystoreB, await File.ReadAllBytesAsync(tomcat.Keystore));
        Assert.Equal(Thumbprint(certB), await tomcat.ServedThumbprintAsync());
    }

    private sealed class TestVault : Dictionary<string, string>, IPluginVault, ISecretLease
    {
        public ISecretLease Lease => this;
        public Task<string> ReadAsync(string key, CancellationToken ct) => Task.FromResult(this[key]);
    }

    private static (string Certificate, string Key) SelfSigned()
    {
        using var key = RSA.Create(2048);
        using var cert = Issue("CN=localhost", key, null, null, ca: false);
        return (cert.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
    }

    private static X509Certificate2 Issue(string subject, RSA key, X509Certificate2? issuer, RSA? issuerKey, bool ca)
    {
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(ca, false, 0, true));
        var from = DateTimeOffset.UtcNow.AddMinutes(-5);
        if (issuer is null) return request.CreateSelfSigned(from, from.AddDays(30));
        var serial = RandomNumberGenerator.GetBytes(16);
        return request.Create(issuer.SubjectName, X509SignatureGenerator.CreateForRSA(issuerKey!, RSASignaturePadding.Pkcs1),
            from, from.AddDays(30), serial);
    }

    private static string Thumbprint(string pem) =>
        X509Certificate2.CreateFromPem(pem).GetCertHashString(HashAlgorithmName.SHA256);

    private static string Colons(string hex) => string.Join(':', hex.Chunk(2).Select(c => new string(c)));

    private static async Task<string> RunAsync(string file, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.True(process.ExitCode == 0, output + await process.StandardError.ReadToEndAsync());
        return output;
    }
}
