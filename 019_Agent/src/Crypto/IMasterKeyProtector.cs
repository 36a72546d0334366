namespace Agent.Crypto;

/// <summary>Wraps and unwraps the vault master key.</summary>
public interface IMasterKeyProtector
{
    string ProtectionLevel { get; }

    /// <summary>
    /// Unprotect should reverse Protect: unwrapping a wrapped key yields the original bytes.
    /// </summary>
    byte[] Protect(ReadOnlySpan<byte> masterKey);

    byte[] Unprotect(ReadOnlySpan<byte> blob);
}
