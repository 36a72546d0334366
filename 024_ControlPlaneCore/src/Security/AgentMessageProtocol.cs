using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Commands;

namespace ControlPlane.Core.Security;

/// <summary>
/// El protocolo de mensajes firmados entre el Control Plane y el agente (<c>clm-agent-message-v1</c>):
/// los comandos van en un <see cref="SignedAgentCommandEnvelope"/> firmado con la llave de comandos del
/// Control Plane, y los resultados vuelven en un <see cref="SignedAgentCommandResult"/> firmado con la llave
/// de resultados del agente. Las dos firmas son ECDSA P-256 con SHA-256 en formato IEEE P1363 (64 bytes)
/// sobre los bytes canónicos de <see cref="CommandSigningBytes"/> y <see cref="ResultSigningBytes"/>, los
/// únicos que firman y verifican los dos lados. Los cuerpos van en JSON por <see cref="AgentMessageJsonContext"/>.
/// </summary>
public static class AgentMessageProtocol
{
    public const string Version = "clm-agent-message-v1";
    public const string Algorithm = "ECDSA-P256-SHA256-P1363";

    /// <summary>Tope del cuerpo de un comando, en bytes (el del procesador del agente y de la cola).</summary>
    public const int MaxCommandPayloadBytes = 524_288;

    /// <summary>Tope del cuerpo de un resultado, en bytes; el libro del agente guarda hasta su Base64.</summary>
    public const int MaxResultPayloadBytes = 2 * 1024 * 1024;

    /// <summary>Tope de la clave de idempotencia: el mismo que el de la cola sin conexión.</summary>
    public const int MaxIdempotencyKeyLength = 200;

    private const int SignatureBytes = 64;
    private const string P256Oid = "1.2.840.10045.3.1.7";

    /// <summary>Los bytes que cubre la firma de un comando: todos sus campos salvo la propia firma.</summary>
    public static byte[] CommandSigningBytes(SignedAgentCommandEnvelope e) => Canonical(
        "clm-agent-command", e.Version, e.Algorithm, e.KeyId, Id(e.TenantPublicId), Id(e.AgentPublicId), Id(e.MessageId),
        Number(e.Sequence), Number(e.IssuedAtUnixSeconds), Number(e.ExpiresAtUnixSeconds), e.NonceBase64,
        e.IdempotencyKey, e.CommandType, e.CommandPayloadBase64);

    /// <summary>Los bytes que cubre la firma de un resultado: todos sus campos salvo la propia firma.</summary>
    public static byte[] ResultSigningBytes(SignedAgentCommandResult r) => Canonical(
        "clm-agent-result", r.Version, r.Algorithm, r.KeyId, Id(r.TenantPublicId), Id(r.AgentPublicId), Id(r.MessageId),
        Number(r.Sequence), Number(r.SignedAtUnixSeconds), r.NonceBase64, r.IdempotencyKey, r.ResultPayloadBase64);

    /// <summary>Firma el sobre con la llave de comandos; la firma que traiga se ignora.</summary>
    public static SignedAgentCommandEnvelope SignCommand(SignedAgentCommandEnvelope unsigned, ECDsa key)
        => unsigned with { SignatureBase64 = Sign(key, CommandSigningBytes(unsigned)) };

    /// <summary>Firma el resultado con la llave de resultados del agente.</summary>
    public static SignedAgentCommandResult SignResult(SignedAgentCommandResult unsigned, ECDsa key)
        => unsigned with { SignatureBase64 = Sign(key, ResultSigningBytes(unsigned)) };

    public static bool VerifyCommandSignature(SignedAgentCommandEnvelope envelope, AgentMessageSigningKeyDescriptor key)
        => string.Equals(envelope.KeyId, key.KeyId, StringComparison.OrdinalIgnoreCase)
           && Verify(key.PublicKeySpkiBase64, CommandSigningBytes(envelope), envelope.SignatureBase64);

    public static bool VerifyResultSignature(SignedAgentCommandResult result, AgentMessageSigningKeyDescriptor key)
        => string.Equals(result.KeyId, key.KeyId, StringComparison.OrdinalIgnoreCase)
           && Verify(key.PublicKeySpkiBase64, ResultSigningBytes(result), result.SignatureBase64);

