namespace ControlPlane.Core.Contracts;

/// <summary>
/// Interpreta un valor puntual de un lote por destino — la bandera de un atributo, un origen de
/// rol o de componente.
/// </summary>
public static class BanderaDelDestino
{
    /// <summary>
    /// Vacío es falso; <c>false</c>, <c>0</c>, <c>no</c> y <c>off</c> son falsos; <c>true</c>,
    /// <c>1</c>, <c>yes</c>, <c>si</c>, <c>sí</c> y <c>on</c> son verdaderos, sin importar
    /// mayúsculas. Cualquier otro valor es un error que nombra a <paramref name="queEs"/>.
    /// </summary>
    public static bool Resolver(string? valor, string queEs)
    {
        // Whitespace around the value is ignored, so "  on " counts as true.
        var texto = valor?.Trim();
        if (texto is null or "")
        {
            return false;
        }

        if (Coincide(texto, "false", "0", "no", "off"))
        {
            return false;
        }

        if (Coincide(texto, "true", "1", "yes", "si", "sí", "on"))
        {
            return true;
        }

        // An unknown value is never guessed as false, so a typo stops the batch instead of
        // silently disabling the flag.
        throw new InvalidOperationException(
            $"Valor '{texto}' desconocido para {queEs}. " +
            "Los valores admitidos son 'true' y 'false' (vacío = false).");
    }

    /// <summary>
    /// The comparison is ordinal and case-insensitive, so "SÍ" and "Yes" match while culture rules
    /// play no part.
    /// </summary>
    private static bool Coincide(string valor, params string[] opciones) =>
        opciones.Any(o => string.Equals(valor, o, StringComparison.OrdinalIgnoreCase));
}
