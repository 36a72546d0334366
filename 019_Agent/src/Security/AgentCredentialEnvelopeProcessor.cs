/*
 * Decrypts a credential envelope carried by a StoreTargetConnectionCommand and writes the
 * resulting credential JSON to the vault under the command's key. StoreAsync checks metadata, then
 * the lengths and encoding of each field, all before taking a process-wide lock. Under the lock it
 * checks for replay, unwraps the AES key and decrypts with AES-GCM against additional
 * authenticated data built from the envelope. For update-keep it merges the result with the stored
 * credential, validates it against the per-type schema, then writes the credential followed by a
 * replay marker. Key material and decoded buffers are zeroed in finally blocks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Security;

public sealed class AgentCredentialEnvelopeProcessor
{
    /// <summary>
    /// The ciphertext field carries the GCM tag appended at its end, so this length is split off
    /// before decryption.
    /// </summary>
    private const int GcmTagSize = 16;
    private const int MaximumCiphertextBytes = 65536;
    /// <summary>
    /// Static, so every processor instance in the process serializes the sequence of replay lookup,
    /// write and marker; otherwise two concurrent stores of the same envelope could both pass the
    /// lookup.
    /// </summary>
    private static readonly SemaphoreSlim StoreLock = new(1, 1);
    private readonly ISecretStore _vault;
    private readonly AgentCredentialKeyStore _keys;
    private readonly AgentRuntimeSecurityContext _runtime;

    public AgentCredentialEnvelopeProcessor(ISecretStore vault, AgentCredentialKeyStore keys, AgentRuntimeSecurityContext runtime)
    { _vault = vault; _keys = keys; _runtime = runtime; }

    public async Task StoreAsync(StoreTargetConnectionCommand command, CancellationToken ct)
    {
        var envelope = command.Envelope ?? throw new CredentialEnvelopeException("ENVELOPE_REQUIRED");
        // Metadata is checked before anything is decoded, so identity, binding, purpose or time
        // mismatches fail without touching the payload.
        ValidateMetadata(command.VaultKey, envelope, _runtime.GetRequired(), DateTimeOffset.UtcNow);
        // Limits on the base64 text bound allocation before decoding. For example, 87,400
        // characters decode to at most 65,550 bytes, and the exact 65,536 cap is enforced after
        // decoding.
        if (envelope.NonceBase64.Length > 48 || envelope.IvBase64.Length > 24 || envelope.WrappedKeyBase64.Length > 700 || envelope.CiphertextBase64.Length > 87_400)
            throw new CredentialEnvelopeException("ENVELOPE_SIZE_INVALID");
        byte[] nonce, wrapped, iv, cipherWithTag;
        try
        {
            nonce = Convert.FromBase64String(envelope.NonceBase64);
            wrapped = Convert.FromBase64String(envelope.WrappedKeyBase64);
            iv = Convert.FromBase64String(envelope.IvBase64);
            cipherWithTag = Convert.FromBase64String(envelope.CiphertextBase64);
        }
        catch (FormatException) { throw new CredentialEnvelopeException("ENVELOPE_ENCODING_INVALID"); }
        // Decoded limits: nonce 16–32 bytes, IV exactly 12, wrapped key 256–512. The ciphertext
        // must be longer than the 16-byte tag, so at least one plaintext byte exists.
        if (nonce.Length is < GcmTagSize or > 32 || iv.Length != 12 || wrapped.Length is < 256 or > 512 || cipherWithTag.Length is <= GcmTagSize or > MaximumCiphertextBytes)
            throw new CredentialEnvelopeException("ENVELOPE_SIZE_INVALID");
        // The marker name is lowercase hex SHA-256 of "keyId:nonceBase64", so reusing a nonce
        // under the same key id always hits the same vault entry.
        var replayKey = "credential-envelope.replay.v1:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(envelope.KeyId + ":" + envelope.NonceBase64))).ToLowerInvariant();
        await StoreLock.WaitAsync(ct);
        try
        {
            // Resolving successfully means the marker exists and the envelope was already stored;
            // only KeyNotFoundException counts as first use, and other vault errors propagate.
            try { await _vault.ResolveAsync(replayKey, ct); throw new CredentialEnvelopeException("ENVELOPE_REPLAYED"); }
            catch (KeyNotFoundException) { }
            var aesKey = await _keys.UnwrapKeyAsync(envelope.KeyId, wrapped, ct);
            // The plaintext buffer is the ciphertext minus the tag; for example, 116 decoded bytes
            // give a 100-byte buffer.
            var clear = new byte[cipherWithTag.Length - GcmTagSize];
            try
            {
                // Checked inside the try so the finally still zeroes a key of the wrong size.
                if (aesKey.Length != 32) throw new CredentialEnvelopeException("ENVELOPE_CONTENT_KEY_INVALID");
                using var aes = new AesGcm(aesKey, GcmTagSize);
                // The body is everything before the last 16 bytes and the tag is those bytes;
                // because the AAD comes from the envelope, altering its authenticated fields makes
                // the tag check fail.
                aes.Decrypt(iv, cipherWithTag.AsSpan(0, cipherWithTag.Length - GcmTagSize), cipherWithTag.AsSpan(cipherWithTag.Length - GcmTagSize), clear, AgentCredentialEnvelopeProtocol.BuildAdditionalAuthenticatedData(envelope));
                // For update-keep the decrypted JSON is merged with the stored credential first;
                // every other purpose stores the decrypted text as is.
                var almacene = envelope.Purpose == "target-connection:update-keep"
                    ? await ConservandoLoGuardadoAsync(command.VaultKey, envelope.CredentialType, Encoding.UTF8.GetString(clear), ct)
                    : Encoding.UTF8.GetString(clear);
                // Validation runs on the final, possibly merged JSON, so an incomplete credential
                // is never written.
                ValidateCredentialJson(envelope.CredentialType, Encoding.UTF8.GetBytes(almacene));
                // The credential is written before the replay marker, which stores the expiry
                // seconds. If the marker write fails, the same envelope passes the replay check
                // again while it is unexpired.
                await _vault.PutNamedAsync(command.VaultKey, almacene, ct);
                await _vault.PutNamedAsync(replayKey, envelope.ExpiresAtUnixSeconds.ToString(), ct);
            }
            catch (AuthenticationTagMismatchException) { throw new CredentialEnvelopeException("ENVELOPE_AUTHENTICATION_FAILED"); }
            finally { CryptographicOperations.ZeroMemory(aesKey); CryptographicOperations.ZeroMemory(clear); }
        }
        finally { CryptographicOperations.ZeroMemory(nonce); CryptographicOperations.ZeroMemory(wrapped); CryptographicOperations.ZeroMemory(iv); CryptographicOperations.ZeroMemory(cipherWithTag); StoreLock.Release(); }
    }

    /// <summary>Completa los secretos de un guardado que deja un campo en blanco con lo que ya guarda el
    /// Satellite, para que el Servicio quede donde estaba. Si no hay nada guardado es un error claro: pedir
    /// un secreto que nunca se mandó crearía una entrada a medias.</summary>
    private async Task<string> ConservandoLoGuardadoAsync(string vaultKey, string tipo, string nuevo, CancellationToken ct)
    {
        string existente;
        try { existente = await _vault.ResolveAsync(vaultKey, ct); }
        catch (KeyNotFoundException) { throw new CredentialEnvelopeException("CREDENTIAL_KEEP_NOTHING_STORED"); }
        // Combinar returns either merged JSON or an error code; the code becomes the exception
        // message unchanged.
        var (json, error) = CredencialConservada.Combinar(tipo, existente, nuevo);
        if (error is not null) throw new CredentialEnvelopeException(error);
        return json!;
    }

    /// <summary>
    /// Takes the current time as a parameter instead of reading the clock; StoreAsync passes
    /// UtcNow.
    /// </summary>
    internal static void ValidateMetadata(string vaultKey, AgentCredentialEnvelope e, AgentRegistrationReceipt identity, DateTimeOffset now)
    {
        if (e.Version != "1" || e.Algorithm != "RSA-OAEP-256+A256GCM") throw new CredentialEnvelopeException("ENVELOPE_PROTOCOL_UNSUPPORTED");
        if (e.TenantPublicId != identity.TenantPublicId || e.AgentPublicId != identity.AgentPublicId) throw new CredentialEnvelopeException("ENVELOPE_IDENTITY_MISMATCH");
        // The key id must be exactly 64 characters, and the envelope's vault key must equal the
        // command's, with a length of 3–220.
        if (e.TargetPublicId == Guid.Empty || e.KeyId.Length != 64 || e.VaultKey != vaultKey || vaultKey.Length is < 3 or > 220) throw new CredentialEnvelopeException("ENVELOPE_BINDING_INVALID");
        if (e.Purpose is not ("target-connection:create" or "target-connection:update" or "target-connection:update-keep")) throw new CredentialEnvelopeException("ENVELOPE_PURPOSE_INVALID");
        var nowSeconds = now.ToUnixTimeSeconds();
        // The envelope is accepted only if it is unexpired, was issued no more than 30 s ahead or
        // 180 s behind, and lives 1–180 s. With now=1000, issued 990 and expiring 1100 passes,
        // while issued 1040 fails. Every timing failure, including one issued in the future,
        // reports ENVELOPE_EXPIRED.
        if (e.ExpiresAtUnixSeconds <= nowSeconds || e.IssuedAtUnixSeconds > nowSeconds + 30 || e.IssuedAtUnixSeconds < nowSeconds - 180 || e.ExpiresAtUnixSeconds - e.IssuedAtUnixSeconds is <= 0 or > 180) throw new CredentialEnvelopeException("ENVELOPE_EXPIRED");
        // Ties each credential type to its own vault key namespace, so a credential cannot be
        // stored under another type's prefix.
        if (!HasExpectedVaultPrefix(e.CredentialType, vaultKey)) throw new CredentialEnvelopeException("ENVELOPE_VAULT_KEY_INVALID");
    }

    /// <summary>
    /// Unknown types return false and are rejected. Cisco-ASA uses "cisco-conn:" while Cisco-IOS
    /// uses "cisco-ios-conn:", so the two never share keys.
    /// </summary>
    private static bool HasExpectedVaultPrefix(string type, string key) => type switch
    {
        "Apache" => key.StartsWith("apache-conn:", StringComparison.Ordinal), "IIS" => key.StartsWith("iis-conn:", StringComparison.Ordinal),
        "Nginx" => key.StartsWith("nginx-conn:", StringComparison.Ordinal), "HAProxy" => key.StartsWith("haproxy-conn:", StringComparison.Ordinal),
        "F5-BIGIP" => key.StartsWith("f5-conn:", StringComparison.Ordinal), "FortiGate" => key.StartsWith("fortigate-conn:", StringComparison.Ordinal),
        "FortiWeb" => key.StartsWith("fortiweb-conn:", StringComparison.Ordinal), "Generic" => key.StartsWith("generic-conn:", StringComparison.Ordinal),
        "NetScaler" => key.StartsWith("netscaler-conn:", StringComparison.Ordinal), "Cisco-ASA" => key.StartsWith("cisco-conn:", StringComparison.Ordinal),
        "Cisco-IOS" => key.StartsWith("cisco-ios-conn:", StringComparison.Ordinal), "Tomcat" => key.StartsWith("tomcat-conn:", StringComparison.Ordinal),
        "VMware-vCenter" => key.StartsWith("vcenter-conn:", StringComparison.Ordinal), "Proxmox" => key.StartsWith("proxmox-conn:", StringComparison.Ordinal),
        "Hypervisor" => key.StartsWith("hypervisor-conn:", StringComparison.Ordinal), "SqlServer" => key.StartsWith("sqlserver-conn:", StringComparison.Ordinal),
        "Exchange" => key.StartsWith("exchange-conn:", StringComparison.Ordinal), "AWS-ACM" => key.StartsWith("aws-acm-conn:", StringComparison.Ordinal),
        "DigitalOcean" => key.StartsWith("digitalocean-conn:", StringComparison.Ordinal), "GCP-CertManager" => key.StartsWith("gcp-certmanager-conn:", StringComparison.Ordinal),
        "Cloudflare" => key.StartsWith("cloudflare-conn:", StringComparison.Ordinal), "OCI-Certificates" => key.StartsWith("oci-certs-conn:", StringComparison.Ordinal),
        "Imperva" => key.StartsWith("imperva-conn:", StringComparison.Ordinal),
        "PaloAlto" => key.StartsWith("paloalto-conn:", StringComparison.Ordinal), "CheckPoint" => key.StartsWith("checkpoint-conn:", StringComparison.Ordinal),
        "Juniper" => key.StartsWith("juniper-conn:", StringComparison.Ordinal), "Sophos" => key.StartsWith("sophos-conn:", StringComparison.Ordinal),
        "Zimbra" => key.StartsWith("zimbra-conn:", StringComparison.Ordinal), "cPanel" => key.StartsWith("cpanel-conn:", StringComparison.Ordinal),
        "Plesk" => key.StartsWith("plesk-conn:", StringComparison.Ordinal), "Cerberus" => key.StartsWith("cerberus-conn:", StringComparison.Ordinal),
        "Kubernetes" => key.StartsWith("kubernetes-conn:", StringComparison.Ordinal), "Oracle" => key.StartsWith("oracle-conn:", StringComparison.Ordinal),
        "AdCs" => key.StartsWith("adcs-conn:", StringComparison.Ordinal),
        _ => false
    };

    /// <summary>
    /// Any JSON parse failure is reported as CREDENTIAL_SCHEMA_INVALID, the same code as a missing
    /// field.
    /// </summary>
    private static void ValidateCredentialJson(string type, byte[] utf8)
    {
        try
        {
            using var document = JsonDocument.Parse(utf8);
            var root = document.RootElement;
            // A field counts as present only as a non-blank string, so a number, null or "  "
            // fails.
            bool S(string name) => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString());
            // Checked before the switch because TryGetProperty throws InvalidOperationException on
            // a non-object root.
            if (root.ValueKind != JsonValueKind.Object) throw new CredentialEnvelopeException("CREDENTIAL_SCHEMA_INVALID");
            // IIS needs nothing when WinRmUsername is absent, but host and password once it is
            // set. Generic accepts an empty Args array, while Exchange requires at least one
            // Services element. Unlisted types fail.
            bool ok = type switch
            {
                "Apache" or "Nginx" or "HAProxy" => S("ReloadCommand"),
                "IIS" => !S("WinRmUsername") || (S("ManagementHost") && S("WinRmPassword")),
                "F5-BIGIP" => S("Host") && S("Username") && S("Password"),
                "FortiGate" => S("Host") && S("ApiToken"),
                "FortiWeb" => S("Host") && S("Username") && S("Password") && S("ManagementCertThumbprint"),
                "Generic" => S("Command") && root.TryGetProperty("Args", out var a) && a.ValueKind == JsonValueKind.Array,
                "NetScaler" => S("Host") && S("Username") && S("Password"),
                "Cisco-IOS" or "Cisco-ASA" => S("Host") && S("Username") && S("Password") && S("HostKeyFingerprint"),
                "Tomcat" => S("KeystorePassword") && S("ReloadCommand"),
                "VMware-vCenter" => S("SsoPassword"),
                "Proxmox" => S("ApiTokenId") && S("ApiTokenSecret"),
                "Hypervisor" => S("Host") && S("Username") && S("Password"),
                "SqlServer" => S("ManagementHost") && S("WinRmUsername") && S("WinRmPassword"),
                "Exchange" => root.TryGetProperty("Services", out var s) && s.ValueKind == JsonValueKind.Array && s.GetArrayLength() > 0,
                "AWS-ACM" => S("Region") && S("AccessKeyId") && S("SecretAccessKey"),
                "DigitalOcean" => S("ApiToken"),
                "GCP-CertManager" => S("ProjectId") && S("Location") && S("ServiceAccountJson"),
                "Cloudflare" => S("ZoneId") && S("ApiToken"),
                "OCI-Certificates" => S("Region") && S("CompartmentOcid") && S("TenancyOcid") && S("UserOcid") && S("Fingerprint") && S("PrivateKeyPem"),
                "Imperva" => S("SiteId") && S("ApiId") && S("ApiKey"),
                "PaloAlto" => S("Host") && S("ApiKey"),
                "CheckPoint" => S("ManagementHost"),
                "Juniper" => S("Host") && S("Username") && S("Password") && S("HostKeyFingerprint"),
                "Sophos" => S("Host") && S("Username") && S("Password"),
                "Zimbra" => S("ManagementHost") && S("SshUsername") && S("SshHostKeyFingerprint"),
                "cPanel" => S("Host") && S("Username") && S("ApiToken"),
                "Plesk" => S("Host"),
                "Cerberus" => S("ManagementHost") && S("WinRmUsername") && S("WinRmPassword"),
                "Kubernetes" => S("ApiServerUrl") && S("Token") && S("CaCertPem"),
                "Oracle" => S("WalletPath") && S("ReloadCommand"),
                "AdCs" => S("ManagementHost") && S("WinRmUsername") && S("WinRmPassword"),
                _ => false
            };
            if (!ok) throw new CredentialEnvelopeException("CREDENTIAL_SCHEMA_INVALID");
        }
        catch (JsonException) { throw new CredentialEnvelopeException("CREDENTIAL_SCHEMA_INVALID"); }
    }
}
