/*
 * Packs an idempotency key, a command type and a command payload into one binary blob, and unpacks
 * it again with the same checks. Encode writes the three fields in order, each after a 4-byte
 * big-endian length. Decode reads them back in that order through Read, which bounds each length
 * against the remaining bytes. It then requires that no bytes are left over and that both text
 * fields are strict UTF-8.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ControlPlane.Core.Security;
public sealed record AgentQueuedCommandPlaintext(string IdempotencyKey, string CommandType, byte[] CommandPayload);
public static class AgentQueuedCommandPayloadCodec
{
    /// <summary>
    /// This is one 4-byte length prefix for each of the three fields.
    /// </summary>
    private const int HeaderBytes = 12;
    public static byte[] Encode(string idempotencyKey, string commandType, ReadOnlySpan<byte> commandPayload)
    {
        if (!AgentMessageProtocol.IsValidIdempotencyKey(idempotencyKey) || string.IsNullOrWhiteSpace(commandType) || commandType.Length > 80 ||
            commandType.Any(c => c is '\n' or '\r') || commandPayload.Length is > AgentMessageProtocol.MaxCommandPayloadBytes or 0) throw new AgentMessageProtocolException("OFFLINE_COMMAND_PAYLOAD_INVALID");
        var keyBytes = Encoding.UTF8.GetBytes(idempotencyKey); var typeBytes = Encoding.UTF8.GetBytes(commandType);
        // The buffer is sized exactly: a 5-byte key, a 4-byte type and a 10-byte payload give 12 +
        // 19 = 31 bytes.
        var output = new byte[HeaderBytes + keyBytes.Length + typeBytes.Length + commandPayload.Length]; var offset = 0;
        Write(output, ref offset, keyBytes); Write(output, ref offset, typeBytes); Write(output, ref offset, commandPayload); return output;
    }
    public static AgentQueuedCommandPlaintext Decode(ReadOnlySpan<byte> encoded)
    {
        // The 320-byte type cap admits any type of 80 chars or fewer, since each UTF-16 char
        // becomes at most 3 UTF-8 bytes. The char limit itself is rechecked after decoding.
        if (encoded.Length <= HeaderBytes || encoded.Length > HeaderBytes + AgentMessageProtocol.MaxIdempotencyKeyLength + 320 + AgentMessageProtocol.MaxCommandPayloadBytes) throw new AgentMessageProtocolException("OFFLINE_COMMAND_PAYLOAD_INVALID");
        var offset = 0; var key = Read(encoded, ref offset, AgentMessageProtocol.MaxIdempotencyKeyLength); var type = Read(encoded, ref offset, 320); var payload = Read(encoded, ref offset, AgentMessageProtocol.MaxCommandPayloadBytes).ToArray();
        // Trailing bytes after the third field are rejected, so a valid blob has exactly one
        // reading.
        if (offset != encoded.Length) throw new AgentMessageProtocolException("OFFLINE_COMMAND_PAYLOAD_INVALID");
        string keyText, typeText;
        // With throwOnInvalidBytes set, malformed sequences throw instead of becoming U+FFFD, and
        // that is turned into the protocol error.
        try { keyText = new UTF8Encoding(false, true).GetString(key); typeText = new UTF8Encoding(false, true).GetString(type); }
        catch (DecoderFallbackException) { throw new AgentMessageProtocolException("OFFLINE_COMMAND_PAYLOAD_INVALID"); }
        // The copied payload is zeroed before throwing, so a rejected command's bytes do not stay
        // in the array.
        if (!AgentMessageProtocol.IsValidIdempotencyKey(keyText) || string.IsNullOrWhiteSpace(typeText) || typeText.Length > 80 || typeText.Any(c => c is '\n' or '\r') ||
            payload.Length == 0) { CryptographicOperations.ZeroMemory(payload); throw new AgentMessageProtocolException("OFFLINE_COMMAND_PAYLOAD_INVALID"); }
        return new AgentQueuedCommandPlaintext(keyText, typeText, payload);
    }
    /// <summary>
    /// The destination must already be sized for the prefix plus the value. The offset advances
    /// past both, so successive calls append.
    /// </summary>
    private static void Write(Span<byte> destination, ref int offset, ReadOnlySpan<byte> value) { BinaryPrimitives.WriteInt32BigEndian(destination[offset..], value.Length); offset += 4; value.CopyTo(destination[offset..]); offset += value.Length; }
    private static ReadOnlySpan<byte> Read(ReadOnlySpan<byte> source, ref int offset, int maximumLength)
    {
        if (source.Length - offset < 4) throw new AgentMessageProtocolException("OFFLINE_COMMAND_PAYLOAD_INVALID");
        var length = BinaryPrimitives.ReadInt32BigEndian(source[offset..]); offset += 4;
        // Zero, negative and oversized lengths are refused, as are lengths running past the end.
        // The returned slice borrows the source without copying.
        if (length <= 0 || length > maximumLength || source.Length - offset < length) throw new AgentMessageProtocolException("OFFLINE_COMMAND_PAYLOAD_INVALID");
        var value = source.Slice(offset, length); offset += length; return value;
    }
}
