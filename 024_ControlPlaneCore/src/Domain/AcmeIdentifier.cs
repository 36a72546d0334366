namespace ControlPlane.Core.Domain;

using System;

/// <summary>
/// Lo que RFC 8555, §7.1.4 y §10.3 dicen del identificador de una orden ACME.
///
/// Un comodín (*.example.com) certifica example.com; su registro DNS-01 es la
/// etiqueta _acme-challenge antepuesta a ese mismo nombre, y nunca al literal
/// con su asterisco delante.
///
/// Esta es la frontera única donde un SAN pasa a ser un nombre de registro.
/// No pertenece a los proveedores DNS ni al resolvedor de la comprobación:
/// ambos tienen que calcular lo mismo, y por fuerza lo mismo, o el certificado
/// de un comodín dependería de qué servidor resuelva la zona.
/// </summary>
public static class AcmeIdentifier
{
    /// <summary>
    /// Label prepended to the challenge owner; both the DNS providers and the check resolver must
    /// derive the same record name from it.
    /// </summary>
    private const string ChallengeLabel = "_acme-challenge";
    /// <summary>
    /// Only a leading "*." marks a wildcard; a bare "*" or "*foo" stays as written and is not
    /// stripped.
    /// </summary>
    private const string WildcardPrefix = "*.";

    /// <summary>
    /// ¿Certifica un comodín? Un * suelto es un nombre mal formado, no un comodín.
    /// </summary>
    public static bool IsWildcard(string identifier)
        => identifier is not null && identifier.StartsWith(WildcardPrefix, StringComparison.Ordinal);

    /// <summary>
    /// El nombre bajo el que se registra el token (RFC 8555, §7.1.4):
    /// el identificador sin su comodín, para *.example.com, example.com.
    /// Es lo que recorta la zona cuando un proveedor exige el nombre relativo.
    /// </summary>
    public static string ChallengeOwner(string identifier)
        => IsWildcard(identifier) ? identifier[WildcardPrefix.Length..] : identifier;

    /// <summary>
    /// El nombre completo del registro, para *.example.com, _acme-challenge.example.com.
    /// </summary>
    public static string ChallengeRecordName(string identifier)
        => $"{ChallengeLabel}.{ChallengeOwner(identifier)}";
}
