using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>
/// VirtualHosts reales. <c>httpd -t</c> solo valida la sintaxis: un vhost puede no servir una interfaz o puerto porque ya hay otro, y
/// el instalador no debe devolver Resolved en ese caso. Dump trifocal: <c>httpd -D DUMP_VHOSTS</c> (sockets y origen), <c>httpd -D DUMP_RUN_CFG</c>
/// (ServerRoot), <c>httpd -S</c> (experiencia humana).
///
/// Salida real de referencia (httpd 2.4.66): cada vhost aparece bajo un <c>VirtualHost configuration:</c> con su propia línea de origen
/// (<c>(/path/archivo.conf:N)</c>), a diferencia de <c>-S</c>, que indenta sus líneas bajo una clave. Un <c>VirtualHost</c> se cierra con
/// declaraciones de nivel superior (<c>ServerRoot:</c>, <c>MainServer:</c>, <c>Listen ports and listeners:</c>...) que llevan <c>:</c> al final.
///
/// <a href="https://httpd.apache.org/docs/2.4/vhosts/details.html">httpd.apache.org/docs/2.4/vhosts/details.html</a>
/// </summary>
public sealed record ApacheVirtualHost(
    string Address,
    int Port,
    string ServerName,
    IReadOnlyList<string> Aliases,
    string ConfigFile,
    int ConfigLine);

public static class ApacheVirtualHostDump
{
    private static readonly Regex Simple = new(
        @"^(?<addr>\S+):(?<port>\d{1,5})\s+(?<name>\S+)\s+\((?<file>.+):(?<line>\d+)\)\s*$",
        RegexOptions.Compiled);

    private static readonly Regex NameVirtualHostHeader = new(
        @"^(?<addr>\S+):(?<port>\d{1,5})\s+is a NameVirtualHost\s*$",
        RegexOptions.Compiled);

    private static readonly Regex NameVhost = new(
        @"^\s+port\s+(?<port>\d{1,5})\s+namevhost\s+(?<name>\S+)\s+\((?<file>.+):(?<line>\d+)\)\s*$",
        RegexOptions.Compiled);

    private static readonly Regex Alias = new(
        @"^\s+alias\s+(?<name>\S+)\s*$",
        RegexOptions.Compiled);

    public static IReadOnlyList<ApacheVirtualHost> Parse(string? dump)
    {
        var vhosts = new List<ApacheVirtualHost>();
        if (string.IsNullOrWhiteSpace(dump))
        {
            return vhosts;
        }

        var enSeccion = false;
        string? direccionActual = null;
        var aliases = null as List<string>;
        // CRLF is reduced to LF so TrimEnd and the anchored patterns see the same text on every
        // platform.
        foreach (var raw in dump.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                continue;
            }

            // Several sections may appear. Each header reopens parsing without clearing the
            // address or alias state.
            if (line.StartsWith("VirtualHost configuration:", StringComparison.Ordinal))
            {
                enSeccion = true;
                continue;
            }

            if (!enSeccion)
            {
                continue;
            }

            var alias = Alias.Match(line);
            if (alias.Success)
            {
                // Alias lines attach only to the most recent namevhost entry. After a header or a
                // single-site line, aliases is null, so stray alias lines are dropped.
                aliases?.Add(alias.Groups["name"].Value);
                continue;
            }

            var named = NameVhost.Match(line);
            if (named.Success)
            {
                // This list is stored in the record and then filled by the alias lines that
                // follow, so the record's Aliases keeps growing after it is added.
                aliases = new List<string>();
                vhosts.Add(new ApacheVirtualHost(
                    direccionActual ?? "*",
                    int.Parse(named.Groups["port"].Value, System.Globalization.CultureInfo.InvariantCulture),
                    NombreDe(named.Groups["name"].Value, named.Groups["file"].Value, named.Groups["port"].Value),
                    aliases,
                    named.Groups["file"].Value,
                    int.Parse(named.Groups["line"].Value, System.Globalization.CultureInfo.InvariantCulture)));
                continue;
            }

            // `-S` indenta las líneas bajo la clave ("default server ...").
            if (line.TrimStart().StartsWith("default server ", StringComparison.Ordinal))
            {
                // These lines are skipped before the header and single-site patterns are tried, so
                // a "default server" line never becomes a vhost.
                continue;
            }

            var nameVhostHeader = NameVirtualHostHeader.Match(line);
            if (nameVhostHeader.Success)
            {
                direccionActual = nameVhostHeader.Groups["addr"].Value;
                aliases = null;
                continue;
            }

            var simple = Simple.Match(line);
            if (simple.Success)
            {
                direccionActual = null;
                aliases = null;
                vhosts.Add(new ApacheVirtualHost(
                    simple.Groups["addr"].Value,
                    int.Parse(simple.Groups["port"].Value, System.Globalization.CultureInfo.InvariantCulture),
                    NombreDe(simple.Groups["name"].Value, simple.Groups["file"].Value, simple.Groups["port"].Value),
                    Array.Empty<string>(),
                    simple.Groups["file"].Value,
                    int.Parse(simple.Groups["line"].Value, System.Globalization.CultureInfo.InvariantCulture)));
                continue;
            }

            // This is checked last, so vhost lines are consumed before any line can close the
            // section. A top-level line such as "ServerRoot: ..." has a colon followed by
            // whitespace. "*:80 ..." does not, because a digit follows its colon.
            if (EndOfSection.IsMatch(line))
            {
                enSeccion = false;
            }
        }

