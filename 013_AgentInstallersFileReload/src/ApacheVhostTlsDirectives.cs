using System;

using System.Collections.Generic;

using System.Linq;


using System.Text.RegularExpressions;



namespace Agent.Installers.FileReload;



/// <summary>

/// Las tres directivas de certificado de un vhost de Apache y nada más: <c>SSLCertificateFile</c>, la llave y,

/// donde se usa, el chain. Todo lo que no sea una de esas tres línea de ese bloque queda como estaba.

/// </summary>

public static class ApacheVhostTlsDirectives

{

    /// <summary>
    /// Lines starting with this prefix mark the block as managed; Read returns its trimmed
    /// remainder as the certificate name, and Rewrite writes it back followed by one space.
    /// </summary>
    public const string MarkerPrefix = "# orbit-clm-cert:";



    /// <summary>
    /// Only a line that starts with the tag counts as an opening; a VirtualHost inside a comment or
    /// after other text does not.
    /// </summary>
    private static readonly Regex OpensVirtualHost = new(@"^\s*<\s*VirtualHost\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ClosesVirtualHost = new(@"^\s*</\s*VirtualHost\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);



    /// <summary>
    /// Each directive regex matches the whole line with one value token, so a quoted path
    /// containing spaces, or a trailing comment, is not recognised and the line is kept as it was.
    /// </summary>
    private static readonly Regex CertFile = Directive("SSLCertificateFile");

    private static readonly Regex KeyFile = Directive("SSLCertificateKeyFile");

    private static readonly Regex ChainFile = Directive("SSLCertificateChainFile");



    /// <summary>
    /// The name is interpolated straight into the pattern; the three names used have no regex
    /// metacharacters.
    /// </summary>
    private static Regex Directive(string name) =>

