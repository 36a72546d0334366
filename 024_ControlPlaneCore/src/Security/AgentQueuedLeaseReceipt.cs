namespace ControlPlane.Core.Security;

/// <summary>
/// Receipt from an agent after it has queued a leased item.
/// </summary>
public sealed record AgentQueuedLeaseReceipt(
    bool Accepted,
    long? LeaseExpiresAtUnixSeconds = null,
    string? ErrorCode = null);
