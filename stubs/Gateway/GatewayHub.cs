using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR;

namespace Gateway;

/// <summary>
/// The agent hub. Every caller comes with its identity certificate as the TLS client certificate;
/// its key id (SHA-256 of the SPKI) is how the gateway knows the agent. Method names are the ones
/// the agent's clients call.
/// </summary>
public sealed class GatewayHub(GatewayState state, GatewayCommands commands) : Hub
{
    /// <summary>Enrolls the calling identity under <paramref name="agentName"/> for the one-time token.</summary>
    public AgentEnrollmentReceipt EnrollAgent(string token, string agentName)
    {
        var identity = CallerIdentity();
        return state.Enroll(token, agentName, identity);
    }

    /// <summary>Answers the public id of the enrolled agent holding this certificate's key.</summary>
    public Guid CheckHealth() => Caller().AgentPublicId;

    /// <summary>An enrolled agent's connection: the one pushed commands go to (and a proposed identity is taken here).</summary>
    public override Task OnConnectedAsync()
    {
        var keyId = Context.GetHttpContext()?.Connection.ClientCertificate is { } certificate
            ? AgentMessageProtocol.HashHex(certificate.PublicKey.ExportSubjectPublicKeyInfo()) : null;
        if (keyId is not null && state.Connected(keyId) is { } agent) commands.Connected(agent, keyId, Context.ConnectionId);
        return Task.CompletedTask;
    }

    /// <summary>The agent's credential-key descriptor (storeConn envelopes are sealed for it) and result-signing key.</summary>
    public void PublishAgentKeys(AgentCredentialKeyDescriptor credentialKey, AgentMessageSigningKeyDescriptor resultSigningKey)
        => state.PublishKeys(Caller().AgentPublicId, credentialKey, resultSigningKey);

    public AgentQueuedCommandBatch PullQueuedCommands(int max) => commands.Pull(Caller(), max);

    public AgentQueuedLeaseReceipt RenewQueuedCommandLease(Guid leaseId) => commands.Renew(Caller(), leaseId);

    public AgentQueuedResultReceipt SubmitQueuedCommandResult(AgentQueuedResultSubmission submission) => commands.Submit(Caller(), submission);

    /// <summary>How a reprofile activation ended (the agent's pump, Agent.Services.HubReprofileActivationSink); printed, acknowledged when the outcome is one the protocol knows.</summary>
    public bool ReportReprofileActivation(AgentReprofileActivationReport report) => commands.Activation(Caller(), report);

    private GatewayState.EnrolledAgent Caller()
    {
        var keyId = CallerIdentity();
        return state.FindAgent(keyId) ?? throw new HubException($"AGENT_UNKNOWN: ningún agente enrolado tiene la identidad {keyId}.");
    }

    private string CallerIdentity()
    {
        X509Certificate2? certificate = Context.GetHttpContext()?.Connection.ClientCertificate;
        return certificate is null
            ? throw new HubException("AGENT_CERTIFICATE_REQUIRED: la conexión no trae certificado de cliente.")
            : AgentMessageProtocol.HashHex(certificate.PublicKey.ExportSubjectPublicKeyInfo());
    }
}