        return vhosts;
    }

    private static string NombreDe(string nombreDelVolcado, string archivo, string puerto)
    {
        const string prefijo = "orbit-clm-";
        // With no '/', LastIndexOf gives -1, so the whole string is used as the file name.
        var nombreArchivo = archivo[(archivo.LastIndexOf('/') + 1)..];
        var sufijo = "-" + puerto + ".conf";

        if (!nombreArchivo.StartsWith(prefijo, StringComparison.Ordinal)
            || !nombreArchivo.EndsWith(sufijo, StringComparison.Ordinal)
            || nombreArchivo.Length <= prefijo.Length + sufijo.Length)
        {
            return nombreDelVolcado;
        }

        // For file "orbit-clm-2001_db8__1-443.conf" and port 443, the middle part "2001_db8__1"
        // becomes "2001:db8::1". Any other file name keeps the name from the dump.
        var codificada = nombreArchivo[prefijo.Length..^sufijo.Length].Replace('_', ':');
        if (!DireccionIp.EsIpv6(codificada))
        {
            return nombreDelVolcado;
        }

        return codificada;
    }

    private static readonly Regex EndOfSection = new(
        @"^\S+:\s",
        RegexOptions.Compiled);

    private static readonly Regex ServerRootLine = new(
        @"^ServerRoot:\s*""(?<path>[^""]*)""\s*$",
        RegexOptions.Multiline | RegexOptions.Compiled);

    public static string? ServerRoot(string? dump) =>
        dump is null ? null : ServerRootLine.Match(dump) is { Success: true } m ? m.Groups["path"].Value : null;

    public static bool Serves(IEnumerable<ApacheVirtualHost> vhosts, string hostname, int port)
    {
        // For an IP literal, any vhost on that port counts, whatever its ServerName.
        if (DireccionIp.Canonica(hostname) is not null)
        {
            // Criterio textual: httpd liga cada <VirtualHost> a un endpoint; el volcado lo lista en su línea del vhost.
            return vhosts.Any(v => v.Port == port);
        }

        var wanted = Normalize(hostname);
        // A name that normalizes to empty never matches, even if a vhost has an empty name.
        if (wanted.Length == 0)
        {
            return false;
        }

        return vhosts.Any(v => v.Port == port && (
            NameMatches(v.ServerName, wanted) || v.Aliases.Any(a => NameMatches(a, wanted))));
    }

    // Contrato de comparación con el catálogo del protocolo — la norma vive en `EndpointServerName`.
    private static bool NameMatches(string candidate, string normalizedWanted)
    {
        return EndpointServerName.Matches(candidate, normalizedWanted);
    }

    private static string Normalize(string value)
    {
        return EndpointServerName.Normalize(value);
    }
}
