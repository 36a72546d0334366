/*
 * Runs clm-agent's command line in-process through AgentCommandLine.TryRunAsync. Each call swaps
 * out the process-wide Console streams and Environment.ExitCode and restores them afterwards.
 * Enrollment tests start a gateway with a token and a state directory under a per-test root,
 * enroll with the token piped on standard input, and then read agent.json, the vault and the
 * gateway's state to check that both sides agree. Refused arguments surface as exceptions rather
 * than exit codes, while token and name conflicts surface as exit codes. The vault verbs are
 * exercised in sequence on an enrolled vault.
 */
using Agent;
using Agent.Crypto;
using Agent.Enrollment;
using Agent.Security;
using Agent.Services;
using ControlPlane.Core.Security;
using Gateway;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests.Agent;

/// <summary>Console and Environment.ExitCode are process-wide, so these run alone.</summary>
[CollectionDefinition(nameof(AgentCommandLineTests), DisableParallelization = true)]
public sealed class AgentCommandLineCollection;

/// <summary>The typed commands of clm-agent, through AgentCommandLine.TryRunAsync, against stubs/Gateway.</summary>
[Collection(nameof(AgentCommandLineTests))]
public sealed class AgentCommandLineTests : IDisposable
{
    /// <summary>
    /// The token the test gateway starts with; EnrollAsync sends it on standard input.
    /// </summary>
    private const string Token = "token-de-prueba";
    /// <summary>
    /// A fresh root for each test instance holds the gateway state and the vault directories, so
    /// tests share no files; Dispose deletes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "clm-agent-cli-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Help_prints_the_usage()
    {
        var run = await RunAsync("", "--help");

        Assert.True(run.Handled);
        Assert.Contains("clm-agent enroll --gateway", run.Output);
        Assert.Contains("clm-agent vault erase  --runtime-config <path> --confirm BORRAR", run.Output);
    }

    [Fact]
    public async Task Enroll_keeps_identity_pinned_key_and_registration_in_the_vault_and_writes_the_runtime_config()
    {
        await using var gateway = await StartGatewayAsync(Token);
        var vaultDirectory = Path.Combine(_root, "vault");

        // Enrollment writes agent.json inside the vault directory, because EnrollAsync passes that
        // path as --configuration.
        var run = await EnrollAsync(gateway, "agent-1", vaultDirectory, Token);

        Assert.Equal(0, run.ExitCode);
        // The runtime config is read back through its Agent section, bound to AgentOptions.
        var options = new ConfigurationBuilder().AddJsonFile(Path.Combine(vaultDirectory, "agent.json")).Build()
            .GetSection("Agent").Get<AgentOptions>()!;
        Assert.Equal(gateway.HubUrl.AbsoluteUri, options.GatewayUrl);
        Assert.Equal(vaultDirectory, options.VaultDirectory);
        Assert.Equal(AgentTransportModes.DirectMtls, options.TransportMode);
        Assert.True(options.DevTrustServer);

        // A store created anew on the directory reads what enrollment left there.
        var vault = AgentSecretStoreFactory.Create(vaultDirectory);
        var state = gateway.App.Services.GetRequiredService<GatewayState>();
        using var identity = await new AgentIdentityStore(vault).LoadRequiredAsync(default);
        // The gateway finds the agent by its identity key id, so a match means the gateway
        // enrolled the identity that the vault holds.
        var enrolled = state.FindAgent(AgentIdentityStore.KeyIdOf(identity));
        Assert.NotNull(enrolled);
        Assert.Contains(enrolled.AgentPublicId.ToString(), run.Output);

        // The pin must contain the id of the gateway's command signing key, computed here as a
        // hash of its public key info.
        using var signingKey = state.OpenSigningKey();
        var gatewayKeyId = AgentMessageProtocol.HashHex(signingKey.ExportSubjectPublicKeyInfo());
        Assert.Contains(gatewayKeyId, await vault.ResolveAsync(AgentCommandSigningKeyPin.SecretName, default));
        // The saved registration must name the same agent and signing key as the gateway's state.
        var registration = await AgentEnrollmentCoordinator.LoadRegistrationAsync(vault, default);
        Assert.Equal(enrolled.AgentPublicId, registration.AgentPublicId);
        Assert.Equal(gatewayKeyId, registration.CommandSigningKey!.KeyId);
    }

