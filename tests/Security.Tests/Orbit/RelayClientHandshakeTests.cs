/*
 * HandshakeAgainstRelayAsync runs a relay end and a RelayClientHandshake over a WebSocket on TLS
 * on 127.0.0.1. The test's delegate plays the relay; the client's result code is returned, null
 * when it is registered. The first test plays hello, challenge and signature, then checks the
 * signature against the binding of the relay's certificate. The theory makes the relay refuse or
 * close after the hello and expects the matching code.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Orbit.Transport.Channels;
using Orbit.Transport.Protocol;

namespace Security.Tests.Orbit;

/// <summary>
/// The client handshake over a real WebSocketRelayChannel, on a TLS connection to a relay end on
/// 127.0.0.1; the expected channel binding is taken from the certificate the TLS link presented.
/// </summary>
public sealed class RelayClientHandshakeTests
{
    /// <summary>
    /// The role the client sends in its hello and the role the relay verifies the signature
    /// against.
    /// </summary>
    private const string Role = "agent";

    [Fact]
    public async Task Client_signs_the_challenge_bound_to_the_tls_channel_and_is_registered()
    {
        using var identity = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Set inside the relay task. It is final once HandshakeAgainstRelayAsync has awaited that
        // task.
        var relayVerified = false;

        var code = await HandshakeAgainstRelayAsync(identity, async (relay, relayCertificate) =>
        {
            // The client's first frame is the hello carrying its public key.
            var hello = OrbitRelayPayloadCodec.DecodeHello((await relay.ReceiveAsync(default))!.Payload.Span);
            var spki = Convert.FromBase64String(hello.PublicKeySpkiBase64);
            var challenge = RandomNumberGenerator.GetBytes(32);
            // Taken from the relay's own certificate. The client derives its binding from the
            // certificate TLS presented, so both sides must agree for the signature to verify.
            var binding = OrbitRelayChannelBinding.ForCertificate(relayCertificate);
            await relay.SendAsync(ChallengeFrame(challenge, binding), default);

            var answer = (await relay.ReceiveAsync(default))!;
            var signature = OrbitRelayPayloadCodec.DecodeSignature(answer.Payload.Span);
            relayVerified = hello is { Protocol: "orbit-relay-v2", Role: Role }
                && hello.KeyId == OrbitRelayAuthProtocol.KeyId(spki)
                && answer.Type == OrbitRelayFrameType.Signature
                && OrbitRelayAuthProtocol.Verify(spki, Role, challenge, binding, signature)
                // The same signature must not pass for another channel.
                && !OrbitRelayAuthProtocol.Verify(spki, Role, challenge, SHA256.HashData(challenge), signature);
            // On a failed check the client gets a failure frame, so the Assert.Null on its code
            // fails too.
            await relay.SendAsync(relayVerified
                ? new OrbitRelayFrame(OrbitRelayFrameType.RegisterOk, 0, ReadOnlyMemory<byte>.Empty)
                : Failure("RELAY_SIGNATURE_INVALID"), default);
        });

        Assert.True(relayVerified);
        Assert.Null(code);
    }

    public enum RelayMisbehaviour { RefusesHello, ClosesAfterHello }

    [Theory]
    [InlineData(RelayMisbehaviour.RefusesHello, "RELAY_ROLE_NOT_ALLOWED")]
    [InlineData(RelayMisbehaviour.ClosesAfterHello, "RELAY_CONNECTION_CLOSED")]
    public async Task Client_returns_the_code_for_a_relay_that_does_not_register_it(
        RelayMisbehaviour misbehaviour, string expectedCode)
    {
        using var identity = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var code = await HandshakeAgainstRelayAsync(identity, async (relay, _) =>
        {
            // The hello is read and ignored before misbehaving.
            await relay.ReceiveAsync(default);
            switch (misbehaviour)
            {
                case RelayMisbehaviour.RefusesHello:
                    await relay.SendAsync(Failure("RELAY_ROLE_NOT_ALLOWED"), default);
                    break;
                case RelayMisbehaviour.ClosesAfterHello:
                    // Disposing the relay's channel ends the connection, and the client reports
                    // RELAY_CONNECTION_CLOSED.
                    await relay.DisposeAsync();
                    break;
            }
        });

        Assert.Equal(expectedCode, code);
    }

    private static OrbitRelayFrame ChallengeFrame(byte[] challenge, byte[] binding) =>
        new(OrbitRelayFrameType.Challenge, 0, OrbitRelayPayloadCodec.Encode(new OrbitRelayChallenge(
            Convert.ToBase64String(challenge), Convert.ToBase64String(binding))));

    private static OrbitRelayFrame Failure(string code) =>
        new(OrbitRelayFrameType.Failure, 0, OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure(code)));

    /// <summary>
    /// Runs the relay end and the client handshake at once; the client accepts the relay's TLS
    /// certificate through its SHA-256 pin, as OrbitRelayClientSocket does.
    /// </summary>
    private static async Task<string?> HandshakeAgainstRelayAsync(
        ECDsa identity, Func<IRelayChannel, X509Certificate2, Task> relayEnd)
    {
        // One 20-second limit covers the accept, both TLS handshakes and the relay exchange.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var relayCertificate = LoopbackPort.SelfSigned("CN=relay.test");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // Runs on its own task, because the TLS handshake needs the client connecting at the
            // same time.
            var relayTask = Task.Run(async () =>
            {
                using var tcp = await listener.AcceptTcpClientAsync(timeout.Token);
                await using var tls = new SslStream(tcp.GetStream());
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = relayCertificate
                }, timeout.Token);
                await using var relay = new WebSocketRelayChannel(
                    WebSocket.CreateFromStream(tls, new WebSocketCreationOptions { IsServer = true }), "client");
                await relayEnd(relay, relayCertificate);
            }, timeout.Token);

            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, timeout.Token);
            await using var clientTls = new SslStream(client.GetStream());
            // The pin is the hex of the same binding value, so the validator accepts only this
            // relay certificate.
            var pin = Convert.ToHexString(OrbitRelayChannelBinding.ForCertificate(relayCertificate));
            await clientTls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "relay.test",
                RemoteCertificateValidationCallback = OrbitRelayCertificatePin.Validator(pin)
            }, timeout.Token);
            // The binding given to the handshake comes from the certificate the client actually
            // saw.
            var presented = new X509Certificate2(clientTls.RemoteCertificate!);

            string? code;
            await using (var channel = new WebSocketRelayChannel(
                             WebSocket.CreateFromStream(clientTls, new WebSocketCreationOptions()), "relay.test"))
            {
                code = await new RelayClientHandshake(identity, Role, () => DateTimeOffset.UtcNow)
                    .RunAsync(channel, OrbitRelayChannelBinding.ForCertificate(presented), timeout.Token);
            }
            // Awaiting here rethrows any relay-side failure.
            await relayTask;
            return code;
        }
        finally
        {
            // Stopped even when the handshake or the relay throws.
            listener.Stop();
        }
    }
}
