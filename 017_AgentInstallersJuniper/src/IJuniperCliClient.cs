namespace Agent.Installers.Juniper;

/// <summary>
/// Las operaciones contra el Junos del borde, una sesión SSH por operación (<see cref="JuniperCliClient"/>).
/// </summary>
public interface IJuniperCliClient
{
    /// <summary>Sube el contenido a <paramref name="ruta"/> por SFTP.</summary>
    Task SubirArchivoAsync(JuniperConexion conn, string ruta, string contenido, CancellationToken ct);

    Task BorrarArchivoAsync(JuniperConexion conn, string ruta, CancellationToken ct);

    /// <summary>Si el equipo tiene un certificado local con ese id.</summary>
    Task<bool> TieneCertificadoAsync(JuniperConexion conn, string id, CancellationToken ct);

    Task BorrarCertificadoAsync(JuniperConexion conn, string id, CancellationToken ct);

    /// <summary>Borra el par de llaves huérfano y devuelve lo que contestó el equipo.</summary>
    Task<string> BorrarParDeLlavesAsync(JuniperConexion conn, string id, CancellationToken ct);

    /// <summary>Carga como certificado local lo subido a /var/tmp; si no carga, lanza.</summary>
    Task CargarCertificadoAsync(JuniperConexion conn, string id, CancellationToken ct);

    /// <summary>El id del certificado que sirve J-Web, o <c>null</c>.</summary>
    Task<string?> CertificadoDeJWebAsync(JuniperConexion conn, CancellationToken ct);

    Task<bool> JWebApuntaAAsync(JuniperConexion conn, string id, CancellationToken ct);

    /// <summary>Apunta J-Web al certificado y confirma el commit.</summary>
    Task ApuntarJWebAsync(JuniperConexion conn, string id, CancellationToken ct);

    /// <summary>La huella SHA-256 del certificado que sirve <paramref name="host"/>:<paramref name="puerto"/>.</summary>
    Task<string?> HuellaServidaAsync(string host, int puerto, CancellationToken ct);

    /// <summary>Abre y cierra una sesión: SSH, llave del host y prompt de la CLI.</summary>
    Task ProbarConexionAsync(JuniperConexion conn, CancellationToken ct);
}
