using System;

namespace Agent.Installers.Cisco;

/// <summary>
/// Pegar un PKCS#12 al <c>crypto pkcs12</c> de un trustpoint en un IOS, y los
/// dos techos que eso trae.
/// </summary>
/// <remarks>
/// <para>
/// Los dos techos:
/// <list type="number">
///   <item><term>64 caracteres de Base64 por línea</term>
///     <description>
///     Acota la LÍNEA, no el total.
///     </description>
///   </item>
///   <item><term>7744 caracteres de Base64 en TOTAL en el bloque</term>
///     <description>
///     El largo del pegado cuenta también los saltos de línea y el cierre.
///   </description>
///   </item>
/// </list>
/// </para>
/// </remarks>
public static class CiscoPegado
{
    /// <summary>Caracteres de Base64 por línea.</summary>
    public const int Ancho = 64;

    /// <summary>Cierre del buffer del <c>crypto pkcs12</c>.</summary>
    private const string Cierre = "quit\n";

    /// <summary>
    /// Caracteres de Base64 que el buffer del IOS acepta como MÁXIMO.
    /// </summary>
    public const int Base64QueEntroEnIos = 7744;

    /// <summary>
    /// Los bytes que ocupa pegar este Base64:
    /// los caracteres, el salto de línea de cada línea de <c>64</c>, y el cierre.
    /// </summary>
    public static int Largo(int caracteresDeBase64)
    {
        // Negative counts throw here, so the ceiling division below only ever sees zero or more.
        ArgumentOutOfRangeException.ThrowIfNegative(caracteresDeBase64);
        // One newline per started 64-character line, plus the close. For example, 7744 gives 7744
        // + 121 + 5 = 7870, 100 gives 100 + 2 + 5 = 107, and 0 gives 5, the close alone.
        return caracteresDeBase64 + ((caracteresDeBase64 + Ancho - 1) / Ancho) + Cierre.Length;
    }

    /// <summary>
    /// Cuánto entra en un buffer del IOS: el largo del pegado de <see cref="Base64QueEntroEnIos"/> caracteres.
    /// </summary>
    public static int TopeDelPegadoEnIos => Largo(Base64QueEntroEnIos);

    /// <summary>
    /// Si un PKCS#12 de tantos caracteres cabe en UN solo buffer del IOS (crypto pkcs12).
    /// </summary>
    public static bool EntraEnElPegadoDelIos(int caracteresDeBase64) => Largo(caracteresDeBase64) <= TopeDelPegadoEnIos;

    /// <summary>
    /// Pega el Base64 dentro del bloque <c>crypto pkcs12</c> de un trustpoint:
    /// los 64 por línea, buffer cerrado con <c>quit</c>.
    /// </summary>
    /// <param name="terminal">Terminal del canal donde ya se corrió el <c>crypto pkcs12</c>.</param>
    /// <param name="base64">El PKCS#12 completo ya en Base64, en una sola cadena.</param>
    public static void Pegar(ITerminalCisco terminal, string base64)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentNullException.ThrowIfNull(base64);

        // Every chunk is 64 characters except the last, which takes the remainder. This matches
        // the newline count in Largo, and an empty string writes no lines.
        for (var i = 0; i < base64.Length; i += Ancho)
            terminal.Escribir(base64.Substring(i, Math.Min(Ancho, base64.Length - i)) + "\n");

        // The close is always sent after the last line, even for an empty string, so the device
        // leaves the paste buffer.
        terminal.Escribir(Cierre);
    }

    /// <summary>
    /// Pega una <b>cadena de certificados en PEM</b> línea por línea, sin las líneas vacías,
    /// y cierra con <c>quit</c>.
    /// </summary>
    /// <param name="terminal">Terminal del canal donde ya se corrió el comando que espera el PEM.</param>
    /// <param name="pem">Los certificados de la cadena en PEM, uno tras otro.</param>
    public static void PegarPem(ITerminalCisco terminal, string pem)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentException.ThrowIfNullOrWhiteSpace(pem);

        // Trimming each piece after splitting on '\n' also removes the '\r' of CRLF input and any
        // indentation. Blank lines are dropped, so none reaches the device.
        foreach (var linea in pem.Split('\n'))
        {
            var l = linea.Trim();
            if (l.Length > 0) terminal.Escribir(l + "\n");
        }

        // Whitespace-only input is rejected above, so at least one PEM line is always written
        // before the close.
        terminal.Escribir(Cierre);
    }
}
