namespace Agent.Installers.VMware;

/// <summary>
/// El reemplazo del certificado de máquina del vCenter por su API REST (<see cref="VCenterRestClient"/>):
/// sesión, <c>PUT</c> del TLS y la huella que queda configurada.
/// </summary>
public interface IVCenterRestClient
{
    /// <summary>Abre la sesión y devuelve su id.</summary>
    Task<string> AbrirSesionAsync(VCenterConnection conn, CancellationToken ct);

    Task CerrarSesionAsync(VCenterConnection conn, string sesion, CancellationToken ct);

    /// <summary>Manda el certificado y la clave (y la raíz, si viene) al vCenter.</summary>
    Task ReemplazarTlsAsync(VCenterConnection conn, string sesion, string certPem, string clavePem, string? raizPem, CancellationToken ct);

    /// <summary>La huella SHA-256 del certificado que el vCenter dice tener configurado, o <c>null</c>.</summary>
    Task<string?> HuellaConfiguradaAsync(VCenterConnection conn, string sesion, CancellationToken ct);
}
