using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Enrollment;
using Agent.Security;
using Agent.Services;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using Gateway;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests.Agent;

/// <summary>
/// clm-agent's service mode (<see cref="AgentService.RunAsync"/>, as Program runs it) against stubs/Gateway started
/// in-process, with the command files of stubs/Gateway/examples that the README runs. In the CLI tests' collection:
/// the stand-in writes to the console, which those tests swap.
/// </summary>
[Collection(nameof(AgentCommandLineTests))]
public sealed class AgentServiceTests : IDisposable
{
    private const string Token = "token-de-prueba";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "clm-agent-service-" + Guid.NewGuid().ToString("N"));

    public AgentServiceTests()
    {
        // The "os" custodian on Linux is systemd-creds with a host key; a test key keeps the host's own untouched.
        Environment.SetEnvironmentVariable("SYSTEMD_CREDENTIAL_SECRET", Path.Combine(Path.GetTempPath(), "orbit-vault-test.credential.secret"));
    }

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    private string VaultDirectory => Path.Combine(_root, "vault");

    private ISecretStore Vault => AgentSecretStoreFactory.Create(VaultDirectory);

    [Fact]
    public async Task The_service_runs_the_gateway_command_file_and_the_vault_and_gateway_show_each_effect()
    {
        await using var gateway = await StartGatewayAsync("--commands", Example("service.jsonl"));
        var (configuration, agentId) = await EnrollAsync(gateway);
        using var enrolledIdentity = await new AgentIdentityStore(Vault).LoadRequiredAsync(default);
        var commands = gateway.App.Services.GetRequiredService<GatewayCommands>();
        var state = gateway.App.Services.GetRequiredService<GatewayState>();

        string adoptedKeyId;
        await using (await ServiceAsync(configuration))
        {
            await commands.Completed.WaitAsync(TimeSpan.FromSeconds(90));
            using var current = await new AgentIdentityStore(Vault).LoadRequiredAsync(default);
            adoptedKeyId = AgentIdentityStore.KeyIdOf(current);
            // The agent reconnects with the adopted identity, and the gateway takes it on that connection.
            await WaitUntilAsync(() => state.Agent(agentId).IdentityKeyId == adoptedKeyId);
        }

        var results = commands.Results;
        Assert.Equal(["ping", "generateCsr", "storeConn", "forgetConn", "forgetPendingKey", "proposeIdentityKey", "adoptIdentityKey"],
            results.Select(r => r.Type));
        Assert.All(results, r => Assert.True(r.Verified && r.Result!.Success, $"{r.Type}: {r.Result?.Error}"));
        var keyRef = (string)JsonNode.Parse(results[1].Result!.Data!.Value.GetRawText())!["PrivateKeyLocationRef"]!;
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Vault.ResolveAsync(keyRef, default));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Vault.ResolveAsync("generic-conn:site1", default));
        Assert.NotEqual(AgentIdentityStore.KeyIdOf(enrolledIdentity), adoptedKeyId);
        var proposal = results[5].Result!.Data!.Value.Deserialize<IdentityKeyProposal>()!;
        using var proposed = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(Convert.FromBase64String(proposal.CertificateDerBase64));
        Assert.Equal(AgentIdentityStore.KeyIdOf(proposed), adoptedKeyId);
    }

    [Fact]
    public async Task Pushed_commands_with_a_bad_signature_an_expired_one_or_a_replayed_sequence_are_refused_with_the_processor_codes()
    {
        await using var gateway = await StartGatewayAsync();
        var (configuration, agentId) = await EnrollAsync(gateway);
        var commands = gateway.App.Services.GetRequiredService<GatewayCommands>();
        var state = gateway.App.Services.GetRequiredService<GatewayState>();
        var lines = File.ReadLines(Example("refusals.jsonl")).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();

        var answers = new List<GatewayCommands.PrintedResult>();
        await using (await ServiceAsync(configuration))
        {
            await WaitUntilAsync(() => state.Agent(agentId).ResultSigningKey is not null);
            foreach (var line in lines) answers.Add(await commands.PushAsync(line));
        }

        Assert.All(answers, a => Assert.True(a.Verified));
        Assert.Equal([null, "COMMAND_SEQUENCE_REPLAYED", "COMMAND_SIGNATURE_INVALID", "COMMAND_EXPIRED"],
            answers.Select(a => a.Result!.Error));
    }

    private Task<RunningGateway> StartGatewayAsync(params string[] more) =>
        GatewayProgram.StartAsync(["--token", Token, "--state-dir", Path.Combine(_root, "gateway"), .. more]);

    /// <summary>Enrolls as <c>clm-agent enroll</c> does, then shortens the queue's poll in the runtime configuration it wrote.</summary>
    private async Task<(string Configuration, Guid AgentId)> EnrollAsync(RunningGateway gateway)
    {
        var configuration = Path.Combine(_root, "agent.json");
        var vault = Vault;
        var agentId = await new AgentEnrollmentCoordinator(new AgentIdentityStore(vault), new SignalRAgentEnrollmentClient(),
                new AgentCommandSigningKeyPin(vault))
            .EnrollAsync(new AgentEnrollmentRequest(gateway.HubUrl, "agent-1", Token, VaultDirectory, configuration, true), default);
        var json = JsonNode.Parse(await File.ReadAllTextAsync(configuration))!;
        json["Agent"]!["OfflineQueue"] = new JsonObject { ["PollSeconds"] = 1 };
        await File.WriteAllTextAsync(configuration, json.ToJsonString());
        return (configuration, agentId);
    }

    /// <summary>The service as Program runs it; disposing stops it and waits for it to end.</summary>
    private static async Task<IAsyncDisposable> ServiceAsync(string configuration)
    {
        var stop = new CancellationTokenSource();
        var running = AgentService.RunAsync(["--runtime-config", configuration], stop.Token);
        await Task.WhenAny(running, Task.Delay(500));
        if (running.IsFaulted) await running;
        return new Stopper(stop, running);
    }

    private sealed class Stopper(CancellationTokenSource stop, Task running) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await stop.CancelAsync();
            await running.WaitAsync(TimeSpan.FromSeconds(30));
            stop.Dispose();
        }
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 100)
        {
            if (waited > 30_000) throw new TimeoutException("La condición no se cumplió en 30 s.");
            await Task.Delay(100);
        }
    }

    private static string Example(string name)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var file = Path.Combine(dir.FullName, "stubs", "Gateway", "examples", name);
            if (File.Exists(file)) return file;
        }
        throw new FileNotFoundException("stubs/Gateway/examples/" + name + " not found above " + AppContext.BaseDirectory);
    }
}
