/*
 * Runs scanEndpoints against three loopback targets: two openssl s_server processes, each with its
 * own issued certificate, and a free port with no listener. The test then checks what the scan
 * read from each target. ServeAsync writes each certificate and key into the agent's temporary
 * directory and starts a server. It returns only once the port accepts a TCP connection. Each
 * started server is kept in _servers, and Dispose kills it before disposing the agent.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Security.Tests.Installers.FileReload;

namespace Security.Tests.Agent;

/// <summary>scanEndpoints through the dispatcher against two <c>openssl s_server</c> with certificates of their own and a closed port.</summary>
public sealed class ScanEndpointsTests : IDisposable
{
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("scan-endpoints-");
    private readonly List<Process> _servers = [];

    public void Dispose()
    {
        // Each server is killed and awaited, so its port and files are released before the agent's
        // directory goes away.
        foreach (var server in _servers) { server.Kill(); server.WaitForExit(); server.Dispose(); }
        _agent.Dispose();
    }

    [Fact]
    public async Task Scan_reads_each_served_certificate_and_answers_a_closed_port_as_unreachable()
    {
        var web = TestCertificates.Issue("CN=web.scan.test", ["web.scan.test", "www.scan.test"]);
        var mail = TestCertificates.Issue("CN=mail.scan.test", ["mail.scan.test"], "127.0.0.1");
        // The third port is free but never served, so a connection to it is refused.
        var (webPort, mailPort, closed) = (await ServeAsync("web", web), await ServeAsync("mail", mail), LoopbackPort.Free());

        var result = await _agent.RunAsync(new ScanEndpointsCommand(
            [new ScanTarget("127.0.0.1", webPort), new ScanTarget("127.0.0.1", mailPort), new ScanTarget("127.0.0.1", closed)]));

        Assert.True(result.Success, result.Error);
        var found = result.Data!.Value.Deserialize<List<DiscoveredCertInfo>>()!;
        // Results come back in target order, and the closed port is included as an entry of its
        // own.
        Assert.Equal([webPort, mailPort, closed], found.Select(f => f.Port));
        Assert.Equal([web.Sha256, mail.Sha256], found.Take(2).Select(f => f.Sha256Thumbprint));
        Assert.Equal(["CN=web.scan.test", "CN=mail.scan.test"], found.Take(2).Select(f => f.Subject));
        Assert.Equal(["web.scan.test", "www.scan.test"], found[0].SubjectAltNames!);
        Assert.Equal(["mail.scan.test", "127.0.0.1"], found[1].SubjectAltNames!);
        // The two served endpoints are reachable, have no error, and their certificates are not
        // yet expired.
        Assert.All(found.Take(2), f => Assert.True(f.Reachable && f.Error is null && f.NotAfter > DateTimeOffset.UtcNow));
        // The closed port yields an unreachable entry with the ConexionRechazada token and no
        // thumbprint.
        Assert.Equal((false, TlsProbeTokens.ConexionRechazada, null), (found[2].Reachable, found[2].Error, found[2].Sha256Thumbprint));
    }

    /// <summary><c>openssl s_server</c> with <paramref name="certificate"/> on a free loopback port, once it listens.</summary>
    private async Task<int> ServeAsync(string name, TestCertificates.Issued certificate)
    {
        var (cert, key) = (Path.Combine(_agent.Directory, name + ".pem"), Path.Combine(_agent.Directory, name + ".key"));
        await File.WriteAllTextAsync(cert, certificate.Pem);
        await File.WriteAllTextAsync(key, certificate.KeyPem);
        var port = LoopbackPort.Free();
        var server = Process.Start(new ProcessStartInfo("openssl", ["s_server", "-quiet", "-accept", $"127.0.0.1:{port}", "-cert", cert, "-key", key])
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Recorded before the wait, so Dispose kills it even when it never starts listening.
        _servers.Add(server);
        // Up to 100 attempts 100 ms apart, about ten seconds, before giving up with the exception
        // below.
        for (var i = 0; i < 100; i++)
        {
            using var tcp = new TcpClient();
            try { await tcp.ConnectAsync(IPAddress.Loopback, port); return port; }
            catch (SocketException) { await Task.Delay(100); }
        }
        throw new InvalidOperationException($"openssl s_server did not listen on {port}.");
    }
}
