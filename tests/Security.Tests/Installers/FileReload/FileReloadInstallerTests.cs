/*
 * Runs FileReloadTargetInstaller in local mode on files under a per-test temporary directory, with
 * the connection settings and key PEM served from a TestVault. The HAProxy test calls backup,
 * install and rollback in that order, so the backup records the state before anything is written
 * and rollback can remove only the bundle that install created. The Nginx test checks that
 * validation runs the declared config-test command and reports its exit code.
 */
using System.Text.Json;
using Agent.Installers.FileReload;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Security.Tests.Installers.FileReload;

/// <summary>The installer in local mode on files under a temporary directory.</summary>
public sealed class FileReloadInstallerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, and Dispose deletes it with everything the
    /// installer wrote.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("filereload-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task HAProxy_canonical_rollback_removes_its_bundle_and_keeps_a_key_it_never_wrote()
    {
        var cert = TestCertificates.Issue("CN=shop.example.test");
        // The same certificate deployed by the Nginx target on this host left its key here.
        var nginxKey = Path.Combine(_dir, "private", "shop.example.test.key");
        Directory.CreateDirectory(Path.GetDirectoryName(nginxKey)!);
        await File.WriteAllTextAsync(nginxKey, "nginx's key");
        var vault = new TestVault
        {
            ["haproxy-conn:shop"] = JsonSerializer.Serialize(new
            {
                CertDirectory = Path.Combine(_dir, "certs"), KeyDirectory = Path.Combine(_dir, "private"),
                ConfigPath = Path.Combine(_dir, "haproxy.cfg"), ReloadCommand = "true",
            }),
            ["key-ref"] = cert.KeyPem,
        };
        var installer = new FileReloadTargetInstaller("HAProxy", new LocalFileReloadOpsFactory(), vault);
        var binding = new TargetBinding("agent", "HAProxy", "shop", "shop.example.test", 443);
        var material = new CertificateMaterial(cert.Pem, "", "key-ref");

        // Taken before install, while the bundle does not exist yet, so rollback deletes the
        // bundle rather than restoring one.
        var backup = await installer.BackupAsync(binding, material, CancellationToken.None);
        await installer.InstallAsync(binding, material, new HashSet<string>(), CancellationToken.None);
        var bundle = Path.Combine(_dir, "certs", "shop.example.test.pem");
        // The canonical HAProxy bundle carries the private key alongside the certificate, in
        // CertDirectory under the host's name.
        Assert.Contains("PRIVATE KEY", await File.ReadAllTextAsync(bundle));

        await installer.RollbackAsync(binding, backup, CancellationToken.None);

        Assert.False(File.Exists(bundle));
        Assert.Equal("nginx's key", await File.ReadAllTextAsync(nginxKey));
        Assert.True(await installer.IsRollbackStateRestoredAsync(binding, backup, CancellationToken.None));
    }

    [Fact]
    public async Task Explicit_paths_validate_a_certificate_that_has_no_name()
    {
        var certPath = Path.Combine(_dir, "site.pem");
        await File.WriteAllTextAsync(certPath, TestCertificates.Issue("CN=old.example.test").Pem);
        var vault = new TestVault
        {
            ["nginx-conn:site"] = JsonSerializer.Serialize(new
            {
                CertPath = certPath, KeyPath = Path.Combine(_dir, "site.key"), ReloadCommand = "true",
                ConfigTestCommand = $"test -s '{certPath}' && exit 3",
            }),
        };
        var installer = new FileReloadTargetInstaller("Nginx", new LocalFileReloadOpsFactory(), vault);
        // A subject with no CN, so no site name can be taken from the certificate; the explicit
        // paths must suffice.
        var nameless = new CertificateMaterial(TestCertificates.Issue("O=No Name").Pem, "", "key-ref");

        var check = await installer.ValidateConfigurationAsync(
            new TargetBinding("agent", "Nginx", "site", "site.example.test", 443), nameless, CancellationToken.None);

        // The declared command ran against the declared file.
        Assert.Equal(TargetConfigurationCheck.Failed("config-test-exit-3"), check);
    }
}
