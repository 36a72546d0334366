using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent.Handlers;

/// <summary>
/// <c>generateCsr</c>: creates a private key on the agent, which never leaves it, and a PKCS#10
/// request for the DNS names (the first one is also the subject CN). The key is kept in the vault
/// as PKCS#8 PEM under a random reference, the one a later <c>deploy</c> names as
/// <see cref="ControlPlane.Core.Contracts.Models.CertificateMaterial.PrivateKeyLocationRef"/> and
/// <c>forgetPendingKey</c> discards if that deploy never comes.
/// <para>
/// <see cref="AgentCommandResult.Data"/> is <see cref="GeneratedCsr"/> in the protocol's own JSON
/// names: <c>{ "CsrPem": "-----BEGIN CERTIFICATE REQUEST-----…", "PrivateKeyLocationRef": "vault:&lt;32 hex&gt;" }</c>.
/// </para>
/// <para>
/// <see cref="GenerateCsrCommand.KeyAlgorithm"/> (case-insensitive): <c>RSA-2048</c>, <c>RSA-3072</c>,
/// <c>RSA-4096</c>, <c>ECDSA-P256</c>, <c>ECDSA-P384</c>. Any other answers <see cref="AlgoritmoNoSoportado"/>;
/// no DNS name answers <see cref="SinNombres"/>.
/// </para>
/// </summary>
public sealed class GenerateCsrHandler(ISecretStore vault)
{
    public const string AlgoritmoNoSoportado = "CSR_KEY_ALGORITHM_UNSUPPORTED";
    public const string SinNombres = "CSR_DNS_NAMES_REQUIRED";

    public async Task<AgentCommandResult> HandleAsync(GenerateCsrCommand cmd, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(cmd);
        var names = (cmd.DnsNames ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        if (names.Count == 0) return AgentCommandResult.Fail(SinNombres);

        using var key = CreateKey(cmd.KeyAlgorithm);
        if (key is null) return AgentCommandResult.Fail(AlgoritmoNoSoportado);

        var cn = new X500DistinguishedNameBuilder();
        cn.AddCommonName(names[0]);
        var subject = cn.Build();
        var request = key is RSA rsa
            ? new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : new CertificateRequest(subject, (ECDsa)key, key.KeySize > 256 ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256);
        var sans = new SubjectAlternativeNameBuilder();
        foreach (var name in names) sans.AddDnsName(name);
        request.CertificateExtensions.Add(sans.Build());
        var csrPem = request.CreateSigningRequestPem();

        var keyRef = await vault.StoreAsync("pending-key", key.ExportPkcs8PrivateKeyPem(), ct);
        return AgentCommandResult.Ok(new AgentStepResult("GenerateCsr", true))
            with { Data = JsonSerializer.SerializeToElement(new GeneratedCsr(csrPem, keyRef)) };
    }

    private static AsymmetricAlgorithm? CreateKey(string? algorithm) => algorithm?.Trim().ToUpperInvariant() switch
    {
        "RSA-2048" => RSA.Create(2048),
        "RSA-3072" => RSA.Create(3072),
        "RSA-4096" => RSA.Create(4096),
        "ECDSA-P256" => ECDsa.Create(ECCurve.NamedCurves.nistP256),
        "ECDSA-P384" => ECDsa.Create(ECCurve.NamedCurves.nistP384),
        _ => null,
    };
}

/// <summary>The data of a <c>generateCsr</c> answer: the request in PEM and the vault reference of its key.</summary>
public sealed record GeneratedCsr(string CsrPem, string PrivateKeyLocationRef);
