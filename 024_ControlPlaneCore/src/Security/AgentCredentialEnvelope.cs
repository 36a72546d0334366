using System.Globalization;
using System.Security.Cryptography;

namespace ControlPlane.Core.Security;

/// <summary>
/// Las credenciales de una conexión de destino, selladas para la llave de credenciales de un agente
/// (<c>RSA-OAEP-256+A256GCM</c>): una llave AES-256 de un solo uso envuelta con RSA-OAEP-SHA256, y el JSON
/// cifrado con AES-GCM (<see cref="CiphertextBase64"/> lleva el tag de 16 bytes al final). Todo lo demás
/// va autenticado como AAD (<see cref="AgentCredentialEnvelopeProtocol.BuildAdditionalAuthenticatedData"/>).
/// </summary>
public sealed record AgentCredentialEnvelope(
    string Version,
    string Algorithm,
    Guid TenantPublicId,
    Guid AgentPublicId,
    Guid TargetPublicId,
    string VaultKey,
    string CredentialType,
    string Purpose,
    string KeyId,
    long IssuedAtUnixSeconds,
    long ExpiresAtUnixSeconds,
    string NonceBase64,
    string WrappedKeyBase64,
    string IvBase64,
    string CiphertextBase64);

public static class AgentCredentialEnvelopeProtocol
{
    public const string Version = "1";
    public const string Algorithm = "RSA-OAEP-256+A256GCM";

    /// <summary>Los campos del sobre salvo el IV y el texto cifrado, en la forma canónica del protocolo.</summary>
    public static byte[] BuildAdditionalAuthenticatedData(AgentCredentialEnvelope e) => AgentMessageProtocol.Canonical(
        "clm-agent-credential-envelope", e.Version, e.Algorithm, e.TenantPublicId.ToString("D"), e.AgentPublicId.ToString("D"),
        e.TargetPublicId.ToString("D"), e.VaultKey, e.CredentialType, e.Purpose, e.KeyId,
        e.IssuedAtUnixSeconds.ToString(CultureInfo.InvariantCulture), e.ExpiresAtUnixSeconds.ToString(CultureInfo.InvariantCulture),
        e.NonceBase64, e.WrappedKeyBase64);

    /// <summary>
    /// Sella <paramref name="credentialJson"/> para la llave descrita. De <paramref name="metadata"/> se toman
    /// las identidades, el destino, la vigencia y el nonce; la versión, el algoritmo, el kid y los campos
    /// cifrados se ponen aquí.
    /// </summary>
    public static AgentCredentialEnvelope Seal(AgentCredentialEnvelope metadata, AgentCredentialKeyDescriptor key, ReadOnlySpan<byte> credentialJson)
    {
        var contentKey = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKeySpkiBase64), out _);
            var iv = RandomNumberGenerator.GetBytes(12);
            var sealedEnvelope = metadata with
            {
                Version = Version, Algorithm = Algorithm, KeyId = key.KeyId, IvBase64 = Convert.ToBase64String(iv),
                WrappedKeyBase64 = Convert.ToBase64String(rsa.Encrypt(contentKey, RSAEncryptionPadding.OaepSHA256)),
            };
            var output = new byte[credentialJson.Length + 16];
            using var aes = new AesGcm(contentKey, 16);
            aes.Encrypt(iv, credentialJson, output.AsSpan(0, credentialJson.Length), output.AsSpan(credentialJson.Length),
                BuildAdditionalAuthenticatedData(sealedEnvelope));
            return sealedEnvelope with { CiphertextBase64 = Convert.ToBase64String(output) };
        }
        finally { CryptographicOperations.ZeroMemory(contentKey); }
    }
}

/// <summary>La llave pública de credenciales de un agente, con su vigencia y, si reemplaza a otra, la firma de traspaso.</summary>
public sealed record AgentCredentialKeyDescriptor(
    string Version,
    string KeyId,
    string Algorithm,
    string PublicKeySpkiBase64,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc,
    string? HandoverSignatureBase64);

/// <summary>El traspaso de la llave de credenciales: la llave anterior firma (RSA-PSS SHA-256) el SPKI de la nueva.</summary>
public static class AgentCredentialKeyHandover
{
    private const string Purpose = "clm-agent-credential-key-handover-v1";

    public static string Sign(RSA previous, byte[] nextSpki)
        => Convert.ToBase64String(previous.SignData(Payload(nextSpki), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));

    public static bool Verify(string previousSpkiBase64, string nextSpkiBase64, string? handoverSignatureBase64)
    {
        if (string.IsNullOrEmpty(handoverSignatureBase64)) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(previousSpkiBase64), out _);
            return rsa.VerifyData(Payload(Convert.FromBase64String(nextSpkiBase64)), Convert.FromBase64String(handoverSignatureBase64),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }

    private static byte[] Payload(byte[] nextSpki) => AgentMessageProtocol.Canonical(Purpose, Convert.ToBase64String(nextSpki));
}
