/*
 * Sorts parsed HAProxy binds that load a single certificate file into ones to point at a new path
 * and ones to report as adoptable sites. Build walks the binds once in input order, so both lists
 * keep the config's order. Path checks go through Normalizar, and the name check is left to
 * CertificateEndpointSelection.Covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ControlPlane.Core.Domain;

namespace Agent.Installers.FileReload;

public sealed record HAProxyBindRewrite(HAProxyBind Bind);

public sealed record HAProxyRewritePlan(
    IReadOnlyList<HAProxyBindRewrite> ToRewrite,
    IReadOnlyList<SitioAdoptable> Adoptables);

public static class HAProxyBindRewritePlan
{
    public static HAProxyRewritePlan Build(
        IReadOnlyList<HAProxyBind> binds,
        IReadOnlyList<string> nombresDelCertificado,
        string rutaNueva,
        string directorioCanonico,
        int puertoDelDestino)
    {
        ArgumentNullException.ThrowIfNull(binds);

        var rewrite = new List<HAProxyBindRewrite>();
        var adoptables = new List<SitioAdoptable>();

        foreach (var bind in binds)
        {
            var rutaActual = bind.Crt;
            // Binds with no crt, binds already on the new path, and binds loading a directory or a
            // .list or .txt file go into neither list.
            if (rutaActual is null
                || MismaRuta(rutaActual, rutaNueva)
                || EsConjunto(rutaActual))
                continue;

            // A bind that listens on the destination port is rewritten wherever its current
            // certificate lives.
            if (bind.Puertos.Contains(puertoDelDestino))
            {
                rewrite.Add(new HAProxyBindRewrite(bind));
                continue;
            }

            // A file outside the canonical directory is reported with its section as adoptable
            // rather than rewritten.
            if (!EstaBajo(rutaActual, directorioCanonico))
            {
                adoptables.Add(new SitioAdoptable(bind.Seccion, rutaActual));
                continue;
            }

            if (CertificateEndpointSelection.Covers(nombresDelCertificado, NombreEn(rutaActual)))
                rewrite.Add(new HAProxyBindRewrite(bind));
        }

        return new HAProxyRewritePlan(rewrite, adoptables);
    }

    private static string NombreEn(string crt)
    {
        // Example: "/etc/ssl/site.pem" gives "site.pem", then "site". A name like ".pem" is kept
        // whole because its dot is at index 0.
        var archivo = crt[(crt.LastIndexOf('/') + 1)..];
        var punto = archivo.LastIndexOf('.');
        return punto > 0 ? archivo[..punto] : archivo;
    }

    private static bool EsConjunto(string crt)
        => crt.EndsWith('/')
           || crt.EndsWith(".list", StringComparison.OrdinalIgnoreCase)
           || crt.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);

    private static bool EstaBajo(string ruta, string directorio)
        => Normalizar(ruta).StartsWith(Normalizar(directorio) + "/", StringComparison.Ordinal);

    private static bool MismaRuta(string a, string b)
        => string.Equals(Normalizar(a), Normalizar(b), StringComparison.Ordinal);

    private static string Normalizar(string path)
    {
        var limpia = path.Trim();
        var segmentos = limpia.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => s != ".");
        // Example: " /etc//ssl/./a.pem" becomes "/etc/ssl/a.pem". Empty and "." segments are
        // dropped and the leading slash is kept.
        return (limpia.StartsWith('/') ? "/" : "") + string.Join('/', segmentos);
    }
}
