// Part of the Orbit relay stand-in (see Program.cs): the handshake with each agent and the sessions it carries.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Orbit.Transport.Channels;
using Orbit.Transport.Protocol;

namespace Relay;

/// <summary>
/// The relay's side of <c>orbit-relay-v2</c>: Hello → Challenge (32 random bytes and the relay's channel binding, the
/// SHA-256 of its certificate) → Signature, checked with the key of the Hello → RegisterOk, or a Failure with its code.
/// Then each channel id the agent sends <c>SessionData</c> on is a session: its first frame opens a TCP connection to the
/// gateway, the bytes go both ways as <c>SessionData</c>, and a <c>SessionClose</c> from either end closes it.
/// </summary>
public sealed class RelayState(IPEndPoint gateway, X509Certificate2 certificate, TextWriter output)
{
    /// <summary>The only role this relay registers: agents, whose sessions go to the gateway.</summary>
    public const string AgentRole = "agent";

    /// <summary>How far the signed time may be from the relay's clock.</summary>
    public static readonly TimeSpan SignatureWindow = TimeSpan.FromMinutes(5);

    private readonly object gate = new();
    private readonly List<Link> links = [];
    private readonly byte[] channelBinding = OrbitRelayChannelBinding.ForCertificate(certificate);

    /// <summary>A registered agent: its key id, where it came from, the sessions it opened and whether it is still linked.</summary>
    public sealed class Link(string keyId, string remote)
    {
        private int sessions, connected = 1;
        public string KeyId { get; } = keyId;
        public string Remote { get; } = remote;
        public int Sessions => Volatile.Read(ref sessions);
        public bool Connected => Volatile.Read(ref connected) == 1;
        internal int Opened() => Interlocked.Increment(ref sessions);
        internal void Ended() => Volatile.Write(ref connected, 0);
    }

    public IPEndPoint Gateway { get; } = gateway;

    public IReadOnlyList<Link> Links { get { lock (gate) return [.. links]; } }

