/*
 * Carries relay frames as binary WebSocket messages, one encoded frame per message. Sends are
 * serialized by a one-slot semaphore, since a WebSocket allows only one send at a time. Receives
 * reassemble message fragments into a single reused buffer of the maximum frame size.
 */
using System.Net.WebSockets;
using Orbit.Transport.Protocol;

namespace Orbit.Transport.Channels;

public sealed class WebSocketRelayChannel(WebSocket socket,
string remoteAddress) : IRelayChannel
{
    private static readonly TimeSpan PlazoDelCierreCortes = TimeSpan.FromSeconds(2);

    /// <summary>
    /// This buffer is reused across receives, so ReceiveAsync must not run concurrently with
    /// itself.
    /// </summary>
    private readonly byte[] buffer = new byte[OrbitRelayFrameCodec.MaxFrameSize];
    private readonly SemaphoreSlim sendGate = new(1, 1);

    public string RemoteAddress { get; } = remoteAddress;

    public async ValueTask SendAsync(OrbitRelayFrame frame, CancellationToken cancellationToken)
    {
        var bytes = OrbitRelayFrameCodec.Encode(frame);
        await sendGate.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, cancellationToken);
        }
        finally
        {
            sendGate.Release();
        }
    }

    public async ValueTask<OrbitRelayFrame?> ReceiveAsync(CancellationToken cancellationToken)
    {
        var offset = 0;
        while (true)
        {
            // The check runs before each read, so a message that ends within MaxFrameSize bytes
            // still decodes; only a message needing more room fails.
            if (offset == buffer.Length)
                throw new OrbitRelayProtocolException("RELAY_FRAME_TOO_LARGE");

            var result = await socket.ReceiveAsync(buffer.AsMemory(offset), cancellationToken);
            // A Close message yields null, the channel's end-of-link signal; text messages are a
            // protocol error.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            if (result.MessageType != WebSocketMessageType.Binary)
                throw new OrbitRelayProtocolException("RELAY_FRAME_MALFORMED");

            offset += result.Count;
            if (result.EndOfMessage) break;
        }

        return OrbitRelayFrameCodec.Decode(buffer.AsSpan(0, offset));
    }

    public async ValueTask DisposeAsync()
    {
        // The close handshake is attempted only from a state where this side may still send its
        // close.
        if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
        {
            // La respuesta del otro lado puede no llegar nunca: el cierre con saludo
            // se acota para no detener el apagado.
            using var plazo = new CancellationTokenSource(PlazoDelCierreCortes);
            try
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", plazo.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (WebSocketException)
            {
            }
        }
        // The socket and the gate are disposed whether or not the close handshake completed.
        socket.Dispose();
        sendGate.Dispose();
    }
}
