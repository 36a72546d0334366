namespace ControlPlane.Core.Contracts;

/// <summary>
/// Cómo se comparan los nombres de servidor: en minúsculas, sin espacios ni punto final, y con un
/// comodín <c>*.</c> que cubre cualquier nombre que termine en el resto.
/// </summary>
public static class EndpointServerName
{
    /// <summary>Cómo se normaliza un nombre antes de compararlo.</summary>
    public static string Normalize(string? value) => value?.Trim().TrimEnd('.').ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// Si el nombre <paramref name="candidate"/> cubre a <paramref name="normalizedWanted"/>, ya
    /// normalizado: igual, o un comodín <c>*.</c> cuyo resto es sufijo del buscado.
    /// </summary>
    public static bool Matches(string? candidate, string normalizedWanted)
    {
        // Both sides must be in normalised form, because only the candidate is normalised here.
        var otro = Normalize(candidate);
        if (otro.Length == 0)
        {
            return false;
        }

        if (string.Equals(otro, normalizedWanted, StringComparison.Ordinal))
        {
            return true;
        }

        if (!otro.StartsWith("*.", StringComparison.Ordinal))
        {
            return false;
        }

        // The leading "*" is dropped and the "." is kept, so "*.example.com" covers
        // "a.example.com" and "a.b.example.com" but not "example.com". The length check also
        // rejects ".example.com" on its own.
        var raiz = otro[1..];
        return normalizedWanted.Length > raiz.Length && normalizedWanted.EndsWith(raiz, StringComparison.Ordinal);
    }
}