    [Fact]
    public async Task Health_check_names_the_agent_while_the_gateway_runs_and_fails_once_it_is_down()
    {
        // No await using here, because the test stops the gateway itself midway.
        var gateway = await StartGatewayAsync(Token);
        var vaultDirectory = Path.Combine(_root, "vault");
        var configuration = Path.Combine(vaultDirectory, "agent.json");
        Assert.Equal(0, (await EnrollAsync(gateway, "agent-1", vaultDirectory, Token)).ExitCode);
        using var identity = await new AgentIdentityStore(AgentSecretStoreFactory.Create(vaultDirectory)).LoadRequiredAsync(default);
        var agentId = gateway.App.Services.GetRequiredService<GatewayState>().FindAgent(AgentIdentityStore.KeyIdOf(identity))!.AgentPublicId;

        var up = await RunAsync("", "health-check", "--runtime-config", configuration);
        await gateway.DisposeAsync();
        // With the gateway stopped, the same check must fail with a nonzero exit code and an error
        // message.
        var down = await RunAsync("", "health-check", "--runtime-config", configuration);

        Assert.Equal(0, up.ExitCode);
        Assert.Contains(agentId.ToString(), up.Output);
        Assert.NotEqual(0, down.ExitCode);
        Assert.Contains("health-check falló", down.Error);
    }

    [Fact]
    public async Task A_wrong_token_exits_10_and_writes_no_runtime_config()
    {
        await using var gateway = await StartGatewayAsync(Token);
        var vaultDirectory = Path.Combine(_root, "vault");

        var run = await EnrollAsync(gateway, "agent-1", vaultDirectory, "otro-token");

        // The run must end with TokenRejected, the exit code 10 in the test's name, before
        // agent.json is written.
        Assert.Equal(AgentEnrollmentExitCode.TokenRejected, run.ExitCode);
        Assert.Contains("[ENROLLMENT_TOKEN_INVALID]", run.Error);
        Assert.False(File.Exists(Path.Combine(vaultDirectory, "agent.json")));
    }

    [Fact]
    public async Task A_name_already_enrolled_exits_11_naming_it()
    {
        // Both gateways share this state directory, so the second starts knowing the first one's
        // enrolled agents.
        var state = Path.Combine(_root, "gateway");
        // The first gateway is disposed at the end of this statement, before the second starts on
        // the same state.
        await using (var first = await StartGatewayAsync(Token, state))
            Assert.Equal(0, (await EnrollAsync(first, "agent-1", Path.Combine(_root, "first"), Token)).ExitCode);
        // The same gateway restarted with a fresh token still knows agent-1.
        await using var second = await StartGatewayAsync("segundo-token", state);

        // A different vault directory, so the conflict can only come from the gateway's state.
        var run = await EnrollAsync(second, "agent-1", Path.Combine(_root, "second"), "segundo-token");

        Assert.Equal(AgentEnrollmentExitCode.NameInUse, run.ExitCode);
        Assert.Contains("[AGENT_NAME_IN_USE]", run.Error);
        Assert.Contains("'agent-1'", run.Error);
    }

