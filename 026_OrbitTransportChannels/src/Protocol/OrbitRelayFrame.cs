namespace Orbit.Transport.Protocol;

/// <summary>
/// One WebSocket message of the relay link. Channel 0 belongs to no session (handshake).
/// </summary>
public sealed record OrbitRelayFrame(OrbitRelayFrameType Type, uint ChannelId, ReadOnlyMemory<byte> Payload);
