namespace Agent.Installers.CheckPoint;

/// <summary>
/// Las llamadas a la Management API de Check Point que hace el instalador, y la lectura TLS del portal
/// del gateway. Cada llamada de gestión lleva la sesión que abrió <see cref="AbrirAsync"/>.
/// </summary>
public interface ICheckPointClient
{
    /// <summary><c>login</c>; si la conexión nombra el gateway, averigua además si es un clúster.</summary>
    Task<CheckPointSesion> AbrirAsync(CheckPointConexion conn, CancellationToken ct);

    /// <summary>Los gateways y clústeres del Management Server, ordenados por nombre.</summary>
    Task<IReadOnlyList<CheckPointGateway>> ListarGatewaysAsync(CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct);

    /// <summary>Los paquetes de política cuyos installation-targets alcanzan a <paramref name="gateway"/>.</summary>
    Task<IReadOnlyList<string>> ListarPaquetesDeAsync(CheckPointConexion conn, CheckPointSesion sesion, string gateway, CancellationToken ct);

    /// <summary>Escribe el PKCS#12 en el portal del gateway (en la sesión, sin publicar).</summary>
    Task EscribirCertificadoAsync(CheckPointConexion conn, CheckPointSesion sesion, byte[] p12, string contrasena, CancellationToken ct);

    /// <summary><c>publish</c>, esperando a que su tarea termine.</summary>
    Task PublicarAsync(CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct);

    /// <summary><c>install-policy</c> del paquete en el gateway, esperando a que su tarea termine.</summary>
    Task InstalarPoliticaAsync(CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct);

    /// <summary><c>discard</c>: los cambios sin publicar de la sesión se pierden.</summary>
    Task DescartarAsync(CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct);

    /// <summary><c>logout</c>.</summary>
    Task CerrarAsync(CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct);

    /// <summary>El certificado que la gestión tiene en el portal del gateway, en PEM, o <c>null</c>.</summary>
    Task<string?> LeerCertificadoDeGestionAsync(CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct);

    /// <summary>Los portales activos del gateway.</summary>
    Task<PortalDelGateway> PortalesDelGatewayAsync(CheckPointConexion conn, CheckPointSesion sesion, CancellationToken ct);

    /// <summary>La huella SHA-256 del certificado que sirve <paramref name="host"/>:<paramref name="puerto"/>, o <c>null</c>.</summary>
    Task<string?> HuellaServidaAsync(string host, int puerto, CancellationToken ct);

    /// <summary>El DER de la hoja que sirve <paramref name="host"/>:<paramref name="puerto"/>, o <c>null</c>.</summary>
    Task<byte[]?> CertificadoServidoAsync(string host, int puerto, CancellationToken ct);
}
