/*
 * Exposes one multiplexed relay session as a Stream. Outgoing bytes are cut into SessionData
 * frames on the shared channel. Incoming payloads are pushed in by the link's receiver through
 * Deliver into an unbounded queue, and reads drain that queue, so a slow reader does not stall the
 * receiver. The closed flag is shared by the remote-close path and disposal, so a SessionClose
 * frame goes out at most once and never after the remote side has closed.
 */
using System.IO;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Orbit.Transport.Protocol;

namespace Orbit.Transport.Channels;

/// <summary>
/// Stream de una sesión multiplexada sobre el vínculo del relay.
/// Las escrituras salen como DATA; la entrada llega por el canal de sesión del
/// receptor, que ya está repartiendo el vínculo — así el consumidor vive su propio ritmo.
/// </summary>
public sealed class RelaySessionStream(
    IRelayChannel channel,
    uint channelId,
    ILogger? logger = null) : Stream
{
    /// <summary>
    /// Unbounded, so Deliver never waits; memory grows if the consumer does not read.
    /// </summary>
    private readonly Channel<ReadOnlyMemory<byte>> inbound =
        System.Threading.Channels.Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
    /// <summary>
    /// Holds the remainder of the last dequeued payload that has not yet been copied to a caller.
    /// </summary>
    private ReadOnlyMemory<byte> current = ReadOnlyMemory<byte>.Empty;
    private long bytesUp;
    private long bytesDown;
    /// <summary>
    /// Stays 0 while open and becomes 1 once closed locally or remotely; it is changed only with
    /// Interlocked.Exchange.
    /// </summary>
    private int closed;

    public uint ChannelId => channelId;
    public long BytesUp => Interlocked.Read(ref bytesUp);
    public long BytesDown => Interlocked.Read(ref bytesDown);

    /// <summary>Lo llama el receptor del canal de sesión al recibir un DATA de esta sesión.</summary>
    public void Deliver(ReadOnlyMemory<byte> payload)
    {
        Interlocked.Add(ref bytesDown, payload.Length);
        inbound.Writer.TryWrite(payload);
    }

    /// <summary>Lo llama el receptor del canal de sesión al recibir CLOSE remoto o caer la sesión.</summary>
    public void CompleteReading()
    {
        Interlocked.Exchange(ref closed, 1);
        inbound.Writer.TryComplete();
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (current.IsEmpty)
        {
            // Once the queue is completed and drained, ReadAsync throws ChannelClosedException,
            // which becomes the 0 that marks end of stream.
            try
            {
                current = await inbound.Reader.ReadAsync(cancellationToken);
            }
            catch (ChannelClosedException)
            {
                return 0;
            }
        }

        // A read may return less than the pending payload: with 10 bytes pending and a 4-byte
        // buffer, it returns 4 and keeps 6 for the next call.
        var take = Math.Min(buffer.Length, current.Length);
        current[..take].CopyTo(buffer);
        current = current[take..];
        return take;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (!buffer.IsEmpty)
        {
            // Each frame carries at most MaxPayloadSize bytes, so a write of twice that plus one
            // sends three frames, the last holding one byte.
            var take = Math.Min(buffer.Length, OrbitRelayFrameCodec.MaxPayloadSize);
            await channel.SendAsync(new OrbitRelayFrame(
                OrbitRelayFrameType.SessionData, channelId, buffer[..take]), cancellationToken);
            // bytesUp grows per sent frame, so after a failed send it counts only the frames
            // already sent.
            Interlocked.Add(ref bytesUp, take);
            buffer = buffer[take..];
        }
    }

    // Los síncronos delegan en los asíncronos.

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Nothing is buffered, because every write is already sent, so flushing has nothing to do.
    /// </summary>
    public override void Flush()
    {
    }

    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref closed, 1) == 0)
        {
            await TellTheRelayAsync();
        }
        // Stream.DisposeAsync calls Dispose, which finds closed already set, skips a second notice
        // and completes the inbound queue so pending reads end.
        await base.DisposeAsync();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (Interlocked.Exchange(ref closed, 1) == 0)
                _ = TellTheRelayAsync();
            inbound.Writer.TryComplete();
        }
        base.Dispose(disposing);
    }

    private async ValueTask TellTheRelayAsync()
    {
        try
        {
            // CancellationToken.None keeps the notice independent of any caller's cancellation.
            await channel.SendAsync(new OrbitRelayFrame(
                OrbitRelayFrameType.SessionClose, channelId,
                OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure(
                    "RELAY_CONNECTION_CLOSED"))), CancellationToken.None);
        }
        catch (Exception ex)
        {
            // El vínculo puede estar cayendo.
            logger?.LogDebug(ex, "No se pudo avisar al relay del cierre de la sesión del canal {ChannelId}", channelId);
        }
    }
}
