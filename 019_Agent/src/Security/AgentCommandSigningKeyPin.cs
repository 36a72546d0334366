/*
 * Pins the command-signing public key in the secret store on first use. Later keys are accepted
 * only if they match the pin, or if they carry a handover signature that verifies against the
 * pinned SPKI. AcceptAsync reads the pin through ReadAsync, then either returns early or
 * overwrites the pin, and ForgetAsync clears it.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Security;

public sealed class AgentCommandSigningKeyPin
{
    public const string SecretName = "agent.command-signing-key-pin.v1";
    private readonly ISecretStore _vault;
    public AgentCommandSigningKeyPin(ISecretStore vault) => _vault = vault;

    public async Task<bool> AcceptAsync(AgentMessageSigningKeyDescriptor key, string? handoverSignatureBase64, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (!AgentMessageProtocol.IsValidDescriptor(key, DateTimeOffset.UtcNow)) return false;
        var pinned = await ReadAsync(ct);
        // The key id is compared case-insensitively but the SPKI text must match exactly; a match
        // writes nothing.
        if (pinned is not null && string.Equals(pinned.KeyId, key.KeyId, StringComparison.OrdinalIgnoreCase) && string.Equals(pinned.SpkiBase64, key.PublicKeySpkiBase64, StringComparison.Ordinal))
            return true;
        if (pinned is not null && !AgentCommandSigningKeyHandover.Verify(pinned.SpkiBase64, key.PublicKeySpkiBase64, handoverSignatureBase64))
            return false;
        // Reached only when nothing is pinned yet or after a verified handover, so the new key
        // replaces any previous pin.
        await _vault.PutNamedAsync(SecretName, JsonSerializer.Serialize(new PinnedKey(key.KeyId, key.PublicKeySpkiBase64)), ct);
        return true;
    }

    /// <summary>Sólo lo llama el enrolamiento después de reemplazar a toda la cadena de confianza.</summary>
    public Task ForgetAsync(CancellationToken ct) => _vault.ForgetNamedAsync(SecretName, ct);

    private sealed record PinnedKey(string KeyId, string SpkiBase64);
    private async Task<PinnedKey?> ReadAsync(CancellationToken ct)
    {
        string raw;
        // A missing secret means nothing is pinned yet, so AcceptAsync trusts the first key that
        // passes descriptor validation.
        try { raw = await _vault.ResolveAsync(SecretName, ct); } catch (KeyNotFoundException) { return null; }
        // An empty kid or SPKI becomes a JsonException so it takes the unreadable-pin path below
        // instead of counting as no pin.
        try { return JsonSerializer.Deserialize<PinnedKey>(raw) is { KeyId: { Length: > 0 }, SpkiBase64: { Length: > 0 } } pin ? pin : throw new JsonException("La fijación no tiene kid o SPKI."); }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("COMMAND_SIGNING_KEY_UNTRUSTED: la llave de comandos fijada en el vault no se puede leer. No se ejecutan comandos hasta volver a enrolar el Satellite, que borra la fijación.", ex);
        }
    }
}
