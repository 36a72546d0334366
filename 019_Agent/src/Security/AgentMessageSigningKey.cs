using System.Security.Cryptography;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Security;

/// <summary>
/// The agent's result-signing key (ECDSA P-256): every <see cref="SignedAgentCommandResult"/> leaves
/// signed with it, and the gateway verifies it against <see cref="Descriptor"/>, which the service sends
/// on every connection. The private key lives only in the vault (<see cref="SecretName"/>). One per
/// process: the service calls <see cref="LoadAsync"/> at the start of each connection; a key with less
/// than <see cref="RenewalWindow"/> left is replaced there.
/// </summary>
public sealed class AgentMessageSigningKey(ISecretStore vault)
{
    public const string SecretName = "agent.result-signing-key.v1";
    public static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(30);
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(365);
    private readonly object signing = new();
    private volatile Loaded? _loaded;

    private sealed record Loaded(ECDsa Key, AgentMessageSigningKeyDescriptor Descriptor);

    private sealed record StoredKey(string PrivateKeyPkcs8Base64, DateTimeOffset NotBeforeUtc, DateTimeOffset ExpiresAtUtc);

    /// <summary>The public half the gateway verifies results with; throws until <see cref="LoadAsync"/> ran.</summary>
    public AgentMessageSigningKeyDescriptor Descriptor => Required().Descriptor;

    /// <summary>Loads the key from the vault, or makes and stores a new one when there is none or it is due.</summary>
    public async Task<AgentMessageSigningKeyDescriptor> LoadAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        StoredKey? stored = null;
        try { stored = JsonSerializer.Deserialize<StoredKey>(await vault.ResolveAsync(SecretName, ct)); }
        catch (KeyNotFoundException) { }
        catch (JsonException) { }
        if (stored is null || stored.ExpiresAtUtc - now < RenewalWindow)
        {
            using var fresh = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            stored = new(Convert.ToBase64String(fresh.ExportPkcs8PrivateKey()), now.AddMinutes(-5), now.Add(Lifetime));
            await vault.PutNamedAsync(SecretName, JsonSerializer.Serialize(stored), ct);
        }
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(stored.PrivateKeyPkcs8Base64), out _);
        var loaded = new Loaded(key, AgentMessageProtocol.DescribeSigningKey(key, stored.NotBeforeUtc, stored.ExpiresAtUtc));
        lock (signing) { _loaded?.Key.Dispose(); _loaded = loaded; }
        return loaded.Descriptor;
    }

    /// <summary>The result with this key's id and signature; the ones it carries are ignored.</summary>
    public SignedAgentCommandResult SignResult(SignedAgentCommandResult unsigned)
    {
        lock (signing)
        {
            var loaded = Required();
            return AgentMessageProtocol.SignResult(unsigned with { KeyId = loaded.Descriptor.KeyId }, loaded.Key);
        }
    }

    private Loaded Required() => _loaded
        ?? throw new InvalidOperationException("La llave de firma de resultados no está cargada: el servicio llama a LoadAsync al conectarse.");
}
