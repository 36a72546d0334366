namespace ControlPlane.Core.Domain;

/// <summary>
/// En qué forma el certificado nombra al sitio que sirve. Esa forma es lo que
/// decide cómo el despliegue lo apunta.
/// </summary>
public enum RelacionConElCertificado
{
    /// <summary>El certificado no lo ampara por ningún camino.</summary>
    NoLoNombra,

    /// <summary>El sitio es el nombre principal (el CN) del certificado.</summary>
    EsElNombrePrincipal,

    /// <summary>El sitio es uno de los nombres del certificado.</summary>
    EsUnSan,

    /// <summary>El sitio lo cubre un nombre con comodín del certificado.</summary>
    LoCubreUnComodin,
}

/// <summary>
/// Una sola respuesta a cómo el certificado nombra a un sitio, para todas las
/// superficies que lo preguntan.
/// </summary>
public static class RelacionDelSitioConSuCertificado
{
    /// <summary>
    /// En qué forma nombra el certificado al sitio: por su nombre principal
    /// (el primero, si es el CN), por uno de sus nombres, o por un comodín.
    /// </summary>
    public static RelacionConElCertificado De(
        string fqdnDelSitio, IReadOnlyList<string> nombresDelCertificado, bool elPrimeroEsElCn = true)
    {
        // The order matters: an exact primary match wins over an exact SAN match, which wins over
        // a wildcard match.
        ArgumentNullException.ThrowIfNull(nombresDelCertificado);

        if (nombresDelCertificado.Count == 0)
            return RelacionConElCertificado.NoLoNombra;

        // El primer nombre sólo es el CN si el llamador lo indica.
        if (elPrimeroEsElCn && EsIgual(nombresDelCertificado[0], fqdnDelSitio))
            return RelacionConElCertificado.EsElNombrePrincipal;

        // Si no, cuenta cualquiera de sus nombres igual al del sitio, también
        // una dirección IP literal.
        foreach (var nombre in nombresDelCertificado)
            if (EsIgual(nombre, fqdnDelSitio))
                return RelacionConElCertificado.EsUnSan;

        // Covers also matches exact names, but every exact match has already returned above, so
        // only wildcard matches reach this point.
        foreach (var nombre in nombresDelCertificado)
            if (CertificateEndpointSelection.Covers(nombre, fqdnDelSitio))
                return RelacionConElCertificado.LoCubreUnComodin;

        return RelacionConElCertificado.NoLoNombra;
    }

    /// <summary>
    /// Unlike Covers, this compares raw text, so two different spellings of the same IP are not
    /// equal here.
    /// </summary>
    private static bool EsIgual(string a, string b) =>
        string.Equals(a.Trim().TrimEnd('.'), b.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase);
}
