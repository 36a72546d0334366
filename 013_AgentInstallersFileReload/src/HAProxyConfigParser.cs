/*
 * Extracts bind directives from HAProxy config text, recording for each its section, 1-based line,
 * ports and certificate argument. Parse tracks the current section line by line and keeps only
 * indented bind lines inside a named frontend or listen. HAProxyBindRewriter.Rewrite counts lines
 * the same way, so the recorded numbers match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agent.Installers.FileReload;

public sealed record HAProxyBind(string Seccion, int Linea, IReadOnlyList<int> Puertos, string? Crt);

public static class HAProxyConfigParser
{
    private static readonly string[] AperturasConNombre = { "frontend", "listen" };

    private static readonly string[] AperturasSinNombre =
        { "global", "defaults", "backend", "resolvers", "peers", "userlist", "mailers", "ring", "http-errors", "program", "cache" };

    public static IReadOnlyList<HAProxyBind> Parse(string config)
    {
        var resultado = new List<HAProxyBind>();
        if (string.IsNullOrWhiteSpace(config))
            return resultado;

        var lineas = config.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        string? seccion = null;

        for (var n = 0; n < lineas.Length; n++)
        {
            var linea = lineas[n];
            var comentario = linea.IndexOf('#', StringComparison.Ordinal);
            // Text from the first # onward is ignored, and lines left blank are skipped.
            var sinComentario = (comentario >= 0 ? linea[..comentario] : linea).TrimEnd();
            if (sinComentario.Trim().Length == 0)
                continue;

            // An unindented line opens a section. Only frontend or listen followed by a name sets
            // it; any other header clears it, so the binds below are ignored.
            if (!char.IsWhiteSpace(sinComentario[0]))
            {
                var campos = Partes(sinComentario);
                seccion = AperturasConNombre.Contains(campos[0], StringComparer.Ordinal) && campos.Length > 1
                    ? campos[1]
                    : AperturasSinNombre.Contains(campos[0], StringComparer.Ordinal)
                        ? null
                        : null;
                continue;
            }
            if (seccion is null)
                continue;

            var campos2 = Partes(sinComentario);
            // The address must follow bind as the second field.
            if (campos2.Length < 2 || !string.Equals(campos2[0], "bind", StringComparison.Ordinal))
                continue;

            resultado.Add(new HAProxyBind(
                Seccion: seccion,
                Linea: n + 1,
                Puertos: PuertosDe(campos2[1]),
                Crt: CrtDe(campos2)));
        }

        return resultado;
    }

    private static string[] Partes(string linea)
        => linea.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    private static string? CrtDe(string[] campos)
    {
        // The value after the first crt or crt-list keyword is returned, and the loop bound
        // ensures a value follows.
        for (var i = 1; i < campos.Length - 1; i++)
            if (campos[i] is "crt" or "crt-list")
                return campos[i + 1];

        return null;
    }

    private static IReadOnlyList<int> PuertosDe(string direccion)
    {
        var puertos = new List<int>();
        foreach (var trozo in direccion.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Example: "*:443,[::1]:8443,:443" gives [443, 8443]. The last colon splits off the
            // port, duplicates are dropped, and parts without a colon are read whole.
            // NumberStyles.None rejects signs and spaces, so a range like 80-90 is skipped.
            var sep = trozo.LastIndexOf(':');
            var texto = sep < 0 ? trozo : trozo[(sep + 1)..];
            if (int.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out var puerto)
                && puerto is > 0 and <= 65535
                && !puertos.Contains(puerto))
                puertos.Add(puerto);
        }

        return puertos;
    }
}
