namespace Agent.Installers.FortiWeb;

/// <summary>
/// Conexión a un FortiWeb, leída del vault de plugins antes de cada
/// descubrimiento. <paramref name="ManagementCertThumbprint"/> es la huella del
/// certificado TLS del FortiWeb —no un secreto—.
/// </summary>
public sealed record FortiWebConnection(
    string Host,
    string Username,
    string Password,
    string? Adom = null,
    string? ManagementCertThumbprint = null,
    string? Policy = null,
    string? SniDomain = null);

/// <summary>
/// Policy del FortiWeb, proyectada mínimamente: solo los campos que el
/// descubridor realmente lee.
/// </summary>
/// <param name="FormaConocida">
/// <see langword="false"/> cuando el item de la policy no trae la forma
/// esperada: una forma que no se sabe verificar no puede dar un puntaje seguro.
/// </param>
public sealed record FortiWebPolicy(
    string Nombre,
    bool Https,
    string? Certificado,
    string? GrupoDeIntermedios,
    string? TablaSni,
    bool SniEstricto,
    bool CertificadoDeOtroLado,
    bool FormaConocida = true);

/// <summary>
/// Entrada de una tabla SNI. El FortiWeb permite comodines en el dominio
/// (<c>*.example</c>); el descubridor <b>no</b> los publica como nombre del sitio.
/// </summary>
public sealed record FortiWebEntradaSni(
    string Id,
    string Dominio,
    bool EsExpresion,
    string? Certificado,
    string? GrupoDeIntermedios,
    bool CertificadoDeOtroLado);

/// <summary>Grupo de certificados intermedios.</summary>
public sealed record FortiWebIntermedio(string Nombre, bool LoSubioEsteIntento);
