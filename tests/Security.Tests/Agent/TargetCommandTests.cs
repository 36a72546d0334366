/*
 * Runs the deploy, testConn, discoverTarget, enumerateEndpoints and releaseSite commands through
 * the agent's dispatcher. For a Generic target, the bash script in Script stands in for the
 * customer's pipeline. It keeps its state (certificate, key, pid, captured environment) in a site
 * directory and serves the certificate with a background openssl s_server. The phase comes from
 * CLM_PHASE. The connection stored through StoreConnectionAsync decides whether the install phase
 * succeeds or fails. Dispose kills the last server the script recorded in its pid file.
 */
using System.Diagnostics;
using System.Text.Json;
using Agent.Handlers;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests.Agent;

/// <summary>
/// The target commands (deploy, testConn, discoverTarget, enumerateEndpoints, releaseSite) through
/// <c>AddAgent</c> and its dispatcher. The Generic target is a script of the test's own that puts the
/// certificate where a loopback <c>openssl s_server</c> serves it.
/// </summary>
public sealed class TargetCommandTests : IDisposable
{
    /// <summary>
    /// Install saves the CLM_ environment, the key file's mode and a backup of the current
    /// certificate and key, then copies in the new ones. In fail-install mode it restarts the
    /// server and then exits with 3. Reload restarts the server. Rollback records
    /// CLM_PREVIOUS_THUMBPRINT and restores the backup. Restart stops the old server (waiting up to
    /// 100 × 0.05 s), starts a new one and polls /dev/tcp until the port answers.
    /// </summary>
    private const string Script = """
        #!/usr/bin/env bash
        # The customer's pipeline for a Generic target: $1 = state directory, $2 = ok | fail-install.
        set -eu
        dir=$1
        restart() {
          if [ -f "$dir/pid" ]; then
            old=$(cat "$dir/pid"); kill "$old" 2>/dev/null || true
            for _ in $(seq 100); do kill -0 "$old" 2>/dev/null || break; sleep 0.05; done
          fi
          openssl s_server -quiet -www -accept "127.0.0.1:$CLM_PORT" -cert "$dir/cert.pem" -key "$dir/key.pem" </dev/null >/dev/null 2>&1 &
          echo $! > "$dir/pid"
          for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$CLM_PORT") 2>/dev/null && return 0; sleep 0.05; done
          echo "s_server did not start" >&2; exit 9
        }
        case "$CLM_PHASE" in
          install)
            env | grep '^CLM_' | sort > "$dir/install.env"
            stat -c %a "$CLM_KEY_PATH" > "$dir/key.mode"
            cp "$dir/cert.pem" "$dir/prev-cert.pem"; cp "$dir/key.pem" "$dir/prev-key.pem"
            cp "$CLM_FULLCHAIN_PATH" "$dir/cert.pem"; cp "$CLM_KEY_PATH" "$dir/key.pem"
            if [ "${2:-ok}" = fail-install ]; then restart; echo "install refused" >&2; exit 3; fi ;;
          reload) restart ;;
          rollback)
            printf %s "${CLM_PREVIOUS_THUMBPRINT:-}" > "$dir/rollback.thumbprint"
            cp "$dir/prev-cert.pem" "$dir/cert.pem"; cp "$dir/prev-key.pem" "$dir/key.pem"; restart ;;
        esac
        """;

    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("agent-targets-");

