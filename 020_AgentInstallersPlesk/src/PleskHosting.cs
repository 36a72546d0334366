namespace Agent.Installers.Plesk;

/// <summary>
/// Un dominio servido por Plesk, tal como lo devuelve su API.
/// </summary>
/// <param name="Dominio">El nombre del dominio tal como lo lista el panel (puede venir en su forma internacionalizada).</param>
/// <param name="EsSuscripcion"><c>true</c> si viene de una suscripción.</param>
/// <param name="Suscripcion">La suscripción a la que pertenece, o <c>null</c>.</param>
/// <param name="Propiedades">El resto de datos del hospedaje tal como vienen del panel; puede ser <c>null</c>.</param>
/// <param name="Ascii">La forma ASCII del mismo dominio cuando <paramref name="Dominio"/> no lo es; <c>null</c> si no hace falta.</param>
public sealed record PleskHosting(
    string Dominio,
    bool EsSuscripcion,
    string? Suscripcion,
    IReadOnlyDictionary<string, string> Propiedades,
    string? Ascii = null)
{
    /// <summary>
    /// El indicador SSL del hospedaje (propiedad <c>ssl</c>): <c>null</c> si falta o no es <c>true</c>/<c>false</c>.
    /// </summary>
    public bool? Ssl => Propiedades?.GetValueOrDefault("ssl")?.Trim().ToLowerInvariant() switch
    {
        "true" => true,
        "false" => false,
        _ => null,
    };

    /// <summary>
    /// El nombre del certificado del hospedaje (propiedad <c>certificate_name</c>), o <c>null</c> si no vino o está vacío.
    /// </summary>
    public string? Certificado => Propiedades?.GetValueOrDefault("certificate_name") is { Length: > 0 } cert ? cert : null;
}
