using System.Text.RegularExpressions;

namespace Agent.Installers.Exchange;

/// <summary>
/// Reduce la salida del script a un token conocido. La salida cruda no viaja al plano de
/// control: puede traer rutas, nombres de servidor y cuentas del cliente. Sólo viaja el
/// token; si ningún patrón coincide, no viaja nada.
/// </summary>
public static class ExchangeCausaTokens
{
    public const string PfxNoImportable = "pfx-source-data-rejected";
    public const string ServicioDesconocido = "unknown-exchange-service";

    /// <summary>Aviso para cuando la salida no coincide con ningún patrón conocido.</summary>
    public const string FaltaUnToken =
        "La salida del script no coincide con ningún patrón conocido y NO viaja (puede traer rutas, " +
        "nombres de servidor y cuentas del cliente): este silencio es la señal de que a " +
        "ExchangeCausaTokens le falta un token.";

    // El orden importa: el primero que aparezca gana.
    private static readonly (string Raiz, string Token)[] Patrones =
    [
        ("the source data cannot be imported", PfxNoImportable),
        ("cannot bind parameter 'services'", ServicioDesconocido)
    ];

    // El vocabulario sale de los mismos patrones: una sola lista.
    public static IReadOnlyList<string> Vocabulario { get; } =
        [.. new List<string>(Patrones.Select(p => p.Token))];

    /// <summary>
    /// Returns a token from Vocabulario or null; null means nothing may be sent, including for
    /// null, empty or whitespace-only input.
    /// </summary>
    public static string? Clasificar(string? salida)
    {
        if (string.IsNullOrWhiteSpace(salida)) return null;
        // Runs of whitespace, line breaks included, collapse to one space so a message wrapped by
        // the shell still matches a pattern written with single spaces.
        var comparable = Espacios.Replace(salida, " ");
        foreach (var (raiz, token) in Patrones)
            if (comparable.Contains(raiz, StringComparison.OrdinalIgnoreCase)) return token;
        return null;
    }

    /// <summary>
    /// Declared after the methods but initialised before Patrones-independent use is needed; static
    /// field initialisers run before any call to Clasificar.
    /// </summary>
    private static readonly Regex Espacios = new(@"\s+", RegexOptions.Compiled);
}