    public void Dispose()
    {
        var pid = Path.Combine(_agent.Directory, "site", "pid");
        if (File.Exists(pid))
        {
            // The recorded server may already have exited, in which case the lookup or the kill
            // throws and is ignored.
            try { Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim())).Kill(); } catch (Exception e) when (e is ArgumentException or InvalidOperationException) { }
        }
        _agent.Dispose();
    }

    private ISecretStore Vault => _agent.Vault;

    private Task<AgentCommandResult> RunAsync(AgentCommand command) => _agent.RunAsync(command);

    [Fact]
    public async Task Generic_deploy_runs_the_script_serves_the_new_certificate_and_a_failing_script_is_rolled_back()
    {
        // The same site path that Dispose checks for the script's pid file.
        var site = Directory.CreateDirectory(Path.Combine(_agent.Directory, "site")).FullName;
        var script = Path.Combine(_agent.Directory, "deploy.sh");
        // Normalises to LF line endings, so bash runs the script unchanged on any platform.
        File.WriteAllText(script, Script.ReplaceLineEndings("\n"));
        var binding = new TargetBinding("agent-1", "generic", "site1", "127.0.0.1", LoopbackPort.Free());

        // What the endpoint served before Orbit: a certificate of its own.
        File.WriteAllText(Path.Combine(site, "cert.pem"), _agent.Ca.Certificate.ExportCertificatePem());
        // The pre-existing certificate and key, which the first install copies to prev-cert.pem
        // and prev-key.pem as the backup.
        File.WriteAllText(Path.Combine(site, "key.pem"), _agent.Ca.Key.ExportPkcs8PrivateKeyPem());
        // Starts the endpoint through the reload phase, before any deploy.
        await RunScriptAsync(script, site, binding.Port);

        // Stores the connection that makes the script install normally; $2 is "ok".
        await StoreConnectionAsync(script, site, "ok", "target-connection:create");
        var test = await RunAsync(new TestTargetConnectionCommand("Generic", "site1", "127.0.0.1", binding.Port));
        Assert.True(test.Success, test.Error);
        Assert.True(test.Data!.Value.Deserialize<ConnectionTestResult>()!.Ok);

        var (first, firstThumbprint) = await _agent.IssueAsync();
        var deployed = await RunAsync(new DeployCertificateCommand(binding, first, new ExpectedCertificate("01", firstThumbprint)));
        Assert.True(deployed.Success, deployed.Error);
        // A successful deploy runs exactly these four steps, in this order.
        Assert.Equal(new[] { "Backup", "Install", "Reload", "Verify" }, deployed.Steps.Select(s => s.StepName));
        // A TLS handshake with this server name must see the newly issued certificate's
        // thumbprint.
        Assert.Equal(firstThumbprint, await LoopbackPort.ServedAsync(binding.Port, "site1.example.test"));
        var env = File.ReadAllLines(Path.Combine(site, "install.env"));
        Assert.Contains("CLM_SITE=site1", env);
        Assert.Contains($"CLM_PORT={binding.Port}", env);
        // The install phase recorded the mode of the key file it was given: 600, owner read and
        // write only.
        Assert.Equal("600", File.ReadAllText(Path.Combine(site, "key.mode")).Trim());
        // The key, certificate and chain files lived only for the install phase.
        Assert.DoesNotContain(env.Where(l => l.StartsWith("CLM_KEY_PATH=") || l.StartsWith("CLM_FULLCHAIN_PATH=")),
            l => File.Exists(l[(l.IndexOf('=') + 1)..]));

        // The next deploy's script installs and restarts, then fails: the rollback phase puts the first one back.
        await StoreConnectionAsync(script, site, "fail-install", "target-connection:update");
        // The connection was switched to fail-install, so this deploy installs the second
        // certificate, restarts, and then fails.
        var (second, secondThumbprint) = await _agent.IssueAsync();
        var failed = await RunAsync(new DeployCertificateCommand(binding, second, new ExpectedCertificate("02", secondThumbprint)));
        Assert.False(failed.Success);
        Assert.Equal(InstallerFailureTokens.Fallo, failed.Error);
        // After the failed install neither Reload nor Verify runs. Rollback runs instead and
        // succeeds.
        Assert.Equal(new[] { ("Backup", true), ("Install", false), ("Rollback", true) }, failed.Steps.Select(s => (s.StepName, s.Success)));
        // The rollback phase was given the first certificate's thumbprint as the previous one.
        Assert.Equal(firstThumbprint, File.ReadAllText(Path.Combine(site, "rollback.thumbprint")));
        // The restored backup is the first certificate, and the restarted server serves it again.
        Assert.Equal(firstThumbprint, await LoopbackPort.ServedAsync(binding.Port, "site1.example.test"));
    }

    [Fact]
    public async Task A_vault_read_is_allowed_only_inside_an_open_lease()
    {
        var leases = _agent.Services.GetRequiredService<SecretLeaseBroker>();
        var vault = _agent.Services.GetRequiredService<IPluginVault>();
        var keyRef = await Vault.StoreAsync("pending-key", "PEM", default);

        // A read with no open lease is refused, and the exception maps to the ClaveNegada token.
        var outside = await Assert.ThrowsAsync<SecretLeaseDeniedException>(() => vault.Lease.ReadAsync(keyRef, default));
        Assert.Equal(InstallerFailureTokens.ClaveNegada, InstallerFailureTokens.De(outside));

        var lease = leases.Open("Plesk", "site1", "deploy");
        // The same read succeeds while the lease is open.
        Assert.Equal("PEM", await vault.Lease.ReadAsync(keyRef, default));
        lease.Dispose();
        // Once the lease is disposed, both the plugin vault and the lease's own handle refuse the
        // read.
        await Assert.ThrowsAsync<SecretLeaseDeniedException>(() => vault.Lease.ReadAsync(keyRef, default));
        await Assert.ThrowsAsync<SecretLeaseDeniedException>(() => lease.Lease.ReadAsync(keyRef, default));
    }

    [Fact]
    public async Task Target_commands_refuse_with_their_codes()
    {
        var generic = new TargetBinding("agent-1", "Generic", "site1", "127.0.0.1", 443);

        // An unknown target type has no installer, so the deploy fails with SinInstalador before
        // using the empty material.
        Assert.Equal(DeployCertificateHandler.SinInstalador, (await RunAsync(new DeployCertificateCommand(
            generic with { TargetType = "Unknown" }, new CertificateMaterial("", "", "vault:00"), new ExpectedCertificate("01", "00")))).Error);
        // The Generic type has no discoverer, no endpoint enumeration and no site release; each
        // answers with its own fixed code.
        Assert.Equal("TARGET_DISCOVERY_UNSUPPORTED", (await RunAsync(new DiscoverTargetCommand(generic))).Error);
        // Plesk has a discoverer: with no stored connection its failure comes back as the catch-all token.
        Assert.Equal(InstallerFailureTokens.Fallo, (await RunAsync(new DiscoverTargetCommand(generic with { TargetType = "plesk" }))).Error);
        Assert.Equal("TARGET_ENDPOINT_ENUMERATION_UNSUPPORTED", (await RunAsync(new EnumerateTargetEndpointsCommand("Generic", "127.0.0.1", 443))).Error);
        Assert.Equal("TARGET_RELEASE_UNSUPPORTED", (await RunAsync(new ReleaseSiteCommand(generic))).Error);
        // An unknown type has no connection prober.
        Assert.Equal(TestTargetConnectionHandler.SinProbador, (await RunAsync(new TestTargetConnectionCommand("Unknown", "site1"))).Error);

        // A site with no stored connection: the Generic installer's own answer, in the error and the data.
        var untested = await RunAsync(new TestTargetConnectionCommand("Generic", "site-without-connection", "127.0.0.1", 443));
        Assert.False(untested.Success);
        var answer = untested.Data!.Value.Deserialize<ConnectionTestResult>()!;
        Assert.False(answer.Ok);
        // The error string is the installer's own message, carried unchanged from the result data.
        Assert.Equal(answer.Message, untested.Error);
    }

    /// <summary>
    /// Stored under one fixed connection name. The script path, site directory and mode become the
    /// script's $1 and $2 when the agent runs /bin/bash.
    /// </summary>
    private Task StoreConnectionAsync(string script, string site, string mode, string purpose) =>
        _agent.StoreConnectionAsync("generic-conn:site1", "Generic", purpose, new { Command = "/bin/bash", Args = new[] { script, site, mode } });

    /// <summary>Starts the endpoint the way the script restarts it.</summary>
    private static async Task RunScriptAsync(string script, string site, int port)
    {
        // Only the phase and the port are set, as in a restart. No certificate paths are given.
        var start = new ProcessStartInfo("/bin/bash") { ArgumentList = { script, site }, RedirectStandardError = true };
        start.Environment["CLM_PHASE"] = "reload";
        start.Environment["CLM_PORT"] = port.ToString();
        using var process = Process.Start(start)!;
        // Standard error is read to the end before waiting for exit, so a full pipe cannot stall
        // the script.
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // A nonzero exit fails the test, with the script's error output as the message.
        Assert.True(process.ExitCode == 0, error);
    }
}
