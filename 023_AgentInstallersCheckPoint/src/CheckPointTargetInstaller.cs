using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.CheckPoint;

/// <summary>
/// Instala el certificado de gestión en un gateway de Check Point, a través de la Management API
/// del Management Server.
///
/// La huella antes y después se lee con una conexión TLS al portal del gateway, y el <c>backup</c>
/// es la huella que servía antes — documentación para un rollback manual, porque la API no tiene
/// rollback automático (<c>RollbackAsync</c> siempre cae).
///
/// Los errores de usuario salen como <see cref="TargetOperationFailedException"/> con un código y
/// un mensaje que dice qué corregir.
/// </summary>
public sealed class CheckPointTargetInstaller : ITargetInstaller, IConnectionTester, IPresupuestoDelDespliegue
{
    public static readonly TimeSpan Presupuesto = TimeSpan.FromSeconds(180);

    /// <inheritdoc />
    public TimeSpan PresupuestoDelDespliegue => Presupuesto;

    private ICheckPointClient _client;
    private IPluginVault _vault;
    private string _targetType;
    private string _connRefPrefix;
    private readonly CambiosDelDestino _cambios = new CambiosDelDestino();

    /// <summary>
    /// Propiedad del sitio con la que el sitio elige el gateway.
    /// </summary>
    private const string ClaveDelGateway = "gatewayName";

    public CheckPointTargetInstaller(
        ICheckPointClient client,
        IPluginVault vault,
        string tipo = "CheckPoint",
        string prefijoDeConexion = "checkpoint-conn")
    {
        _client = client;
        _vault = vault;
        _targetType = tipo;
        _connRefPrefix = prefijoDeConexion;
    }

    /// <inheritdoc />
    public string TargetType => _targetType;

    private async Task<CheckPointConexion> ConnAsync(string siteName, CancellationToken ct) =>
        CheckPointConexion.FromVaultJson(await _vault.Lease.ReadAsync(_connRefPrefix + ":" + siteName, ct));

    private async Task<CheckPointConexion> ConnAsync(TargetBinding b, CancellationToken ct) =>
        // Es el registro de CONEXIÓN, leído por <c>SiteName</c>, con la ubicación del sitio mezclada.
        CheckPointConexion.FromVaultJson(UbicacionDelSitio.ConLaDelSitio(
            await _vault.Lease.ReadAsync(_connRefPrefix + ":" + b.SiteName, ct), b));

