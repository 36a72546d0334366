/*
 * Defines immutable record messages deriving from AgentCommand, one per agent operation:
 * generating a CSR, deploying a certificate, storing or forgetting target connection credentials
 * and pending keys, scanning endpoints, testing a target connection and enumerating target
 * endpoints.
 */
using System.Text.Json.Serialization;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace ControlPlane.Core.Commands;

public sealed record GenerateCsrCommand(IReadOnlyList<string> DnsNames, string KeyAlgorithm) : AgentCommand;
/// <summary>
/// Endpoints and AdoptedSites default to null when omitted, so consumers must handle null as well
/// as empty lists.
/// </summary>
public sealed record DeployCertificateCommand(TargetBinding Binding, CertificateMaterial Material, ExpectedCertificate Expected, IReadOnlyList<DeployEndpoint>? Endpoints = null, IReadOnlyList<string>? AdoptedSites = null) : AgentCommand;
public sealed record StoreTargetConnectionCommand(string VaultKey, AgentCredentialEnvelope Envelope) : AgentCommand;
public sealed record ForgetTargetConnectionCommand(string VaultKey) : AgentCommand;
public sealed record ForgetPendingKeyCommand(string PrivateKeyLocationRef) : AgentCommand;
public sealed record ScanEndpointsCommand(IReadOnlyList<ControlPlane.Core.Contracts.Models.ScanTarget> Endpoints) : AgentCommand;

/// <summary>
/// When omitted, Hostname defaults to an empty string and Port to 443.
/// </summary>
public sealed record TestTargetConnectionCommand(string TargetType, string SiteName, string Hostname = "", int Port = 443) : AgentCommand
{
    /// <summary>
    /// When Site is null, System.Text.Json leaves the property out of the serialized JSON instead
    /// of writing null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SiteDeployOptions? Site { get; init; }
}

public sealed record EnumerateTargetEndpointsCommand(string TargetType, string Hostname, int Port, string? TargetName = null) : AgentCommand;
