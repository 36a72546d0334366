/*
 * Allows only the SHA-256, SHA-384 and SHA-512 digest algorithm identifiers for package
 * signatures, matched by their exact dotted OID text.
 */
using System.Formats.Asn1;

namespace ControlPlane.Core.Security;

public static class AgentPackageSignatureDigestPolicy
{
    public const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    public const string Sha384Oid = "2.16.840.1.101.3.4.2.2";
    public const string Sha512Oid = "2.16.840.1.101.3.4.2.3";
    public static IReadOnlyList<string> AcceptedOids { get; } = new[] { Sha256Oid, Sha384Oid, Sha512Oid };
    /// <summary>
    /// Null, empty or whitespace input is rejected before lookup, and the ordinal match means any
    /// padded variant fails.
    /// </summary>
    public static bool IsAccepted(string digestOid) => !string.IsNullOrWhiteSpace(digestOid) && AcceptedOids.Contains(digestOid, StringComparer.Ordinal);
}
