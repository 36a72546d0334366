using ControlPlane.Core.Contracts;

namespace Agent.Installers.PaloAlto;

/// <summary>La ubicación de un perfil SSL/TLS (y del certificado que se le
/// importa) en la configuración de PAN-OS.</summary>
public enum PanOsUbicacion
{
    /// <summary>El perfil del vsys de la conexión.</summary>
    Vsys,

    /// <summary>El perfil del dispositivo entero (shared).</summary>
    Shared,
}

/// <summary>La identidad de UN perfil: el nombre no basta, porque un perfil del
/// vsys y uno de shared pueden llamarse igual y son objetos distintos.</summary>
public sealed record PanOsPerfil(string Nombre, PanOsUbicacion Ubicacion);

/// <summary>Operaciones sobre la XML API de PAN-OS; la implementación de
/// producción es <see cref="PanOsClient"/>.</summary>
public interface IPanOsClient
{
    /// <summary>El nombre del certificado enlazado al perfil indicado, o null si
    /// no hay ninguno.</summary>
    Task<string?> GetProfileCertificateNameAsync(PaloAltoConnection conn, string profileName, PanOsUbicacion ubicacion, CancellationToken ct);

    /// <summary>Importa en PEM el certificado y su clave privada
    /// (<paramref name="privateKeyPem"/>) con el nombre
    /// <paramref name="certName"/>.</summary>
    Task ImportCertificateAsync(PaloAltoConnection conn, string certName, string certPem, string privateKeyPem, PanOsUbicacion ubicacion, CancellationToken ct);

    /// <summary>Importa en PEM un certificado de CA, sin clave privada.</summary>
    Task ImportCaCertificateAsync(PaloAltoConnection conn, string caName, string caPem, PanOsUbicacion ubicacion, CancellationToken ct);

    /// <summary>Enlaza al perfil SSL/TLS indicado el certificado
    /// <paramref name="certName"/>.</summary>
    Task SetProfileCertificateAsync(PaloAltoConnection conn, string profileName, string certName, PanOsUbicacion ubicacion, CancellationToken ct);

    /// <summary>Lista los <c>ssl-tls-service-profile</c> del vsys y de shared,
    /// cada uno con su ubicación.</summary>
    Task<IReadOnlyList<PanOsPerfil>> ListarPerfilesAsync(PaloAltoConnection conn, CancellationToken ct);

    /// <summary>Crea el perfil SSL/TLS indicado, enlazado a
    /// <paramref name="certName"/>, sin hacer commit.</summary>
    Task CrearPerfilAsync(PaloAltoConnection conn, string profileName, string certName, PanOsUbicacion ubicacion, CancellationToken ct);

    /// <summary>Commit de la configuración candidata; devuelve el id del job que
    /// PAN-OS encola, o null si la respuesta no lo trae.</summary>
    Task<string?> CommitAsync(PaloAltoConnection conn, CancellationToken ct);

    /// <summary>Estado de un job de PAN-OS (<c>show jobs id=…</c>).</summary>
    Task<PanOsJob> EstadoDelJobAsync(PaloAltoConnection conn, string jobId, CancellationToken ct);

    /// <summary>Prueba la conexión y la credencial sin alterar ninguna
    /// configuración.</summary>
    Task TestConnectionAsync(PaloAltoConnection conn, CancellationToken ct);

    /// <summary>El thumbprint del certificado HTTPS que el equipo sirve en
    /// <paramref name="host"/>:<paramref name="port"/>.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
