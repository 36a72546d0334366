using System.Net.Http.Headers;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Devices;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Hosting;

/// <summary>
/// DigitalOcean through the agent against stubs/Devices' DigitalOcean, reached by the name the client has in its
/// code: a hosts-file line maps api.digitalocean.com to 127.0.0.1 (added here when missing, root, as CI runs), the
/// stand-in listens on 127.0.0.1:443, and its test CA is in the file SSL_CERT_FILE names for this process
/// (Security.Tests.runsettings).
/// </summary>
public sealed class DigitalOceanTests : IAsyncLifetime
{
    private const string Token = "dop_v1_test_token";
    private const string HostsLine = "127.0.0.1 " + DigitalOceanDevice.ApiHost;
    private readonly int _lbPort = LoopbackPort.Free();
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("digitalocean-tests-");
    private RunningDevice _device = null!;
    private bool _hostsLineAdded;

    private DigitalOceanDevice DigitalOcean => (DigitalOceanDevice)_device.Device;

    public async Task InitializeAsync()
    {
        var caFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE")
            ?? throw new InvalidOperationException("SSL_CERT_FILE is not set: run the tests with Security.Tests.runsettings (dotnet test does).");
        _device = await DevicesProgram.StartAsync(["digitalocean", "--port", "443", "--token", Token,
            "--lb-port", _lbPort.ToString(), "--ca-file", caFile]);
        if (!File.ReadLines("/etc/hosts").Any(l => l.Split('#')[0].Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
                is ["127.0.0.1", .. var names] && names.Contains(DigitalOceanDevice.ApiHost)))
        {
            var hosts = File.ReadAllText("/etc/hosts");
            File.AppendAllText("/etc/hosts", (hosts.EndsWith('\n') || hosts.Length == 0 ? "" : "\n") + HostsLine + "\n");
            _hostsLineAdded = true;
        }
        try
        {
            await WaitUntilTheApiIsTrustedAsync();
        }
        catch
        {
            // A class whose start failed may not be disposed: the hosts line goes now.
            await DisposeAsync();
            throw;
        }
    }

    public async Task DisposeAsync()
    {
        if (_hostsLineAdded)
            File.WriteAllLines("/etc/hosts", File.ReadAllLines("/etc/hosts").Where(l => l.Trim() != HostsLine));
        _hostsLineAdded = false;
        await _device.DisposeAsync();
        _agent.Dispose();
    }

    /// <summary>The process reads the trusted CAs again when SSL_CERT_FILE's file changes, at most every 5 s.</summary>
    private static async Task WaitUntilTheApiIsTrustedAsync()
    {
        for (var attempt = 0; ; attempt++)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            try
            {
                (await http.GetAsync($"https://{DigitalOceanDevice.ApiHost}/v2/certificates?per_page=1")).EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException) when (attempt < 30)
            {
                await Task.Delay(500);
            }
        }
    }

    private Task StoreAsync(string token) => _agent.StoreConnectionAsync("digitalocean-conn:site1", "DigitalOcean", "target-connection:create",
        new { ApiToken = token });

    [Fact]
    public async Task TestConn_refuses_a_wrong_token_and_deploy_uploads_the_certificate_and_keeps_its_id()
    {
        await StoreAsync("dop_v1_wrong");
        var refused = await _agent.RunAsync(new TestTargetConnectionCommand("DigitalOcean", "site1", "127.0.0.1", _lbPort));
        Assert.False(refused.Success);
        Assert.Contains("401", refused.Error);

        await StoreAsync(Token);
        var test = await _agent.RunAsync(new TestTargetConnectionCommand("DigitalOcean", "site1", "127.0.0.1", _lbPort));
        Assert.True(test.Success, test.Error);
        Assert.True(test.Data!.Value.Deserialize<ConnectionTestResult>()!.Ok);

        var binding = new TargetBinding("agent-1", "DigitalOcean", "site1", "127.0.0.1", _lbPort);
        var listener = await LoopbackPort.ServedAsync(_lbPort);
        string? previousId = null;
        foreach (var deploy in new[] { 1, 2 })
        {
            var (material, thumbprint) = await _agent.IssueAsync();
            var result = await _agent.RunAsync(new DeployCertificateCommand(binding, material, new ExpectedCertificate("0" + deploy, thumbprint)));

            // Uploaded under the installer's name, its id kept for the site.
            var uploaded = Assert.Single(DigitalOcean.Certificates, c => c.Sha256 == thumbprint);
            Assert.Equal("site1-" + thumbprint[..12], uploaded.Name);
            // Binding the listener is another step: it still serves its own certificate, the verify says so and the
            // rollback puts the previous id back (the first deploy had none, so its id stays).
            Assert.False(result.Success);
            Assert.Equal([("Backup", true), ("Install", true), ("Reload", true), ("Verify", false), ("Rollback", true)],
                result.Steps.Select(s => (s.StepName, s.Success)));
            Assert.Equal(listener, await LoopbackPort.ServedAsync(_lbPort));
            Assert.Equal(previousId ?? uploaded.Id, await _agent.Vault.ResolveAsync("digitalocean-cert-id:site1", default));
            previousId ??= uploaded.Id;
        }
    }
}
