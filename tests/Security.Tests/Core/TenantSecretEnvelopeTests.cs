/*
 * Seals a secret under a fresh random data key for one tenant and reference, then checks that it
 * opens only with that key, tenant and reference and an unchanged ciphertext, and that bad
 * references and oversized values are refused.
 */
using System.Security.Cryptography;
using ControlPlane.Core.Security;

namespace Security.Tests.Core;

public sealed class TenantSecretEnvelopeTests
{
    [Fact]
    public void Sealed_secret_opens_only_unchanged_for_its_tenant_and_reference()
    {
        var key = TenantSecretEnvelope.NewDataKey();
        // The non-ASCII value checks that UTF-8 text survives the round trip.
        var sealedSecret = TenantSecretEnvelope.Seal(key, 42, "db/password", "contraseña-ñ");

        Assert.Equal(TenantSecretEnvelope.NonceBytes, sealedSecret.Nonce.Length);
        Assert.Equal("contraseña-ñ", TenantSecretEnvelope.Open(key, 42, "db/password", sealedSecret));

        // The array is cloned because `with` would otherwise share it, and flipping the bit would
        // also corrupt sealedSecret, which later asserts still use.
        var tampered = sealedSecret with { Ciphertext = (byte[])sealedSecret.Ciphertext.Clone() };
        // One flipped bit fails authentication, so Open throws instead of returning altered text.
        tampered.Ciphertext[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => TenantSecretEnvelope.Open(key, 42, "db/password", tampered));
        // The AAD binds tenant and reference: the envelope copied elsewhere does not open.
        Assert.ThrowsAny<CryptographicException>(() => TenantSecretEnvelope.Open(key, 43, "db/password", sealedSecret));
        Assert.ThrowsAny<CryptographicException>(() => TenantSecretEnvelope.Open(key, 42, "db/other", sealedSecret));
        Assert.ThrowsAny<CryptographicException>(() => TenantSecretEnvelope.Open(TenantSecretEnvelope.NewDataKey(), 42, "db/password", sealedSecret));

        // References with control characters and values over 8192 UTF-8 bytes are refused before sealing.
        Assert.Throws<ArgumentException>(() => TenantSecretEnvelope.Seal(key, 42, "a\nb", "x"));
        // '€' takes 3 UTF-8 bytes, so 2731 characters make 8193 bytes, one byte over the limit
        // even though the character count is far below it.
        Assert.Throws<ArgumentOutOfRangeException>(() => TenantSecretEnvelope.Seal(key, 42, "big", new string('€', 2731)));
    }
}
