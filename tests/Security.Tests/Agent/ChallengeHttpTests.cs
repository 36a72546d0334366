/*
 * Drives publishHttpChallenge commands through the agent's dispatcher and checks the result over
 * HTTP against nginx, started on a free loopback port with a generated config whose root is the
 * test's web root. The fact test starts nginx before publishing and stops it in a finally block,
 * so a failed assertion does not leave the daemon running. The theory checks the handler's path
 * refusals and needs no nginx.
 */
using System.Diagnostics;
using System.Net;
using ControlPlane.Core.Commands;
using Agent.Handlers;

namespace Security.Tests.Agent;

/// <summary>publishHttpChallenge through the dispatcher into a web root that Debian's nginx serves on a loopback port.</summary>
public sealed class ChallengeHttpTests : IDisposable
{
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("http-challenge-");

    public ChallengeHttpTests() =>
        // nginx's workers (nobody) read the web root under it.
        File.SetUnixFileMode(_agent.Directory, (UnixFileMode)0b111_101_101);

    public void Dispose() => _agent.Dispose();

    [Fact]
    public async Task Publish_is_served_by_nginx_and_remove_takes_it_away()
    {
        var webroot = Path.Combine(_agent.Directory, "www");
        Directory.CreateDirectory(webroot);
        var port = LoopbackPort.Free();
        var config = Path.Combine(_agent.Directory, "nginx.conf");
        // The $$ raw string makes {{...}} the interpolation, so nginx's own single braces stay
        // literal. Because root is the web root itself, a published token is served at
        // /.well-known/acme-challenge/<token>.
        await File.WriteAllTextAsync(config, $$"""
            pid {{_agent.Directory}}/nginx.pid;
            error_log stderr;
            events {}
            http {
                access_log off;
                server {
                    listen 127.0.0.1:{{port}};
                    root {{webroot}};
                }
            }

            """);
        await NginxAsync(config, "");
        try
        {
            using var http = new HttpClient();
            var url = $"http://127.0.0.1:{port}/.well-known/acme-challenge/tok-3n_X";
            var command = new PublishHttpChallengeCommand("Nginx", "site1", webroot, "tok-3n_X", "tok-3n_X.thumb-print", Remove: false);

            var published = await _agent.RunAsync(command);
            Assert.True(published.Success, published.Error);
            Assert.Equal("tok-3n_X.thumb-print", await http.GetStringAsync(url));

            var removed = await _agent.RunAsync(command with { Remove = true });
            Assert.True(removed.Success, removed.Error);
            // The 404 after Remove shows the handler deleted the file it had published.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url)).StatusCode);
        }
        finally
        {
            await NginxAsync(config, "-s stop");
        }
    }

    [Theory]
    [InlineData("relative/www", "tok", null)]
    [InlineData("/var/www", "../../etc/passwd", null)]
    [InlineData("/var/www", "tok", "../..")]
    public async Task A_root_that_is_not_absolute_or_a_token_or_folder_that_leaves_it_is_refused(string webroot, string token, string? carpeta)
    {
        var result = await _agent.RunAsync(new PublishHttpChallengeCommand("Nginx", "site1", webroot, token, "x", false) { Carpeta = carpeta });

        Assert.Equal(PublishHttpChallengeHandler.RutaInvalida, result.Error);
    }

    /// <summary>nginx with <paramref name="config"/>; its output goes to a file, since the daemon it starts keeps that, not our pipes.</summary>
    private async Task NginxAsync(string config, string signal)
    {
        var log = Path.Combine(_agent.Directory, "nginx.log");
        // Runs through sh so the redirections apply: stdin comes from /dev/null, and both streams
        // are appended to one log across the start and the later -s stop.
        using var nginx = Process.Start("/bin/sh", ["-c", $"nginx -c '{config}' {signal} </dev/null >>'{log}' 2>&1"]);
        await nginx.WaitForExitAsync();
        Assert.True(nginx.ExitCode == 0, await File.ReadAllTextAsync(log));
    }
}
