/*
 * Replaces the certificate path on one numbered bind line of an HAProxy config and returns the
 * whole text. It throws instead of guessing when that line is missing or is no longer a bind with
 * crt. Lines are counted from 1 after CRLF becomes LF, the same numbering HAProxyConfigParser
 * stores in HAProxyBind.Linea. MarkerPath builds a per-endpoint state file path from
 * EndpointNames.SlugFor.
 */
using System;
using System.Collections.Generic;
using ControlPlane.Core.Domain;

namespace Agent.Installers.FileReload;

public static class HAProxyBindRewriter
{
    public static string MarkerPath(string hostname, int port)
        => $"/etc/orbit/state/{EndpointNames.SlugFor(hostname, port)}.clmhaproxy";

    public static string Rewrite(string configText, int linea, string rutaNueva)
    {
        ArgumentNullException.ThrowIfNull(configText);

        // If any CRLF appears in the text, every line is joined back with CRLF.
        var nuevaLinea = configText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lineas = configText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');

        var indice = linea - 1;
        if (indice < 0 || indice >= lineas.Length)
            throw new InvalidOperationException(
                $"La línea {linea} no existe en la configuración de HAProxy. Cambió entre la lectura y la " +
                "escritura, y no se modificó nada en el servidor.");

        var cambiada = Reemplazar(lineas[indice], rutaNueva);
        if (cambiada is null)
            throw new InvalidOperationException(
                $"La línea {linea} ya no es un `bind` con `crt`. La configuración cambió entre la lectura y la " +
                "escritura, y escribir la línea más parecida le pondría una ruta de certificado a una directiva " +
                "cualquiera. No se modificó nada en el servidor.");

        lineas[indice] = cambiada;
        return string.Join(nuevaLinea, lineas);
    }

    private static string? Reemplazar(string linea, string rutaNueva)
    {
        var comentario = linea.IndexOf('#', StringComparison.Ordinal);
        // The comment is cut off only for matching. Offsets in the cut text equal offsets in the
        // full line, so the splice keeps spacing and any trailing comment.
        var tokens = Tokens(comentario >= 0 ? linea[..comentario] : linea);
        if (tokens.Count == 0 || !string.Equals(tokens[0].Texto, "bind", StringComparison.Ordinal))
            return null;

        // The loop stops one token short of the end so that crt always has a path after it. Only
        // the exact token crt matches, not crt-list.
        for (var i = 1; i < tokens.Count - 1; i++)
        {
            if (!string.Equals(tokens[i].Texto, "crt", StringComparison.Ordinal))
                continue;
            
            var ruta = tokens[i + 1];
            return linea[..ruta.Inicio] + rutaNueva
                   + linea[(ruta.Inicio + ruta.Texto.Length)..];
        }

        return null;
    }

    private static List<Token> Tokens(string linea)
    {
        var resultado = new List<Token>();
        var i = 0;
        while (i < linea.Length)
        {
            while (i < linea.Length && char.IsWhiteSpace(linea[i]))
                i++;
            if (i >= linea.Length)
                break;

            var inicio = i;
            while (i < linea.Length && !char.IsWhiteSpace(linea[i]))
                i++;
            // Example: "  bind :443 crt /a.pem" yields bind at 2, :443 at 7, crt at 12 and /a.pem
            // at 16.
            resultado.Add(new Token(linea[inicio..i], inicio));
        }

        return resultado;
    }

    private sealed record Token(string Texto, int Inicio);
}
