namespace Agent.Installers.Iis;

/// <summary>
/// Acceso a los sitios, bindings y certificados del IIS de la máquina.
/// </summary>
public interface IIisSiteManager
{
    /// <summary>
    /// Huella del certificado que el binding sirve hoy, o <c>null</c> si el binding no existe.
    /// </summary>
    string? GetBoundThumbprint(string siteName, string hostname, int port);

    /// <summary>
    /// Huella SHA-256 del certificado del almacén con esa huella, o <c>null</c> si no está.
    /// </summary>
    string? GetCertificateSha256(string storeThumbprint);

    /// <summary>
    /// Importa el PFX en el almacén de la máquina y devuelve su huella.
    /// </summary>
    string ImportPfx(byte[] pfxBytes, string? password);

    /// <summary>
    /// Enlaza el certificado al puerto HTTPS del sitio.
    /// </summary>
    void Bind(string siteName, string hostname, int port, string thumbprint);

    /// <summary>
    /// Quita el enlace del puerto para que <see cref="Bind"/> no tropiece con uno previo.
    /// </summary>
    void Unbind(string siteName, string hostname, int port);

    /// <summary>
    /// El certificado que sirve ese host y puerto, o <c>null</c> si no hay sitio, binding o no es HTTPS.
    /// </summary>
    string? GetServedThumbprint(string hostname, int port);
}
