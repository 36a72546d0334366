using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR;

namespace Gateway;

/// <summary>
/// What the gateway keeps in its state directory (<c>gateway-state.json</c>): its tenant, its
/// command-signing key (ECDSA P-256), the last command sequence it signed and the agents enrolled
/// (with the keys each one sent), so a restart keeps them. The token it was started with enrolls one
/// agent; once used it is spent, also across restarts.
/// </summary>
public sealed class GatewayState
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly object gate = new();
    private readonly string path;
    private readonly byte[] token;
    private readonly Stored stored;

    /// <summary>
    /// An enrolled agent: its identity key id, the one it proposed next (it becomes the identity on
    /// the first connection that presents it), and the credential and result-signing keys it sent.
    /// </summary>
    public sealed record EnrolledAgent(Guid AgentPublicId, string Name, string IdentityKeyId, string? NextIdentityKeyId = null,
        AgentCredentialKeyDescriptor? CredentialKey = null, AgentMessageSigningKeyDescriptor? ResultSigningKey = null);

    private sealed record Stored(Guid TenantPublicId, string SigningKeyPkcs8Base64, DateTimeOffset SigningKeyNotBeforeUtc,
        DateTimeOffset SigningKeyExpiresAtUtc, List<EnrolledAgent> Agents, List<string> SpentTokenHashes)
    {
        public long LastSequence { get; set; }
    }

    public GatewayState(string stateDirectory, string enrollmentToken)
    {
        Directory.CreateDirectory(stateDirectory);
        path = Path.Combine(stateDirectory, "gateway-state.json");
        token = Encoding.UTF8.GetBytes(enrollmentToken);
        if (File.Exists(path))
        {
            stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path))!;
            return;
        }
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = DateTimeOffset.UtcNow;
        stored = new(Guid.NewGuid(), Convert.ToBase64String(key.ExportPkcs8PrivateKey()), now.AddMinutes(-5), now.AddYears(1), [], []);
        Save();
    }

    /// <summary>The command-signing key; the caller disposes it.</summary>
    public ECDsa OpenSigningKey()
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(stored.SigningKeyPkcs8Base64), out _);
        return key;
    }

    public Guid TenantPublicId => stored.TenantPublicId;

    /// <summary>The public half of the command-signing key, as the agents pinned it.</summary>
    public AgentMessageSigningKeyDescriptor CommandSigningKey
    {
        get
        {
            using var key = OpenSigningKey();
            return AgentMessageProtocol.DescribeSigningKey(key, stored.SigningKeyNotBeforeUtc, stored.SigningKeyExpiresAtUtc);
        }
    }

    /// <summary>The next command sequence; kept, so a restarted gateway never signs a sequence twice.</summary>
    public long NextSequence()
    {
        lock (gate) { stored.LastSequence++; Save(); return stored.LastSequence; }
    }

    public AgentEnrollmentReceipt Enroll(string presentedToken, string agentName, string identityKeyId)
    {
        lock (gate)
        {
            var tokenHash = AgentMessageProtocol.HashHex(token);
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presentedToken ?? ""), token)
                || stored.SpentTokenHashes.Contains(tokenHash))
                throw new HubException("ENROLLMENT_TOKEN_INVALID");
            if (stored.Agents.Any(a => string.Equals(a.Name, agentName, StringComparison.OrdinalIgnoreCase)))
                throw new HubException($"AGENT_NAME_IN_USE '{agentName}'");
            var agent = new EnrolledAgent(Guid.NewGuid(), agentName, identityKeyId);
            stored.Agents.Add(agent);
            stored.SpentTokenHashes.Add(tokenHash);
            Save();
            return new AgentEnrollmentReceipt(stored.TenantPublicId, agent.AgentPublicId, AgentMessageProtocol.Version, CommandSigningKey);
        }
    }

    /// <summary>The agent enrolled with this identity key id (or that proposed it as its next one), or null.</summary>
    public EnrolledAgent? FindAgent(string identityKeyId)
    {
        lock (gate) return stored.Agents.LastOrDefault(a => string.Equals(a.IdentityKeyId, identityKeyId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.NextIdentityKeyId, identityKeyId, StringComparison.OrdinalIgnoreCase));
    }

    public EnrolledAgent Agent(Guid agentPublicId)
    {
        lock (gate) return stored.Agents.Single(a => a.AgentPublicId == agentPublicId);
    }

    /// <summary>A connection with this identity: a proposed next key becomes the agent's identity here.</summary>
    public EnrolledAgent? Connected(string identityKeyId)
    {
        lock (gate)
        {
            var agent = FindAgent(identityKeyId);
            if (agent is null || !string.Equals(agent.NextIdentityKeyId, identityKeyId, StringComparison.OrdinalIgnoreCase)) return agent;
            return Replace(agent, agent with { IdentityKeyId = identityKeyId, NextIdentityKeyId = null });
        }
    }

    /// <summary>
    /// Keeps the keys the agent sent. A credential key that replaces a known one must carry a handover
    /// signature of the previous key; the result-signing key must be a valid P-256 descriptor.
    /// </summary>
    public void PublishKeys(Guid agentPublicId, AgentCredentialKeyDescriptor credentialKey, AgentMessageSigningKeyDescriptor resultSigningKey)
    {
        if (!AgentMessageProtocol.IsValidDescriptor(resultSigningKey, DateTimeOffset.UtcNow))
            throw new HubException("RESULT_SIGNING_KEY_INVALID");
        lock (gate)
        {
            var agent = stored.Agents.Single(a => a.AgentPublicId == agentPublicId);
            if (agent.CredentialKey is { } known && known.KeyId != credentialKey.KeyId
                && !AgentCredentialKeyHandover.Verify(known.PublicKeySpkiBase64, credentialKey.PublicKeySpkiBase64, credentialKey.HandoverSignatureBase64))
                throw new HubException("CREDENTIAL_KEY_HANDOVER_INVALID");
            Replace(agent, agent with { CredentialKey = credentialKey, ResultSigningKey = resultSigningKey });
        }
    }

    /// <summary>The identity key the agent proposed; it is accepted as the agent's on its next connection.</summary>
    public void ProposeIdentity(Guid agentPublicId, string nextIdentityKeyId)
    {
        lock (gate)
        {
            var agent = stored.Agents.Single(a => a.AgentPublicId == agentPublicId);
            Replace(agent, agent with { NextIdentityKeyId = nextIdentityKeyId });
        }
    }

    private EnrolledAgent Replace(EnrolledAgent current, EnrolledAgent replacement)
    {
        stored.Agents[stored.Agents.IndexOf(current)] = replacement;
        Save();
        return replacement;
    }

    private void Save()
    {
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(stored, Indented));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
