/*
 * Runs the agent service against an in-process gateway and relay on loopback to test five things:
 * moving the transport to the Orbit relay and back, a failed relay trial, reconnect delays,
 * refused setTransport arguments, and recovery of a trial left on disk. Each instance has its own
 * root directory for the agent configuration, the vault, and the gateway and relay state. It also
 * has one gateway port that both the relay's --gateway and the gateway's --port use. Tests enroll
 * first, then run the service until the gateway's command file completes, then inspect results,
 * configuration and relay links.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Agent;
using Agent.Handlers;
using Agent.Security;
using Agent.Services;
using Agent.Transport;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;
using Gateway;
using Microsoft.Extensions.DependencyInjection;
using Orbit.Transport.Channels;
using Relay;

namespace Security.Tests.Agent;

/// <summary>
/// setTransport and the Orbit relay transport: the service (<see cref="AgentService.RunAsync"/>, as Program runs it)
/// against stubs/Gateway and stubs/Relay started in-process, with the command files of stubs/Gateway/examples that the
/// README runs (the relay's pin filled in as the README does). In the CLI tests' collection: the stand-ins write to the
/// console, which those tests swap.
/// </summary>
[Collection(nameof(AgentCommandLineTests))]
public sealed class RelayTransportTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "clm-agent-relay-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Chosen once, so the relay can be told where the gateway is before the gateway starts, and so
    /// both gateway runs in the first test share the port.
    /// </summary>
    private readonly int _gatewayPort = LoopbackPort.Free();

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    private string Configuration => Path.Combine(_root, "agent.json");

    private string VaultDirectory => Path.Combine(_root, "vault");

    [Fact]
    public async Task The_agent_moves_to_the_relay_answers_through_it_starts_through_it_and_moves_back()
    {
        await using var relay = await StartRelayAsync();
        var relayTarget = new AgentRelayTarget(relay.Url.AbsoluteUri, relay.PinSha256);
        string keyId;
        await using (var gateway = await StartGatewayAsync(Commands("relay.jsonl", relay.Url, relay.PinSha256)))
        {
            keyId = await EnrollAsync(gateway);
            // The service is disposed as soon as the gateway reports its commands completed, with
            // a 90-second limit on the wait.
            await using (await ServiceUnderTest.StartAsync(Configuration))
                await Commands(gateway).Completed.WaitAsync(TimeSpan.FromSeconds(90));

            var results = Commands(gateway).Results;
            // The ping and generateCsr that follow setTransport succeeding shows the agent still
            // answers after switching.
            Assert.Equal(["setTransport", "ping", "generateCsr"], results.Select(r => r.Type));
            Assert.All(results, r => Assert.True(r.Verified && r.Result!.Success, $"{r.Type}: {r.Result?.Error}"));
            Assert.Equal(new AgentTransportDescriptor(AgentTransportModes.OrbitRelay, AgentRelayList.Sha256([relayTarget])),
                results[0].Result!.Data!.Value.Deserialize<AgentTransportDescriptor>());
            var agent = ReadConfiguration();
            Assert.Equal(AgentTransportModes.OrbitRelay, agent.TransportMode);
            Assert.Equal(new[] { relayTarget }, agent.Relays);
            // No backup file left behind means the trial was settled and kept the new
            // configuration.
            Assert.False(File.Exists(RuntimeConfigurationTransportTrial.PreviousFileOf(Configuration)));
            // Registered once, with the agent's identity key, and every session of the hub connection went through it.
            var link = Assert.Single(relay.State.Links);
            Assert.Equal(keyId, link.KeyId);
            Assert.True(link.Sessions > 0);
        }

        // Started again with OrbitRelay in its configuration, the service connects through the relay from the start;
        // the gateway, on the same state, then sends it back to its direct connection.
        await using (var gateway = await StartGatewayAsync(ServiceUnderTest.Example("relay-back.jsonl")))
        {
            await using (await ServiceUnderTest.StartAsync(Configuration))
                await Commands(gateway).Completed.WaitAsync(TimeSpan.FromSeconds(90));

            var results = Commands(gateway).Results;
            Assert.All(results, r => Assert.True(r.Verified && r.Result!.Success, $"{r.Type}: {r.Result?.Error}"));
            Assert.Equal(AgentTransportDescriptor.DirectMtls, results[0].Result!.Data!.Value.Deserialize<AgentTransportDescriptor>());
            Assert.Equal(AgentTransportModes.DirectMtls, ReadConfiguration().TransportMode);
            // Two links with the same key id, one per service start: the second start connects
            // through the relay from its configuration alone.
            Assert.Equal(2, relay.State.Links.Count(l => l.KeyId == keyId));
            Assert.All(relay.State.Links, l => Assert.False(l.Connected));
        }
    }

    [Fact]
    public async Task A_relay_that_does_not_take_the_agent_rolls_the_trial_back_and_the_agent_keeps_its_transport()
    {
        await using var relay = await StartRelayAsync();
        // A random 32-byte hex pin, not the relay's, so the agent is expected never to register
        // there.
        var wrongPin = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        await using var gateway = await StartGatewayAsync(Commands("relay.jsonl", relay.Url, wrongPin));
        await EnrollAsync(gateway);
        var before = await File.ReadAllTextAsync(Configuration);
        await using (await ServiceUnderTest.StartAsync(Configuration))
            await Commands(gateway).Completed.WaitAsync(TimeSpan.FromSeconds(90));

        // setTransport was taken (its trial then failed); the ping and the CSR came over the direct connection.
        var results = Commands(gateway).Results;
        Assert.Equal(["setTransport", "ping", "generateCsr"], results.Select(r => r.Type));
        Assert.All(results, r => Assert.True(r.Verified && r.Result!.Success, $"{r.Type}: {r.Result?.Error}"));
        // The configuration file is byte-for-byte what it was before the run, so the rollback
        // restored it.
        Assert.Equal(before, await File.ReadAllTextAsync(Configuration));
        Assert.False(File.Exists(RuntimeConfigurationTransportTrial.PreviousFileOf(Configuration)));
        Assert.Empty(relay.State.Links);
    }

    [Fact]
    public async Task A_link_that_drops_soon_after_coming_up_is_not_reconnected_at_once()
    {
        // A fixed relay port and state directory, so each restart of the relay comes back on the
        // same port with the same state.
        string[] relayArgs = ["--gateway", $"127.0.0.1:{_gatewayPort}", "--port", LoopbackPort.Free().ToString(), "--state-dir", Path.Combine(_root, "relay")];
        var relay = await RelayProgram.StartAsync(relayArgs);
        await using var gateway = await ServiceUnderTest.StartGatewayAsync(Path.Combine(_root, "gateway"), "--port", _gatewayPort.ToString());
        await EnrollAsync(gateway);
        // Instead of a setTransport command, the configuration is edited directly so that the
        // service starts in OrbitRelay mode with this relay as its only target.
        var json = JsonNode.Parse(File.ReadAllText(Configuration))!;
        json["Agent"]!["TransportMode"] = AgentTransportModes.OrbitRelay;
        json["Agent"]!["Relays"] = JsonSerializer.SerializeToNode(new[] { new AgentRelayTarget(relay.Url.AbsoluteUri, relay.PinSha256) });
        File.WriteAllText(Configuration, json.ToJsonString());
        // The service's log, to see each connection come up and the delay of each reconnect.
        var (console, captured) = (Console.Out, new StringWriter());
        Console.SetOut(captured);
        // After SetOut, Console.Out is the synchronized wrapper around captured; locking it keeps
        // the reads below from racing the service's writes.
        var log = Console.Out;
        // Splitting on each "Conectado a " marker gives one more piece than there have been
        // connections, and piece n is the output after the nth connection.
        string[] Connections() { lock (log) return captured.ToString().Split("Conectado a "); }
        try
        {
            await using (await ServiceUnderTest.StartAsync(Configuration))
            {
                // Each link drops as soon as the connection through it is up: the relay goes down, and comes back on the same port.
                for (var connection = 1; connection <= 2; connection++)
                {
                    // Example: after the first connection, Connections() has length 2, and the
                    // relay is stopped and restarted; the loop then waits for a third piece before
                    // the second stop.
                    await ServiceUnderTest.WaitUntilAsync(() => Connections().Length > connection);
                    await relay.DisposeAsync();
                    relay = await RelayProgram.StartAsync(relayArgs);
                }
                // Waits until the output after the last connection has logged its reconnect delay.
                await ServiceUnderTest.WaitUntilAsync(() => Connections()[^1].Contains("Se reintenta en "));
            }
            // Piece 2 is the output after the second short-lived connection; the delay it logs
            // must be at least RelayReconnectSchedule.DelayFor(2, 1).
            var delay = TimeSpan.Parse(Regex.Match(Connections()[2], @"Se reintenta en ([\d:.]+)\.\s").Groups[1].Value);
            Assert.True(delay >= RelayReconnectSchedule.DelayFor(2, 1), $"Tras dos conexiones breves se reintenta en {delay}.");
        }
        finally
        {
            Console.SetOut(console);
            await relay.DisposeAsync();
        }
    }

    [Theory]
    [InlineData("Carrier", "wss://127.0.0.1:7443/", SetTransportHandler.ModoDesconocido)]
    [InlineData("OrbitRelay", "", SetTransportHandler.SinRele)]
    [InlineData("OrbitRelay", "https://127.0.0.1:7443/", SetTransportHandler.ReleInvalido)]
    public async Task SetTransport_refuses_a_mode_or_relay_list_the_agent_cannot_leave_through(string mode, string url, string code)
    {
        using var agent = new AgentUnderTest(VaultDirectory);
        var result = await agent.RunAsync(new SetTransportCommand(mode, new AgentRelayTarget(url)));
        Assert.Equal((false, code), (result.Success, result.Error));
        // Each row is refused by validation, and Pending stays null, so no trial was started.
        Assert.Null(agent.Services.GetRequiredService<AgentTransportTrials>().Pending);
    }

    [Theory]
    [InlineData("{\"Agent\":{\"TransportMode\":\"DirectMtls\"}}", RuntimeConfigurationRecovery.Restored)]
    [InlineData("{\"Agent\":", RuntimeConfigurationRecovery.BackupUnusable)]
    [InlineData(null, RuntimeConfigurationRecovery.NotNeeded)]
    public void A_trial_left_undecided_when_the_service_stopped_is_undone_at_its_next_start(string? previous, RuntimeConfigurationRecovery expected)
    {
        Directory.CreateDirectory(_root);
        const string onTrial = "{\"Agent\":{\"TransportMode\":\"OrbitRelay\"}}";
        File.WriteAllText(Configuration, onTrial);
        // For these rows, Recover restores the valid backup, reports the truncated one as
        // BackupUnusable and leaves the trial's file in place, and reports NotNeeded when there is
        // no backup; every case ends with no backup file.
        if (previous is not null) File.WriteAllText(RuntimeConfigurationTransportTrial.PreviousFileOf(Configuration), previous);

        Assert.Equal(expected, RuntimeConfigurationTransportTrial.Recover(Configuration));
        Assert.Equal(expected == RuntimeConfigurationRecovery.Restored ? previous : onTrial, File.ReadAllText(Configuration));
        Assert.False(File.Exists(RuntimeConfigurationTransportTrial.PreviousFileOf(Configuration)));
    }

    private Task<RunningRelay> StartRelayAsync() =>
        RelayProgram.StartAsync(["--gateway", $"127.0.0.1:{_gatewayPort}", "--state-dir", Path.Combine(_root, "relay")]);

    private Task<RunningGateway> StartGatewayAsync(string commandFile) =>
        ServiceUnderTest.StartGatewayAsync(Path.Combine(_root, "gateway"), "--port", _gatewayPort.ToString(), "--commands", commandFile);

    private static GatewayCommands Commands(RunningGateway gateway) => gateway.App.Services.GetRequiredService<GatewayCommands>();

    /// <summary>The example file with the relay's URL and pin filled in, as the README's sed does.</summary>
    private string Commands(string example, Uri relay, string pin)
    {
        // The filled-in copy goes under the test root, and the example file itself is left
        // untouched.
        var file = Path.Combine(_root, example);
        Directory.CreateDirectory(_root);
        File.WriteAllText(file, File.ReadAllText(ServiceUnderTest.Example(example))
            .Replace("wss://127.0.0.1:7443/", relay.AbsoluteUri).Replace("RELAY_PIN", pin));
        return file;
    }

    /// <summary>Enrolls as <c>clm-agent enroll</c> does; answers the identity's key id.</summary>
    private async Task<string> EnrollAsync(RunningGateway gateway)
    {
        await ServiceUnderTest.EnrollAsync(gateway, VaultDirectory, Configuration);
        // Loads the identity that enrollment sealed into the vault, to get the key id the relay
        // should record.
        using var identity = await new AgentIdentityStore(AgentSecretStoreFactory.Create(VaultDirectory)).LoadRequiredAsync(default);
        return AgentIdentityStore.KeyIdOf(identity);
    }

    private AgentOptions ReadConfiguration() =>
        JsonNode.Parse(File.ReadAllText(Configuration))!["Agent"].Deserialize<AgentOptions>()!;
}
