/*
 * Authenticates this side to the relay over an open channel in four steps: it sends Hello with
 * role, key id and public key, receives a Challenge, sends a signed reply, and then receives
 * RegisterOk or Failure. The signature covers the challenge and the expected channel binding.
 * Nothing is signed unless the relay's offered binding matches byte for byte. Every outcome is
 * returned as an error code string rather than thrown, and null means the relay accepted.
 */
using System.Security.Cryptography;
using Orbit.Transport.Protocol;

namespace Orbit.Transport.Channels;

/// <summary>
/// Handshake en 4 mensajes del que se presenta ante el relay.
/// </summary>
public sealed class RelayClientHandshake(
    ECDsa identityKey,
    string role,
    Func<DateTimeOffset> clock)
{
    /// <returns>null si el relay acepta; en otro caso, el código de error.</returns>
    public async Task<string?> RunAsync(
        IRelayChannel channel,
        ReadOnlyMemory<byte> expectedChannelBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(channel);

        // The Hello carries both the key id derived from this SubjectPublicKeyInfo export and the
        // export itself in base64.
        var publicKey = identityKey.ExportSubjectPublicKeyInfo();
        var keyId = OrbitRelayAuthProtocol.KeyId(publicKey);

        await channel.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.Hello, 0,
            OrbitRelayPayloadCodec.Encode(new OrbitRelayHello(
                "orbit-relay-v2",
                role,
                keyId,
                Convert.ToBase64String(publicKey)))), cancellationToken);

        var firstFrame = await channel.ReceiveAsync(cancellationToken);
        if (firstFrame is null)
            return "RELAY_CONNECTION_CLOSED";
        // A Failure in place of the challenge passes the relay's own code through unchanged.
        if (firstFrame.Type == OrbitRelayFrameType.Failure)
            return OrbitRelayPayloadCodec.DecodeFailure(firstFrame.Payload.Span).Code;
        if (firstFrame.Type != OrbitRelayFrameType.Challenge)
            return "RELAY_FRAME_TYPE_UNKNOWN";

        var challenge = OrbitRelayPayloadCodec.DecodeChallenge(firstFrame.Payload.Span);
        byte[] challengeBytes;
        // A challenge that is not valid base64, or that does not decode to exactly 32 bytes, is
        // reported as a challenge mismatch.
        try
        {
            challengeBytes = Convert.FromBase64String(challenge.ChallengeBase64);
        }
        catch (FormatException)
        {
            return "RELAY_CHALLENGE_MISMATCH";
        }
        if (challengeBytes.Length != 32)
            return "RELAY_CHALLENGE_MISMATCH";

        // Si el relay no puede mostrar su identidad de canal, no se firma nada.
        if (!ChannelBindingMatches(
                challenge.ChannelBindingBase64,
                expectedChannelBinding.Span))
            return "RELAY_CHANNEL_BINDING_MISMATCH";

        // The signing time comes from the injected clock and is read once here.
        await channel.SendAsync(new OrbitRelayFrame(OrbitRelayFrameType.Signature, 0,
            OrbitRelayPayloadCodec.Encode(OrbitRelayAuthProtocol.Sign(
                identityKey, role, challengeBytes, expectedChannelBinding.Span, clock()))), cancellationToken);

        var result = await channel.ReceiveAsync(cancellationToken);
        if (result is null)
            return "RELAY_CONNECTION_CLOSED";
        // Only RegisterOk counts as success; any other frame type after the signature is reported
        // as unknown.
        return result.Type switch
        {
            OrbitRelayFrameType.RegisterOk => null,
            OrbitRelayFrameType.Failure => OrbitRelayPayloadCodec.DecodeFailure(result.Payload.Span).Code,
            _ => "RELAY_FRAME_TYPE_UNKNOWN"
        };
    }

    private static bool ChannelBindingMatches(string offeredBase64, ReadOnlySpan<byte> expected)
    {
        byte[] offered;
        try
        {
            offered = Convert.FromBase64String(offeredBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        // FixedTimeEquals returns false when the lengths differ, so a truncated or padded binding
        // fails just like a wrong one.
        return CryptographicOperations.FixedTimeEquals(offered, expected);
    }
}
