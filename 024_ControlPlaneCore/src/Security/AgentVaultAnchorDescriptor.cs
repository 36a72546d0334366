/*
 * Holds a generation number alongside an audit sequence and audit head string.
 */
namespace ControlPlane.Core.Security;

public sealed record AgentVaultAnchorDescriptor(long Generation, long AuditSequence, string AuditHead);