    /// <summary>One agent's link, from its Hello until it closes.</summary>
    public async Task ServeAsync(IRelayChannel channel, CancellationToken ct)
    {
        Link? link;
        try { link = await RegisterAsync(channel, ct); }
        catch (Exception ex) when (ex is OperationCanceledException or System.Net.WebSockets.WebSocketException or OrbitRelayProtocolException)
        {
            Print($"Relay: handshake con {channel.RemoteAddress} interrumpido ({ex.GetType().Name}).");
            return;
        }
        if (link is null) return;
        lock (gate) links.Add(link);
        Print($"Relay: agente {link.KeyId} registrado desde {link.Remote}.");
        var sessions = new ConcurrentDictionary<uint, Session>();
        try
        {
            while (await channel.ReceiveAsync(ct) is { } frame)
            {
                if (frame.Type == OrbitRelayFrameType.SessionClose)
                {
                    if (sessions.TryRemove(frame.ChannelId, out var closed)) closed.CloseFromAgent();
                }
                else if (frame.Type == OrbitRelayFrameType.SessionData && frame.ChannelId != 0)
                {
                    if (!sessions.TryGetValue(frame.ChannelId, out var session))
                    {
                        session = await Session.OpenAsync(this, channel, link, frame.ChannelId, sessions, ct);
                        if (session is null) continue;
                    }
                    await session.ToGatewayAsync(frame.Payload, ct);
                }
                else
                {
                    await channel.SendAsync(Failure("RELAY_FRAME_TYPE_UNKNOWN"), ct);
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.Net.WebSockets.WebSocketException or OrbitRelayProtocolException)
        {
            Print($"Relay: el vínculo del agente {link.KeyId} se cortó ({ex.GetType().Name}).");
        }
        finally
        {
            link.Ended();
            foreach (var session in sessions.Values) session.CloseFromAgent();
            Print($"Relay: agente {link.KeyId} desconectado ({link.Sessions} sesiones llevadas).");
        }
    }

    /// <summary>The handshake; null when the agent was refused (the Failure is sent) or left.</summary>
    private async Task<Link?> RegisterAsync(IRelayChannel channel, CancellationToken ct)
    {
        if (await channel.ReceiveAsync(ct) is not { Type: OrbitRelayFrameType.Hello, ChannelId: 0 } helloFrame)
            return await RefuseAsync(channel, "RELAY_HELLO_EXPECTED");
        var hello = OrbitRelayPayloadCodec.DecodeHello(helloFrame.Payload.Span);
        if (hello.Protocol != "orbit-relay-v2") return await RefuseAsync(channel, "RELAY_PROTOCOL_UNSUPPORTED");
        if (hello.Role != AgentRole) return await RefuseAsync(channel, "RELAY_ROLE_NOT_ALLOWED");
        byte[] spki;
        try { spki = Convert.FromBase64String(hello.PublicKeySpkiBase64); }
        catch (FormatException) { return await RefuseAsync(channel, "RELAY_KEY_INVALID"); }
        if (OrbitRelayAuthProtocol.KeyId(spki) != hello.KeyId) return await RefuseAsync(channel, "RELAY_KEY_ID_MISMATCH");

        var challenge = RandomNumberGenerator.GetBytes(32);
        await channel.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.Challenge, 0, OrbitRelayPayloadCodec.Encode(
            new OrbitRelayChallenge(Convert.ToBase64String(challenge), Convert.ToBase64String(channelBinding)))), ct);
        if (await channel.ReceiveAsync(ct) is not { Type: OrbitRelayFrameType.Signature, ChannelId: 0 } signatureFrame)
            return await RefuseAsync(channel, "RELAY_SIGNATURE_EXPECTED");
        var signature = OrbitRelayPayloadCodec.DecodeSignature(signatureFrame.Payload.Span);
        bool valid;
        try { valid = OrbitRelayAuthProtocol.Verify(spki, hello.Role, challenge, channelBinding, signature); }
        catch (CryptographicException) { return await RefuseAsync(channel, "RELAY_KEY_INVALID"); }
        if (!valid) return await RefuseAsync(channel, "RELAY_SIGNATURE_INVALID");
        if ((DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(signature.SignedAtUnixSeconds)).Duration() > SignatureWindow)
            return await RefuseAsync(channel, "RELAY_SIGNATURE_EXPIRED");

        await channel.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.RegisterOk, 0, ReadOnlyMemory<byte>.Empty), ct);
        return new Link(hello.KeyId, channel.RemoteAddress);
    }

    private async Task<Link?> RefuseAsync(IRelayChannel channel, string code)
    {
        Print($"Relay: {channel.RemoteAddress} rechazado: {code}.");
        await channel.SendAsync(Failure(code), CancellationToken.None);
        return null;
    }

    private static OrbitRelayFrame Failure(string code) =>
        new(OrbitRelayFrameType.Failure, 0, OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure(code)));

    /// <summary>A session's close carries the failure shape with its reason.</summary>
    private static OrbitRelayFrame SessionClose(uint channelId, string code) =>
        new(OrbitRelayFrameType.SessionClose, channelId, OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure(code)));

    private void Print(string line)
    {
        lock (output)
        {
            output.WriteLine(line);
            output.Flush();
        }
    }

    /// <summary>One session: a TCP connection to the gateway, and the pump that sends what the gateway writes back to the agent.</summary>
    private sealed class Session
    {
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        private readonly Link link;
        private readonly uint id;
        private long up, down;
        private int closed;

        private Session(TcpClient tcp, Link link, uint id)
        {
            this.tcp = tcp;
            stream = tcp.GetStream();
            this.link = link;
            this.id = id;
        }

        /// <summary>Connects to the gateway; if it cannot, the agent gets the session closed with RELAY_UPSTREAM_UNAVAILABLE.</summary>
        public static async Task<Session?> OpenAsync(RelayState relay, IRelayChannel channel, Link link, uint id,
            ConcurrentDictionary<uint, Session> sessions, CancellationToken ct)
        {
            var tcp = new TcpClient();
            try { await tcp.ConnectAsync(relay.Gateway, ct); }
            catch (SocketException)
            {
                tcp.Dispose();
                relay.Print($"Relay: sesión {id} del agente {link.KeyId}: el gateway {relay.Gateway} no contesta.");
                await channel.SendAsync(SessionClose(id, "RELAY_UPSTREAM_UNAVAILABLE"), ct);
                return null;
            }
            var session = new Session(tcp, link, id);
            sessions[id] = session;
            relay.Print($"Relay: sesión {id} (#{link.Opened()}) del agente {link.KeyId} → {relay.Gateway}.");
            _ = session.FromGatewayAsync(relay, channel, sessions, ct);
            return session;
        }

        public async Task ToGatewayAsync(ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            Interlocked.Add(ref up, payload.Length);
            try { await stream.WriteAsync(payload, ct); }
            catch (IOException) { CloseFromAgent(); }
        }

        /// <summary>The agent closed the session (or its link ended): the gateway connection goes.</summary>
        public void CloseFromAgent()
        {
            if (Interlocked.Exchange(ref closed, 1) == 0) tcp.Dispose();
        }

        private async Task FromGatewayAsync(RelayState relay, IRelayChannel channel, ConcurrentDictionary<uint, Session> sessions, CancellationToken ct)
        {
            var buffer = new byte[OrbitRelayFrameCodec.MaxPayloadSize];
            try
            {
                for (int read; (read = await stream.ReadAsync(buffer, ct)) > 0;)
                {
                    Interlocked.Add(ref down, read);
                    await channel.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.SessionData, id, buffer.AsMemory(0, read).ToArray()), ct);
                }
                // The gateway closed: so does the agent's end, unless the agent closed first.
                if (Interlocked.Exchange(ref closed, 1) == 0)
                {
                    sessions.TryRemove(id, out _);
                    tcp.Dispose();
                    await channel.SendAsync(SessionClose(id, "RELAY_CONNECTION_CLOSED"), ct);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException
                                           or System.Net.WebSockets.WebSocketException)
            {
                CloseFromAgent();
                sessions.TryRemove(id, out _);
            }
            relay.Print($"Relay: sesión {id} del agente {link.KeyId} cerrada ({Interlocked.Read(ref up)} bytes hacia el gateway, {Interlocked.Read(ref down)} de vuelta).");
        }
    }
}
