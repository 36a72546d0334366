using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Lo que un plugin sabe hacer con un tipo de destino: respaldar lo que hay, instalar el certificado,
/// recargar, verificar lo que se sirve y volver atrás.
/// </summary>
/// <remarks>
/// <b>Las dos formas de <c>InstallAsync</c>.</b> Cada instalador implementa <b>una</b>: la que recibe los
/// sitios adoptados (los que el operador ya dejó en manos de Orbit) o la que no los necesita. Cada forma
/// por omisión pasa a la otra; el despliegue llama siempre a la de cuatro argumentos.
/// </remarks>
public interface ITargetInstaller
{
    string TargetType { get; }

    Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct);

    /// <summary>Instala el certificado; los sitios adoptados, para quien los use.</summary>
    Task InstallAsync(TargetBinding b, CertificateMaterial material, IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
        => InstallAsync(b, material, ct);

    /// <summary>Instala el certificado sin mirar los sitios adoptados.</summary>
    Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
        => InstallAsync(b, material, SinSitiosAdoptados, ct);

    Task ReloadAsync(TargetBinding b, CancellationToken ct);

    Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct);

    Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct);

    /// <summary>El conjunto vacío de sitios adoptados.</summary>
    private static readonly IReadOnlySet<string> SinSitiosAdoptados = new HashSet<string>();
}

/// <summary>Prueba si se llega al destino con la conexión guardada, sin tocar nada.</summary>
public interface IConnectionTester
{
    Task<ConnectionTestResult> TestAsync(ConnectionTestTarget target, CancellationToken ct);
}

/// <summary>Lee del destino los sitios que sirven TLS, sin escribir nada.</summary>
public interface ITargetDiscoverer
{
    string TargetType { get; }

    Task<DiscoveryReport> DiscoverAsync(TargetBinding binding, CancellationToken ct);
}

/// <summary>Lista los endpoints que el servidor administrado sirve (IIS).</summary>
public interface ITargetEndpointEnumerator
{
    Task<IReadOnlyList<EnumeratedTargetEndpoint>> EnumerateEndpointsAsync(TargetEndpointQuery query, CancellationToken ct);
}

/// <summary>Los cambios de la cadena que quedaron hechos: se pregunta antes de descartar el respaldo y, tras un fallo, solo si la instalación pasó.</summary>
public interface IChainCompletionReporter
{
    Task<IReadOnlyList<string>> GetCompletedChainChangesAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct);
}

/// <summary>Deja de administrar un sitio: devuelve lo que hizo, un paso por línea.</summary>
public interface ISiteReleaser
{
    Task<IReadOnlyList<string>> ReleaseSiteAsync(TargetBinding binding, CancellationToken ct);
}

/// <summary>Descarta el respaldo una vez que el despliegue quedó firme.</summary>
public interface ICheckpointDisposer
{
    Task DiscardCheckpointAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct);
}

/// <summary>
/// El TLS lo sirve el servidor administrado: su dirección (o <see cref="ServidorAdministrado.Local"/>),
/// para sondear allí y no en el nombre del sitio.
/// </summary>
public interface ITlsServedByManagedHost
{
    Task<string?> ManagedHostAddressAsync(TargetBinding binding, CancellationToken ct);
}

/// <summary>Comprueba que la vuelta atrás dejó el destino como estaba.</summary>
public interface IRollbackStateVerifier
{
    Task<bool> IsRollbackStateRestoredAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct);
}

/// <summary>Los nombres del certificado que el destino tiene pero no sirve por TLS.</summary>
public interface ICoveredNameReporter
{
    Task<IReadOnlyList<string>> GetCoveredNamesWithoutTlsAsync(TargetBinding binding, CertificateMaterial material, CancellationToken ct);
}

/// <summary>Valida la configuración del destino con el certificado nuevo, antes de recargar.</summary>
public interface ITargetConfigurationValidator
{
    Task<TargetConfigurationCheck> ValidateConfigurationAsync(TargetBinding binding, CertificateMaterial material, CancellationToken ct);
}

/// <summary>Un respaldo que depende del certificado que se va a instalar (qué archivos toca).</summary>
public interface ICertificateScopedCheckpoint
{
    Task<InstallBackup> BackupAsync(TargetBinding binding, CertificateMaterial material, CancellationToken ct);
}

/// <summary>Cuánto puede durar un despliegue en este tipo de destino (commits lentos de los equipos).</summary>
public interface IPresupuestoDelDespliegue
{
    TimeSpan PresupuestoDelDespliegue { get; }
}

/// <summary>Observa el certificado que sirve el endpoint del destino por su propio camino; <c>null</c> si no lo sabe.</summary>
public interface IObservadorDelEndpoint
{
    Task<ServedCertificateObservation?> ObservarElEndpointAsync(TargetBinding binding, CancellationToken ct);
}

/// <summary>Observa, con un apretón TLS, el certificado que sirve <c>host:port</c>.</summary>
public interface IServedEndpointObserver
{
    Task<ServedCertificateObservation> ObserveAsync(string host, int port, CancellationToken ct);
}
