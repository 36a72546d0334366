/*
 * Tests OrbitVault directly on a temporary directory that each test instance owns and Dispose
 * deletes. The areas covered are the chained audit trail, resealing and master-key rotation,
 * crypto-erase, and forgetting single references. Each test works through the vault's public
 * calls, then alters or restores files on disk to show which sealed blobs and audit lines still
 * verify. The last test runs the same reference rules against AesGcmFileSecretStore as well,
 * through ISecretStore.
 */
using System.Security.Cryptography;
using Agent.Crypto;
using Agent.Services;
using ControlPlane.Core.Contracts;

namespace Security.Tests.Agent;

public sealed class OrbitVaultTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "orbit-vault-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task Audit_chains_from_genesis_and_a_changed_record_breaks_verification()
    {
        var vault = new OrbitVault(_directory, new FileMasterKeyProtector());
        await vault.PutNamedAsync("agent.identity.v1", "uno", default);
        await vault.ResolveAsync("agent.identity.v1", default);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => vault.ResolveAsync("falta", default));

        // create, put, get, get (not found)
        Assert.Equal(new VaultAuditVerification(4, 4, 1, true), vault.VerifyAudit());
        Assert.Equal(4, vault.ReadAuditHead().Sequence);

        var trail = Path.Combine(_directory, "audit-g1.jsonl");
        var lines = File.ReadAllLines(trail);
        // Rewrites the third audit line, the first get, into a put without touching its chaining
        // fields; verification then throws, and the message names record number 3.
        lines[2] = lines[2].Replace("\"op\":\"get\"", "\"op\":\"put\"");
        File.WriteAllLines(trail, lines);
        var broken = Assert.Throws<CryptographicException>(() => vault.VerifyAudit());
        Assert.Contains("nº 3", broken.Message);
    }

    [Fact]
    public async Task Reseal_keeps_key_and_generation_and_rotate_reencrypts_under_the_next_generation()
    {
        AgentUnderTest.UseTestCredentialKey();
        var vault = new OrbitVault(_directory, AgentSecretStoreFactory.ProtectorForLevel(MasterKeyProtectionLevels.Os));
        await vault.PutNamedAsync("apache-conn:web", "{\"Password\":\"p\"}", default);
        var reference = await vault.StoreAsync("pending-key", "PEM", default);
        // A reference is RefPrefix followed by the entry's file name, so slicing the prefix off
        // gives the blob's path inside the vault directory.
        var entry = Path.Combine(_directory, reference[OrbitVault.RefPrefix.Length..]);
        var sealedBefore = File.ReadAllBytes(entry);

        Assert.Equal("file", await vault.ResealAsync(AgentSecretStoreFactory.ProtectorForLevel("file"), default));
        // Resealing changes only the custodian of the master key to the file protector; the entry
        // blob stays byte-for-byte the same.
        Assert.Equal(sealedBefore, File.ReadAllBytes(entry));

        // The factory opens the resealed vault with the custodian its key file now names.
        var reopened = AgentSecretStoreFactory.Create(_directory);
        Assert.Equal("{\"Password\":\"p\"}", await reopened.ResolveAsync("apache-conn:web", default));

        var rotated = new OrbitVault(_directory, AgentSecretStoreFactory.ProtectorFor(_directory));
        // Rotation returns the new generation, 2. The earlier reopened instance still resolves
        // both entries afterwards, so it reads them under the rotated key.
        Assert.Equal(2, await rotated.RotateMasterKeyAsync(default));
        Assert.Equal("PEM", await reopened.ResolveAsync(reference, default));
        Assert.Equal("{\"Password\":\"p\"}", await reopened.ResolveAsync("apache-conn:web", default));

        // The old blob no longer opens: the entry was re-encrypted and the old key dropped.
        File.WriteAllBytes(entry, sealedBefore);
        await Assert.ThrowsAsync<CryptographicException>(() => reopened.ResolveAsync(reference, default));
        // The next generation's trail starts at its own genesis: rotate, two reads, the failed read.
        Assert.Equal(new VaultAuditVerification(4, 4, 1, true), rotated.VerifyAudit());
    }

    [Fact]
    public async Task Crypto_erase_leaves_nothing_readable_and_an_empty_vault_to_enroll_into()
    {
        var vault = new OrbitVault(_directory, new FileMasterKeyProtector());
        await vault.PutNamedAsync("agent.identity.v1", "identidad", default);
        var entry = Directory.GetFiles(_directory, "named-*").Single();
        var sealedBefore = File.ReadAllBytes(entry);

        // Putting the old blob back after the erase fails to decrypt, so the erase made the data
        // unreadable rather than just deleting the file.
        Assert.Equal(2, await vault.CryptoEraseAsync(default));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => vault.ResolveAsync("agent.identity.v1", default));
        File.WriteAllBytes(entry, sealedBefore);
        await Assert.ThrowsAsync<CryptographicException>(() => vault.ResolveAsync("agent.identity.v1", default));

        await vault.PutNamedAsync("agent.identity.v1", "nueva", default);
        Assert.Equal("nueva", await vault.ResolveAsync("agent.identity.v1", default));
    }

    [Fact]
    public async Task Forget_reference_deletes_only_that_entry_and_refuses_names()
    {
        ISecretStore[] stores = [new OrbitVault(_directory, new FileMasterKeyProtector()), new AesGcmFileSecretStore(Path.Combine(_directory, "aes"))];
        foreach (var store in stores)
        {
            var forgotten = await store.StoreAsync("key", "uno", default);
            var kept = await store.StoreAsync("key", "dos", default);
            await store.ForgetReferenceAsync(forgotten, default);
            // A second forget of the same reference does not throw, and the other value stored
            // under the same key stays readable. Forgetting by a bare name instead of a reference
            // raises ArgumentException.
            await store.ForgetReferenceAsync(forgotten, default);
            await Assert.ThrowsAsync<KeyNotFoundException>(() => store.ResolveAsync(forgotten, default));
            Assert.Equal("dos", await store.ResolveAsync(kept, default));
            await Assert.ThrowsAsync<ArgumentException>(() => store.ForgetReferenceAsync("key", default));
        }
    }
}