    /// <summary>
    /// El gateway al que se le instala la hoja, si hay que comprobar por su portal que es el del
    /// dominio, y todos los gateways del Management Server.
    ///
    /// Si la conexión no nombra el gateway, se busca por IP entre las direcciones de los objetos
    /// que ya vinieron en la lista: la API pide un <c>uid</c> o un <c>name</c>, no busca por IP.
    /// </summary>
    private async Task<(
        CheckPointGateway Gateway,
        bool LoEligioElSitio,
        IReadOnlyList<CheckPointGateway> Gateways
    )> ResolverGatewayAsync(
        CheckPointConexion conn,
        CheckPointSesion sesion,
        TargetBinding b,
        CancellationToken ct
    )
    {
        var gateways = await _client.ListarGatewaysAsync(conn, sesion, ct);
        var ipsDelHost = await IpsDelHostAsync(b.Hostname, ct);
        if (!string.IsNullOrWhiteSpace(conn.GatewayName))
        {
            var nombrado = gateways.FirstOrDefault(g =>
                string.Equals(g.Name, conn.GatewayName, StringComparison.Ordinal)
            );
            if (nombrado is null)
                throw new TargetOperationFailedException(
                    "checkpoint-gateway-host-mismatch",
                    $"El Management Server no tiene ningún gateway llamado '{conn.GatewayName}'. Los que "
                        + $"hay: {string.Join(", ", gateways.Select(g => g.Name))}. No se tocó nada."
                );
            // A tunnel address says nothing about which host the gateway serves. The result is
            // marked as chosen by the site, so InstallAsync must prove it by certificate before
            // writing.
            if (DelTunelDeSmart1Cloud(conn, nombrado.Ipv4))
                // La IP del túnel no dice nada del host: se comprueba por el certificado de su portal.
                return (nombrado, true, gateways);
            // Skipped when the host did not resolve or the gateway has no IPv4. In either case the
            // named gateway is accepted without proof.
            if (ipsDelHost.Count > 0
                && nombrado.Ipv4 is { Length: > 0 } ipDelGateway
                && !ipsDelHost.Contains(ipDelGateway))
            {
                // Detrás de un NAT o en una nube la IP pública no aparece en el objeto: solo sigue si
                // el sitio lo eligió, y entonces se comprueba por el certificado de su portal.
                if (LoEligioElSitio(b))
                    return (nombrado, true, gateways);
                throw new TargetOperationFailedException(
                    "checkpoint-gateway-host-mismatch",
                    $"El gateway '{nombrado.Name}' que nombra la conexión tiene la IP {ipDelGateway}, y "
                        + $"'{b.Hostname}' resuelve a {string.Join(", ", ipsDelHost)}: escribirle el "
                        + "certificado puede cambiarle el TLS a otro firewall. Si "
                        + $"el gateway se publica por NAT o en una nube, elegilo en el sitio con «Buscar "
                        + $"sitios» ({DondeSeEdita(conn)}): Orbit comprueba por el certificado de su "
                        + "portal que es el del dominio. No se tocó nada."
                );
            }
            // The IP agrees with the host, or could not be compared, so no certificate check is
            // required.
            return (nombrado, false, gateways);
        }
        // Without a named gateway the only way to pick one is by IP. An unresolvable host
        // therefore stops here, before anything is written.
        if (ipsDelHost.Count == 0)
            throw new TargetOperationFailedException(
                "checkpoint-gateway-host-mismatch",
                $"El sitio no dice a qué gateway instalarle el certificado, y '{b.Hostname}' no se pudo "
                    + $"resolver desde {DesdeDonde(conn)} para descubrirlo. Poné el nombre del gateway "
                    + $"en el sitio ({DondeSeEdita(conn)})."
            );
        var coincidentes = gateways
            .Where(g => g.Ipv4 is { Length: > 0 } ip && ipsDelHost.Contains(ip))
            .ToList();
        // Exactly one match is required. Zero or several matches throw, so a host shared by two
        // gateways is never guessed.
        if (coincidentes.Count == 1)
            return (coincidentes[0], false, gateways);
        throw coincidentes.Count == 0
            ? new TargetOperationFailedException(
                "checkpoint-gateway-host-mismatch",
                $"Ningún gateway de este Management Server tiene la IP de '{b.Hostname}' "
                    + $"({string.Join(", ", ipsDelHost)}). Los que hay: "
                    + $"{string.Join(", ", gateways.Select(g => g.Name + "=" + (g.Ipv4 ?? "sin IP")))}. Si el gateway "
                    + $"se publica por NAT o en una nube, elegilo en el sitio con «Buscar sitios» ({DondeSeEdita(conn)}). No "
                    + "se tocó nada."
            )
            : new TargetOperationFailedException(
                "checkpoint-multiple-gateways",
                $"Hay {coincidentes.Count} gateways con la IP de '{b.Hostname}' "
                    + $"({string.Join(", ", coincidentes.Select(g => g.Name))}) y el sitio no dice cuál. Poné el "
                    + $"nombre del gateway en el sitio ({DondeSeEdita(conn)}) y reintentá. No se tocó nada."
            );
    }

