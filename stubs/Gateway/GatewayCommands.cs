using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR;

namespace Gateway;

/// <summary>
/// The commands of the file named with <c>--commands FILE</c>: one <c>AgentCommand</c> a line, as the
/// <c>$type</c> JSON of ControlPlane.Core.Commands (blank lines and lines starting with <c>#</c> are skipped),
/// signed for the agent that pulls them and served through the offline-queue hub methods. Every result is
/// verified with the agent's result-signing key and printed as one JSON line on stdout.
/// <list type="bullet">
/// <item><c>storeConn</c> takes the connection as plain JSON: <c>{"$type":"storeConn","VaultKey":"generic-conn:site1",
/// "CredentialType":"Generic","Connection":{…}}</c>; the gateway seals it for the agent's credential key.</item>
/// <item>Left empty, these fields come from earlier results, and such a line is served only once every earlier
/// line is answered: <c>forgetPendingKey</c>'s <c>PrivateKeyLocationRef</c> and <c>deploy</c>'s <c>Material</c> (and
/// <c>Expected</c>) from the last <c>generateCsr</c>, whose CSR the gateway signs with its test CA; <c>adoptIdentityKey</c>'s
/// <c>KeyId</c> from the last <c>proposeIdentityKey</c>; <c>issueAdCs</c>'s <c>CsrBase64</c> from the last <c>generateCsr</c>
/// and <c>revokeAdCs</c>'s <c>SerialNumber</c> from the last <c>issueAdCs</c>.</item>
/// <item>The lines after a <c>setTransport</c> are served once the agent has connected again after answering it (through
/// the transport it was told, or the previous one if that failed), so they travel the new way.</item>
/// <item><c>"$stub"</c> spoils a command on purpose: <c>"bad-signature"</c> (one signature byte flipped),
/// <c>"expired"</c> (expired ten minutes ago), <c>"replay"</c> (signed again under the sequence of the command
/// served before it, with a new message id, nonce and idempotency key), <c>"reused-id"</c> (signed again under the
/// message id of the command served before it, with a new sequence, nonce and idempotency key).</item>
/// </list>
/// A printed line: <c>{"Line":n,"Type":"ping","Stub":null,"Sequence":s,"Verified":true,"Result":{"Success":…,"Error":…,"Steps":[…],"Data":…}}</c>
/// (<c>Line</c> 0 for a pushed command). A reprofile activation the agent reports prints <c>{"AgentPublicId":…,"Acknowledged":true,"Activation":{"PluginProfile":…,"Outcome":"ACTIVATED",…}}</c>.
/// </summary>
public sealed class GatewayCommands
{
    /// <summary>The agent's method for a pushed command (Agent.Services.AgentService.PushMethod).</summary>
    public const string PushMethod = "ExecuteSignedCommand";

    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object gate = new();
    private readonly GatewayState state;
    private readonly IHubContext<GatewayHub> hub;
    private readonly TextWriter output;
    private readonly List<Line> lines;
    private readonly Dictionary<Guid, Served> outstanding = [];
    private readonly List<PrintedResult> results = [];
    private readonly List<PrintedActivation> activations = [];
    private readonly TaskCompletionSource completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ECDsa caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly X509Certificate2 ca;
    private int next, answered;
    private bool awaitingReconnect;
    private (Guid AgentPublicId, string ConnectionId)? connected;
    private SignedAgentCommandEnvelope? previous;
    private GeneratedCsr? lastCsr;
    private (string CertificatePem, ExpectedCertificate Expected)? lastIssued;
    private string? lastProposedKeyId;
    private string? lastAdCsSerial;

    private sealed record Line(int Number, string Type, AgentCommand Command, string? Stub, JsonNode? Connection, string? CredentialType);

    private sealed record Served(Guid AgentPublicId, Line Line, SignedAgentCommandEnvelope Envelope);

    private sealed record GeneratedCsr(string CsrPem, string PrivateKeyLocationRef);

    public sealed record PrintedResult(int Line, string Type, string? Stub, long Sequence, bool Verified, AgentCommandResult? Result);

