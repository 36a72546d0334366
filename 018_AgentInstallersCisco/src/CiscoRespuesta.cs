using System;
using System.Text.RegularExpressions;

namespace Agent.Installers.Cisco;

/// <summary>
/// Lectura de lo que el Cisco le contesta a un comando. Sin red.
/// </summary>
/// <remarks>
/// Se mira si alguna línea <i>empieza</i> por <c>%</c> o por <c>ERROR:</c>.
/// </remarks>
public static class CiscoRespuesta
{
    /// <summary>Escapes ANSI y OSC que la terminal mete entre los caracteres.</summary>
    private static readonly Regex Escape = new(@"\x1B(?:\[[\x30-\x3F]*[\x20-\x2F]*(?:[\x40-\x7E]|\z)|\][^\x07\x1B]*(?:\x07|\x1B\\|\z)|[\x20-\x2F]*(?:[\x30-\x7E]|\z))", RegexOptions.Compiled);

    /// <summary>Caracteres de control que la terminal arrastra y no son texto.</summary>
    private static readonly Regex Control = new(@"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]", RegexOptions.Compiled);

    /// <summary>
    /// La salida sin los escapes ni los caracteres de control.
    /// </summary>
    public static string Limpia(string? salida)
    {
        // Escapes are stripped before control characters. Removing ESC first would leave the rest
        // of each sequence behind as visible text.
        return string.IsNullOrEmpty(salida) ? "" : Control.Replace(Escape.Replace(salida, ""), "");
    }

    /// <summary>
    /// La primera línea de la salida que rebota, o <c>null</c> si no hay.
    /// </summary>
    /// <remarks>
    /// Dos formas: una línea que <i>empieza</i> por <c>%</c> y trae algo más, o una
    /// que empieza por <c>ERROR:</c>.
    /// </remarks>
    public static string? PrimerError(string? salida)
    {
        if (string.IsNullOrEmpty(salida))
            return null;

        // Cleaning first keeps a colour code or stray control byte in front of '%' from hiding the
        // error. Trim also removes '\r' and leading spaces.
        foreach (var l in Limpia(salida).Split('\n'))
        {
            var linea = l.Trim();

            if (linea.StartsWith('%'))
            {
                // A line that is only "%" is not counted as an error.
                if (linea.Length > 1)
                    return linea;
            }
            else if (linea.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase))
                return linea;
        }

        // Empty or null output also gives null, so Fallo is false when the device says nothing.
        return null;
    }

    /// <summary>
    /// Si la salida trae algún error según <see cref="PrimerError"/>.
    /// </summary>
    public static bool Fallo(string? salida)
    {
        return PrimerError(salida) is not null;
    }
}
