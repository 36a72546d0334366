using ControlPlane.Core.Contracts;

namespace Agent.Security;

/// <summary>
/// El vault del agente tal como lo ven los instaladores (<see cref="IPluginVault"/>): un secreto solo se
/// lee dentro de un préstamo que el handler abre para un tipo de destino, un sitio y un propósito, y que
/// termina cuando el handler lo suelta. El préstamo abierto viaja con el flujo asíncrono de quien lo abrió.
/// </summary>
public sealed class SecretLeaseBroker : IPluginVault
{
    private readonly ISecretStore _vault;
    private readonly AsyncLocal<Prestamo?> _vigente = new();

    public SecretLeaseBroker(ISecretStore vault)
    {
        _vault = vault;
        Lease = new PrestamoDelFlujo(this);
    }

    /// <summary>Lee con el préstamo abierto en este flujo; sin préstamo vigente la lectura se niega.</summary>
    public ISecretLease Lease { get; }

    /// <summary>Abre un préstamo para este flujo; al soltarlo vuelve a regir el que había antes.</summary>
    public SecretLeaseHandle Open(string targetType, string siteName, string purpose)
    {
        var prestamo = new Prestamo(this, $"{targetType}/{siteName}/{purpose}", _vigente.Value);
        _vigente.Value = prestamo;
        return prestamo;
    }

    private sealed class PrestamoDelFlujo(SecretLeaseBroker broker) : ISecretLease
    {
        public Task<string> ReadAsync(string key, CancellationToken ct) =>
            (broker._vigente.Value ?? throw new SecretLeaseDeniedException("No hay un préstamo del vault abierto para esta lectura."))
                .ReadAsync(key, ct);
    }

    private sealed class Prestamo(SecretLeaseBroker broker, string motivo, Prestamo? anterior) : SecretLeaseHandle, ISecretLease
    {
        private volatile bool _terminado;

        public override ISecretLease Lease => this;

        public Task<string> ReadAsync(string key, CancellationToken ct) => _terminado
            ? throw new SecretLeaseDeniedException($"El préstamo del vault ({motivo}) ya terminó.")
            : broker._vault.ResolveAsync(key, ct);

        public override void Dispose()
        {
            _terminado = true;
            if (ReferenceEquals(broker._vigente.Value, this))
            {
                broker._vigente.Value = anterior;
            }
        }
    }
}

/// <summary>Una lectura del vault fuera de un préstamo vigente (<c>installer-secret-lease-denied</c>).</summary>
public sealed class SecretLeaseDeniedException(string message) : InvalidOperationException(message);
