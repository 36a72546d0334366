using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using ControlPlane.Core.Security;

namespace Orbit.Transport.Protocol;

/// <summary>
/// Identity proof of the handshake: ECDSA (SHA-256, IEEE P1363) over a length-prefixed sequence of
/// context, role, challenge and channel binding, followed by the signing time.
/// </summary>
public static class OrbitRelayAuthProtocol
{
    private const string SignatureContext = "orbit-relay-v2/signature";

    /// <summary>Lowercase hex SHA-256 of the SubjectPublicKeyInfo.</summary>
    public static string KeyId(ReadOnlySpan<byte> publicKeySpki) => AgentMessageProtocol.HashHex(publicKeySpki);

    public static OrbitRelaySignature Sign(
        ECDsa key, string role, ReadOnlySpan<byte> challenge, ReadOnlySpan<byte> channelBinding, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(key);
        var signedAt = now.ToUnixTimeSeconds();
        var signature = key.SignData(SignedData(role, challenge, channelBinding, signedAt), HashAlgorithmName.SHA256);
        return new OrbitRelaySignature(signedAt, Convert.ToBase64String(signature));
    }

    /// <summary>
    /// The relay's side: true only if the key of the Hello signed this challenge, role and binding.
    /// Whether the signing time is recent enough is the caller's decision.
    /// </summary>
    public static bool Verify(
        ReadOnlySpan<byte> publicKeySpki, string role, ReadOnlySpan<byte> challenge,
        ReadOnlySpan<byte> channelBinding, OrbitRelaySignature signature)
    {
        ArgumentNullException.ThrowIfNull(signature);
        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(signature.SignatureBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
        return key.VerifyData(
            SignedData(role, challenge, channelBinding, signature.SignedAtUnixSeconds),
            signatureBytes, HashAlgorithmName.SHA256);
    }

    private static byte[] SignedData(
        string role, ReadOnlySpan<byte> challenge, ReadOnlySpan<byte> channelBinding, long signedAtUnixSeconds)
    {
        var data = new ArrayBufferWriter<byte>();
        Append(data, Encoding.UTF8.GetBytes(SignatureContext));
        Append(data, Encoding.UTF8.GetBytes(role));
        Append(data, challenge);
        Append(data, channelBinding);
        BinaryPrimitives.WriteInt64BigEndian(data.GetSpan(8), signedAtUnixSeconds);
        data.Advance(8);
        return data.WrittenSpan.ToArray();

        static void Append(ArrayBufferWriter<byte> data, ReadOnlySpan<byte> field)
        {
            BinaryPrimitives.WriteInt32BigEndian(data.GetSpan(4), field.Length);
            data.Advance(4);
            data.Write(field);
        }
    }
}
