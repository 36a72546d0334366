namespace Agent.Installers.Sophos;

/// <summary>
/// Lo que el instalador necesita del firewall: leer reglas, cambiar el
/// certificado de la de servidor web o del portal y saber qué certificado
/// está sirviendo un puerto TLS.
/// </summary>
public interface ISophosClient
{
    /// <summary>
    /// Las reglas del firewall, con su nombre, si son de servidor web (WAF),
    /// si sirven HTTPS, su certificado, sus dominios y su puerto.
    /// </summary>
    Task<IReadOnlyList<SophosRegla>> LeerReglasAsync(SophosConexion conn, CancellationToken ct);

    /// <summary>
    /// Los ajustes del portal, con el certificado que sirve.
    /// </summary>
    Task<SophosAjustesDelPortal> LeerAjustesDelPortalAsync(SophosConexion conn, CancellationToken ct);

    /// <summary>
    /// Sube el PKCS#12 como un certificado del firewall con ese nombre.
    /// </summary>
    Task SubirCertificadoAsync(SophosConexion conn, string nombre, byte[] p12, string contrasenaDelSobre, CancellationToken ct);

    /// <summary>
    /// Apunta los ajustes del portal al certificado con ese nombre,
    /// conservando el resto de los ajustes.
    /// </summary>
    Task ApuntarElPortalAsync(SophosConexion conn, SophosAjustesDelPortal ajustes, string nombre, CancellationToken ct);

    /// <summary>
    /// Huella del certificado que el extremo TLS <paramref name="host"/>:<paramref name="puerto"/>
    /// está sirviendo, o <c>null</c> si no presenta ninguno.
    /// </summary>
    Task<string?> HuellaServidaAsync(string host, int puerto, CancellationToken ct);

    /// <summary>
    /// Prueba la conexión y las credenciales contra el API del firewall.
    /// </summary>
    Task ProbarConexionAsync(SophosConexion conn, CancellationToken ct);

    /// <summary>
    /// Si existe un certificado con ese nombre en el almacén del firewall.
    /// </summary>
    Task<bool> ExisteElCertificadoAsync(SophosConexion conn, string nombre, CancellationToken ct);

    /// <summary>
    /// Apunta la regla de servidor web al certificado con ese nombre,
    /// conservando el resto de la regla.
    /// </summary>
    Task ApuntarLaReglaAsync(
        SophosConexion conn, SophosRegla regla, string certificado, CancellationToken ct);

    /// <summary>
    /// Los nombres de los grupos de reglas a los que está conectada la regla.
    /// </summary>
    Task<IReadOnlyList<string>> GruposDeLaReglaAsync(
        SophosConexion conn, string regla, CancellationToken ct);

    /// <summary>
    /// Devuelve la regla a esos grupos de reglas.
    /// </summary>
    Task DevolverALosGruposAsync(
        SophosConexion conn, string regla, IReadOnlyList<string> grupos, CancellationToken ct);
}