    /// <summary>
    /// El paquete de política que se instala en el gateway: el que declara el sitio (que tiene que
    /// incluir al gateway en sus installation-targets), el de la conexión, o el único que lo incluye.
    /// </summary>
    private async Task<string> ResolverPaqueteAsync(
        CheckPointConexion conn,
        CheckPointSesion sesion,
        string gateway,
        TargetBinding b,
        CancellationToken ct
    )
    {
        // Si el sitio lo declara, se comprueba contra lo que el Management Server dice del gateway.
        if (b.Site?.Ubicacion?.ContainsKey("policyPackage") is true)
        {
            var delGateway = await _client.ListarPaquetesDeAsync(conn, sesion, gateway, ct);
            if (!delGateway.Contains(conn.PolicyPackage, StringComparer.Ordinal))
                throw new TargetOperationFailedException(
                    "checkpoint-package-without-gateway",
                    $"El sitio declara el paquete '{conn.PolicyPackage}', y sus installation-targets no incluyen a "
                        + $"'{gateway}' (los que sí: {string.Join(", ", delGateway)}). Corregilo en {DondeSeEdita(conn)}. "
                        + "No se tocó nada."
                );
            return conn.PolicyPackage;
        }
        // A package from the connection alone is taken as is, without checking its installation
        // targets.
        if (!string.IsNullOrWhiteSpace(conn.PolicyPackage))
            return conn.PolicyPackage;
        var candidatos = await _client.ListarPaquetesDeAsync(conn, sesion, gateway, ct);
        if (candidatos.Count == 1)
            return candidatos[0];
        throw candidatos.Count == 0
            ? new TargetOperationFailedException(
                "checkpoint-no-package",
                $"Ningún paquete de política de este Management Server incluye a '{gateway}' en sus "
                    + $"installation-targets. Revisá el gateway, o poné el paquete en el sitio ({DondeSeEdita(conn)})."
            )
            : new TargetOperationFailedException(
                "checkpoint-multiple-packages",
                $"El gateway '{gateway}' está en {candidatos.Count} paquetes de política "
                    + $"({string.Join(", ", candidatos)}) y el sitio no dice cuál instalar. Poné el paquete en el "
                    + $"sitio ({DondeSeEdita(conn)}) y reintentá."
            );
    }

    /// <summary>
    /// La IP que un despliegue de Smart-1 Cloud le deja al gateway: el rango del túnel que la nube
    /// usa para hablarle.
    ///
    /// Solo cuenta cuando la conexión tiene contexto, es decir, en un despliegue desde la nube.
    /// </summary>
    private static bool DelTunelDeSmart1Cloud(CheckPointConexion conn, string ip)
    {
        return !string.IsNullOrEmpty(conn.Contexto)
            && IPAddress.TryParse(ip, out var addr)
            && addr.AddressFamily == AddressFamily.InterNetwork
            && addr.GetAddressBytes() is { Length: 4 } b
            && b[0] == 100
            && b[1] is 64 or >= 70 and <= 71 or >= 100 and <= 101;
    }

    /// <summary>
    /// Comprueba que es el gateway del dominio antes de escribirle nada: por el certificado de
    /// gestión que ya sirve su portal, o porque sirve el autofirmado de fábrica con una IP suya.
    /// </summary>
    private async Task ProbarQueEsElDelDominioAsync(
        CheckPointConexion conn,
        CheckPointSesion sesion,
        CheckPointGateway gateway,
        IReadOnlyList<CheckPointGateway> gateways,
        string? servidaHoy,
        TargetBinding b,
        CancellationToken ct
    )
    {
        var delCheckpoint = await _client.LeerCertificadoDeGestionAsync(conn, sesion, ct);
        var hoja = HuellaDe(delCheckpoint);
        // El host ya sirve la hoja que tiene la gestión: es este gateway.
        if (servidaHoy is not null && hoja is not null && string.Equals(servidaHoy, hoja, StringComparison.OrdinalIgnoreCase))
            return;
        // Sin hoja en la gestión, vale el autofirmado de fábrica con una IP de este gateway.
        if (delCheckpoint is null && await SirveElAutofirmadoDeFabricaAsync(conn, gateway, gateways, b, ct))
            return;
        // Either way this throws, and it throws before EscribirCertificadoAsync, so the gateway is
        // left untouched.
        throw DelTunelDeSmart1Cloud(conn, gateway.Ipv4)
            ? new TargetOperationFailedException(
                "smart1cloud-gateway-not-proven",
                $"El gateway '{gateway.Name}' tiene la dirección del túnel de Smart-1 Cloud, que no dice si es el que "
                    + $"atiende '{b.Hostname}', y {string.Format(CultureInfo.InvariantCulture, "el certificado que tiene hoy su portal no es el que sirve '{0}' (o no se pudo leer alguno de los dos), y lo que sirve no es el autofirmado de fábrica con una IP de ese gateway: puede ser otro gateway.", b.Hostname)} "
                    + $"Revisá el gateway del sitio ({DondeSeEdita(conn)}). No se tocó nada."
            )
            : new TargetOperationFailedException(
                "checkpoint-gateway-not-proven",
                $"El gateway '{gateway.Name}' que eligió el sitio tiene la IP {gateway.Ipv4} y '{b.Hostname}' no resuelve "
                    + "ahí (es lo que pasa detrás de un NAT o en una nube), así que Orbit lo comprueba por el certificado: "
                    + $"{string.Format(CultureInfo.InvariantCulture, "el certificado que tiene hoy su portal no es el que sirve '{0}' (o no se pudo leer alguno de los dos), y lo que sirve no es el autofirmado de fábrica con una IP de ese gateway: puede ser otro gateway.", b.Hostname)} Revisá el gateway del sitio "
                        + $"({DondeSeEdita(conn)}). No se tocó nada."
            );
    }

