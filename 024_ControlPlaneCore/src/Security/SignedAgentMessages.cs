namespace ControlPlane.Core.Security;

/// <summary>
/// Un comando firmado por el Control Plane. <see cref="CommandPayloadBase64"/> es el JSON del
/// <c>AgentCommand</c>; la firma cubre <see cref="AgentMessageProtocol.CommandSigningBytes"/>.
/// </summary>
public sealed record SignedAgentCommandEnvelope(
    string Version,
    string Algorithm,
    string KeyId,
    Guid TenantPublicId,
    Guid AgentPublicId,
    Guid MessageId,
    long Sequence,
    long IssuedAtUnixSeconds,
    long ExpiresAtUnixSeconds,
    string NonceBase64,
    string IdempotencyKey,
    string CommandType,
    string CommandPayloadBase64,
    string SignatureBase64);

/// <summary>
/// El resultado firmado por el agente. Repite el mensaje, la secuencia, el nonce y la clave de
/// idempotencia del comando, así que solo responde a ese comando; la firma cubre
/// <see cref="AgentMessageProtocol.ResultSigningBytes"/>.
/// </summary>
public sealed record SignedAgentCommandResult(
    string Version,
    string Algorithm,
    string KeyId,
    Guid TenantPublicId,
    Guid AgentPublicId,
    Guid MessageId,
    long Sequence,
    long SignedAtUnixSeconds,
    string NonceBase64,
    string IdempotencyKey,
    string ResultPayloadBase64,
    string SignatureBase64);

/// <summary>Una llave pública de firma (ECDSA P-256) con su vigencia; <see cref="KeyId"/> es el SHA-256 de su SPKI.</summary>
public sealed record AgentMessageSigningKeyDescriptor(
    string KeyId,
    string Algorithm,
    string PublicKeySpkiBase64,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// El traspaso de la llave de comandos: la llave fijada firma el SPKI de la siguiente, y el agente
/// acepta la nueva solo si esa firma verifica.
/// </summary>
public static class AgentCommandSigningKeyHandover
{
    private const string Purpose = "clm-agent-command-key-handover-v1";

    public static bool Verify(string pinnedSpkiBase64, string nextSpkiBase64, string? handoverSignatureBase64)
    {
        byte[] next;
        try { next = Convert.FromBase64String(nextSpkiBase64); }
        catch (FormatException) { return false; }
        return AgentMessageProtocol.Verify(pinnedSpkiBase64,
            AgentMessageProtocol.Canonical(Purpose, Convert.ToBase64String(next)), handoverSignatureBase64);
    }
}

/// <summary>Lo que el agente sabe de su alta: a quién pertenece y con qué llave se le firman los comandos.</summary>
public sealed record AgentRegistrationReceipt(
    Guid TenantPublicId,
    Guid AgentPublicId,
    string CommandProtocol,
    AgentMessageSigningKeyDescriptor? CommandSigningKey);

/// <summary>
/// La respuesta del gateway al enrolamiento. El agente fija <see cref="CommandSigningKey"/> y guarda su
/// registro (<see cref="ToRegistration"/>).
/// </summary>
public sealed record AgentEnrollmentReceipt(
    Guid TenantPublicId,
    Guid AgentPublicId,
    string CommandProtocol,
    AgentMessageSigningKeyDescriptor CommandSigningKey,
    string? CommandSigningKeyHandoverSignatureBase64 = null)
{
    public AgentRegistrationReceipt ToRegistration() => new(TenantPublicId, AgentPublicId, CommandProtocol, CommandSigningKey);
}

/// <summary>Un relé Orbit por el que el agente puede salir: su URL <c>wss://</c> y, si la hay, la huella SHA-256 de su certificado.</summary>
public sealed record AgentRelayTarget(string Url, string? TlsPinSha256 = null);
