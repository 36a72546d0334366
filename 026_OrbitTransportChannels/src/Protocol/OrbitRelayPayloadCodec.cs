/*
 * Turns the four handshake records into UTF-8 JSON and back with one shared options object. A JSON
 * error or a null result while decoding comes out as OrbitRelayProtocolException with code
 * RELAY_FRAME_MALFORMED, so callers catch one exception type for a bad payload.
 */
using System.Text.Json;

namespace Orbit.Transport.Protocol;

/// <summary>
/// Handshake payloads as UTF-8 JSON. A payload that is not valid JSON, or lacks a field, is
/// RELAY_FRAME_MALFORMED.
/// </summary>
public static class OrbitRelayPayloadCodec
{
    /// <summary>
    /// Web defaults write camelCase names, so the wire field is signedAtUnixSeconds, and match
    /// names case-insensitively on read. The two Respect flags turn a missing constructor argument,
    /// or a null for a non-nullable string, into a JsonException instead of a record with null
    /// fields.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    public static byte[] Encode(OrbitRelayHello hello) => JsonSerializer.SerializeToUtf8Bytes(hello, Options);
    public static byte[] Encode(OrbitRelayChallenge challenge) => JsonSerializer.SerializeToUtf8Bytes(challenge, Options);
    public static byte[] Encode(OrbitRelaySignature signature) => JsonSerializer.SerializeToUtf8Bytes(signature, Options);
    public static byte[] Encode(OrbitRelayFailure failure) => JsonSerializer.SerializeToUtf8Bytes(failure, Options);

    public static OrbitRelayHello DecodeHello(ReadOnlySpan<byte> payload) => Decode<OrbitRelayHello>(payload);
    public static OrbitRelayChallenge DecodeChallenge(ReadOnlySpan<byte> payload) => Decode<OrbitRelayChallenge>(payload);
    public static OrbitRelaySignature DecodeSignature(ReadOnlySpan<byte> payload) => Decode<OrbitRelaySignature>(payload);
    public static OrbitRelayFailure DecodeFailure(ReadOnlySpan<byte> payload) => Decode<OrbitRelayFailure>(payload);

    private static T Decode<T>(ReadOnlySpan<byte> payload) where T : class
    {
        try
        {
            // A payload that is the JSON literal null deserializes to null and is treated as
            // malformed too.
            return JsonSerializer.Deserialize<T>(payload, Options)
                ?? throw new OrbitRelayProtocolException("RELAY_FRAME_MALFORMED");
        }
        catch (JsonException ex)
        {
            throw new OrbitRelayProtocolException("RELAY_FRAME_MALFORMED", ex);
        }
    }
}
