using ControlPlane.Core.Domain;

namespace Agent.Installers.FileReload;

/// <summary>
/// Qué VirtualHosts de Apache hay que reescribir al certificado nuevo.
///
/// Pura, sin E/S. La entrada son vhosts ya parseados; el estado de cada uno lo decide
/// <see cref="SitiosCubiertos"/>. Aquí sólo está la decisión.
/// </summary>
public sealed record VhostRewritePlan(
    IReadOnlyList<VhostRewrite> ToRewrite,
    IReadOnlyList<ApacheVirtualHost> SkippedMoreSpecific,
    IReadOnlyList<string> CoveredNamesWithoutTls,
    string RefusalReason,
    IReadOnlyList<SitioAdoptable> Adoptables);

public static class ApacheVhostRewritePlan
{
    /// Motivo del rechazo: la ruta del cert o de la llave la comparte un vhost cuyo nombre
    /// el certificado no cubre.
    public const string SharedPathRefusal = "vhost-path-shared-with-uncovered-name";

    public static VhostRewritePlan Build(
        IReadOnlyList<(ApacheVirtualHost Vhost, VhostTlsDirectives? Tls)> vhosts,
        IReadOnlyList<string> certificateNames,
        string canonicalName,
        // Rutas del cert que se despliega. Sólo sirven para rechazar una ruta compartida.
        string certificateFile,
        string certificateKeyFile,
        string hostnameDelDestino,
        IReadOnlySet<string> sitiosAdoptados)
    {
        // Refuse the whole plan before classifying anything: if any vhost whose names the
        // certificate does not cover already points its cert or key at the paths being deployed,
        // writing those files would change that site too. The result then has empty lists and only
        // the refusal reason.
        if (vhosts.Any(e => !CoversAnyNameOf(certificateNames, e.Vhost) && e.Tls is not null &&
                (SamePath(e.Tls.CertificateFile, certificateFile) ||
                 SamePath(e.Tls.CertificateKeyFile, certificateKeyFile))))
        {
            return new VhostRewritePlan([], [], [], SharedPathRefusal, []);
        }

        var classified = vhosts
            .Select(e => (e.Vhost, e.Tls, Estado: SitiosCubiertos.Clasificar(
                Observado(e.Vhost, e.Tls), certificateNames, hostnameDelDestino, sitiosAdoptados)))
            .ToArray();

        var rewrite = new List<VhostRewrite>();
        var skipped = new List<ApacheVirtualHost>();
        var adoptables = new List<SitioAdoptable>();

        foreach (var (vhost, tls, estado) in classified)
        {
            // These states get neither a rewrite nor an adoption record; CubiertoSinTls names are
            // gathered below instead.
            if (estado is EstadoDelSitio.NoCubierto
                or EstadoDelSitio.CubiertoSinTls
                or EstadoDelSitio.ServidoPorOtroCertificado)
            {
                continue;
            }

            // El operador configuró el vhost él mismo; se anota como adoptado y no se reescribe.
            if (estado is EstadoDelSitio.Adoptado)
            {
                // The tls! here and in the next branch rely on adopted and rewritable states only
                // arising for vhosts that have TLS directives.
                adoptables.Add(new SitioAdoptable(vhost.ServerName, tls!.CertificateFile));
            }
            else if (AMoreSpecificCertificateAlreadyServesIt(tls!.OrbitCertificateName, canonicalName))
            {
                skipped.Add(vhost);
            }
            else
            {
                rewrite.Add(new VhostRewrite(vhost, tls));
            }
        }

        // Names of both rewritten and adopted vhosts count as already served, so an alias shared
        // with a TLS vhost is not reported as lacking TLS.
        var namesWithTls = classified
            .Where(e => e.Estado is EstadoDelSitio.Reescribir or EstadoDelSitio.Adoptado)
            .SelectMany(e => NamesOf(e.Vhost))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only names the certificate actually covers are reported, deduplicated
        // case-insensitively, because a vhost without TLS may also carry uncovered aliases.
        var covered = classified
            .Where(e => e.Estado is EstadoDelSitio.CubiertoSinTls)
            .SelectMany(e => NamesOf(e.Vhost))
            .Where(n => CertificateEndpointSelection.Covers(certificateNames, n) && !namesWithTls.Contains(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new VhostRewritePlan(rewrite, skipped, covered, null, adoptables);
    }

    private static SitioObservado Observado(ApacheVirtualHost vhost, VhostTlsDirectives? tls) => new(
        vhost.ServerName,
        tls is null ? null : new DirectivasTls(tls.CertificateFile, tls.OrbitCertificateName),
        [.. NamesOf(vhost)]);

    private static IEnumerable<string> NamesOf(ApacheVirtualHost v) => [v.ServerName, .. v.Aliases];

    private static bool CoversAnyNameOf(IReadOnlyList<string> certificateNames, ApacheVirtualHost v) =>
        NamesOf(v).Any(n => CertificateEndpointSelection.Covers(certificateNames, n));

    /// <summary>
    /// El vhost ya sirve un cert más específico: vamos con un cert wildcard y el vhost lleva otro
    /// cert, no wildcard.
    /// </summary>
    private static bool AMoreSpecificCertificateAlreadyServesIt(string? marker, string canonicalName)
    {
        if (marker is null) return false;

        // A vhost already marked with this same certificate is rewritten again, not skipped.
        if (string.Equals(marker, canonicalName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Example: deploying "wildcard.example" over a vhost marked "shop" skips it; deploying
        // "shop" over "wildcard.example" rewrites it.
        return canonicalName.StartsWith("wildcard.", StringComparison.OrdinalIgnoreCase) &&
               !marker.StartsWith("wildcard.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null left side never matches, so a vhost without that directive cannot trigger the
    /// refusal. Example: " /etc/ssl//./a.pem" and "/etc/ssl/a.pem" both normalize to
    /// "/etc/ssl/a.pem".
    /// </summary>
    private static bool SamePath(string? a, string? b) =>
        a is not null && string.Equals(NormalizePosixPath(a), NormalizePosixPath(b), StringComparison.Ordinal);

    private static string NormalizePosixPath(string path)
    {
        var trimmed = path.Trim();
        // Only empty and "." segments are dropped; ".." is kept as written, and comparison stays
        // case-sensitive.
        var components = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => s != ".");
        return (trimmed.StartsWith('/') ? "/" : "") + string.Join('/', components);
    }
}
