using ControlPlane.Core.Contracts;
using ControlPlane.Core.Domain;

namespace Agent.Installers.FileReload;

/// <summary>
/// Qué bloque `server` hay que reescribir cuando nginx sirve con ficheros.
///
/// Vive aquí y no dentro de un volcador para poder probarlo: reescribir un bloque que no toca a
/// Orbit deja al servidor sin poder recargar y a todo lo que escucha en él sin servicio.
/// </summary>
public static class NginxServerRewritePlan
{
    /// <summary>
    /// Decide qué bloques `server` de un solo fichero se reescriben y cuáles se avisan.
    ///
    /// Un bloque se avisa y nunca se reescribe cuando no tiene `listen ... ssl` (sirve en claro y
    /// no tiene nada que cambiar), cuando lo toca otro operador, o cuando el certificado sirve a
    /// otro sitio que además comparte el fichero.
    /// </summary>
    /// <param name="nombresDelCertificado">
    /// Los nombres del certificado en claro: el CN y los SAN compuestos. Una entrada comodín cubre a
    /// los nombres de su dominio, de modo que esa regla vale por el nombre que el operador anotó.
    /// </param>
    public static NginxRewritePlan Build(
        IReadOnlyList<(NginxServerBlock Bloque, NginxTlsDirectives? Tls)> bloques,
        IReadOnlyList<string> nombresDelCertificado,
        string canonicalName,
        string certificateFile,
        string certificateKeyFile,
        string? hostnameDelDestino,
        IReadOnlySet<string> sitiosAdoptados)
    {
        ArgumentNullException.ThrowIfNull(bloques);

        // Un fichero compartido por vhosts que este certificado no cubre no es un vhost que se
        // reescriba en su lugar: es el fichero que ese vhost usa, y el directorio entero pasaría a
        // ser propiedad del agente. Se valida antes de decidir ningún bloque.
        foreach (var (bloque, tls) in bloques)
        {
            // Only blocks that no certificate name covers are checked, and only when they already
            // point at the same certificate or key path this endpoint would write. A single match
            // aborts the whole file, so no block gets rewritten.
            if (!Cubre(nombresDelCertificado, bloque) && tls is not null
                && (MismaRuta(tls.CertificateFile, certificateFile) || MismaRuta(tls.CertificateKeyFile, certificateKeyFile)))
            {
                // The abort plan carries no rewrites, no orphans and no adoptables, only the
                // reason, so callers must check the reason before treating empty lists as "nothing
                // to do".
                return new NginxRewritePlan(
                    Array.Empty<NginxServerRewrite>(),
                    Array.Empty<string>(),
                    "vhost-path-shared-with-uncovered-name",
                    Array.Empty<SitioAdoptable>());
            }
        }

        // Classification is done once and the array is reused both for the rewrite loop and for
        // the orphan and covered-name sets below, so all three see the same state per block.
        var clasificados = bloques
            .Select(e => (e.Bloque, e.Tls,
                Estado: SitiosCubiertos.Clasificar(Observado(e.Bloque, e.Tls), nombresDelCertificado, hostnameDelDestino, sitiosAdoptados)))
            .ToArray();

        var rewrites = new List<NginxServerRewrite>();
        var adoptables = new List<SitioAdoptable>();

        foreach (var (bloque, tls, estado) in clasificados)
        {
            // Any state not listed here falls through to a rewrite, so a new EstadoDelSitio value
            // will be rewritten unless it is added to this switch.
            switch (estado)
            {
                // Sin `listen ... ssl`: nginx no lo sirve en TLS y el certificado no lo cubre solo.
                case EstadoDelSitio.SinTls:
                // Sus nombres se cuentan más abajo entre los huérfanos.
                case EstadoDelSitio.CubreUnBloqueAbierto:
                // Servido por otro operador: no se le cambia el certificado en silencio.
                case EstadoDelSitio.PertenecenAOtroOperador:
                    continue;

                // Servido por un certificado ajeno: no se reescribe, se anota como adoptable.
                case EstadoDelSitio.PredominaUnTerminadorAjeno:
                    // The adoptable state is only reached for blocks observed with TLS, which is
                    // why tls is dereferenced without a check.
                    adoptables.Add(new SitioAdoptable(bloque.ServerName, tls!.CertificateFile));
                    continue;
            }

            // Reaching this line assumes the classifier only yields the rewrite states for blocks
            // that have TLS directives; a null tls would throw here.
            rewrites.Add(new NginxServerRewrite(bloque, tls!));
        }

        // Los nombres que el agente prometió servir y que ningún sitio de estos ficheros acepta:
        // el endpoint queda desligado explicando cuáles son. Un nombre que ya se sirve en TLS cuenta
        // como cubierto.
        var conTlsAhora = new HashSet<string>(
            clasificados.Where(e => e.Estado is EstadoDelSitio.OrbitCubre or EstadoDelSitio.PredominaUnTerminadorAjeno)
                        .SelectMany(e => NombresDe(e.Bloque)),
            StringComparer.OrdinalIgnoreCase);

        // A name counts as orphaned only when the certificate covers it, it sits in an open block,
        // and no TLS block in this file already serves it. The same name in two blocks is reported
        // once, compared case-insensitively.
        var huerfanos = clasificados
            .Where(e => e.Estado == EstadoDelSitio.CubreUnBloqueAbierto)
            .SelectMany(e => NombresDe(e.Bloque))
            .Where(n => CertificateEndpointSelection.Covers(nombresDelCertificado, n) && !conTlsAhora.Contains(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new NginxRewritePlan(
            rewrites,
            huerfanos,
            null,
            adoptables);
    }

    /// <summary>
    /// El sitio tal y como lo ve nginx: el terminador de un bloque terminador en sí mismo, signifique
    /// lo que signifique que importe, y nada en los bloques que no lo son.
    ///
    /// Clasificar por el conjunto de su fichero cobraba el terminador del virtual por defecto al sitio
    /// vecino sólo por compartir fichero.
    /// </summary>
    private static SitioObservado Observado(NginxServerBlock bloque, NginxTlsDirectives? tls) => new(
        bloque.ServerName ?? string.Empty,
        tls is { } ts ? new DirectivasTls(ts.CertificateFile, ts.OrbitCertificateName) : null,
        new List<string>(NombresDe(bloque)));

    /// <summary>
    /// A block without server_name contributes no names at all, even if it has aliases, so it can
    /// never be covered or orphaned.
    /// </summary>
    private static IEnumerable<string> NombresDe(NginxServerBlock bloque) =>
        bloque.ServerName is null
            ? Array.Empty<string>()
            : [bloque.ServerName, .. bloque.Aliases];

    private static bool Cubre(IReadOnlyList<string> nombresDelCertificado, NginxServerBlock bloque)
        => NombresDe(bloque).Any(n => CertificateEndpointSelection.Covers(nombresDelCertificado, n));

    /// <summary>
    /// A null first path never matches, but a non-null first path with a null second one is
    /// normalised anyway, so the caller must pass a non-null second argument.
    /// </summary>
    private static bool MismaRuta(string? a, string? b)
        => a is not null && string.Equals(Normalizar(a), Normalizar(b!), StringComparison.Ordinal);

    /// <summary>
    /// The comparison is purely textual: "/etc//x/./a.pem" and "/etc/x/a.pem" match, but ".." and
    /// symlinks are not resolved. A trailing slash is dropped.
    /// </summary>
    private static string Normalizar(string path)
    {
        var trimmed = path.Trim();
        var partes = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => s != ".");
        var absolute = trimmed.StartsWith('/');
        return (absolute ? "/" : "") + string.Join('/', partes);
    }
}
