namespace ControlPlane.Core.Domain;

/// <summary>
/// Un sitio tal como se lee en la configuración del servidor web: su nombre, las directivas TLS que
/// tiene hoy (null si no sirve TLS) y todos los nombres por los que atiende.
/// </summary>
public sealed record SitioObservado(
    string Nombre,
    DirectivasTls? Tls,
    IReadOnlyList<string> Nombres);

/// <summary>
/// Qué le toca a un sitio cuando llega un certificado. Un solo vocabulario con dos juegos de nombres:
/// el del plan de Apache y el del plan de nginx, que nombran los mismos cinco estados.
/// </summary>
public enum EstadoDelSitio
{
    /// <summary>El certificado no cubre ninguno de sus nombres: no se toca.</summary>
    NoCubierto,
    /// <summary>Lo cubre, pero el sitio sirve en claro: sus nombres se avisan.</summary>
    CubiertoSinTls,
    /// <summary>Lo cubre y lo sirve otro certificado que no es del destino: no se cambia en silencio.</summary>
    ServidoPorOtroCertificado,
    /// <summary>Es el sitio del destino y lo sirve un certificado ajeno: se anota como adoptable.</summary>
    Adoptado,
    /// <summary>Lo sirve Orbit, o el operador ya lo adoptó: se reescribe.</summary>
    Reescribir,

    SinTls = NoCubierto,
    CubreUnBloqueAbierto = CubiertoSinTls,
    PertenecenAOtroOperador = ServidoPorOtroCertificado,
    PredominaUnTerminadorAjeno = Adoptado,
    OrbitCubre = Reescribir,
}

/// <summary>
/// Decide, sin E/S, qué estado tiene un sitio frente al certificado que se despliega.
/// </summary>
public static class SitiosCubiertos
{
    /// <param name="nombresDelCertificado">El CN y los SAN del certificado.</param>
    /// <param name="hostnameDelDestino">El nombre del endpoint que se despliega, si lo hay.</param>
    /// <param name="sitiosAdoptados">Los sitios que el operador ya dejó en manos de Orbit.</param>
    public static EstadoDelSitio Clasificar(
        SitioObservado sitio,
        IReadOnlyList<string> nombresDelCertificado,
        string? hostnameDelDestino,
        IReadOnlySet<string> sitiosAdoptados)
    {
        ArgumentNullException.ThrowIfNull(sitio);
        if (!sitio.Nombres.Any(n => CertificateEndpointSelection.Covers(nombresDelCertificado, n)))
            return EstadoDelSitio.NoCubierto;
        // Un bloque sin archivo de certificado (los planes lo leen igual, con las directivas vacías) sirve en claro.
        if (sitio.Tls?.CertificadoFile is null)
            return EstadoDelSitio.CubiertoSinTls;
        // La marca de Orbit dice que el certificado de hoy lo puso Orbit; un sitio adoptado el
        // operador ya lo cedió.
        if (sitio.Tls.MarcaDeOrbit is not null
            || sitiosAdoptados.Any(s => string.Equals(s, sitio.Nombre, StringComparison.OrdinalIgnoreCase)))
            return EstadoDelSitio.Reescribir;
        // Un certificado ajeno: en el sitio del propio destino se ofrece para adoptar; en otro
        // sitio es de otro operador.
        var esDelDestino = !string.IsNullOrWhiteSpace(hostnameDelDestino) && sitio.Nombres.Any(n =>
            CertificateEndpointSelection.Normalize(n) == CertificateEndpointSelection.Normalize(hostnameDelDestino));
        return esDelDestino ? EstadoDelSitio.Adoptado : EstadoDelSitio.ServidoPorOtroCertificado;
    }
}
