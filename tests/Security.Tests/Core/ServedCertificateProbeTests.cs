/*
 * Checks ServedCertificateProbe against a loopback TLS server the test starts itself. TlsListener
 * accepts connections on a background loop and either completes a server handshake with a fresh
 * self-signed certificate or hangs up at once. The tests compare the thumbprint the probe reports,
 * how its failures are classified as connection or handshake failures, and how a fallback scope
 * sends a probe to another address.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;

namespace Security.Tests.Core;

public sealed class ServedCertificateProbeTests
{
    /// <summary>A loopback TLS listener serving a self-signed certificate made here.</summary>
    private sealed class TlsListener : IAsyncDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port, which Port reads from LocalEndpoint
        /// once Start has run.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource stop = new();
        private readonly Task loop;

        public X509Certificate2 Certificate { get; }
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public TlsListener(bool closeWithoutTls = false)
        {
            // Each listener makes its own certificate, so a test compares against exactly what it
            // serves.
            Certificate = LoopbackPort.SelfSigned("CN=probe.test");
            listener.Start();
            // The loop handles one client at a time; the using disposes each client at the end of
            // its iteration.
            loop = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    using var client = await listener.AcceptTcpClientAsync(stop.Token);
                    // Here the accepted client is disposed straight away, so the TCP connect
                    // succeeds but no handshake follows.
                    if (closeWithoutTls) continue;
                    await using var tls = new SslStream(client.GetStream());
                    // Handshake errors are swallowed so that one failed client does not end the
                    // accept loop.
                    try { await tls.AuthenticateAsServerAsync(Certificate); }
                    catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException) { }
                }
            });
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling ends the pending accept and Stop closes the socket; the loop then ends
            // with one of the exceptions ignored below.
            stop.Cancel();
            listener.Stop();
            try { await loop; } catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
        }
    }

    [Fact]
    public async Task Probe_returns_the_served_leaf_thumbprint_and_tells_no_connection_from_a_refused_handshake()
    {
        await using var server = new TlsListener();
        // The probe's result is compared with the SHA-256 hash in the hex form GetCertHashString
        // produces.
        Assert.Equal(server.Certificate.GetCertHashString(HashAlgorithmName.SHA256),
            await ServedCertificateProbe.GetServedThumbprintAsync("127.0.0.1", server.Port, CancellationToken.None));

        // Nothing listens on a port from LoopbackPort.Free, so the connect itself is refused.
        var closed = await Assert.ThrowsAnyAsync<Exception>(
            () => ServedCertificateProbe.GetServedThumbprintAsync("127.0.0.1", LoopbackPort.Free(), CancellationToken.None));
        Assert.True(ServedCertificateProbe.NoLlegoAConectar(closed));
        // The wrapper turns that no-connection failure into null instead of throwing.
        Assert.Null(await ServedCertificateProbe.HuellaParaElRespaldoAsync(
            () => ServedCertificateProbe.GetServedThumbprintAsync("127.0.0.1", LoopbackPort.Free(), CancellationToken.None)));

        // A port that accepts and then hangs up did connect: that failure is not "no connection".
        await using var plain = new TlsListener(closeWithoutTls: true);
        // This time the connect succeeds and the TLS handshake is what fails.
        var cut = await Assert.ThrowsAnyAsync<Exception>(
            () => ServedCertificateProbe.GetServedThumbprintAsync("127.0.0.1", plain.Port, CancellationToken.None));
        Assert.False(ServedCertificateProbe.NoLlegoAConectar(cut));
    }

    [Fact]
    public async Task Inside_a_fallback_scope_a_site_that_does_not_connect_is_probed_at_the_server_address()
    {
        await using var server = new TlsListener();
        // The scope's resolver answers with the listener's address as "host:port"; disposing the
        // scope at the end of the test closes it.
        using var fallback = TlsProbeFallback.Abrir(_ => Task.FromResult($"127.0.0.1:{server.Port}"));

        // The requested port has no listener, so inside the scope the probe is redirected to the
        // resolver's address.
        var observed = await ServedCertificateProbe.ObserveAsync("127.0.0.1", LoopbackPort.Free(), CancellationToken.None);

        // HojaServida holds the served leaf's raw DER bytes, which are compared with the
        // listener's certificate.
        Assert.Equal(server.Certificate.RawData, observed.HojaServida);
        // The single redirected probe gives Usos of 1, while UsosSinConexion stays 0.
        Assert.Equal(1, fallback.Usos);
        Assert.Equal(0, fallback.UsosSinConexion);
    }
}
