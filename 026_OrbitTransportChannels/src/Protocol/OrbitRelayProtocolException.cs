namespace Orbit.Transport.Protocol;

/// <summary>
/// A frame or payload that breaks the relay protocol; <see cref="Code"/> is the wire error code
/// (RELAY_FRAME_TOO_LARGE, RELAY_FRAME_MALFORMED, RELAY_FRAME_TYPE_UNKNOWN).
/// </summary>
public sealed class OrbitRelayProtocolException(string code, Exception? innerException = null)
    : Exception(code, innerException)
{
    public string Code { get; } = code;
}