    /// <summary>
    /// Describe una llave P-256 propia; el kid es el SHA-256 en hexadecimal de su SPKI.
    /// </summary>
    public static AgentMessageSigningKeyDescriptor DescribeSigningKey(ECDsa key, DateTimeOffset notBeforeUtc, DateTimeOffset expiresAtUtc)
    {
        var spki = key.ExportSubjectPublicKeyInfo();
        return new(HashHex(spki), Algorithm, Convert.ToBase64String(spki), notBeforeUtc, expiresAtUtc);
    }

    /// <summary>
    /// Una llave vale si es P-256 con este algoritmo, su kid es el hash de su SPKI y está vigente (con
    /// cinco minutos de holgura de reloj antes de su inicio).
    /// </summary>
    public static bool IsValidDescriptor(AgentMessageSigningKeyDescriptor? key, DateTimeOffset now)
    {
        if (key is null || key.Algorithm != Algorithm || key.KeyId is not { Length: 64 } || key.PublicKeySpkiBase64 is null
            || key.NotBeforeUtc >= key.ExpiresAtUtc || key.NotBeforeUtc > now.AddMinutes(5) || key.ExpiresAtUtc <= now)
            return false;
        using var ecdsa = ImportP256(key.PublicKeySpkiBase64, out var spki);
        return ecdsa is not null && string.Equals(key.KeyId, HashHex(spki!), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>De 1 a 200 caracteres ASCII visibles: sin espacios ni controles, y nunca más de 200 bytes.</summary>
    public static bool IsValidIdempotencyKey(string? key)
        => key is { Length: > 0 and <= MaxIdempotencyKeyLength } && key.All(c => c is >= '!' and <= '~');

    /// <summary>SHA-256 en hexadecimal en minúsculas (64 caracteres).</summary>
    public static string HashHex(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>El nombre con que el sobre declara el tipo del comando.</summary>
    public static string CommandType(AgentCommand command) => command switch
    {
        GenerateCsrCommand => "certificate.generate-csr",
        DeployCertificateCommand => "certificate.deploy",
        ForgetPendingKeyCommand => "certificate.forget-pending-key",
        StoreTargetConnectionCommand => "target.store-connection",
        ForgetTargetConnectionCommand => "target.forget-connection",
        TestTargetConnectionCommand => "target.test-connection",
        EnumerateTargetEndpointsCommand => "target.enumerate-endpoints",
        DiscoverTargetCommand => "target.discover",
        ReleaseSiteCommand => "target.release-site",
        ScanEndpointsCommand => "discovery.scan-endpoints",
        EnumerateVmsCommand => "discovery.enumerate-vms",
        PublishHttpChallengeCommand => "challenge.publish-http",
        IssueFromInternalCaCommand => "internal-ca.issue",
        RevokeFromInternalCaCommand => "internal-ca.revoke",
        PingInternalCaCommand => "internal-ca.ping",
        PingCommand => "agent.ping",
        SetTransportCommand => "agent.set-transport",
        ReprofilePackageCommand => "agent.reprofile-package",
        ProposeIdentityKeyCommand => "agent.propose-identity-key",
        AdoptIdentityKeyCommand => "agent.adopt-identity-key",
        _ => throw new AgentMessageProtocolException("COMMAND_TYPE_UNKNOWN"),
    };

    public static byte[] SerializeCommand(AgentCommand command)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(command, AgentMessageJsonContext.Default.AgentCommand);
        if (payload.Length > MaxCommandPayloadBytes) throw new AgentMessageProtocolException("COMMAND_PAYLOAD_SIZE_INVALID");
        return payload;
    }

    public static AgentCommand DeserializeCommand(byte[] payload)
    {
        try
        {
            return JsonSerializer.Deserialize(payload, AgentMessageJsonContext.Default.AgentCommand)
                ?? throw new AgentMessageProtocolException("COMMAND_PAYLOAD_INVALID");
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        { throw new AgentMessageProtocolException("COMMAND_PAYLOAD_INVALID"); }
    }

    /// <summary>El cuerpo de un resultado; uno que pase de <see cref="MaxResultPayloadBytes"/> no sale.</summary>
    public static byte[] SerializeResult(AgentCommandResult result)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(result, AgentMessageJsonContext.Default.AgentCommandResult);
        if (payload.Length <= MaxResultPayloadBytes) return payload;
        CryptographicOperations.ZeroMemory(payload);
        throw new AgentMessageProtocolException("RESULT_PAYLOAD_TOO_LARGE");
    }

    public static AgentCommandResult DeserializeResult(byte[] payload)
    {
        try
        {
            return JsonSerializer.Deserialize(payload, AgentMessageJsonContext.Default.AgentCommandResult)
                ?? throw new AgentMessageProtocolException("RESULT_PAYLOAD_INVALID");
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        { throw new AgentMessageProtocolException("RESULT_PAYLOAD_INVALID"); }
    }

    /// <summary>Base64 que debe dar exactamente <paramref name="exactBytes"/> bytes; si no, <paramref name="errorCode"/>.</summary>
    public static byte[] DecodeBase64(string? value, int exactBytes, string errorCode)
    {
        var bytes = Decode(value, exactBytes, errorCode);
        if (bytes.Length == exactBytes) return bytes;
        CryptographicOperations.ZeroMemory(bytes);
        throw new AgentMessageProtocolException(errorCode);
    }

    /// <summary>Base64 de 1 a <paramref name="maxBytes"/> bytes; el texto se mide antes de decodificarlo.</summary>
    public static byte[] DecodePayload(string? value, int maxBytes, string errorCode)
    {
        var bytes = Decode(value, maxBytes, errorCode);
        if (bytes.Length is > 0 && bytes.Length <= maxBytes) return bytes;
        CryptographicOperations.ZeroMemory(bytes);
        throw new AgentMessageProtocolException(errorCode);
    }

    private static byte[] Decode(string? value, int maxBytes, string errorCode)
    {
        // Un texto más largo que el Base64 del tope no puede caber; no se llega a reservar su memoria.
        if (string.IsNullOrEmpty(value) || value.Length > 4 * ((maxBytes + 2) / 3))
            throw new AgentMessageProtocolException(errorCode);
        try { return Convert.FromBase64String(value); }
        catch (FormatException) { throw new AgentMessageProtocolException(errorCode); }
    }

    private static string Sign(ECDsa key, byte[] data)
        => Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    internal static bool Verify(string publicKeySpkiBase64, byte[] data, string? signatureBase64)
    {
        byte[] signature;
        try { signature = DecodeBase64(signatureBase64, SignatureBytes, "SIGNATURE_INVALID"); }
        catch (AgentMessageProtocolException) { return false; }
        using var ecdsa = ImportP256(publicKeySpkiBase64, out _);
        try
        {
            return ecdsa is not null && ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>La llave pública P-256 del SPKI, o null si no lo es o sobra algún byte.</summary>
    private static ECDsa? ImportP256(string? spkiBase64, out byte[]? spki)
    {
        spki = null;
        var ecdsa = ECDsa.Create();
        try
        {
            spki = Convert.FromBase64String(spkiBase64 ?? string.Empty);
            ecdsa.ImportSubjectPublicKeyInfo(spki, out var read);
            if (read == spki.Length && ecdsa.ExportParameters(false).Curve.Oid?.Value == P256Oid) return ecdsa;
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { }
        ecdsa.Dispose();
        return null;
    }

    /// <summary>
    /// Cada campo va como su largo en 4 bytes big-endian seguido de su UTF-8: ningún par de mensajes
    /// distintos da los mismos bytes, sea cual sea el contenido de los campos.
    /// </summary>
    internal static byte[] Canonical(params string?[] fields)
    {
        var encoded = fields.Select(f => Encoding.UTF8.GetBytes(f ?? string.Empty)).ToArray();
        var output = new byte[encoded.Sum(f => 4 + f.Length)];
        var offset = 0;
        foreach (var field in encoded)
        {
            BinaryPrimitives.WriteInt32BigEndian(output.AsSpan(offset), field.Length);
            field.CopyTo(output, offset + 4);
            offset += 4 + field.Length;
        }
        return output;
    }

    private static string Id(Guid id) => id.ToString("D");

    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Un mensaje del protocolo que no se acepta; <see cref="Code"/> es el código que viaja.</summary>
public sealed class AgentMessageProtocolException : Exception
{
    public AgentMessageProtocolException(string code) : base(code) => Code = code;

    public string Code { get; }
}
