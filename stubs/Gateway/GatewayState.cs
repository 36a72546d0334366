using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR;

namespace Gateway;

/// <summary>
/// What the gateway keeps in its state directory (<c>gateway-state.json</c>): its tenant, its
/// command-signing key (ECDSA P-256) and the agents enrolled, so a restart keeps all three. The
/// token it was started with enrolls one agent; once used it is spent, also across restarts.
/// </summary>
public sealed class GatewayState
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly object gate = new();
    private readonly string path;
    private readonly byte[] token;
    private readonly Stored stored;

    public sealed record EnrolledAgent(Guid AgentPublicId, string Name, string IdentityKeyId);

    private sealed record Stored(Guid TenantPublicId, string SigningKeyPkcs8Base64, DateTimeOffset SigningKeyNotBeforeUtc,
        DateTimeOffset SigningKeyExpiresAtUtc, List<EnrolledAgent> Agents, List<string> SpentTokenHashes);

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
            using var key = OpenSigningKey();
            var descriptor = AgentMessageProtocol.DescribeSigningKey(key, stored.SigningKeyNotBeforeUtc, stored.SigningKeyExpiresAtUtc);
            return new AgentEnrollmentReceipt(stored.TenantPublicId, agent.AgentPublicId, AgentMessageProtocol.Version, descriptor);
        }
    }

    /// <summary>The agent enrolled with this identity key id, or null.</summary>
    public EnrolledAgent? FindAgent(string identityKeyId)
    {
        lock (gate) return stored.Agents.LastOrDefault(a => string.Equals(a.IdentityKeyId, identityKeyId, StringComparison.OrdinalIgnoreCase));
    }

    private void Save()
    {
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(stored, Indented));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
