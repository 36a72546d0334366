using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR;

namespace Gateway;

/// <summary>
/// The agent hub. Every caller comes with its identity certificate as the TLS client certificate;
/// its key id (SHA-256 of the SPKI) is how the gateway knows the agent. Method names are the ones
/// the agent's clients call.
/// </summary>
public sealed class GatewayHub(GatewayState state) : Hub
{
    /// <summary>Enrolls the calling identity under <paramref name="agentName"/> for the one-time token.</summary>
    public AgentEnrollmentReceipt EnrollAgent(string token, string agentName)
    {
        var identity = CallerIdentity();
        return state.Enroll(token, agentName, identity);
    }

    /// <summary>Answers the public id of the enrolled agent holding this certificate's key.</summary>
    public Guid CheckHealth()
    {
        var keyId = CallerIdentity();
        return state.FindAgent(keyId)?.AgentPublicId
            ?? throw new HubException($"AGENT_UNKNOWN: ningún agente enrolado tiene la identidad {keyId}.");
    }

    private string CallerIdentity()
    {
        X509Certificate2? certificate = Context.GetHttpContext()?.Connection.ClientCertificate;
        return certificate is null
            ? throw new HubException("AGENT_CERTIFICATE_REQUIRED: la conexión no trae certificado de cliente.")
            : AgentMessageProtocol.HashHex(certificate.PublicKey.ExportSubjectPublicKeyInfo());
    }
}
