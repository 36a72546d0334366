using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Agent;
using Agent.Handlers;
using Agent.Security;
using Agent.Services;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Infrastructure;
using ControlPlane.Core.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests.Agent;

/// <summary>
/// The agent as <c>AddAgent</c> joins it, with a vault of its own, and the control plane's side of a
/// deploy: a connection sealed for the agent's credential key (storeConn), and a CSR from generateCsr
/// signed by the test's CA.
/// </summary>
internal sealed class AgentUnderTest : IDisposable
{
    public AgentUnderTest(string vaultDirectory, Action<AgentOptions>? configure = null)
    {
        UseTestCredentialKey();
        var options = new AgentOptions { VaultDirectory = vaultDirectory };
        configure?.Invoke(options);
        Services = new ServiceCollection().AddAgent(options).BuildServiceProvider();
    }

    /// <summary>An agent whose vault lies in a temp directory of its own (<see cref="Directory"/>, deleted on Dispose), with a <see cref="Ca"/>.</summary>
    public static AgentUnderTest InTempDirectory(string prefix, bool intermediateCa = false)
    {
        var directory = System.IO.Directory.CreateTempSubdirectory(prefix).FullName;
        return new AgentUnderTest(Path.Combine(directory, "vault")) { Directory = directory, Ca = new TestCa(intermediateCa) };
    }

    /// <summary>The "os" custodian on Linux is systemd-creds with a host key; a test key keeps the host's own untouched.</summary>
    public static void UseTestCredentialKey() =>
        Environment.SetEnvironmentVariable("SYSTEMD_CREDENTIAL_SECRET", Path.Combine(Path.GetTempPath(), "orbit-vault-test.credential.secret"));

    public ServiceProvider Services { get; }

    public string Directory { get; private init; } = null!;

    public TestCa Ca { get; private init; } = null!;

    public ISecretStore Vault => Services.GetRequiredService<ISecretStore>();

    public void Dispose()
    {
        Services.Dispose();
        Ca?.Dispose();
        if (System.IO.Directory.Exists(Directory)) System.IO.Directory.Delete(Directory, recursive: true);
    }

    /// <summary>The command through the dispatcher, its result as it travels back (serialized and read again).</summary>
    public async Task<AgentCommandResult> RunAsync(AgentCommand command)
    {
        var result = await Services.GetRequiredService<IAgentCommandHandler>().HandleAsync(command, default);
        return AgentMessageProtocol.DeserializeResult(AgentMessageProtocol.SerializeResult(result));
    }

    /// <summary>storeConn of <paramref name="connection"/> (serialized to JSON), sealed as the control plane seals it.</summary>
    public async Task StoreConnectionAsync(string vaultKey, string targetType, string purpose, object connection)
    {
        var envelope = await SealConnectionAsync(vaultKey, targetType, purpose, JsonSerializer.Serialize(connection));
        var stored = await RunAsync(new StoreTargetConnectionCommand(vaultKey, envelope));
        Assert.True(stored.Success, stored.Error);
    }

    /// <summary>
    /// The agent registered as enrollment leaves it (the service loads it at start), and <paramref name="connectionJson"/>
    /// sealed for its credential key as the control plane seals it.
    /// </summary>
    public async Task<AgentCredentialEnvelope> SealConnectionAsync(string vaultKey, string targetType, string purpose, string connectionJson)
    {
        var registration = new AgentRegistrationReceipt(Guid.NewGuid(), Guid.NewGuid(), AgentMessageProtocol.Version, null);
        await Vault.PutNamedAsync(AgentEnrollmentCoordinator.RegistrationSecretName, JsonSerializer.Serialize(registration), default);
        await Services.GetRequiredService<AgentRuntimeSecurityContext>().LoadAsync(default);

        var key = await Services.GetRequiredService<AgentCredentialKeyStore>().GetDescriptorAsync(default);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return AgentCredentialEnvelopeProtocol.Seal(
            new AgentCredentialEnvelope("", "", registration.TenantPublicId, registration.AgentPublicId, Guid.NewGuid(),
                vaultKey, targetType, purpose, "", now, now + 120,
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), "", "", ""),
            key, Encoding.UTF8.GetBytes(connectionJson));
    }

    /// <summary>generateCsr signed by <see cref="Ca"/>; the chain is <paramref name="chainPem"/>, or the CA's own.</summary>
    public Task<(CertificateMaterial Material, string Thumbprint)> IssueAsync(string? chainPem = null) => IssueAsync(Ca.Certificate, Ca.Key, chainPem ?? Ca.ChainPem);

    /// <summary>generateCsr on the agent, then <paramref name="issuer"/> signs the request as the gateway would.</summary>
    public async Task<(CertificateMaterial Material, string Thumbprint)> IssueAsync(X509Certificate2 issuer, ECDsa issuerKey, string chainPem)
    {
        var csr = (await RunAsync(new GenerateCsrCommand(["site1.example.test"], "ECDSA-P256"))).Data!.Value.Deserialize<GeneratedCsr>()!;
        using var issued = CertificateRequest.LoadSigningRequestPem(csr.CsrPem, HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions)
            .Create(issuer.SubjectName, X509SignatureGenerator.CreateForECDsa(issuerKey),
                DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddHours(1), RandomNumberGenerator.GetBytes(8));
        return (new CertificateMaterial(issued.ExportCertificatePem(), chainPem, csr.PrivateKeyLocationRef),
            Convert.ToHexString(SHA256.HashData(issued.RawData)));
    }
}
