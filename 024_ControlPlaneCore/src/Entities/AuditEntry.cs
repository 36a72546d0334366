/*
 * Carries one audit record in init-only properties, so it is fixed once built; optional fields
 * stay null when unset.
 */
namespace ControlPlane.Core.Entities;

using System;

/// <summary>
/// Una entrada del registro de auditoría.
/// </summary>
public sealed class AuditEntry
{
    public string Action { get; init; } = string.Empty;

    public string EntityType { get; init; } = string.Empty;

    public string? EntityId { get; init; }

    public Guid? EntityPublicId { get; init; }

    public string? Details { get; init; }

    public long? TenantId { get; init; }

    public long? ActorUserId { get; init; }

    public long? ActorAgentId { get; init; }

    public string? IpAddress { get; init; }

    public string? CorrelationId { get; init; }

    /// <summary>
    /// An entry counts as succeeded unless whoever creates it sets this to false.
    /// </summary>
    public bool Succeeded { get; init; } = true;
}