    [Fact]
    public async Task An_empty_token_line_is_refused_before_any_vault_is_opened()
    {
        var vaultDirectory = Path.Combine(_root, "vault");

        // A lone newline gives an empty token line; the command must throw before the vault
        // directory is created.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync("\n", "enroll", "--gateway", "https://127.0.0.1:1/agents",
            "--name", "agent-1", "--vault-directory", vaultDirectory, "--dev-trust-server", "--token-stdin"));

        Assert.False(Directory.Exists(vaultDirectory));
    }

    [Fact]
    public async Task Vault_erase_without_confirm_BORRAR_is_refused()
    {
        // The config file here does not exist, and the refusal message must still name the missing
        // confirmation.
        var error = await Assert.ThrowsAsync<ArgumentException>(() =>
            RunAsync("", "vault", "erase", "--runtime-config", Path.Combine(_root, "agent.json")));
        Assert.Contains("--confirm BORRAR", error.Message);
    }

    [Fact]
    public async Task Health_check_without_runtime_config_is_refused()
    {
        var error = await Assert.ThrowsAsync<ArgumentException>(() => RunAsync("", "health-check"));
        Assert.Contains("--runtime-config", error.Message);
    }

    [Fact]
    public async Task Vault_verbs_keep_secrets_through_rotate_and_reseal_and_erase_makes_them_unreadable()
    {
        await using var gateway = await StartGatewayAsync(Token);
        var vaultDirectory = Path.Combine(_root, "vault");
        var configuration = Path.Combine(vaultDirectory, "agent.json");
        Assert.Equal(0, (await EnrollAsync(gateway, "agent-1", vaultDirectory, Token)).ExitCode);
        // ReadSecretAsync creates a new store on each read, so each read reflects the vault as the
        // previous verb left it.
        await AgentSecretStoreFactory.Create(vaultDirectory).PutNamedAsync("apache-conn:web", "secreto", default);
        async Task<string> ReadSecretAsync() => await AgentSecretStoreFactory.Create(vaultDirectory).ResolveAsync("apache-conn:web", default);

        var verify = await RunAsync("", "vault", "verify", "--runtime-config", configuration);
        Assert.Contains("encadena bien desde el génesis", verify.Output);

        var rotate = await RunAsync("", "vault", "rotate", "--runtime-config", configuration);
        // One rotate after enrollment must report generation 2 and leave the secret readable.
        Assert.Contains("generación 2", rotate.Output);
        Assert.Equal("secreto", await ReadSecretAsync());

        // Resealing to file changes the protection level read from the directory, and the secret
        // still opens.
        await RunAsync("", "vault", "reseal", "--runtime-config", configuration, "--to", "file");
        Assert.Equal(MasterKeyProtectionLevels.File, OrbitVault.ReadProtectionLevel(vaultDirectory));
        Assert.Equal("secreto", await ReadSecretAsync());

        await RunAsync("", "vault", "erase", "--runtime-config", configuration, "--confirm", "BORRAR");
        // After erase with the confirmation, the secret no longer resolves.
        await Assert.ThrowsAsync<KeyNotFoundException>(ReadSecretAsync);
    }

    /// <summary>
    /// Every gateway gets the token and a state directory, by default one under the test's root.
    /// </summary>
    private async Task<RunningGateway> StartGatewayAsync(string token, string? stateDirectory = null) =>
        await GatewayProgram.StartAsync(["--token", token, "--state-dir", stateDirectory ?? Path.Combine(_root, "gateway")]);

    /// <summary>
    /// The token goes on standard input with a trailing newline, for --token-stdin; the
    /// configuration path lies inside the vault directory.
    /// </summary>
    private static Task<CliRun> EnrollAsync(RunningGateway gateway, string name, string vaultDirectory, string token) =>
        RunAsync(token + "\n", "enroll", "--gateway", gateway.HubUrl.AbsoluteUri, "--name", name, "--vault-directory", vaultDirectory,
            "--configuration", Path.Combine(vaultDirectory, "agent.json"), "--dev-trust-server", "--token-stdin");

    private sealed record CliRun(bool Handled, int ExitCode, string Output, string Error);

    /// <summary>
    /// The finally block restores the previous console streams even when TryRunAsync throws, and
    /// the refusal tests rely on that.
    /// </summary>
    private static async Task<CliRun> RunAsync(string standardInput, params string[] args)
    {
        var (input, output, error) = (Console.In, Console.Out, Console.Error);
        using var capturedOutput = new StringWriter();
        using var capturedError = new StringWriter();
        Console.SetIn(new StringReader(standardInput));
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        // Reset before the run, so an exit code left by an earlier run is not read as this run's.
        Environment.ExitCode = 0;
        try
        {
            var handled = await AgentCommandLine.TryRunAsync(args, CancellationToken.None);
            // Output is captured before the finally block restores the console; exceptions pass
            // through to the caller's Assert.ThrowsAsync.
            return new(handled, Environment.ExitCode, capturedOutput.ToString(), capturedError.ToString());
        }
        finally
        {
            Console.SetIn(input);
            Console.SetOut(output);
            Console.SetError(error);
            Environment.ExitCode = 0;
        }
    }
}
