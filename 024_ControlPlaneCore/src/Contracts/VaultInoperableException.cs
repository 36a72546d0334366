namespace ControlPlane.Core.Contracts;

/// <summary>
/// El vault de nube no se puede usar con lo que trae su conexión: no es un fallo de red ni del
/// proveedor, es la conexión la que no sirve. <see cref="ConnectionTestTokens.DeVaultInoperable"/>
/// dice cuál.
/// </summary>
public class VaultInoperableException(string message) : Exception(message);

/// <summary>A la conexión del vault le faltan credenciales; <see cref="Faltan"/> dice cuáles.</summary>
public sealed class VaultSinCredencialesException(IReadOnlyList<string> faltan)
    : VaultInoperableException($"A la conexión del vault le falta: {string.Join(", ", faltan)}.")
{
    /// <summary>Los nombres de los campos que faltan, p. ej. <c>ClientId</c>.</summary>
    public IReadOnlyList<string> Faltan { get; } = faltan;
}

/// <summary>El directorio (tenant) de la conexión del vault no tiene forma de identificador.</summary>
public sealed class VaultConDirectorioInvalidoException(string message) : VaultInoperableException(message);

/// <summary>Cómo viajan en el token los campos que le faltan a la conexión del vault.</summary>
public static class CredencialesDelVault
{
    /// <summary>
    /// Los nombres, separados por coma, con solo letras y dígitos ASCII de cada uno: el token va en una
    /// línea y no lleva otro <c>=</c>. Sin nombres, vacío.
    /// </summary>
    public static string SufijoDeFaltas(IReadOnlyList<string> faltan)
        => string.Join(",", faltan
            .Select(f => new string((f ?? string.Empty).Where(char.IsAsciiLetterOrDigit).ToArray()))
            .Where(f => f.Length > 0));
}
