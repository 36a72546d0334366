using System.Text.RegularExpressions;

namespace Agent.Installers.FileReload;

/// <summary>
/// Localiza y reescribe las directivas de certificado dentro de un bloque `server` de nginx.
///
/// En vhosts el bloque es claro: la línea de `listen` del volcado se corresponde con su `server`.
/// En un bloque `defaultServer` declarado explícitamente esa línea es, a menudo, la única del
/// `listen` y puede abrir la granja (`listen 80 default_server` de corrido); el bloque que la
/// contiene no es el que toca, y por eso el volcado trae además el número de línea del terminador.
/// Es cojo a propósito: no hay un parser de la gramática de nginx en el repo, y esto cubre las dos
/// formas que haya visto — la de llaves en la misma línea y la de llaves en la línea siguiente.
/// </summary>
public static class NginxServerTlsDirectives
{
    /// <summary>Prefijo permanente de la línea que dice que el terminador lo puso la CLM.</summary>
    public const string MarkerPrefix = "# orbit-clm-cert:";

    /// <summary>
    /// The key pattern also starts with "ssl_certificate", but because \s+ must follow the name,
    /// "ssl_certificate_key" never matches CertFile. The key is still tested first in both loops.
    /// </summary>
    private static readonly Regex CertFile = Directive("ssl_certificate");
    private static readonly Regex KeyFile = Directive("ssl_certificate_key");

    // Sólo una línea que abre un bloque: un `include` o una que menciona `server` no cuentan.
    private static readonly Regex OpensServer = new(
        @"^\s*server\s*(\{.*)?$",
        RegexOptions.Compiled);

    /// <summary>
    /// The value is the first run of non-space, non-semicolon characters, so a quoted path
    /// containing spaces does not match and is treated as an ordinary line.
    /// </summary>
    private static Regex Directive(string name) => new(
        "^(?<indent>\\s*)" + name + @"\s+(?<value>[^;\s]+)\s*;",
        RegexOptions.Compiled);

    /// <summary>
    /// Lee las directivas del bloque. <c>null</c> cuando la línea no abre uno (porque la laya del
    /// fichero cambió entre el volcado del servidor y la escritura).
    /// </summary>
    public static NginxTlsDirectives? Read(string configText, int startLine)
    {
        var block = BlockOf(configText, startLine);
        if (block is null) return null;

        string? file = null, keyFile = null, marker = null;
        foreach (var line in block.Lines)
        {
            // If a directive repeats, the last occurrence in the block wins here, while Rewrite
            // keeps only the first position and drops the rest.
            var keyMatch = KeyFile.Match(line);
            if (keyMatch.Success)
            {
                keyFile = keyMatch.Groups["value"].Value;
                continue;
            }

            var m = CertFile.Match(line);
            if (m.Success)
            {
                file = m.Groups["value"].Value;
                continue;
            }

            var trimmed = line.TrimStart();
            if (trimmed.StartsWith(MarkerPrefix, StringComparison.Ordinal))
            {
                // A marker line with nothing after the prefix is read as no marker at all.
                marker = trimmed[MarkerPrefix.Length..].Trim();
            }
        }

        return new NginxTlsDirectives(file, keyFile, string.IsNullOrEmpty(marker) ? null : marker);
    }

    /// <summary>
    /// Devuelve el fichero entero con el certificado ya reemplazado, y el marcador antes de las
    /// directivas. Las directivas que hubiera se sustituyen en su sitio; las que no, se insertan
    /// antes del `}` de cierre.
    /// </summary>
    public static string Rewrite(string configText, int startLine, string certificateFile, string certificateKeyFile, string orbitCertificateName)
    {
        var text = configText;
        // The output uses CRLF if the file contains it anywhere; a file with mixed endings comes
        // back entirely in CRLF.
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

        var block = BlockOf(text, startLine)
            ?? throw new InvalidOperationException(
                $"La línea {startLine} ya no abre un bloque `server`. La configuración cambió entre el volcado del " +
                "servidor y esta escritura, y reescribir el bloque más cercano le cambiaría el certificado a un sitio que nadie nombró.");

        var indent = IndentOf(block.Lines);
        var rewritten = new List<string>();
        var sawFile = false;
        var sawKey = false;
        var sawMarker = false;
        foreach (var line in block.Lines)
        {
            if (KeyFile.IsMatch(line))
            {
                // Duplicated directives collapse into one, written at the first one's position
                // with the block's common indent, not the original line's indent.
                if (!sawKey) rewritten.Add(indent + "ssl_certificate_key " + certificateKeyFile + ";");
                sawKey = true;
            }
            else if (CertFile.IsMatch(line))
            {
                if (!sawFile) rewritten.Add(indent + "ssl_certificate " + certificateFile + ";");
                sawFile = true;
            }
            else if (line.TrimStart().StartsWith(MarkerPrefix, StringComparison.Ordinal))
            {
                // Un terminador del agente de antes se reescribe con su propio marcador.
                if (!sawMarker) rewritten.Add(indent + MarkerPrefix + " " + orbitCertificateName);
                sawMarker = true;
            }
            else
            {
                rewritten.Add(line);
            }
        }

        var missing = new List<string>();
        // Missing lines go in order marker, certificate, key, so a freshly tagged block always has
        // the marker before its directives.
        if (!sawMarker) missing.Add(indent + MarkerPrefix + " " + orbitCertificateName);
        if (!sawFile) missing.Add(indent + "ssl_certificate " + certificateFile + ";");
        if (!sawKey) missing.Add(indent + "ssl_certificate_key " + certificateKeyFile + ";");
        // Antes del cierre, que es la última línea del bloque.
        rewritten.InsertRange(rewritten.Count - 1, missing);

        var result = new List<string>(block.All);
        result.RemoveRange(block.FirstIndex, block.Lines.Count);
        result.InsertRange(block.FirstIndex, rewritten);

        // Joining with the chosen newline loses nothing at the end: a file ending in a newline
        // split into a final empty element, which is kept.
        return string.Join(newline, result);
    }