    public GatewayCommands(GatewayState state, IHubContext<GatewayHub> hub, string? commandFile, TextWriter output)
    {
        this.state = state;
        this.hub = hub;
        this.output = output;
        lines = commandFile is null ? [] : File.ReadAllLines(commandFile).Select((text, i) => (text.Trim(), i + 1))
            .Where(l => l.Item1.Length > 0 && !l.Item1.StartsWith('#')).Select(l => Parse(l.Item1, l.Item2)).ToList();
        var request = new CertificateRequest("CN=clm gateway stand-in test CA", caKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        if (lines.Count == 0) completed.TrySetResult();
    }

    /// <summary>Completes once every line of the file has a verified result.</summary>
    public Task Completed => completed.Task;

    public IReadOnlyList<PrintedResult> Results { get { lock (gate) return [.. results]; } }

    /// <summary>A reprofile activation's outcome as the agent reported it, printed as one JSON line.</summary>
    public sealed record PrintedActivation(Guid AgentPublicId, bool Acknowledged, AgentReprofileActivationReport Activation);

    public IReadOnlyList<PrintedActivation> Activations { get { lock (gate) return [.. activations]; } }

    public bool Activation(GatewayState.EnrolledAgent agent, AgentReprofileActivationReport report)
    {
        lock (gate)
        {
            var printed = new PrintedActivation(agent.AgentPublicId, AgentReprofileActivationOutcomes.IsKnown(report.Outcome), report);
            activations.Add(printed);
            output.WriteLine(JsonSerializer.Serialize(printed, Compact));
            output.Flush();
            return printed.Acknowledged;
        }
    }

    public void Connected(GatewayState.EnrolledAgent agent, string identityKeyId, string connection)
    {
        lock (gate) (connected, awaitingReconnect) = ((agent.AgentPublicId, connection), false);
        Console.Error.WriteLine($"Gateway: agente '{agent.Name}' ({agent.AgentPublicId}) conectado con la identidad {identityKeyId}.");
    }

    public AgentQueuedCommandBatch Pull(GatewayState.EnrolledAgent agent, int max)
    {
        var leases = new List<AgentQueuedCommandLease>();
        lock (gate)
        {
            while (leases.Count < Math.Min(max, 100) && next < lines.Count && !(NeedsEarlierResults(lines[next]) && outstanding.Count > 0)
                   && !awaitingReconnect)
            {
                awaitingReconnect = lines[next].Command is SetTransportCommand;
                var served = new Served(agent.AgentPublicId, lines[next], Sign(agent, lines[next]));
                var lease = new AgentQueuedCommandLease(Guid.NewGuid(), served.Envelope, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());
                outstanding[lease.LeaseId] = served;
                leases.Add(lease);
                next++;
            }
        }
        return new AgentQueuedCommandBatch("clm-agent-offline-v1", leases);
    }

    public AgentQueuedLeaseReceipt Renew(GatewayState.EnrolledAgent agent, Guid leaseId)
    {
        lock (gate)
        {
            return outstanding.TryGetValue(leaseId, out var served) && served.AgentPublicId == agent.AgentPublicId
                ? new(true, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds())
                : new(false, null, "AGENT_QUEUE_LEASE_STALE");
        }
    }

    public AgentQueuedResultReceipt Submit(GatewayState.EnrolledAgent agent, AgentQueuedResultSubmission submission)
    {
        lock (gate)
        {
            if (!outstanding.TryGetValue(submission.LeaseId, out var served) || served.AgentPublicId != agent.AgentPublicId)
                return new(false, "AGENT_QUEUE_LEASE_STALE");
            if (!Receive(agent, served, submission.Result).Verified) return new(false, "RESULT_SIGNATURE_INVALID");
            outstanding.Remove(submission.LeaseId);
            if (++answered == lines.Count) completed.TrySetResult();
            return new(true);
        }
    }

    /// <summary>Signs a line of the command-file format and pushes it to the agent's connection; answers the printed result.</summary>
    public async Task<PrintedResult> PushAsync(string line, CancellationToken ct = default)
    {
        var parsed = Parse(line, 0);
        (Guid AgentPublicId, string ConnectionId) to;
        Served served;
        lock (gate)
        {
            to = connected ?? throw new InvalidOperationException("Ningún agente está conectado.");
            served = new Served(to.AgentPublicId, parsed, Sign(state.Agent(to.AgentPublicId), parsed));
        }
        var result = await hub.Clients.Client(to.ConnectionId).InvokeAsync<SignedAgentCommandResult>(PushMethod, served.Envelope, ct);
        lock (gate) return Receive(state.Agent(to.AgentPublicId), served, result);
    }

    private static Line Parse(string text, int number)
    {
        var node = JsonNode.Parse(text)?.AsObject() ?? throw new FormatException($"Línea {number}: no es un objeto JSON.");
        var type = (string?)node["$type"] ?? throw new FormatException($"Línea {number}: falta \"$type\".");
        var stub = (string?)node["$stub"];
        if (stub is not (null or "bad-signature" or "expired" or "replay" or "reused-id"))
            throw new FormatException($"Línea {number}: \"$stub\" es bad-signature, expired, replay o reused-id, no '{stub}'.");
        var connection = node["Connection"]?.DeepClone();
        var credentialType = (string?)node["CredentialType"];
        // The stand-in's own fields go; "$type" goes first, where the protocol's JSON looks for it.
        foreach (var own in new[] { "$stub", "Connection", "CredentialType", "$type" }) node.Remove(own);
        node.Insert(0, "$type", type);
        try { return new(number, type, AgentMessageProtocol.DeserializeCommand(Encoding.UTF8.GetBytes(node.ToJsonString())), stub, connection, credentialType); }
        catch (AgentMessageProtocolException ex) { throw new FormatException($"Línea {number}: no es un AgentCommand ({ex.Code})."); }
    }

    private static bool NeedsEarlierResults(Line line) => line.Command switch
    {
        ForgetPendingKeyCommand f => string.IsNullOrEmpty(f.PrivateKeyLocationRef),
        DeployCertificateCommand d => string.IsNullOrEmpty(d.Material?.CertificatePem),
        AdoptIdentityKeyCommand a => string.IsNullOrEmpty(a.KeyId),
        IssueFromInternalCaCommand i => string.IsNullOrEmpty(i.CsrBase64),
        RevokeFromInternalCaCommand r => string.IsNullOrEmpty(r.SerialNumber),
        _ => false,
    };

    private SignedAgentCommandEnvelope Sign(GatewayState.EnrolledAgent agent, Line line)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var command = line.Command switch
        {
            StoreTargetConnectionCommand s when line.Connection is not null => s with { Envelope = Seal(agent, s.VaultKey, line, now) },
            ForgetPendingKeyCommand f when string.IsNullOrEmpty(f.PrivateKeyLocationRef) && lastCsr is not null
                => f with { PrivateKeyLocationRef = lastCsr.PrivateKeyLocationRef },
            DeployCertificateCommand d when string.IsNullOrEmpty(d.Material?.CertificatePem) && lastIssued is { } issued
                => d with { Material = new(issued.CertificatePem, ca.ExportCertificatePem(), lastCsr!.PrivateKeyLocationRef), Expected = d.Expected ?? issued.Expected },
            AdoptIdentityKeyCommand a when string.IsNullOrEmpty(a.KeyId) && lastProposedKeyId is not null => a with { KeyId = lastProposedKeyId },
            IssueFromInternalCaCommand i when string.IsNullOrEmpty(i.CsrBase64) && lastCsr is not null
                => i with { CsrBase64 = lastCsr.CsrPem[PemEncoding.Find(lastCsr.CsrPem).Base64Data].ReplaceLineEndings("") },
            RevokeFromInternalCaCommand r when string.IsNullOrEmpty(r.SerialNumber) && lastAdCsSerial is not null => r with { SerialNumber = lastAdCsSerial },
            var other => other,
        };
        var messageId = line.Stub == "reused-id" && previous is not null ? previous.MessageId : Guid.NewGuid();
        var (issuedAt, expiresAt) = line.Stub == "expired" ? (now - 1200, now - 600) : (now, now + 600);
        var unsigned = new SignedAgentCommandEnvelope(AgentMessageProtocol.Version, AgentMessageProtocol.Algorithm, state.CommandSigningKey.KeyId,
            state.TenantPublicId, agent.AgentPublicId, messageId,
            line.Stub == "replay" && previous is not null ? previous.Sequence : state.NextSequence(), issuedAt, expiresAt,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), "stub-" + Guid.NewGuid().ToString("N"),
            AgentMessageProtocol.CommandType(command), Convert.ToBase64String(AgentMessageProtocol.SerializeCommand(command)), "");
        using var key = state.OpenSigningKey();
        var envelope = AgentMessageProtocol.SignCommand(unsigned, key);
        if (line.Stub == "bad-signature")
        {
            var signature = Convert.FromBase64String(envelope.SignatureBase64);
            signature[0] ^= 0xFF;
            envelope = envelope with { SignatureBase64 = Convert.ToBase64String(signature) };
        }
        return previous = envelope;
    }

    /// <summary>The <c>storeConn</c> line's connection JSON, sealed for the agent's credential key (valid two minutes).</summary>
    private AgentCredentialEnvelope Seal(GatewayState.EnrolledAgent agent, string vaultKey, Line line, long now)
    {
        var key = agent.CredentialKey ?? throw new HubException("AGENT_CREDENTIAL_KEY_UNKNOWN: el agente no mandó su llave de credenciales.");
        var metadata = new AgentCredentialEnvelope("", "", state.TenantPublicId, agent.AgentPublicId, Guid.NewGuid(), vaultKey,
            line.CredentialType ?? "", "target-connection:create", "", now, now + 120,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), "", "", "");
        return AgentCredentialEnvelopeProtocol.Seal(metadata, key, Encoding.UTF8.GetBytes(line.Connection!.ToJsonString()));
    }

    /// <summary>Verifies the result against the agent's result-signing key and the command it answers, acts on it, prints it.</summary>
    private PrintedResult Receive(GatewayState.EnrolledAgent agent, Served served, SignedAgentCommandResult signed)
    {
        var command = served.Envelope;
        var verified = agent.ResultSigningKey is { } key && AgentMessageProtocol.VerifyResultSignature(signed, key)
            && signed.TenantPublicId == command.TenantPublicId && signed.AgentPublicId == command.AgentPublicId
            && signed.MessageId == command.MessageId && signed.Sequence == command.Sequence
            && signed.NonceBase64 == command.NonceBase64 && signed.IdempotencyKey == command.IdempotencyKey;
        var result = verified ? AgentMessageProtocol.DeserializeResult(Convert.FromBase64String(signed.ResultPayloadBase64)) : null;
        // A refused setTransport changes nothing: no reconnect to wait for.
        if (served.Line.Command is SetTransportCommand && result is not { Success: true }) awaitingReconnect = false;
        if (result is { Success: true, Data: { } data })
        {
            if (served.Line.Command is GenerateCsrCommand) Issue(data.Deserialize<GeneratedCsr>()!);
            if (served.Line.Command is IssueFromInternalCaCommand) lastAdCsSerial = data.GetProperty("SerialNumber").GetString();
            if (served.Line.Command is ProposeIdentityKeyCommand)
            {
                using var proposed = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(data.Deserialize<IdentityKeyProposal>()!.CertificateDerBase64));
                lastProposedKeyId = AgentMessageProtocol.HashHex(proposed.PublicKey.ExportSubjectPublicKeyInfo());
                state.ProposeIdentity(agent.AgentPublicId, lastProposedKeyId);
            }
        }
        var printed = new PrintedResult(served.Line.Number, served.Line.Type, served.Line.Stub, command.Sequence, verified, result);
        results.Add(printed);
        output.WriteLine(JsonSerializer.Serialize(printed, Compact));
        output.Flush();
        return printed;
    }

    /// <summary>Signs the CSR with the test CA, for a later <c>deploy</c> with empty Material.</summary>
    private void Issue(GeneratedCsr csr)
    {
        var request = CertificateRequest.LoadSigningRequestPem(csr.CsrPem, HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var issued = request.Create(ca.SubjectName, X509SignatureGenerator.CreateForECDsa(caKey),
            DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(90), RandomNumberGenerator.GetBytes(16));
        lastCsr = csr;
        lastIssued = (issued.ExportCertificatePem(), new ExpectedCertificate(issued.SerialNumber, issued.GetCertHashString(HashAlgorithmName.SHA256)));
    }
}
