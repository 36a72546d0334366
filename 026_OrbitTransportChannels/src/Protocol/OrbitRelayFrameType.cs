namespace Orbit.Transport.Protocol;

/// <summary>
/// First byte of every relay frame. Hello, Challenge, Signature, RegisterOk and Failure travel on
/// channel 0 during the handshake; SessionData and SessionClose carry the multiplexed sessions.
/// </summary>
public enum OrbitRelayFrameType : byte
{
    Hello = 1,
    Challenge = 2,
    Signature = 3,
    RegisterOk = 4,
    Failure = 5,
    SessionData = 6,
    SessionClose = 7
}
