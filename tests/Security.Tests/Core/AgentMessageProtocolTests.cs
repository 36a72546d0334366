/*
 * Exercises the agent message protocol's signing, verification and size limits without a running
 * agent. Envelope builds an unsigned command envelope. SignCommand signs it with a P-256 key.
 * VerifyCommandSignature checks it against the descriptor that DescribeSigningKey produced for
 * that key. The tests change one thing at a time (a field, the key, the payload, the signature
 * bytes, the key's validity window or curve) and expect verification or validation to fail. The
 * last test checks the limits on idempotency keys, payloads and Base64 decoding, and the queued
 * command codec's length.
 */
using System.Security.Cryptography;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;

namespace Security.Tests.Core;

public sealed class AgentMessageProtocolTests
{
    /// <summary>
    /// Fixed once per test run, so the envelope times and descriptor windows all measure from the
    /// same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Builds an envelope for the current key's id, with a sequence of 7 and Unix-second times at
    /// Now and Now plus five minutes. It adds a random 16-byte nonce, the command's idempotency key
    /// (which must be set), its type and serialized payload, and an empty signature for SignCommand
    /// to fill.
    /// </summary>
    private static SignedAgentCommandEnvelope Envelope(AgentCommand command, AgentMessageSigningKeyDescriptor key) => new(
        AgentMessageProtocol.Version, AgentMessageProtocol.Algorithm, key.KeyId, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
        7, Now.ToUnixTimeSeconds(), Now.AddMinutes(5).ToUnixTimeSeconds(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
        command.IdempotencyKey!, AgentMessageProtocol.CommandType(command),
        Convert.ToBase64String(AgentMessageProtocol.SerializeCommand(command)), "");

    [Fact]
    public void Signed_command_verifies_and_reads_back_while_a_changed_field_does_not_verify()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var descriptor = AgentMessageProtocol.DescribeSigningKey(key, Now.AddMinutes(-1), Now.AddDays(1));
        // SignCommand returns the signed envelope. The descriptor's window runs from a minute ago
        // to a day ahead.
        var signed = AgentMessageProtocol.SignCommand(Envelope(new PingCommand { IdempotencyKey = "ping-1" }, descriptor), key);

        Assert.True(AgentMessageProtocol.IsValidDescriptor(descriptor, Now));
        Assert.True(AgentMessageProtocol.VerifyCommandSignature(signed, descriptor));
        Assert.Equal("agent.ping", signed.CommandType);
        var command = Assert.IsType<PingCommand>(AgentMessageProtocol.DeserializeCommand(Convert.FromBase64String(signed.CommandPayloadBase64)));
        Assert.Equal("ping-1", command.IdempotencyKey);

        // Changing only the sequence from 7 to 8 is enough to break verification.
        Assert.False(AgentMessageProtocol.VerifyCommandSignature(signed with { Sequence = 8 }, descriptor));
    }

    [Fact]
    public void Signatures_from_another_key_over_other_bytes_or_malformed_are_refused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var descriptor = AgentMessageProtocol.DescribeSigningKey(key, Now.AddMinutes(-1), Now.AddDays(1));
        var otherDescriptor = AgentMessageProtocol.DescribeSigningKey(other, Now.AddMinutes(-1), Now.AddDays(1));
        var signed = AgentMessageProtocol.SignCommand(Envelope(new PingCommand { IdempotencyKey = "ping-1" }, descriptor), key);

        // Wrong key: by its kid, or a forged descriptor carrying the right kid over another key.
        Assert.False(AgentMessageProtocol.VerifyCommandSignature(signed, otherDescriptor));
        // Carries the other key but claims this key's id. It neither verifies the signature nor
        // passes as a valid descriptor.
        var forged = otherDescriptor with { KeyId = descriptor.KeyId };
        Assert.False(AgentMessageProtocol.VerifyCommandSignature(signed, forged));
        Assert.False(AgentMessageProtocol.IsValidDescriptor(forged, Now));
        // Signed by the other key under this kid.
        Assert.False(AgentMessageProtocol.VerifyCommandSignature(AgentMessageProtocol.SignCommand(signed, other), descriptor));

