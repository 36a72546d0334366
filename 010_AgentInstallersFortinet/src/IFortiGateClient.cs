namespace Agent.Installers.Fortinet;

/// <summary>
/// Las operaciones sobre el API REST del FortiGate que usan el instalador y el descubridor; la
/// implementación de producción es <see cref="FortiGateClient"/>.
/// </summary>
public interface IFortiGateClient
{
    /// <summary>Sube la CA al aparato; si ya estaba, no hace nada.</summary>
    Task ImportCaCertificateAsync(FortiGateConnection conn, FortiGateConsumidor consumidor, string caPem, CancellationToken ct);

    /// <summary>Sube el certificado y su llave como certificado local, salvo que ya exista uno con ese nombre.</summary>
    Task ImportCertificateAsync(FortiGateConnection conn, FortiGateConsumidor consumidor, string certName, string certPem, string keyPem, CancellationToken ct);

    /// <summary>El certificado que nombra hoy el objeto consumidor, o <c>null</c>.</summary>
    Task<string?> GetCertificadoActualAsync(FortiGateConnection conn, FortiGateConsumidor consumidor, CancellationToken ct);

    /// <summary>Apunta el objeto consumidor al certificado.</summary>
    Task SetCertificadoAsync(FortiGateConnection conn, FortiGateConsumidor consumidor, string certName, CancellationToken ct);

    /// <summary>Borra un certificado local; <c>false</c> si el aparato no lo borró.</summary>
    Task<bool> TryDeleteCertificateAsync(FortiGateConnection conn, FortiGateConsumidor consumidor, string certName, CancellationToken ct);

    /// <summary>Prueba el acceso al API y devuelve la serie del aparato, o <c>null</c>.</summary>
    Task<string?> TestConnectionAsync(FortiGateConnection conn, CancellationToken ct);

    /// <summary>La serie del aparato, o <c>null</c>.</summary>
    Task<string?> GetSerieAsync(FortiGateConnection conn, CancellationToken ct);

    /// <summary>El VIP con ese nombre, o <c>null</c> si no está.</summary>
    Task<FortiGateVip?> GetVipAsync(FortiGateConnection conn, string nombre, CancellationToken ct);

    /// <summary>Todos los VIPs del alcance de la conexión.</summary>
    Task<IReadOnlyList<FortiGateVip>> ListVipsAsync(FortiGateConnection conn, CancellationToken ct);

    /// <summary>Escribe la lista de certificados del VIP.</summary>
    Task SetCertificadosDelVipAsync(FortiGateConnection conn, FortiGateVip vip, IReadOnlyList<string> certificados, CancellationToken ct);

    /// <summary>La versión de FortiOS, o <c>null</c>.</summary>
    Task<string?> GetVersionAsync(FortiGateConnection conn, CancellationToken ct);

    /// <summary>La huella SHA-256 del certificado que sirve <paramref name="host"/>:<paramref name="port"/>.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

/// <summary>
/// Cómo se llega al aparato: un <see cref="HttpClient"/> con la dirección base y la autenticación de
/// la conexión. El de producción es el de <see cref="FortiGateClient"/>.
/// </summary>
public interface ITransporteDeFortiOS
{
    Task<HttpClient> AbrirAsync(FortiGateConnection conn, CancellationToken ct);
}
