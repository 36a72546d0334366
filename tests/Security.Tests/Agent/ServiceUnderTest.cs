using System.Text.Json.Nodes;
using Agent.Enrollment;
using Agent.Security;
using Agent.Services;
using Gateway;

namespace Security.Tests.Agent;

/// <summary>
/// clm-agent's service mode (<see cref="AgentService.RunAsync"/>, as Program runs it) against stubs/Gateway started
/// in-process: the agent enrolled as <c>clm-agent enroll</c> enrolls it, and the command files of stubs/Gateway/examples
/// that the README runs. Disposing stops the service and waits for it to end.
/// </summary>
internal sealed class ServiceUnderTest : IAsyncDisposable
{
    public const string Token = "token-de-prueba";

    private readonly CancellationTokenSource _stop;

    private ServiceUnderTest(CancellationTokenSource stop, Task running) => (_stop, Running) = (stop, running);

    /// <summary>The service's run, complete once it ends.</summary>
    public Task Running { get; }

    /// <summary>The service on <paramref name="configuration"/>, once it has had half a second to fail at its start.</summary>
    public static async Task<ServiceUnderTest> StartAsync(string configuration)
    {
        var stop = new CancellationTokenSource();
        var running = AgentService.RunAsync(["--runtime-config", configuration], stop.Token);
        await Task.WhenAny(running, Task.Delay(500));
        if (running.IsFaulted) await running;
        return new ServiceUnderTest(stop, running);
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        await Running.WaitAsync(TimeSpan.FromSeconds(30));
        _stop.Dispose();
    }

    /// <summary>stubs/Gateway for <see cref="Token"/>, its state in <paramref name="stateDirectory"/>.</summary>
    public static Task<RunningGateway> StartGatewayAsync(string stateDirectory, params string[] more) =>
        GatewayProgram.StartAsync(["--token", Token, "--state-dir", stateDirectory, .. more]);

    /// <summary>Enrolls as <c>clm-agent enroll</c> does, then shortens the queue's poll in the runtime configuration it wrote.</summary>
    public static async Task<Guid> EnrollAsync(RunningGateway gateway, string vaultDirectory, string configuration)
    {
        AgentUnderTest.UseTestCredentialKey();
        var vault = AgentSecretStoreFactory.Create(vaultDirectory);
        var agentId = await new AgentEnrollmentCoordinator(new AgentIdentityStore(vault), new SignalRAgentEnrollmentClient(),
                new AgentCommandSigningKeyPin(vault))
            .EnrollAsync(new AgentEnrollmentRequest(gateway.HubUrl, "agent-1", Token, vaultDirectory, configuration, true), default);
        var json = JsonNode.Parse(await File.ReadAllTextAsync(configuration))!;
        json["Agent"]!["OfflineQueue"] = new JsonObject { ["PollSeconds"] = 1 };
        await File.WriteAllTextAsync(configuration, json.ToJsonString());
        return agentId;
    }

    /// <summary>A command file of stubs/Gateway/examples.</summary>
    public static string Example(string name) => StubPath.Find(Path.Combine("Gateway", "examples", name));

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 100)
        {
            if (waited > 30_000) throw new TimeoutException("La condición no se cumplió en 30 s.");
            await Task.Delay(100);
        }
    }
}
