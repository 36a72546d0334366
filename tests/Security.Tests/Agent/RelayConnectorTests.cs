/*
 * Tests SatelliteRelayConnector against relays on loopback. The first test lists a free port with
 * no pin ahead of an in-process relay, and checks that the link goes through the second relay and
 * that the relay registered the identity's key id. The theory replaces the relay with a hand-built
 * TLS and WebSocket server whose handshake is scripted per Misbehaviour. It checks the refusal
 * code and whether the agent ever sent a Signature frame. ConnectThroughRelayAsync owns the
 * listener, the server task and a 20-second timeout shared by both ends.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Agent.Transport;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging.Abstractions;
using Orbit.Transport.Channels;
using Orbit.Transport.Protocol;
using Relay;

namespace Security.Tests.Agent;

/// <summary>
/// <see cref="SatelliteRelayConnector"/>: the relays in order, and the handshake's refusals over the connector's own
/// pinned WebSocket, the channel binding taken from the certificate that TLS connection presented. In the CLI tests'
/// collection: the relay stand-in writes to the console, which those tests swap.
/// </summary>
[Collection(nameof(AgentCommandLineTests))]
public sealed class RelayConnectorTests
{
    [Fact]
    public async Task The_connector_tries_the_relays_in_order_and_links_through_the_first_that_registers_the_agent()
    {
        using var identity = LoopbackPort.SelfSigned("CN=CLM Agent Identity");
        await using var relay = await RelayProgram.StartAsync(["--gateway", $"127.0.0.1:{LoopbackPort.Free()}"]);
        // The first target has nothing behind it and no pin, so the connector must move on to the
        // second, which carries the relay's pin.
        AgentRelayTarget[] relays = [new($"wss://127.0.0.1:{LoopbackPort.Free()}/"), new(relay.Url.AbsoluteUri, relay.PinSha256)];

        await using (var connection = await new SatelliteRelayConnector(relays, identity, NullLogger.Instance).ConnectAsync(default))
        {
            Assert.Equal(relays[1], connection.Relay);
            // The descriptor hashes the whole relay list, including the target that failed, not
            // only the relay in use.
            Assert.Equal(new AgentTransportDescriptor("OrbitRelay", AgentRelayList.Sha256(relays)), connection.Descriptor);
            Assert.Equal(OrbitRelayAuthProtocol.KeyId(identity.PublicKey.ExportSubjectPublicKeyInfo()), Assert.Single(relay.State.Links).KeyId);
            Assert.False(connection.Completion.IsCompleted);
        }
    }

    public enum Misbehaviour { ShortChallenge, OtherChannelBinding, RefusesTheSignature }

    [Theory]
    [InlineData(Misbehaviour.ShortChallenge, "RELAY_CHALLENGE_MISMATCH")]
    [InlineData(Misbehaviour.OtherChannelBinding, "RELAY_CHANNEL_BINDING_MISMATCH")]
    [InlineData(Misbehaviour.RefusesTheSignature, "RELAY_SIGNATURE_INVALID")]
    public async Task A_relay_that_does_not_register_the_agent_fails_the_connect_with_the_handshake_code(Misbehaviour misbehaviour, string code)
    {
        using var identity = LoopbackPort.SelfSigned("CN=CLM Agent Identity");
        using var relayCertificate = LoopbackPort.SelfSigned("CN=relay.test");
        var binding = OrbitRelayChannelBinding.ForCertificate(relayCertificate);
        OrbitRelayFrame? afterChallenge = null;

        var refused = await ConnectThroughRelayAsync(identity, relayCertificate, async relay =>
        {
            await relay.ReceiveAsync(default);
            // Only ShortChallenge sends 16 bytes instead of 32. OtherChannelBinding offers a hash
            // of the real binding, which differs from what the connector derives from the
            // certificate it saw.
            var (challenge, offered) = misbehaviour switch
            {
                Misbehaviour.ShortChallenge => (RandomNumberGenerator.GetBytes(16), binding),
                // The binding of another certificate, as a relay in the middle would offer.
                Misbehaviour.OtherChannelBinding => (RandomNumberGenerator.GetBytes(32), SHA256.HashData(binding)),
                _ => (RandomNumberGenerator.GetBytes(32), binding),
            };
            await relay.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.Challenge, 0, OrbitRelayPayloadCodec.Encode(
                new OrbitRelayChallenge(Convert.ToBase64String(challenge), Convert.ToBase64String(offered)))), default);
            // For the two malformed challenges the agent is expected to send nothing back, so this
            // read may return null and the relay stops there. Otherwise it answers the signature
            // with a Failure frame.
            afterChallenge = await relay.ReceiveAsync(default);
            if (afterChallenge is not null)
                await relay.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.Failure, 0,
                    OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure("RELAY_SIGNATURE_INVALID"))), default);
        });

        Assert.Equal(code, refused.Code);
        // Nothing is signed for a challenge the agent refuses.
        Assert.Equal(misbehaviour == Misbehaviour.RefusesTheSignature, afterChallenge is { Type: OrbitRelayFrameType.Signature });
    }

    /// <summary>A relay end on 127.0.0.1 (TLS, the WebSocket upgrade, then <paramref name="relayEnd"/>), pinned by the connector.</summary>
    private static async Task<SatelliteRelayRefusedException> ConnectThroughRelayAsync(X509Certificate2 identity,
        X509Certificate2 relayCertificate, Func<IRelayChannel, Task> relayEnd)
    {
        // One token bounds the accept, the TLS handshake, the header read and the connect, so a
        // hung end fails the test within 20 seconds instead of blocking it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Port 0 lets the OS choose; the chosen port is read back from LocalEndpoint when the
        // target is built.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var relayTask = Task.Run(async () =>
            {
                using var tcp = await listener.AcceptTcpClientAsync(timeout.Token);
                await using var tls = new SslStream(tcp.GetStream());
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = relayCertificate }, timeout.Token);
                var head = new StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n") && await tls.ReadAsync(one, timeout.Token) == 1) head.Append((char)one[0]);
                var key = Regex.Match(head.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
                // The accept value is the Base64 SHA-1 of the client's key plus the fixed
                // WebSocket GUID, and the client checks it before switching protocols.
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await tls.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), timeout.Token);
                await using var relay = new WebSocketRelayChannel(WebSocket.CreateFromStream(tls, new WebSocketCreationOptions { IsServer = true }), "agent");
                await relayEnd(relay);
            }, timeout.Token);

            var target = new AgentRelayTarget($"wss://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/",
                Convert.ToHexString(OrbitRelayChannelBinding.ForCertificate(relayCertificate)));
            var refused = await Assert.ThrowsAsync<SatelliteRelayRefusedException>(
                () => new SatelliteRelayConnector([target], identity, NullLogger.Instance).ConnectAsync(timeout.Token));
            // Awaiting the server task after the throw surfaces any failure on the relay side,
            // such as a timed-out read.
            await relayTask;
            return refused;
        }
        finally
        {
            listener.Stop();
        }
    }
}
