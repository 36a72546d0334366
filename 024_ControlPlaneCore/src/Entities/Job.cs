namespace ControlPlane.Core.Entities;

using System;

/// <summary>
/// Un trabajo sobre un certificado o un destino.
/// </summary>
public sealed class Job
{
    public long Id { get; init; }

    /// <summary>
    /// Id is the storage key; PublicId is the Guid for external reference.
    /// </summary>
    public Guid PublicId { get; init; }

    /// <summary>
    /// Either reference may be null, since a job can concern a certificate or a target.
    /// </summary>
    public long? CertificateId { get; init; }

    public long? TargetId { get; init; }

    public string JobStatus { get; init; } = string.Empty;

    public DateTime CreatedAtUtc { get; init; }
}