        // Payload swapped for another command's.
        var swapped = signed with { CommandPayloadBase64 = Convert.ToBase64String(
            AgentMessageProtocol.SerializeCommand(new ForgetTargetConnectionCommand("vault/x") { IdempotencyKey = "ping-1" })) };
        // The idempotency key stays the same and only the payload differs, yet the signature no
        // longer matches.
        Assert.False(AgentMessageProtocol.VerifyCommandSignature(swapped, descriptor));
        // A signature that is not Base64, or that decodes to 63 zero bytes, is refused, not
        // thrown.
        Assert.False(AgentMessageProtocol.VerifyCommandSignature(signed with { SignatureBase64 = "no-es-base64" }, descriptor));
        Assert.False(AgentMessageProtocol.VerifyCommandSignature(signed with { SignatureBase64 = Convert.ToBase64String(new byte[63]) }, descriptor));

        // An expired key, or one that starts more than five minutes from now, is not valid.
        Assert.False(AgentMessageProtocol.IsValidDescriptor(descriptor, Now.AddDays(2)));
        Assert.False(AgentMessageProtocol.IsValidDescriptor(descriptor with { NotBeforeUtc = Now.AddMinutes(6) }, Now));
        // P-384 is not the protocol's curve.
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        // A well-formed descriptor for a P-384 key is refused on its curve alone.
        Assert.False(AgentMessageProtocol.IsValidDescriptor(AgentMessageProtocol.DescribeSigningKey(p384, Now.AddMinutes(-1), Now.AddDays(1)), Now));
    }

    [Fact]
    public void Payloads_and_idempotency_keys_over_their_limits_are_refused()
    {
        // Keys may be up to 200 characters. Spaces and non-ASCII characters are refused even
        // within the length.
        Assert.True(AgentMessageProtocol.IsValidIdempotencyKey(new string('k', 200)));
        Assert.False(AgentMessageProtocol.IsValidIdempotencyKey(new string('k', 201)));
        Assert.False(AgentMessageProtocol.IsValidIdempotencyKey("con espacio"));
        Assert.False(AgentMessageProtocol.IsValidIdempotencyKey("clave-ñ"));

        // A string of exactly the maximum length already exceeds the limit once wrapped in the
        // command's JSON.
        var big = new ForgetTargetConnectionCommand(new string('x', AgentMessageProtocol.MaxCommandPayloadBytes));
        Assert.Equal("COMMAND_PAYLOAD_SIZE_INVALID",
            Assert.Throws<AgentMessageProtocolException>(() => AgentMessageProtocol.SerializeCommand(big)).Code);
        // The same overflow on the result side uses its own error code.
        var bigResult = AgentCommandResult.Fail(new string('e', AgentMessageProtocol.MaxResultPayloadBytes));
        Assert.Equal("RESULT_PAYLOAD_TOO_LARGE",
            Assert.Throws<AgentMessageProtocolException>(() => AgentMessageProtocol.SerializeResult(bigResult)).Code);

        // Decoding measures the Base64 against the limit: 10 bytes fit, 11 do not, empty never does.
        Assert.Equal(10, AgentMessageProtocol.DecodePayload(Convert.ToBase64String(new byte[10]), 10, "TOO_BIG").Length);
        Assert.Equal("TOO_BIG", Assert.Throws<AgentMessageProtocolException>(
            () => AgentMessageProtocol.DecodePayload(Convert.ToBase64String(new byte[11]), 10, "TOO_BIG")).Code);
        Assert.Throws<AgentMessageProtocolException>(() => AgentMessageProtocol.DecodePayload("", 10, "TOO_BIG"));
        // Decoding to 31 bytes where 32 are asked for is refused.
        Assert.Throws<AgentMessageProtocolException>(() => AgentMessageProtocol.DecodeBase64(Convert.ToBase64String(new byte[31]), 32, "LEN"));

        // The offline queue codec takes the same key limit and round-trips what it accepts.
        var encoded = AgentQueuedCommandPayloadCodec.Encode(new string('k', 200), "agent.ping", [1, 2, 3]);
        // 225 bytes: 200 for the key, 10 for "agent.ping" and 3 for the payload, plus 12 more the
        // codec adds.
        Assert.Equal(12 + 200 + 10 + 3, encoded.Length);
        Assert.Equal("agent.ping", AgentQueuedCommandPayloadCodec.Decode(encoded).CommandType);
        Assert.Throws<AgentMessageProtocolException>(() => AgentQueuedCommandPayloadCodec.Encode(new string('k', 201), "agent.ping", [1]));
        // Dropping the last byte makes the encoded form undecodable.
        Assert.Throws<AgentMessageProtocolException>(() => AgentQueuedCommandPayloadCodec.Decode(encoded[..^1]));
    }
}
