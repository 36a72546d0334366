/*
 * Describes an agent's transport as a mode string, with two preset modes, plus an optional
 * relay-list SHA-256. It checks the mode and the hash text separately.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControlPlane.Core.Security;
public sealed record AgentTransportDescriptor(string Mode, string? RelayListSha256 = null)
{
    public static AgentTransportDescriptor DirectMtls { get; } = new(nameof(DirectMtls));
    public static AgentTransportDescriptor OrbitRelay { get; } = new(nameof(OrbitRelay));
}
public static class AgentTransportDescriptorPolicy
{
    /// <summary>
    /// The mode must equal a preset's name exactly; a null descriptor or any other mode fails, and
    /// the hash is not examined.
    /// </summary>
    public static bool IsValid(AgentTransportDescriptor? descriptor)
        => descriptor is not null && (string.Equals(descriptor.Mode, nameof(AgentTransportDescriptor.DirectMtls), StringComparison.Ordinal) || string.Equals(descriptor.Mode, nameof(AgentTransportDescriptor.OrbitRelay), StringComparison.Ordinal));
    /// <summary>
    /// The hash is returned only when it is exactly 64 lowercase hex characters; uppercase or other
    /// lengths give null.
    /// </summary>
    public static string? InformedRelayListSha256(AgentTransportDescriptor? descriptor) => descriptor?.RelayListSha256 is { Length: 64 } sha && sha.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f')) ? sha : null;
}
