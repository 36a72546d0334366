using System;
using System.Text.Json.Serialization;

namespace ControlPlane.Core.Commands;

/// <summary>
/// Revokes a managed certificate at an internal CA, identified by its serial number, with the given reason code.
/// </summary>
public sealed record RevokeFromInternalCaCommand(
    string VaultKey,
    string CaConfig,
    string SerialNumber,
    int Reason) : AgentCommand;

/// <summary>
/// Asks an agent to check whether a CA server can be reached.
/// </summary>
public sealed record PingInternalCaCommand(
    string VaultKey,
    string CaConfig) : AgentCommand;

/// <summary>
/// Asks the target agent to generate a new identity key and propose its public half back
/// via <see cref="IdentityKeyProposal"/>. Carries no payload.
/// </summary>
public sealed record ProposeIdentityKeyCommand() : AgentCommand;

/// <summary>
/// Asks the target agent to adopt the identity key identified by <see cref="KeyId"/>.
/// </summary>
public sealed record AdoptIdentityKeyCommand(
    string KeyId) : AgentCommand;

/// <summary>
/// The replacement key an agent proposes back to the control plane, as a public certificate.
/// </summary>
public sealed record IdentityKeyProposal(
    string CertificateDerBase64);

/// <summary>Per-step outcome reported by an agent.</summary>
public sealed record AgentStepResult(
    string StepName,
    bool Success,
    string? Detail = null);

/// <summary>
/// Endpoint metadata observed on the wire: a point-in-time snapshot, not proof of authenticity.
/// Carries no secrets — the endpoint's certificate is public.
/// </summary>
public sealed record ObservedTargetEndpoint(
    string Hostname,
    int Port,
    string ObservedIpAddress,
    string ObservedFingerprintSha256,
    DateTimeOffset ObservedAt);
