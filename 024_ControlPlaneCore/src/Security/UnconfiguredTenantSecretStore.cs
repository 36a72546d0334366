using ControlPlane.Core.Contracts;

namespace ControlPlane.Core.Security;

/// <summary>
/// Vault por cliente DECLARADO pero no operable en este arranque: falta la configuración de KEK o
/// la materialización inicial de tenant_kek ha fallado. Mantiene vivas las subidas de la cola de
/// migración: los secretos en claro de tenant_database_migration_queue nunca
/// se pierden aunque el vault no pueda cifrarlos todavía. Toda escritura, lectura o borrado falla
/// con <see cref="TenantSecretVaultConfigurationException"/> hasta que el servidor se reinicie con
/// la configuración. No es el modo de desarrollo sin llave: allí el vault no se registra.
/// </summary>
public sealed class UnconfiguredTenantSecretStore : ITenantSecretStore
{
    public UnconfiguredTenantSecretStore(string motivo)
    {
        Motivo = motivo;
    }

    public string Motivo { get; }

    /// <summary>
    /// Every operation throws synchronously on the call rather than returning a faulted task.
    /// </summary>
    public Task WriteAsync(long tenantId, string secretRef, string value, CancellationToken ct) => Rechazar();

    public Task<string?> TryReadAsync(long tenantId, string secretRef, CancellationToken ct) => Rechazar<string?>();

    public Task DeleteAsync(long tenantId, string secretRef, CancellationToken ct) => Rechazar();

    private Task Rechazar() => Rechazar<object?>();

    /// <summary>
    /// The exception is built and thrown here on each call; the stored reason is appended to the
    /// message.
    /// </summary>
    private Task<T> Rechazar<T>() => throw new TenantSecretVaultConfigurationException(
        "El vault de secretos por cliente no está configurado: " + Motivo +
        " Configure la ruta del archivo de la llave maestra en 'Secrets:TenantKekFile' (" +
        "`Secrets__TenantKekFile` como variable de entorno) y reinicie. No hay modo degradado: " +
        "sin llave maestra no se guarda nada, y menos en claro.", null);
}
