/*
 * Drives the agent's vault and identity commands through the dispatcher that AgentUnderTest
 * builds, each test on a fresh temporary vault that Dispose removes. Every result comes back
 * serialized and parsed again, so assertions read what a caller of the agent would read. The CSR
 * test plays the gateway's part by signing with the test CA. The forget and connection tests check
 * the vault directly with ResolveAsync, whose KeyNotFoundException marks an entry that is gone.
 * The identity test arms the episode-end signal before adopting, so its completion can be checked
 * afterwards.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Agent.Handlers;
using Agent.Security;
using Agent.Transport;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests.Agent;

/// <summary>The vault and identity commands, run through <c>AddAgent</c> and its dispatcher on a temporary vault.</summary>
public sealed class AgentCommandHandlerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own agent, vault and CA.
    /// </summary>
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("agent-handlers-");

    public void Dispose() => _agent.Dispose();

    private ISecretStore Vault => _agent.Vault;

    private Task<AgentCommandResult> RunAsync(AgentCommand command) => _agent.RunAsync(command);

    [Fact]
    public async Task GenerateCsr_answers_a_request_for_the_names_whose_key_the_vault_keeps()
    {
        // Both accepted algorithms go through the same checks; the unsupported case follows the
        // loop.
        foreach (var algorithm in new[] { "RSA-2048", "ECDSA-P256" })
        {
            var result = await RunAsync(new GenerateCsrCommand(["web.example.test", "www.example.test"], algorithm));
            Assert.True(result.Success, result.Error);
            var data = result.Data!.Value.Deserialize<GeneratedCsr>()!;

            // Without UnsafeLoadCertificateExtensions the requested extensions are not loaded into
            // CertificateExtensions, and the SAN lookup below would find nothing.
            var csr = CertificateRequest.LoadSigningRequestPem(data.CsrPem, HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
            var sans = csr.CertificateExtensions.Single(e => e.Oid!.Value == "2.5.29.17");
            // The DNS names must come back in the same order they were passed to the command.
            Assert.Equal(new[] { "web.example.test", "www.example.test" }, new X509SubjectAlternativeNameExtension(sans.RawData).EnumerateDnsNames());

            // Issued as the gateway would, the certificate pairs with the kept key the way an installer pairs them.
            using var issued = csr.Create(_agent.Ca.Certificate.SubjectName, X509SignatureGenerator.CreateForECDsa(_agent.Ca.Key),
                DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddHours(1), RandomNumberGenerator.GetBytes(8));
            // The reference from the CSR result resolves to the private key PEM; CreateFromPem
            // fails if that key does not match the certificate's public key.
            var keyPem = await Vault.ResolveAsync(data.PrivateKeyLocationRef, default);
            using var paired = X509Certificate2.CreateFromPem(issued.ExportCertificatePem(), keyPem);
            Assert.True(paired.HasPrivateKey);
        }

        // An algorithm outside the two accepted ones yields the handler's AlgoritmoNoSoportado
        // error instead of a CSR.
        Assert.Equal(GenerateCsrHandler.AlgoritmoNoSoportado, (await RunAsync(new GenerateCsrCommand(["web.example.test"], "DSA-1024"))).Error);
    }

    [Fact]
    public async Task ForgetPendingKey_discards_the_csr_key_and_refuses_a_named_reference()
    {
        var csr = (await RunAsync(new GenerateCsrCommand(["web.example.test"], "ECDSA-P256"))).Data!.Value.Deserialize<GeneratedCsr>()!;

        // Once the pending key is forgotten, resolving the same reference throws.
        Assert.True((await RunAsync(new ForgetPendingKeyCommand(csr.PrivateKeyLocationRef))).Success);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Vault.ResolveAsync(csr.PrivateKeyLocationRef, default));

        // A named entry, such as a stored connection, is refused by ForgetPendingKey with
        // ReferenciaInvalida and stays in the vault unchanged.
        await Vault.PutNamedAsync("apache-conn:web", "{}", default);
        Assert.Equal(ForgetPendingKeyHandler.ReferenciaInvalida, (await RunAsync(new ForgetPendingKeyCommand("apache-conn:web"))).Error);
        Assert.Equal("{}", await Vault.ResolveAsync("apache-conn:web", default));
    }

    [Fact]
    public async Task StoreConn_opens_the_sealed_connection_into_the_vault_and_forgetConn_removes_it()
    {
        const string connection = "{\"ReloadCommand\":\"systemctl reload apache2\"}";
        // SealConnectionAsync also stores a registration receipt and loads the runtime security
        // context before sealing for the agent's credential key.
        var envelope = await _agent.SealConnectionAsync("apache-conn:web", "Apache", "target-connection:create", connection);

        // A field changed after sealing breaks the authentication and nothing is stored.
        var altered = await RunAsync(new StoreTargetConnectionCommand("apache-conn:web", envelope with { Purpose = "target-connection:update" }));
        // Changing only Purpose is enough to fail authentication, and the vault key stays absent.
        Assert.Equal("ENVELOPE_AUTHENTICATION_FAILED", altered.Error);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Vault.ResolveAsync("apache-conn:web", default));

        // The untouched envelope stores exactly the JSON that was sealed.
        Assert.True((await RunAsync(new StoreTargetConnectionCommand("apache-conn:web", envelope))).Success);
        Assert.Equal(connection, await Vault.ResolveAsync("apache-conn:web", default));

        Assert.True((await RunAsync(new ForgetTargetConnectionCommand("apache-conn:web"))).Success);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Vault.ResolveAsync("apache-conn:web", default));
    }

    [Fact]
    public async Task ProposeIdentityKey_then_adopt_makes_the_proposed_certificate_the_identity()
    {
        var identities = _agent.Services.GetRequiredService<AgentIdentityStore>();
        // An identity must exist before the proposal, so that the proposed key has a current one
        // to differ from.
        using var current = await identities.GetOrCreateAsync(default);

        var proposal = (await RunAsync(new ProposeIdentityKeyCommand())).Data!.Value.Deserialize<IdentityKeyProposal>()!;
        using var proposed = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(proposal.CertificateDerBase64));
        // The proposal carries a new key, so its key id differs from the current identity's.
        Assert.NotEqual(AgentIdentityStore.KeyIdOf(current), AgentIdentityStore.KeyIdOf(proposed));

        // Arm is called before the adopt command so that the returned task can be checked for
        // completion once adoption ends the episode.
        var episodeEnded = _agent.Services.GetRequiredService<AgentEpisodeEndSignal>().Arm();
        Assert.True((await RunAsync(new AdoptIdentityKeyCommand(AgentIdentityStore.KeyIdOf(proposed)))).Success);
        using var adopted = await identities.LoadRequiredAsync(default);
        // After adoption, the stored identity is the proposed certificate, matched by thumbprint.
        Assert.Equal(proposed.Thumbprint, adopted.Thumbprint);
        Assert.True(episodeEnded.IsCompleted);
    }
}
