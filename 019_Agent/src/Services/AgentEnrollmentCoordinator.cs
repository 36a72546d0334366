using System.Text.Json;
using Agent.Enrollment;
using Agent.Security;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Services;

/// <summary>
/// <c>clm-agent enroll</c>: presents the agent's identity to the gateway with the one-time token,
/// pins the command-signing key the gateway answers with, keeps the registration in the vault and
/// writes the runtime configuration the service and <c>health-check</c> start from.
/// </summary>
public sealed class AgentEnrollmentCoordinator(AgentIdentityStore identities, IAgentEnrollmentClient client, AgentCommandSigningKeyPin pin)
{
    /// <summary>The vault entry holding the <see cref="AgentRegistrationReceipt"/> as JSON.</summary>
    public const string RegistrationSecretName = "agent.registration.v1";

    /// <returns>The agent's public id at the gateway.</returns>
    public async Task<Guid> EnrollAsync(AgentEnrollmentRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var identity = await identities.GetOrCreateAsync(ct);
        var receipt = await client.EnrollAsync(request.GatewayUrl, request.Token, request.AgentName, identity, request.DevTrustServer, ct);
        if (receipt.CommandProtocol != AgentMessageProtocol.Version)
            throw new InvalidOperationException($"El gateway habla el protocolo de comandos '{receipt.CommandProtocol}'; este agente, '{AgentMessageProtocol.Version}'.");
        // A new enrollment replaces the whole chain of trust, so the key the gateway answers with
        // is pinned afresh instead of being held to a handover from an earlier pin.
        await pin.ForgetAsync(ct);
        if (!await pin.AcceptAsync(receipt.CommandSigningKey, receipt.CommandSigningKeyHandoverSignatureBase64, ct))
            throw new InvalidOperationException("COMMAND_SIGNING_KEY_INVALID: la llave de firma de comandos que mandó el gateway no es válida.");
        // Another handle on the same vault directory; the vault serialises handles across processes.
        var vault = AgentSecretStoreFactory.Create(request.VaultDirectory);
        await vault.PutNamedAsync(RegistrationSecretName, JsonSerializer.Serialize(receipt.ToRegistration()), ct);
        await WriteRuntimeConfigurationAsync(request, ct);
        return receipt.AgentPublicId;
    }

    /// <summary>The registration <see cref="EnrollAsync"/> kept; throws when the agent was never enrolled.</summary>
    public static async Task<AgentRegistrationReceipt> LoadRegistrationAsync(ISecretStore vault, CancellationToken ct)
    {
        string json;
        try { json = await vault.ResolveAsync(RegistrationSecretName, ct); }
        catch (KeyNotFoundException ex)
        {
            throw new InvalidOperationException("El vault no tiene registro del agente: enrolalo primero con clm-agent enroll.", ex);
        }
        return JsonSerializer.Deserialize<AgentRegistrationReceipt>(json)
            ?? throw new InvalidOperationException("El registro del agente en el vault está vacío: volvé a enrolarlo.");
    }

    private static async Task WriteRuntimeConfigurationAsync(AgentEnrollmentRequest request, CancellationToken ct)
    {
        var options = new AgentOptions
        {
            VaultDirectory = AgentSecretStoreFactory.ResolveVaultDirectory(request.VaultDirectory),
            GatewayUrl = request.GatewayUrl.AbsoluteUri,
            TransportMode = AgentTransportModes.DirectMtls,
            DevTrustServer = request.DevTrustServer,
        };
        var path = Path.GetFullPath(request.ConfigurationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary,
            JsonSerializer.Serialize(new { Agent = options }, new JsonSerializerOptions { WriteIndented = true }), ct);
        File.Move(temporary, path, overwrite: true);
    }
}
