/*
 * Creates a client WebSocket whose TLS check enforces the given certificate pin, or uses default
 * validation when no pin is given.
 */
using System.Net.WebSockets;

namespace Orbit.Transport.Channels;

public static class OrbitRelayClientSocket
{
    public static ClientWebSocket Create(string? tlsPinSha256) => new()
    {
        Options = { RemoteCertificateValidationCallback = OrbitRelayCertificatePin.Validator(tlsPinSha256) }
    };
}
