/*
 * Checks the relay's frame and payload codecs. One test round-trips a frame carrying the largest
 * payload, then each payload record. The other feeds truncated, padded, oversized or unknown input
 * and expects an OrbitRelayProtocolException carrying a specific code.
 */
using Orbit.Transport.Protocol;

namespace Security.Tests.Orbit;

public sealed class OrbitRelayCodecTests
{
    [Fact]
    public void Frames_and_payloads_round_trip_up_to_the_channel_buffer()
    {
        // The largest session write (65528 bytes) must make a frame that fills, and fits, the
        // 65536-byte receive buffer.
        var payload = new byte[OrbitRelayFrameCodec.MaxPayloadSize];
        Random.Shared.NextBytes(payload);
        // The encoded frame is 65536 bytes for a 65528-byte payload, so the frame adds 8 bytes.
        var bytes = OrbitRelayFrameCodec.Encode(new OrbitRelayFrame(OrbitRelayFrameType.SessionData, 0xDEADBEEF, payload));
        Assert.Equal(65536, bytes.Length);

        // Decoding restores the type, the channel id and every payload byte.
        var frame = OrbitRelayFrameCodec.Decode(bytes);
        Assert.Equal((OrbitRelayFrameType.SessionData, 0xDEADBEEFu), (frame.Type, frame.ChannelId));
        Assert.Equal(payload, frame.Payload.ToArray());

        // The payload records compare by value, so Assert.Equal checks every field after the round
        // trip.
        var hello = new OrbitRelayHello("orbit-relay-v2", "agent", "ab12", "AAEC");
        var challenge = new OrbitRelayChallenge("Y2hhbGxlbmdl", "YmluZGluZw==");
        var signature = new OrbitRelaySignature(1_700_000_000, "c2ln");
        var failure = new OrbitRelayFailure("RELAY_ROLE_NOT_ALLOWED");
        Assert.Equal(hello, OrbitRelayPayloadCodec.DecodeHello(OrbitRelayPayloadCodec.Encode(hello)));
        Assert.Equal(challenge, OrbitRelayPayloadCodec.DecodeChallenge(OrbitRelayPayloadCodec.Encode(challenge)));
        Assert.Equal(signature, OrbitRelayPayloadCodec.DecodeSignature(OrbitRelayPayloadCodec.Encode(signature)));
        Assert.Equal(failure, OrbitRelayPayloadCodec.DecodeFailure(OrbitRelayPayloadCodec.Encode(failure)));
    }

    [Fact]
    public void Truncated_oversized_or_unknown_frames_and_payloads_are_rejected_with_their_code()
    {
        var frame = OrbitRelayFrameCodec.Encode(new OrbitRelayFrame(OrbitRelayFrameType.Failure, 0,
            OrbitRelayPayloadCodec.Encode(new OrbitRelayFailure("X"))));
        // Works on a clone so that frame stays valid for the other cases. Setting byte 0 to 0xEE
        // gives an unknown type.
        var unknownType = (byte[])frame.Clone();
        unknownType[0] = 0xEE;

        // A 5-byte prefix, a frame missing its last byte and one with an extra byte appended are
        // all malformed. The frame's length has to match exactly.
        Assert.Equal("RELAY_FRAME_MALFORMED", Code(() => OrbitRelayFrameCodec.Decode(frame.AsSpan(0, 5))));
        Assert.Equal("RELAY_FRAME_MALFORMED", Code(() => OrbitRelayFrameCodec.Decode(frame.AsSpan(0, frame.Length - 1))));
        Assert.Equal("RELAY_FRAME_MALFORMED", Code(() => OrbitRelayFrameCodec.Decode([.. frame, 0])));
        Assert.Equal("RELAY_FRAME_TYPE_UNKNOWN", Code(() => OrbitRelayFrameCodec.Decode(unknownType)));
        // One byte over the 65536-byte limit is rejected as too large, both when decoding and when
        // encoding.
        Assert.Equal("RELAY_FRAME_TOO_LARGE", Code(() => OrbitRelayFrameCodec.Decode(new byte[65537])));
        Assert.Equal("RELAY_FRAME_TOO_LARGE", Code(() => OrbitRelayFrameCodec.Encode(new OrbitRelayFrame(
            OrbitRelayFrameType.SessionData, 1, new byte[OrbitRelayFrameCodec.MaxPayloadSize + 1]))));

        var challenge = OrbitRelayPayloadCodec.Encode(new OrbitRelayChallenge("Y2hhbGxlbmdl", "YmluZGluZw=="));
        Assert.Equal("RELAY_FRAME_MALFORMED", Code(() => OrbitRelayPayloadCodec.DecodeChallenge(challenge.AsSpan(0, challenge.Length - 3))));
        // A challenge with only its first field is malformed, as is a truncated encoding.
        Assert.Equal("RELAY_FRAME_MALFORMED", Code(() => OrbitRelayPayloadCodec.DecodeChallenge("{\"challengeBase64\":\"AA==\"}"u8)));
    }

    /// <summary>
    /// Asserts that the decode throws and returns the exception's code.
    /// </summary>
    private static string Code(Action decode) => Assert.Throws<OrbitRelayProtocolException>(decode).Code;
}
