/*
 * Agent command record with four string parameters, including a base64 CSR.
 */
namespace ControlPlane.Core.Commands;

public sealed record IssueFromInternalCaCommand(
    string VaultKey,
    string CaConfig,
    string Template,
    string CsrBase64
) : AgentCommand { }
