/*
 * Frame-level link to a relay: sends or receives whole frames, and a null receive means the link
 * closed.
 */
using Orbit.Transport.Protocol;

namespace Orbit.Transport.Channels;

public interface IRelayChannel : IAsyncDisposable
{
    string RemoteAddress { get; }
    ValueTask SendAsync(OrbitRelayFrame frame, CancellationToken cancellationToken);
    ValueTask<OrbitRelayFrame?> ReceiveAsync(CancellationToken cancellationToken);
}
