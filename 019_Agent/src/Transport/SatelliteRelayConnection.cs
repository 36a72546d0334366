using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;
using Orbit.Transport.Channels;
using Orbit.Transport.Protocol;

namespace Agent.Transport;

/// <summary>
/// An open link to an Orbit relay, registered (<see cref="SatelliteRelayConnector"/>), as the hub connection's transport.
/// <see cref="Proxy"/> is a local HTTP proxy on loopback: every <c>CONNECT</c> the hub connection makes through it becomes
/// a relay session (<see cref="RelaySessionStream"/>, channel ids 1, 2, …; its first <c>SessionData</c> opens it at the
/// relay, which pipes it to the gateway), so the TLS to the gateway, with the agent's client certificate, stays end to
/// end. One receiver reads the link and hands each frame to its session. <see cref="Completion"/> ends when the link does.
/// </summary>
public sealed class SatelliteRelayConnection : IAgentTransportSession
{
    private static readonly byte[] Established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
    private static readonly byte[] NotAllowed = Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");

    private readonly IRelayChannel link;
    private readonly ILogger logger;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentDictionary<uint, RelaySessionStream> sessions = new();
    private readonly CancellationTokenSource stop = new();
    private readonly CancellationTokenSource closing = new();
    private readonly Task accepting;
    private int lastChannelId;

    internal SatelliteRelayConnection(IRelayChannel link, AgentRelayTarget relay, AgentTransportDescriptor descriptor, ILogger logger)
    {
        this.link = link;
        this.logger = logger;
        Relay = relay;
        Descriptor = descriptor;
        listener.Start();
        Proxy = new LocalProxy(new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/"));
        Completion = ReceiveAsync(stop.Token);
        accepting = AcceptAsync(closing.Token);
    }

    /// <summary>The relay this link goes through.</summary>
    public AgentRelayTarget Relay { get; }

    public IWebProxy Proxy { get; }

    public Task Completion { get; }

    public AgentTransportDescriptor Descriptor { get; }

    public async ValueTask DisposeAsync()
    {
        listener.Stop();
        // The sessions end first, each telling the relay while the link is still open: a send still waiting for the
        // link when it is disposed would never be let through. Then closing the link ends the receiver; a close that fails
        // (it races the receiver) does not hold up the rest.
        await closing.CancelAsync();
        await accepting;
        try { await link.DisposeAsync(); }
        catch (System.Net.WebSockets.WebSocketException) { }
        await stop.CancelAsync();
        await Completion;
        closing.Dispose();
        stop.Dispose();
    }

    /// <summary>The receiver: SessionData to its session, SessionClose ends that session's reading.</summary>
    private async Task ReceiveAsync(CancellationToken ct)
    {
        await Task.Yield();
        try
        {
            while (await link.ReceiveAsync(ct) is { } frame)
            {
                switch (frame.Type)
                {
                    case OrbitRelayFrameType.SessionData when sessions.TryGetValue(frame.ChannelId, out var session):
                        session.Deliver(frame.Payload);
                        break;
                    case OrbitRelayFrameType.SessionClose when sessions.TryRemove(frame.ChannelId, out var session):
                        session.CompleteReading();
                        break;
                    case OrbitRelayFrameType.Failure:
                        logger.LogWarning("El relé {Relay} cierra el vínculo: {Code}.", Relay.Url,
                            OrbitRelayPayloadCodec.DecodeFailure(frame.Payload.Span).Code);
                        return;
                    case OrbitRelayFrameType.SessionData or OrbitRelayFrameType.SessionClose:
                        // A session this end already closed.
                        break;
                    default:
                        logger.LogWarning("El relé {Relay} mandó {Type} fuera del handshake: se cierra el vínculo.", Relay.Url, frame.Type);
                        return;
                }
            }
            logger.LogInformation("El relé {Relay} cerró el vínculo.", Relay.Url);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning("El vínculo con el relé {Relay} se cortó ({ExceptionType}: {Message}).", Relay.Url, ex.GetType().Name, ex.Message);
        }
        catch (OperationCanceledException) { }
        finally
        {
            listener.Stop();
            foreach (var id in sessions.Keys)
                if (sessions.TryRemove(id, out var session)) session.CompleteReading();
        }
    }

    private async Task AcceptAsync(CancellationToken ct)
    {
        var clients = new List<Task>();
        try
        {
            while (true) clients.Add(ServeAsync(await listener.AcceptTcpClientAsync(ct), ct));
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { }
        await Task.WhenAll(clients);
    }

    /// <summary>One proxy client: its <c>CONNECT</c> is answered here and the tunnel is a relay session.</summary>
    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            var stream = client.GetStream();
            RelaySessionStream? session = null;
            try
            {
                if (!(await ReadRequestHeadAsync(stream, ct)).StartsWith("CONNECT ", StringComparison.Ordinal))
                {
                    await stream.WriteAsync(NotAllowed, ct);
                    return;
                }
                var id = (uint)Interlocked.Increment(ref lastChannelId);
                session = new RelaySessionStream(link, id, logger);
                sessions[id] = session;
                await stream.WriteAsync(Established, ct);
                var fromRelay = CopyFromRelayAsync(session, client, ct);
                try { await stream.CopyToAsync(session, ct); }
                catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
                // The hub connection closed its end: the relay is told (SessionClose) and the reading ends.
                sessions.TryRemove(id, out _);
                await session.DisposeAsync();
                await fromRelay;
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException
                                           or OrbitRelayProtocolException or System.Net.WebSockets.WebSocketException)
            {
                logger.LogDebug("Sesión del relé terminada: {ExceptionType}.", ex.GetType().Name);
                if (session is not null)
                {
                    sessions.TryRemove(session.ChannelId, out _);
                    await session.DisposeAsync();
                }
            }
        }
    }

    /// <summary>What the relay sends goes to the client; when the relay closes the session, so does the client's socket.</summary>
    private static async Task CopyFromRelayAsync(RelaySessionStream session, TcpClient client, CancellationToken ct)
    {
        try
        {
            await session.CopyToAsync(client.GetStream(), ct);
            client.Client.Shutdown(SocketShutdown.Both);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException) { }
    }

    /// <summary>The request line and headers, up to the blank line; the client sends nothing more before the answer.</summary>
    private static async Task<string> ReadRequestHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 8192)
        {
            if (await stream.ReadAsync(one, ct) == 0) break;
            head.Add(one[0]);
            if (head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n') break;
        }
        return Encoding.ASCII.GetString(head.ToArray());
    }

    /// <summary>Every request through this link's local proxy, the gateway on loopback too.</summary>
    private sealed class LocalProxy(Uri address) : IWebProxy
    {
        public ICredentials? Credentials { get; set; }
        public Uri GetProxy(Uri destination) => address;
        public bool IsBypassed(Uri host) => false;
    }
}