    /// <summary>
    /// Si el portal sirve un autofirmado y a su nombre va una IP de este gateway, es el del dominio:
    /// salvo que esa IP también sea de otro gateway del mismo Management Server.
    /// </summary>
    private async Task<bool> SirveElAutofirmadoDeFabricaAsync(
        CheckPointConexion conn,
        CheckPointGateway gateway,
        IReadOnlyList<CheckPointGateway> gateways,
        TargetBinding b,
        CancellationToken ct
    )
    {
        var certificado = await _client.CertificadoServidoAsync(b.Hostname, b.Port, ct);
        // A missing or empty certificate, or one that does not parse, counts as "not proven"
        // rather than as an error.
        if (certificado is not { Length: > 0 })
            return false;
        X509Certificate2 cert;
        try
        {
            cert = new X509Certificate2(certificado);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
        using (cert)
        {
            if (!ControlPlane.Core.Security.PemDeCertificados.EsAutofirmado(cert))
                return false;
            // IPs claimed by any other gateway of the same Management Server are excluded. A
            // self-signed certificate naming a shared address therefore proves nothing.
            var deOtros = gateways
                .Where(g => !string.Equals(g.Name, gateway.Name, StringComparison.Ordinal))
                .SelectMany(g => g.Direcciones)
                .Select(Canonica)
                .ToHashSet(StringComparer.Ordinal);
            // Tunnel addresses are dropped too, since they cannot tie the certificate to this
            // gateway.
            var ips = gateway
                .Direcciones.Where(ip => !DelTunelDeSmart1Cloud(conn, ip))
                .Select(Canonica)
                .Where(ip => ip is not null && !deOtros.Contains(ip))
                .ToHashSet(StringComparer.Ordinal);
            // True only if at least one IP in the certificate's CN or SAN is among this gateway's
            // own addresses.
            return IpsDelCertificado(cert).Any(ips.Contains);
        }
    }

    private static IEnumerable<string> IpsDelCertificado(X509Certificate2 cert)
    {
        // The CN is used only when it parses as an IP; a DNS name in the CN yields nothing. SAN
        // DNS entries are ignored and only SAN IP entries are returned.
        if (Canonica(cert.GetNameInfo(X509NameType.SimpleName, false)) is { } cn)
            yield return cn;
        foreach (var san in cert.Extensions.OfType<X509SubjectAlternativeNameExtension>())
        foreach (var ip in san.EnumerateIPAddresses())
            yield return ip.ToString();
    }

    /// <summary>
    /// Normalises an address so that textual variants compare equal as ordinal strings. Returns
    /// null for null or non-IP text.
    /// </summary>
    private static string? Canonica(string? texto) =>
        IPAddress.TryParse(texto?.Trim(), out var ip) ? ip.ToString() : null;

    private static bool LoEligioElSitio(TargetBinding b) =>
        b.Site?.Ubicacion?.ContainsKey(ClaveDelGateway) is true;

    /// <summary>
    /// Dónde se edita la conexión, según quién la resuelve.
    /// </summary>
    private static string DondeSeEdita(CheckPointConexion conn) =>
        string.IsNullOrEmpty(conn.Contexto) ? "Estaciones → Sitios" : "Plataformas en la nube → Sitios";

    /// <summary>Desde dónde se resuelve el host, para el mensaje.</summary>
    private static string DesdeDonde(CheckPointConexion conn) =>
        string.IsNullOrEmpty(conn.Contexto) ? "el Satellite" : "Orbit";

    /// <summary>
    /// Las IPs del host al que se probará el TLS: la literal, sin red; si vino un nombre, la
    /// resolución. Vacío si no se pudo resolver.
    /// </summary>
    private static async Task<IReadOnlySet<string>> IpsDelHostAsync(string host, CancellationToken ct)
    {
        // A literal IP is returned as is, without a DNS lookup.
        if (IPAddress.TryParse(host, out var literal))
            return new HashSet<string>(StringComparer.Ordinal) { literal.ToString() };
        try
        {
            var ips = await System.Net.Dns.GetHostAddressesAsync(host, ct);
            return new HashSet<string>(ips.Select(a => a.ToString()), StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <inheritdoc />
    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        // Recorded before anything changes, so RollbackAsync can tell whether this site got as far
        // as publishing.
        _cambios.Empezar(b);
        var current = await _client.HuellaServidaAsync(b.Hostname, b.Port, ct);
        // Only the previous fingerprint is kept, not the key. Current may be null
        // if nothing could be read.
        return new InstallBackup($"checkpoint:{b.SiteName}", current);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Orden: primero la hoja al gateway, después <c>publish</c> y por último la instalación de la
    /// política. Si algo falla antes de publicar, los cambios de la sesión se descartan; la sesión
    /// se cierra siempre.
    ///
    /// El PFX es temporal, con una contraseña nueva, y viaja en la llamada a la Management API.
    /// </remarks>
    public async Task InstallAsync(
        TargetBinding b,
        CertificateMaterial material,
        IReadOnlySet<string> sitiosAdoptados,
        CancellationToken ct
    )
    {
        var conn = await ConnAsync(b, ct);
        // Checked before the key is read or a session is opened, so a missing portal choice fails
        // with nothing changed.
        if (string.IsNullOrWhiteSpace(conn.CertificateUse))
            throw new TargetOperationFailedException(
                "checkpoint-use-missing",
                "El sitio no dice por qué portal del gateway escribir el certificado (Mobile Access / "
                    + $"Platform Portal o UserCheck). Elegilo en el sitio ({DondeSeEdita(conn)}) y "
                    + "reintentá. No se tocó nada."
            );
        var privateKeyPem = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        // A fresh password for each PFX. Both are passed together to EscribirCertificadoAsync.
        var password = CheckPointPkcs12.NuevaContrasena();
        var pfx = CheckPointPkcs12.Armar(material.CertificatePem, privateKeyPem, material.ChainPem, password);
        // La huella que sirve hoy: si ya es la del certificado nuevo, no hay nada que hacer.
        var servidaHoy = await _client.HuellaServidaAsync(b.Hostname, b.Port, ct);
        using (var nuevo = X509Certificate2.CreateFromPem(material.CertificatePem))
        {
            // Compared case-insensitively because both sides are hex SHA-256 of the DER, and the
            // served fingerprint may not use the same letter case as Convert.ToHexString. If they
            // match, the method returns before any session is opened, so nothing is written,
            // published or installed.
            if (string.Equals(servidaHoy, Convert.ToHexString(SHA256.HashData(nuevo.RawData)), StringComparison.OrdinalIgnoreCase))
                return;
        }
        // From here on, the finally block must run: it discards the session when not published and
        // always closes it.
        var sesion = await _client.AbrirAsync(conn, ct);
        var publicado = false;
        try
        {
            var (gateway, elSitio, gateways) = await ResolverGatewayAsync(conn, sesion, b, ct);
            // The resolved gateway name is carried in conn for every later call, so portal, write,
            // publish and install all target the same gateway.
            conn = conn with
            {
                GatewayName = gateway.Name,
                PolicyPackage = await ResolverPaqueteAsync(conn, sesion, gateway.Name, b, ct),
            };
            // The cluster flag must come from the resolved gateway before the portal and write
            // calls that receive this session.
            sesion = sesion with { EsCluster = gateway.EsCluster };
            // ANTES de escribir nada: un gateway que no levanta ninguna hoja no serviría el
            // certificado.
            var portales = await _client.PortalesDelGatewayAsync(conn, sesion, ct);
            // Checked before writing, because a certificate on a gateway with no portal blade
            // would never be served.
            if (portales == PortalDelGateway.Ninguno)
                throw new TargetOperationFailedException(
                    "checkpoint-no-active-portal",
                    $"El gateway '{gateway.Name}' no tiene ninguna hoja que levante un portal (Mobile Access, "
                        + "el portal cautivo de Identity Awareness, UserCheck): el certificado no lo serviría "
                        + "nadie, porque el 443 lo atiende el portal de Gaia. Activá Mobile Access, el portal "
                        + "cautivo o UserCheck en el gateway, instalá la política y reintentá. No se tocó "
                        + "nada."
                );
            // Un gateway que no se reconoce por la IP del host se comprueba por su certificado.
            if (elSitio)
                await ProbarQueEsElDelDominioAsync(conn, sesion, gateway, gateways, servidaHoy, b, ct);
            await _client.EscribirCertificadoAsync(conn, sesion, pfx, password, ct);
            // Going through _cambios marks the site as changed, which RollbackAsync relies on to
            // decide between "nothing changed" and "published".
            await _cambios.CambiarAsync(b, () => _client.PublicarAsync(conn, sesion, ct));
            // Set right after publish. If policy install fails after this point, the published
            // changes are not discarded.
            publicado = true;
            await _client.InstalarPoliticaAsync(conn, sesion, ct);
        }
        finally
        {
            // Best effort y sin ocultar el error original: si la API de gestión era el problema,
            // el descarte y el cierre también fallan, y el error útil es el primero.
            if (!publicado)
                await IgnorandoFallosAsync(() => _client.DescartarAsync(conn, sesion, ct));
            // Closing always happens, even after a successful publish. Failures here are swallowed
            // so they do not mask the original exception.
            await IgnorandoFallosAsync(() => _client.CerrarAsync(conn, sesion, ct));
        }
    }

    /// <summary>
    /// Para limpiar: un fallo al descartar o cerrar no tapa el error de fondo.
    /// </summary>
    private static async Task IgnorandoFallosAsync(Func<Task> accion)
    {
        try
        {
            // Cancellation is rethrown; every other exception is swallowed.
            await accion();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    /// <inheritdoc />
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _client.HuellaServidaAsync(b.Hostname, b.Port, ct);
        if (served is null)
            return new VerifyResult(false, null, "tls-endpoint-no-certificate", null);
        // Matches the expected fingerprint: the certificate is in place and served, so no
        // management call is made.
        if (string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase))
            return new VerifyResult(true, served, null, null);
        // El portal sirve otra hoja: si la gestión ya tiene la esperada, lo que falta es instalar la
        // política, o el gateway no es el que atiende el host.
        var (laTiene, motivo) = await GestionYaTieneAsync(b, expected, ct);
        // Management already holds the expected leaf but the portal serves another. The reason is
        // either that the policy is missing or that the gateway is not proven.
        if (laTiene)
            return new VerifyResult(false, served, motivo ?? "checkpoint-policy-not-installed", null);
        // Management does not hold it either, or could not be read. The result reports the
        // fingerprint actually served.
        return new VerifyResult(false, served, TlsProbeTokens.HuellaDistintaCon(served), null);
    }

    /// <summary>
    /// Si el certificado de gestión del gateway ya es el esperado, y, cuando no se puede dar por
    /// bueno que el gateway atiende el host, el motivo.
    /// </summary>
    private async Task<(bool LaTiene, string? Motivo)> GestionYaTieneAsync(
        TargetBinding b,
        ExpectedCertificate expected,
        CancellationToken ct)
    {
        try
        {
            var conn = await ConnAsync(b, ct);
            var sesion = await _client.AbrirAsync(conn, ct);
            try
            {
                var huella = HuellaDe(await _client.LeerCertificadoDeGestionAsync(conn, sesion, ct));
                // A management certificate that cannot be read or parsed counts the same as a
                // different one.
                if (huella is null || !string.Equals(huella, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase))
                    return (false, null);
                var gateways = await _client.ListarGatewaysAsync(conn, sesion, ct);
                var gateway = gateways.FirstOrDefault(g =>
                    string.Equals(g.Name, conn.GatewayName, StringComparison.Ordinal));
                // No gateway is named on the connection, or the name is not found. The leaf is
                // counted as present, with no doubt reported.
                if (gateway is null)
                    return (true, null);
                if (DelTunelDeSmart1Cloud(conn, gateway.Ipv4))
                    return (true, "smart1cloud-gateway-not-proven");
                if (gateway.Ipv4 is { Length: > 0 } ip)
                {
                    var ips = await IpsDelHostAsync(b.Hostname, ct);
                    // Same rule as in installation: only a resolved host that excludes the
                    // gateway's IP casts doubt.
                    if (ips.Count > 0 && !ips.Contains(ip))
                        return (true, "checkpoint-gateway-not-proven");
                }
                return (true, null);
            }
            finally
            {
                await IgnorandoFallosAsync(() => _client.CerrarAsync(conn, sesion, ct));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure to reach management is reported as "does not have it", so VerifyAsync
            // falls back to the fingerprint-mismatch token.
            return (false, null);
        }
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the DER, or null for blank or unparsable PEM. This is
    /// the same format as the fingerprint computed in InstallAsync.
    /// </summary>
    private static string? HuellaDe(string? pem)
    {
        if (string.IsNullOrWhiteSpace(pem))
            return null;
        try
        {
            // La huella del certificado crudo, no la del PEM textual: el certificado que guarda la
            // API y el que sirve TLS son el mismo DER.
            using var cert = X509Certificate2.CreateFromPem(pem);
            return Convert.ToHexString(SHA256.HashData(cert.RawData));
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // PEM que no se cargó como certificado: la huella no se puede derivar.
            return null;
        }
    }

    /// <inheritdoc />
    public Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // No se llegó a publicar: el destino sigue como estaba.
        if (_cambios.NoLlegoACambiar(b))
            throw new ElDestinoNoCambioException(
                $"La instalación en el gateway de '{b.Hostname}' falló antes de publicar: el servidor "
                + "de gestión sigue como estaba.");
        // El certificado ya está publicado y no hay nada que restaurar: la API devuelve el
        // certificado del portal pero nunca su llave privada, así que «restaurar lo anterior» no es
        // una operación que exista. La corrección es escribir y publicar otra vez.
        throw new TargetOperationFailedException(
            "checkpoint-no-automatic-rollback",
            $"El certificado quedó instalado en el gateway de '{b.Hostname}' y este destino no tiene "
                + $"rollback automático: el API de gestión devuelve el certificado del portal pero "
                + $"nunca su llave privada. La huella que servía antes era "
                + $"{backup.PreviousThumbprint ?? "(desconocida)"}.");
    }

    /// <summary>
    /// «Probar conexión» rehace la primera mitad del despliegue: el registro de conexión, un login
    /// contra el Management Server y un cierre de sesión.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(
        ConnectionTestTarget target,
        CancellationToken ct)
    {
        CheckPointConexion conn;
        CheckPointSesion sesion;
        try
        {
            // A vault read failure is reported as a missing record, separate from login failures.
            conn = await ConnAsync(target.SiteName, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "no-connection-record", null, null, null)
            {
                Causa = ex,
            };
        }
        try
        {
            sesion = await _client.AbrirAsync(conn, ct);
            // Closing errors are ignored: a successful login is what the test measures.
            await IgnorandoFallosAsync(() => _client.CerrarAsync(conn, sesion, ct));
            // El pin de la huella del Management Server llega en el registro de la misma conexión.
            var pinAnclado = ControlPlane.Core.Security.ManagementTlsPinning.TokenDeConexionOk(
                "checkpoint:" + conn.ManagementHost,
                conn.ManagementCertThumbprint);
            // The token carries the management host and the pinned thumbprint from the same
            // connection record that was used to log in.
            return new ConnectionTestResult(true, pinAnclado, null, null, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // La causa se le da completa al agente; a la consola le sale el token de la falla.
            return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(ex), null, null, null)
            {
                Causa = ex,
            };
        }
    }
}
