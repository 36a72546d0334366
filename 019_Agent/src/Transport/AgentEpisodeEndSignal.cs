namespace Agent.Transport;

/// <summary>
/// The agent's episode-end channel: one outstanding request to
/// force a fresh relay hello AND restart the episode every attempt's event stream is scoped to.
/// Re-armed each time it is observed, so repeated requests are never lost (concurrent callers
/// coalesce into a single restart). The throw-on-transport-down policy is deliberately untouched —
/// a forced restart still needs a live relay connection, and the retained replay store keeps that
/// restart lossless; SignalR's dropped-hub-invocation warning under ladder
/// outage is still possible for a not-yet-retained batch.
/// </summary>
public sealed class AgentEpisodeEndSignal
{
    /// <summary>
    /// Volatile so Request reads the latest armed source without a lock; Arm swaps it atomically.
    /// </summary>
    private volatile TaskCompletionSource pending = Fresh();

    /// <summary>Awaited by each relay attempt. The caller must <see cref="Arm"/> a fresh signal
    /// synchronously before starting the blocking loop — otherwise a request made between attempts
    /// is observed and dropped.</summary>
    public Task Arm()
    {
        var next = Fresh();
        // Completing the replaced source ends any attempt still waiting on it, so a request is
        // never stranded on an old signal.
        Interlocked.Exchange(ref pending, next).TrySetResult();
        return next.Task;
    }

    /// <summary>Request that the attempt in progress end with its reason as the disconnect,
    /// forcing the relay loop to arm and reconnect with a fresh hello.</summary>
    public void Request() => Volatile.Read(ref pending).TrySetResult();

    /// <summary>
    /// Continuations run asynchronously so a requester never runs the relay loop's reconnect work
    /// inline on its own thread.
    /// </summary>
    private static TaskCompletionSource Fresh() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
