/*
 * Both tests start a gateway in-process, enroll an agent into a fresh vault and configuration
 * under a per-test temporary root, then run the agent service and watch its effects through the
 * gateway's GatewayCommands and GatewayState services and through the agent's vault. The first
 * test lets the gateway drive a command file to completion and checks the results in order. The
 * second pushes lines one at a time and checks the error code in each answer. Enrollment runs
 * first because it fills the vault and configuration file that the service is then started with.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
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
    /// <summary>
    /// Each test instance gets its own directory, so vault, configuration and gateway files never
    /// mix between tests; Dispose deletes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "clm-agent-service-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    private string VaultDirectory => Path.Combine(_root, "vault");

    private string Configuration => Path.Combine(_root, "agent.json");

    private ISecretStore Vault => AgentSecretStoreFactory.Create(VaultDirectory);

    [Fact]
    public async Task The_service_runs_the_gateway_command_file_and_the_vault_and_gateway_show_each_effect()
    {
        await using var gateway = await ServiceUnderTest.StartGatewayAsync(Path.Combine(_root, "gateway"), "--commands", ServiceUnderTest.Example("service.jsonl"));
        var agentId = await ServiceUnderTest.EnrollAsync(gateway, VaultDirectory, Configuration);
        // The identity just after enrollment, kept so the test can show that adoption later
        // replaced its key.
        using var enrolledIdentity = await new AgentIdentityStore(Vault).LoadRequiredAsync(default);
        var commands = gateway.App.Services.GetRequiredService<GatewayCommands>();
        var state = gateway.App.Services.GetRequiredService<GatewayState>();

        string adoptedKeyId;
        await using (await ServiceUnderTest.StartAsync(Configuration))
        {
            // Waits up to 90 seconds for the gateway to finish the command file; on timeout
            // WaitAsync throws TimeoutException and the test fails.
            await commands.Completed.WaitAsync(TimeSpan.FromSeconds(90));
            using var current = await new AgentIdentityStore(Vault).LoadRequiredAsync(default);
            adoptedKeyId = AgentIdentityStore.KeyIdOf(current);
            // The agent reconnects with the adopted identity, and the gateway takes it on that connection.
            await ServiceUnderTest.WaitUntilAsync(() => state.Agent(agentId).IdentityKeyId == adoptedKeyId);
        }

        var results = commands.Results;
        // Results are checked in command-file order, and the indices below rely on it: 1 is
        // generateCsr and 5 is proposeIdentityKey.
        Assert.Equal(["ping", "generateCsr", "storeConn", "forgetConn", "forgetPendingKey", "proposeIdentityKey", "adoptIdentityKey"],
            results.Select(r => r.Type));
        Assert.All(results, r => Assert.True(r.Verified && r.Result!.Success, $"{r.Type}: {r.Result?.Error}"));
        // generateCsr returned a vault reference to its private key; after forgetPendingKey,
        // resolving that reference must throw, and after forgetConn so must the connection secret.
        var keyRef = (string)JsonNode.Parse(results[1].Result!.Data!.Value.GetRawText())!["PrivateKeyLocationRef"]!;
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Vault.ResolveAsync(keyRef, default));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Vault.ResolveAsync("generic-conn:site1", default));
        // Adoption must change the key id, and the adopted key must be the one in the certificate
        // from the proposal.
        Assert.NotEqual(AgentIdentityStore.KeyIdOf(enrolledIdentity), adoptedKeyId);
        var proposal = results[5].Result!.Data!.Value.Deserialize<IdentityKeyProposal>()!;
        using var proposed = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(Convert.FromBase64String(proposal.CertificateDerBase64));
        Assert.Equal(AgentIdentityStore.KeyIdOf(proposed), adoptedKeyId);
    }

    [Fact]
    public async Task Pushed_commands_with_a_bad_signature_an_expired_one_or_a_replayed_sequence_are_refused_with_the_processor_codes()
    {
        await using var gateway = await ServiceUnderTest.StartGatewayAsync(Path.Combine(_root, "gateway"));
        var agentId = await ServiceUnderTest.EnrollAsync(gateway, VaultDirectory, Configuration);
        var commands = gateway.App.Services.GetRequiredService<GatewayCommands>();
        var state = gateway.App.Services.GetRequiredService<GatewayState>();
        // Blank lines and lines starting with '#' are skipped; the rest are pushed in file order.
        var lines = File.ReadLines(ServiceUnderTest.Example("refusals.jsonl")).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();

        var answers = new List<GatewayCommands.PrintedResult>();
        await using (await ServiceUnderTest.StartAsync(Configuration))
        {
            // Pushing starts only once the gateway holds the agent's result signing key, so every
            // answer can be verified.
            await ServiceUnderTest.WaitUntilAsync(() => state.Agent(agentId).ResultSigningKey is not null);
            foreach (var line in lines) answers.Add(await commands.PushAsync(line));
        }

        Assert.All(answers, a => Assert.True(a.Verified));
        // One expected code per pushed line; null means the command succeeded.
        Assert.Equal([null, "COMMAND_SEQUENCE_REPLAYED", null, "COMMAND_SEQUENCE_REPLAYED", "COMMAND_SIGNATURE_INVALID", "COMMAND_EXPIRED"],
            answers.Select(a => a.Result!.Error));
    }
}
