using System;
using System.Text.Json.Serialization;

namespace ControlPlane.Core.Commands;

/// <summary>
/// Comando polimórfico de capacidad fija. Solo estos tipos pueden recibirse y ejecutarse;
/// ningún campo admite comandos libres.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(GenerateCsrCommand), "generateCsr")]
[JsonDerivedType(typeof(DeployCertificateCommand), "deploy")]
[JsonDerivedType(typeof(StoreTargetConnectionCommand), "storeConn")]
[JsonDerivedType(typeof(ForgetTargetConnectionCommand), "forgetConn")]
[JsonDerivedType(typeof(ForgetPendingKeyCommand), "forgetPendingKey")]
[JsonDerivedType(typeof(ScanEndpointsCommand), "scanEndpoints")]
[JsonDerivedType(typeof(TestTargetConnectionCommand), "testConn")]
[JsonDerivedType(typeof(EnumerateTargetEndpointsCommand), "enumerateEndpoints")]
[JsonDerivedType(typeof(DiscoverTargetCommand), "discoverTarget")]
[JsonDerivedType(typeof(ReleaseSiteCommand), "releaseSite")]
[JsonDerivedType(typeof(ReprofilePackageCommand), "reprofilePackage")]
[JsonDerivedType(typeof(EnumerateVmsCommand), "enumerateVms")]
[JsonDerivedType(typeof(PublishHttpChallengeCommand), "publishHttpChallenge")]
[JsonDerivedType(typeof(SetTransportCommand), "setTransport")]
[JsonDerivedType(typeof(IssueFromInternalCaCommand), "issueAdCs")]
[JsonDerivedType(typeof(RevokeFromInternalCaCommand), "revokeAdCs")]
[JsonDerivedType(typeof(PingInternalCaCommand), "pingAdCs")]
[JsonDerivedType(typeof(PingCommand), "ping")]
[JsonDerivedType(typeof(ProposeIdentityKeyCommand), "proposeIdentityKey")]
[JsonDerivedType(typeof(AdoptIdentityKeyCommand), "adoptIdentityKey")]
public abstract record AgentCommand
{
    /// <summary>Clave de idempotencia.</summary>
    public string? IdempotencyKey { get; init; }

    /// <summary>Identificador de correlación del comando.</summary>
    public Guid? CorrelationId { get; init; }
}