        new($@"^(?<indent>\s*){name}\s+(?<value>\S+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);



    /// <summary>

    /// Lee las rutas a las que ya apunta el bloque que empieza en <paramref name="startLine"/>, y el nombre que dejó

    /// el marcador de Orbit si lo hay.

    /// <para>

    /// Sólo se lee dentro del propio <c>&lt;VirtualHost&gt;</c>. Una directiva igual fuera de él es del servidor

    /// principal y no de este sitio, y mezclarla candidatearía a Orbit a un archivo que no es suyo.

    /// </para>

    /// </summary>

    public static VhostTlsDirectives? Read(string configText, int startLine)

    {

        var block = BlockOf(configText, startLine);

        if (block is null)

        {

            return null;

        }



        string? certPath = null, keyPath = null, chainPath = null;

        string? markerName = null;



        // If a directive appears more than once, the last occurrence wins, because each match
        // overwrites the earlier value.
        foreach (var line in block.Lines)

        {

            var cert = CertFile.Match(line);

            if (cert.Success)

            {

                certPath = cert.Groups["value"].Value;

                continue;

            }



            var key = KeyFile.Match(line);

            if (key.Success)

            {

                keyPath = key.Groups["value"].Value;

                continue;

            }



            var chain = ChainFile.Match(line);

            if (chain.Success)

            {

                chainPath = chain.Groups["value"].Value;

                continue;

            }



            if (line.TrimStart().StartsWith(MarkerPrefix, StringComparison.Ordinal))

            {

                var trimmed = line.TrimStart();

                markerName = trimmed[MarkerPrefix.Length..].Trim();

            }

        }



        // A marker with nothing after the prefix is reported as null, the same as having no marker
        // at all.
        return new VhostTlsDirectives(
            certPath, keyPath, chainPath, string.IsNullOrEmpty(markerName) ? null : markerName);
    }



    /// <summary>

    /// Reescribe las directivas TLS del bloque que empieza en <paramref name="startLine"/>. Lo que <b>no</b> esté allí,

    /// archivos, líneas, comentarios, bloques anidados y blancos, vuelve igual y en el mismo sitio.

    /// <para>

    /// Se reescribe el bloque, no la línea que dump-vhosts reportó: el volcado trae otras líneas del mismo

    /// <c>&lt;VirtualHost&gt;</c> que apuntan a otro servicio, y reemplazar "la línea de certificado más cercana"

    /// cambiaría ese <c>SSLCertificateFile</c> sin que nadie lo hubiera nombrado. Si el bloque y el volcado no

    /// coinciden, rehusa en vez de acertar.

    /// </para>

    /// </summary>

    public static string Rewrite(

        string configText, int startLine, string certificateFile, string certificateKeyFile, string orbitCertificateName)

    {

        // A single CRLF anywhere makes the whole output CRLF, because BlockOf splits on LF only
        // after collapsing CRLF.
        var lineEnding = configText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

        var block = BlockOf(configText, startLine);

        if (block is null)

        {

            // El volcado lo hizo el propio servidor hace un instante, así que si esta línea ya no abre un bloque es

            // porque la configuración cambió por debajo y reescribir lo que esté ahí es exactamente lo que este código

            // existe para no hacer.
            throw new System.InvalidOperationException(
                $"La línea {startLine} ya no abre un <VirtualHost>. La configuración cambió entre el volcado del " +
                "servidor y esta escritura, y reescribir el bloque más cercano le cambiaría el certificado a un sitio " +
                "que nadie nombró.");

        }



        // All written lines take one shared indent, not the indent of the line they replace.
        var indent = IndentOf(block.Lines);

        var rewritten = new List<string>();

        var wroteCert = false;

        var wroteKey = false;

        var wroteMarker = false;



        // Lo que ya está se reescribe en su sitio. Lo que no está no se inventa acá: más abajo se agrega, y sólo a

        // este bloque, nunca a uno cercano.
        foreach (var line in block.Lines)

        {

            if (CertFile.IsMatch(line))

            {

                // Only the first cert directive is rewritten; any later duplicates are dropped, so
                // the block ends with exactly one.
                if (!wroteCert)

                {

                    rewritten.Add(indent + "SSLCertificateFile " + certificateFile);

                    wroteCert = true;

                }



                continue;

            }



            if (KeyFile.IsMatch(line))

            {

                if (!wroteKey)

                {

                    rewritten.Add(indent + "SSLCertificateKeyFile " + certificateKeyFile);

                    wroteKey = true;

                }



                continue;

            }



            // La directiva del chain se quita del bloque.
            if (ChainFile.IsMatch(line))

            {

                // A chain line is dropped with nothing in its place, and it is never added back.
                continue;

            }



            if (line.TrimStart().StartsWith(MarkerPrefix, StringComparison.Ordinal))

            {

                if (!wroteMarker)

                {

                    // The name is written as given, so an empty name leaves a marker that Read
                    // reports as null.
                    rewritten.Add(indent + MarkerPrefix + " " + orbitCertificateName);

                    wroteMarker = true;

                }



                continue;

            }



            rewritten.Add(line);

        }



        // Lo que falta se escribe antes del </VirtualHost> de este mismo bloque, nunca en otro.
        var missing = new List<string>();

        if (!wroteMarker)

        {

            missing.Add(indent + MarkerPrefix + " " + orbitCertificateName);

        }



        if (!wroteCert)

        {

            missing.Add(indent + "SSLCertificateFile " + certificateFile);

        }



        if (!wroteKey)

        {

            missing.Add(indent + "SSLCertificateKeyFile " + certificateKeyFile);

        }



        // Missing lines go just before the last line of the block, which BlockOf guarantees is the
        // closing tag. Example: a block with no marker gets the marker, then the cert, then the
        // key, inserted above that tag.
        rewritten.InsertRange(rewritten.Count - 1, missing);



        // Splicing at FirstIndex keeps everything before and after the block byte for byte, apart
        // from line endings.
        var all = new List<string>(block.All);

        all.RemoveRange(block.FirstIndex, block.Lines.Count);

        all.InsertRange(block.FirstIndex, rewritten);

        return string.Join(lineEnding, all);
    }



    /// <summary>

    /// Las líneas de dentro del bloque que empieza en <paramref name="startLine"/>, sin la apertura ni el cierre.

    /// </summary>

    public static IReadOnlyList<string>? CuerpoDelBloque(string configText, int startLine)

    {

        var block = BlockOf(configText, startLine);

        if (block is null)

        {

            return null;

        }



        // Skips the opening and closing lines; a block that opens and closes on the same line has
        // Count 1, which would make Take negative and return empty.
        return block.Lines.Skip(1).Take(block.Lines.Count - 2).ToList();

    }



    private static Block? BlockOf(string configText, int startLine)

    {

        var lines = configText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').ToList();

        // startLine counts from 1, as in the server dump; out-of-range values give null rather
        // than an exception.
        var first = startLine - 1;

        if (first < 0 || first >= lines.Count || !OpensVirtualHost.IsMatch(lines[first]))

        {

            return null;

        }



        // The search starts at the opening line itself and stops at the first closing tag, so a
        // nested or later VirtualHost is not tracked.
        for (var index = first; index < lines.Count; index++)

        {

            if (ClosesVirtualHost.IsMatch(lines[index]))

            {

                return new Block(lines, first, lines.GetRange(first, index - first + 1));

            }

        }



        return null;

    }



    private static string IndentOf(IReadOnlyList<string> blockLines)

    {

        // The opening line is skipped; the first indented non-blank body line sets the indent, and
        // the default is four spaces if none is indented.
        foreach (var line in blockLines.Skip(1))

        {

            if (line.Trim().Length == 0)

            {

                continue;

            }



            var indent = new string(line.TakeWhile(char.IsWhiteSpace).ToArray());

            if (indent.Length > 0)

            {

                return indent;

            }

        }



        return "    ";

    }



    /// <summary>

    /// El bloque que abre en la línea pedida: desde ahí hasta el primer &lt;/VirtualHost&gt; que le sigue.

    /// Se parte del texto crudo y no de lo que devuelve dump-vhosts porque no se puede reescribir sin ver las vecinas.

    /// </summary>

    private sealed record Block(IReadOnlyList<string> All, int FirstIndex, IReadOnlyList<string> Lines);
}
