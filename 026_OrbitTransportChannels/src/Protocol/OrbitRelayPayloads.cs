namespace Orbit.Transport.Protocol;

/// <summary>Client → relay: protocol name ("orbit-relay-v2"), role, key id and SPKI of the identity key.</summary>
public sealed record OrbitRelayHello(string Protocol, string Role, string KeyId, string PublicKeySpkiBase64);

/// <summary>Relay → client: 32 random bytes to sign, and the relay's channel binding (SHA-256 of its TLS certificate).</summary>
public sealed record OrbitRelayChallenge(string ChallengeBase64, string ChannelBindingBase64);

/// <summary>Client → relay: the time that was signed, and the signature (see <see cref="OrbitRelayAuthProtocol.Sign"/>).</summary>
public sealed record OrbitRelaySignature(long SignedAtUnixSeconds, string SignatureBase64);

/// <summary>Either side: an error code. SessionClose frames carry the same shape.</summary>
public sealed record OrbitRelayFailure(string Code);
