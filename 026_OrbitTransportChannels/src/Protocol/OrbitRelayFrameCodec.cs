using System.Buffers.Binary;

namespace Orbit.Transport.Protocol;

/// <summary>
/// Binary layout of a frame, big-endian:
/// [0] type · [1] reserved, always 0 · [2..4) payload length · [4..8) channel id · payload.
/// The 8-byte header plus the largest payload (65528) is exactly the 65536-byte receive buffer of
/// <c>WebSocketRelayChannel</c>.
/// </summary>
public static class OrbitRelayFrameCodec
{
    public const int HeaderSize = 8;
    public const int MaxFrameSize = 65536;
    public const int MaxPayloadSize = MaxFrameSize - HeaderSize;

    public static byte[] Encode(OrbitRelayFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Payload.Length > MaxPayloadSize)
            throw new OrbitRelayProtocolException("RELAY_FRAME_TOO_LARGE");

        var bytes = new byte[HeaderSize + frame.Payload.Length];
        bytes[0] = (byte)frame.Type;
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), (ushort)frame.Payload.Length);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), frame.ChannelId);
        frame.Payload.Span.CopyTo(bytes.AsSpan(HeaderSize));
        return bytes;
    }

    /// <summary>
    /// The payload is copied: the channel reuses its receive buffer for the next message.
    /// </summary>
    public static OrbitRelayFrame Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > MaxFrameSize)
            throw new OrbitRelayProtocolException("RELAY_FRAME_TOO_LARGE");
        if (bytes.Length < HeaderSize || bytes[1] != 0)
            throw new OrbitRelayProtocolException("RELAY_FRAME_MALFORMED");

        var type = (OrbitRelayFrameType)bytes[0];
        if (!Enum.IsDefined(type))
            throw new OrbitRelayProtocolException("RELAY_FRAME_TYPE_UNKNOWN");

        // A cut message, or one with bytes after the payload, does not match its declared length.
        var payloadLength = BinaryPrimitives.ReadUInt16BigEndian(bytes[2..]);
        if (payloadLength != bytes.Length - HeaderSize)
            throw new OrbitRelayProtocolException("RELAY_FRAME_MALFORMED");

        return new OrbitRelayFrame(type,
            BinaryPrimitives.ReadUInt32BigEndian(bytes[4..]),
            bytes[HeaderSize..].ToArray());
    }
}
