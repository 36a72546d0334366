namespace ControlPlane.Core.Security;

/// <summary>Un secreto de cliente sellado por <see cref="TenantSecretEnvelope.Seal"/>: nonce (12), tag (16) y texto cifrado.</summary>
public sealed record SealedTenantSecret(byte[] Nonce, byte[] Tag, byte[] Ciphertext);

/// <summary>El vault de secretos por cliente del servidor.</summary>
public interface ITenantSecretStore
{
    Task WriteAsync(long tenantId, string secretRef, string value, CancellationToken ct);

    /// <summary>El valor en claro, o null si no hay secreto con esa referencia.</summary>
    Task<string?> TryReadAsync(long tenantId, string secretRef, CancellationToken ct);

    Task DeleteAsync(long tenantId, string secretRef, CancellationToken ct);
}

/// <summary>El vault por cliente no se puede usar con la configuración de este arranque.</summary>
public sealed class TenantSecretVaultConfigurationException(string message, Exception? innerException)
    : InvalidOperationException(message, innerException);
