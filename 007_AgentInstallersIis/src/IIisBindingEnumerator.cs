namespace Agent.Installers.Iis;

/// <summary>
/// Punto de costura de <see cref="LocalIisOps"/>: el acceso a IIS queda detrás de esta interfaz,
/// así cada método de la clase se prueba con un doble de memoria.
/// </summary>
public interface IIisBindingEnumerator : IIisSiteManager
{
    /// <summary>
    /// The enumerator adds enumeration, site lookup and intermediate import on top of the site
    /// manager, which gives LocalIisOps all it needs.
    /// </summary>
    IReadOnlyList<IisHttpsBinding> EnumerateHttpsBindings();

    bool SiteExists(string siteName);

    /// <summary>
    /// Unlike the async contract, this returns a count; LocalIisOps does not use it.
    /// </summary>
    int ImportIntermediates(IReadOnlyList<byte[]> intermedios);
}