    /// <summary>
    /// Las líneas de dentro del bloque que hay en esa línea, sin las llaves. <c>null</c> cuando la
    /// línea no abre un bloque o las llaves no van donde se esperan.
    /// </summary>
    public static IReadOnlyList<string>? CuerpoDelBloque(string configText, int startLine)
    {
        var block = BlockOf(configText, startLine);
        if (block is null)
        {
            return null;
        }

        // El cierre tiene que ir solo en la última línea.
        if (block.Lines[^1].Trim() != "}")
        {
            return null;
        }

        // Only two layouts are accepted: "server {" on one line, or "server" followed by a line
        // holding only "{". For "server {}" on one line, Count - apertura is 1 and it is rejected.
        var apertura = block.Lines[0].TrimEnd().EndsWith('{') ? 0
            : block.Lines.Count > 1 && block.Lines[1].Trim() == "{" ? 1
            : -1;
        if (apertura < 0 || block.Lines.Count - apertura < 2)
        {
            return null;
        }

        return block.Lines.Skip(apertura + 1).Take(block.Lines.Count - apertura - 2).ToList();
    }

    private static Block? BlockOf(string configText, int startLine)
    {
        // Line numbers are 1-based, as in the dump; 0 or beyond the end returns null rather than
        // throwing.
        var lines = configText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var i = startLine - 1;
        if (i < 0 || i >= lines.Length) return null;

        if (!OpensServer.IsMatch(lines[i])) return null;

        var depth = 0;
        var opened = false;
        for (var j = i; j < lines.Length; j++)
        {
            depth += BraceDelta(lines[j], ref opened);
            // The block must have opened before it can close, so a "server" line with its brace on
            // a later line keeps scanning. If braces never balance, the result is null.
            if (opened && depth <= 0)
            {
                return new Block(lines, i, lines[i..(j + 1)]);
            }
        }

        return null;
    }

    /// <summary>
    /// Saldo de llaves de la línea, sin contar las que van dentro de una cadena ni las que vienen
    /// después de un `#`. Lo mínimo para no confundir `if ($x) { ... }` con el fin del bloque.
    /// </summary>
    private static int BraceDelta(string line, ref bool opened)
    {
        var delta = 0;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // A '#' inside a quoted string is skipped by the quote loop below, so only a comment
            // outside quotes ends the scan.
            if (c == '#') break;

            if (c is '"' or '\'')
            {
                var quote = c;
                i++;
                for (; i < line.Length; i++)
                {
                    // A backslash escapes the next character, so \" does not end the string. An
                    // unterminated quote swallows the rest of the line.
                    if (line[i] == '\\' && i + 1 < line.Length) i++;
                    else if (line[i] == quote) break;
                }
                continue;
            }

            if (c == '{')
            {
                delta++;
                opened = true;
            }
            else if (c == '}')
            {
                delta--;
            }
        }
        return delta;
    }

    private static string IndentOf(IReadOnlyList<string> lines)
    {
        // The first line is skipped because it is the server line itself. A block whose inner
        // lines all sit at column zero gets four spaces.
        foreach (var line in lines.Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var indent = line[..(line.Length - line.TrimStart().Length)];
            if (indent.Length > 0) return indent;
        }
        return "    ";
    }

    private sealed record Block(IReadOnlyList<string> All, int FirstIndex, IReadOnlyList<string> Lines);
}

/// <summary>
/// Las directivas TLS de un bloque `server`, tal y como están escritas. Están sin normalizar a
/// propósito: al reescribir hay que localizarlas byte a byte.
/// </summary>
/// <remarks>Pueden faltar las dos: problema del terminador del operador, no del endpoint.</remarks>
public sealed record NginxTlsDirectives(string? CertificateFile, string? CertificateKeyFile, string? OrbitCertificateName);
