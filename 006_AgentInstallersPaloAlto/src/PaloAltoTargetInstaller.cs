using System.Collections.Concurrent;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Net.Http;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.PaloAlto;

public sealed class PaloAltoTargetInstaller : ITargetInstaller, IConnectionTester, IPresupuestoDelDespliegue
{
    private IPanOsClient _client;
    private IPluginVault _vault;
    private readonly Func<TimeSpan, CancellationToken, Task> _dormir;
    private readonly TimeProvider _reloj;
    // La huella del certificado que instaló cada sitio en esta corrida: si la gestión reinicia con la hoja nueva,
    // la conexión puede pasar a esperarla.
    private readonly ConcurrentDictionary<string, string> _instaladas = new(StringComparer.Ordinal);

    public PaloAltoTargetInstaller(
        IPanOsClient client,
        IPluginVault vault,
        Func<TimeSpan, CancellationToken, Task>? dormir = null,
        TimeProvider? reloj = null)
    {
        _client = client;
        _vault = vault;
        // Sleeping and the clock are injectable, so waits can run without real delays. By default
        // they use Task.Delay and the system clock.
        _dormir = dormir ?? Task.Delay;
        _reloj = reloj ?? TimeProvider.System;
    }

    /// <summary>Tope global por despliegue.</summary>
    public TimeSpan PresupuestoDelDespliegue => Presupuesto;

    public string TargetType => "PaloAlto";

    /// <summary>Tope global por despliegue, del que sale lo que puede esperar el commit.</summary>
    public static readonly TimeSpan Presupuesto = TimeSpan.FromSeconds(180);

    /// <summary>Lo que se deja al final para VERIFICAR y escribir la respuesta, decidido una vez aquí y no repetido en cada operación.</summary>
    public static readonly TimeSpan LugarParaVerificar = TimeSpan.FromSeconds(20);

    /// <summary>Cada cuánto se pregunta por el trabajo de commit. No es un reintento: el servidor se limita a saber que no terminó todavía.</summary>
    private static readonly TimeSpan EntreSondeos = TimeSpan.FromSeconds(2);

    /// <summary>Lo que el commit puede gastar: el tope global menos lo que se pide, y el margen para verificar y escribir la respuesta.</summary>
    public static readonly TimeSpan TechoDelCommit = Presupuesto - PanOsClient.PlazoDelPedido - LugarParaVerificar;

    /// <summary>
    /// Cuánto se espera, como mucho, a que vuelva la gestión de un destino cuya respuesta se cortó mientras se
    /// restaura el certificado anterior.
    /// </summary>
    public static readonly TimeSpan TechoDeLaGestionCaida = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Limit on the time spent in restart pauses, counted by Intentos, after which a dropped
    /// connection is no longer retried, whatever Techo allows.
    /// </summary>
    private static readonly TimeSpan EsperaMaximaDeLaGestion = TimeSpan.FromSeconds(15);

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        // Forget any thumbprint a previous run stored for this site, so a later rollback never
        // repins the connection to a leaf from another run.
        _instaladas.TryRemove(b.SiteName, out _);
        var conn = await ConnAsync(b.SiteName, ct);
        var (perfil, nuevo) = await ResolverPerfilAsync(conn, b, ct);
        var anterior = nuevo ? null : await _client.GetProfileCertificateNameAsync(conn, perfil.Nombre, perfil.Ubicacion, ct);
        var servingNow = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        var sufijo = perfil.Ubicacion == PanOsUbicacion.Shared ? ":" + MarcaDeShared : string.Empty;
        // Reference format is "paloalto:<profile>:<previous cert>[:shared]". For a profile still
        // to be created the previous name is null, so the third part is empty and RollbackAsync
        // does nothing with it.
        var reference = "paloalto:" + perfil.Nombre + ":" + anterior + sufijo;
        return new InstallBackup(reference, servingNow, SinCertificadoAnterior: anterior is null);
    }

    /// <summary>Marca dentro de la referencia de copia que dice que el perfil se tomó de la configuración compartida.</summary>
    private const string MarcaDeShared = "shared";

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPem = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        // The parsed certificate is used only to hash its DER bytes, and it is disposed when the
        // method ends.
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem);
        var thumb = Convert.ToHexString(SHA256.HashData(cert.RawData));
        var certName = NombreDeCertificado(b, thumb);
        var (perfil, hayQueCrearlo) = await ResolverPerfilAsync(conn, b, ct);

        // The chain CAs are imported before the leaf, each under a name taken from its own hash,
        // so importing the same CA again reuses the same name.
        foreach (var caPem in PemDeCertificados.Partir(material.ChainPem))
        {
            using var ca = X509Certificate2.CreateFromPem(caPem);
            var nombreCa = NombreDeCa(Convert.ToHexString(SHA256.HashData(ca.RawData)));
            await _client.ImportCaCertificateAsync(conn, nombreCa, caPem, perfil.Ubicacion, ct);
        }

        // The leaf is imported into the same location as the profile it will be bound to.
        await _client.ImportCertificateAsync(conn, certName, material.CertificatePem, keyPem, perfil.Ubicacion, ct);
        // The profile is either created pointing at the new certificate or repointed to it.
        // Neither change takes effect until the commit.
        if (hayQueCrearlo)
        {
            await _client.CrearPerfilAsync(conn, perfil.Nombre, certName, perfil.Ubicacion, ct);
        }
        else
        {
            await _client.SetProfileCertificateAsync(conn, perfil.Nombre, certName, perfil.Ubicacion, ct);
        }

        // Stored before the commit, because the commit may restart the management web server, and
        // the wait must already know the new leaf to repin the connection.
        _instaladas[b.SiteName] = thumb;
        await CommitarYEsperarAsync(conn, thumb, ct);
    }

    /// <summary>
    /// Las dos partes del nombre derivado son:
    /// <list type="bullet">
    /// <item><description>el <b>sitio</b> (<c>siteName</c>): identifica qué firewall sirve esos servicios;</description></item>
    /// <item><description>el comienzo de la <b>huella</b> del certificado (<c>thumbprint</c>, SHA-256): identifica la
    /// hoja concreta, así que dos certificados distintos para el mismo sitio no colisionan en el aparato.</description></item>
    /// </list>
    /// </summary>
    private static string NombreDeCertificado(TargetBinding b, string thumbprint) => $"{b.SiteName}-{thumbprint[..12]}";

    /// <summary>Nombre de un certificado de CA bajo el mismo criterio: identifica la hoja activa, no su nombre.</summary>
    public static string NombreDeCa(string thumbprint) => "orbit-ca-" + thumbprint[..12].ToLowerInvariant();

    /// <summary>
    /// El perfil que se asigna al servicio. Tiene que ser uno solo: la herramienta no le enseña a Orbit a decidir entre
    /// varios "de la interfaz", y se equivocaría — o peor, partiría las aplicaciones entre dos certificados. Un perfil
    /// del aparato no se renombra y no es de Orbit: se reutiliza. Si tiene varios, se le pide a la herramienta el
    /// perfil que hay que usar en vez de adivinar.
    /// </summary>
    private async Task<(PanOsPerfil Perfil, bool Nuevo)> ResolverPerfilAsync(PaloAltoConnection conn, TargetBinding b, CancellationToken ct)
    {
        var perfiles = await _client.ListarPerfilesAsync(conn, ct);
        if (!string.IsNullOrEmpty(conn.SslTlsProfile))
        {
            var candidatos = perfiles.Where(p => string.Equals(p.Nombre, conn.SslTlsProfile, StringComparison.Ordinal)).ToList();
            // El de destino gana sobre el compartido sólo cuando su nombre coincide de verdad. Si no hay ninguno, se crea
            // (un vsys): no se le asume a la conexión otra dimensión que la que ella escribió.
            var encontrado = candidatos.FirstOrDefault(p => p.Ubicacion == PanOsUbicacion.Vsys) ?? candidatos.FirstOrDefault();
            // When a vsys profile and a shared profile share the configured name, the vsys one
            // wins. With no match, a vsys profile of that name is created.
            return encontrado is null
                ? (new PanOsPerfil(conn.SslTlsProfile, PanOsUbicacion.Vsys), Nuevo: true)
                : (encontrado, Nuevo: false);
        }

        // A single profile is reused as is, whichever location it has.
        if (perfiles.Count == 1)
        {
            return (perfiles[0], Nuevo: false);
        }

        if (perfiles.Count == 0)
        {
            return (new PanOsPerfil(NombreDePerfil(b.SiteName), PanOsUbicacion.Vsys), Nuevo: true);
        }

        // Shared profiles are tagged in the message so the operator can tell apart two profiles
        // with the same name.
        var nombres = string.Join(", ", perfiles.Select(p => p.Ubicacion == PanOsUbicacion.Shared ? p.Nombre + " (shared)" : p.Nombre));
        throw new TargetOperationFailedException(
            "panos-multiple-service-profiles",
            $"Este firewall tiene {perfiles.Count} perfiles SSL/TLS Service ({nombres}) y el " +
            $"{"destino"} no dice a cuál va el certificado. Orbit no elige: cada perfil está asignado a un servicio " +
            "distinto. Escribí el perfil en el destino y reintentá. No se importó nada.");
    }

    public static string NombreDePerfil(string sitio)
    {
        // Every non-alphanumeric character becomes '-', and leading or trailing dashes are
        // trimmed. For example "mi sitio.1" gives "orbit-mi-sitio-1".
        var normalizado = new string(sitio.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        // A name made only of symbols would otherwise leave "orbit-" with nothing after it.
        if (normalizado.Length == 0) normalizado = "sitio";
        var nombre = "orbit-" + normalizado;
        // Names longer than 31 characters are cut to 31, so two long site names that share a
        // prefix produce the same profile name.
        return nombre.Length <= 31 ? nombre : nombre[..31];
    }

    private async Task CommitarYEsperarAsync(PaloAltoConnection conn, string huellaNueva, CancellationToken ct)
    {
        var jobId = await _client.CommitAsync(conn, ct);
        // A null job id means there is no commit job to wait for, so the install counts as done.
        if (jobId is null) return;

        var espera = new EsperaDeLaGestion(TechoDelCommit, conn, huellaNueva);
        var inicio = _reloj.GetTimestamp();

        while (true)
        {
            // A job-status request that fails with a rejected pin or a dropped connection goes
            // through the restart wait, which shares its budget with the polling.
            var job = await AunqueLaGestionReinicieAsync(
                c => _client.EstadoDelJobAsync(c, jobId, ct),
                espera,
                ex => new TargetOperationFailedException(
                    "panos-management-restarted",
                    $"La gestión del firewall '{conn.Host}' rechazó o cortó la conexión mientras se aplicaba el commit {jobId} y " +
                    $"no volvió en {TechoDelCommit.TotalSeconds:0} s. Si el perfil es el de la interfaz de gestión, ese commit " +
                    "reinicia el servidor web de PAN-OS. El certificado quedó importado y enlazado al perfil, y Orbit no sabe si el commit terminó: mirá el trabajo " + jobId + " en el firewall (Tasks) antes de reintentar.",
                    ex),
                ct);

            var transcurrido = _reloj.GetElapsedTime(inicio);
            if (transcurrido > espera.Gastado) espera.Gastado = transcurrido;

            // Success is checked before Termino, so a finished job only throws when its result was
            // not success.
            if (job.SalioBien) return;
            if (job.Termino)
            {
                throw new TargetOperationFailedException(
                    TargetFailureTokens.CommitDePanOsFallo,
                    $"El firewall aceptó el certificado pero el commit {jobId} terminó en " +
                    $"'{job.Resultado ?? job.Estado}': el cambio no quedó aplicado y el aparato sigue sirviendo " +
                    "el certificado anterior. Mirá el detalle del trabajo en el firewall.");
            }

            // Stop before a sleep that would overrun the ceiling. With 2 s polls and Gastado at
            // Techo minus 1 s, the next poll is skipped and the timeout is thrown.
            if (espera.Gastado + EntreSondeos > espera.Techo)
            {
                throw new TargetOperationFailedException(
                    TargetFailureTokens.CommitDePanOsNoTermino,
                    $"El commit {jobId} de este firewall no terminó en {TechoDelCommit.TotalSeconds:0} s. El " +
                    "certificado quedó importado y enlazado al perfil; el cambio puede aplicarse solo cuando el trabajo termine. Revisá el trabajo en el firewall (Tasks) antes de reintentar.");
            }

            await _dormir(EntreSondeos, ct);
            espera.Gastado += EntreSondeos;
        }
    }

    /// <summary>
    /// La espera de un sitio cuya gestión puede reiniciar mientras se le aplica un cambio: su techo, lo ya gastado,
    /// los intentos y la conexión con la que se le pregunta.
    /// </summary>
    private sealed class EsperaDeLaGestion
    {
        public EsperaDeLaGestion(TimeSpan techo, PaloAltoConnection conn, string? huellaNueva)
        {
            _huellaNueva = huellaNueva;
            Techo = techo;
            Conn = conn;
        }
        public TimeSpan Techo { get; }
        public TimeSpan Gastado { get; set; }
        public int Intentos { get; set; }
        public PaloAltoConnection Conn { get; private set; }

        /// <summary>
        /// ¿Se le puede pasar la conexión a la hoja nueva? Sólo tiene sentido si se conoce la huella de la hoja nueva
        /// y la hoja que la conexión espera es OTRA: sin ninguna de las dos cosas no hay nada a qué cambiarle la
        /// conexión y la espera sigue como en el resto del despliegue.
        /// </summary>
        public bool PuedePasarALaHojaNueva =>
            _huellaNueva is { } nueva && Conn.ManagementCertThumbprint is { Length: > 0 } hoja &&
            !string.Equals(hoja, nueva, StringComparison.OrdinalIgnoreCase);

        public void PasarALaHojaNueva()
        {
            Conn = Conn with { ManagementCertThumbprint = _huellaNueva };
        }

        private readonly string? _huellaNueva;
    }

    /// <summary>
    /// Corre un pedido contra esta gestión y, si rechaza o corta la respuesta por un reinicio del servidor web,
    /// espera a que vuelva y lo repite.
    /// </summary>
    /// <returns>
    /// El valor del pedido. Si la gestión no vuelve dentro de la ventana, lanza la falla que arma <paramref name="sinVolver"/>.
    /// </returns>
    private async Task<T> AunqueLaGestionReinicieAsync<T>(
        Func<PaloAltoConnection, Task<T>> pedido,
        EsperaDeLaGestion espera,
        Func<Exception, TargetOperationFailedException> sinVolver,
        CancellationToken ct)
    {
        while (true)
        {
            Exception ultimo;
            try
            {
                return await pedido(espera.Conn);
            }
            catch (Exception ex) when (
                espera.Gastado < espera.Techo
                && (ElHandshakeRechazoLaHuella(ex) || LaGestionCortoLaConexion(ex)))
            {
                ultimo = ex;
            }

            // La primera vuelta se nota: hasta acá el aparato recibió el pedido y se la pasó pensando en responder.
            System.Console.Out.WriteLine(espera.Intentos == 0
                ? "El aparato reinició su servidor web (la consola que se abrió para ver su certificado no vuelve sola mientras reinicia)."
                : "Sigue reiniciando.");

            // Pausar salvo que ya se haya esperado lo suficiente, o que no quede tiempo para una espera entera (los
            // segundos de margen final son para verificar y escribir la respuesta): en ambos casos el siguiente paso es
            // irse con la falla explícita y no sacudirse contra un aparato caído.
            if (espera.Intentos * PanOsClient.PausaTrasReinicio >= EsperaMaximaDeLaGestion
                || espera.Gastado + PanOsClient.PausaTrasReinicio > espera.Techo)
            {
                throw sinVolver(ultimo);
            }

            await _dormir(PanOsClient.PausaTrasReinicio, ct);
            espera.Gastado += PanOsClient.PausaTrasReinicio;
            espera.Intentos++;

            // La gestión pudo haber vuelto sirviendo ya la hoja nueva que se le instaló: desde la primera vuelta se
            // le pregunta esperando esa hoja.
            if (espera.Intentos == 1 && espera.PuedePasarALaHojaNueva)
            {
                espera.PasarALaHojaNueva();
            }
        }
    }

    private Task AunqueLaGestionReinicieAsync(
        Func<PaloAltoConnection, Task> pedido,
        EsperaDeLaGestion espera,
        Func<Exception, TargetOperationFailedException> sinVolver,
        CancellationToken ct) =>
        AunqueLaGestionReinicieAsync<bool>(async c =>
        {
            // Adapts a request with no result to the generic retry loop. The true it returns is
            // discarded.
            await pedido(c);
            return true;
        }, espera, sinVolver, ct);

    /// <summary>
    /// El saludo TLS rechazó la huella de la gestión: en algún punto de la cadena de excepciones hay una
    /// <see cref="AuthenticationException"/>.
    /// </summary>
    private static bool ElHandshakeRechazoLaHuella(Exception ex)
    {
        // Walks the whole InnerException chain, because HttpClient wraps the TLS failure.
        for (var actual = ex; actual is not null; actual = actual.InnerException)
        {
            if (actual is AuthenticationException) return true;
        }
        return false;
    }

    /// <summary>
    /// La gestión cortó la conexión: la respuesta terminó antes de tiempo, o el socket fue abortado, reiniciado o
    /// rechazado.
    /// </summary>
    private static bool LaGestionCortoLaConexion(Exception ex)
    {
        // ResponseEnded is matched only on the outer exception. The socket errors are searched
        // through the whole inner chain.
        if (ex is HttpRequestException { HttpRequestError: HttpRequestError.ResponseEnded }) return true;
        for (var actual = ex; actual is not null; actual = actual.InnerException)
        {
            if (actual is System.Net.Sockets.SocketException { SocketErrorCode:
                    System.Net.Sockets.SocketError.ConnectionAborted or
                    System.Net.Sockets.SocketError.ConnectionReset or
                    System.Net.Sockets.SocketError.ConnectionRefused }) return true;
        }
        return false;
    }

    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // A served thumbprint that matches, ignoring case, is enough. The profile is read only to
        // explain a mismatch.
        if (served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase))
        {
            return new VerifyResult(true, served);
        }

        var conn = await ConnAsync(b.SiteName, ct);
        var (perfil, _) = await ResolverPerfilAsync(conn, b, ct);
        var nombre = await _client.GetProfileCertificateNameAsync(conn, perfil.Nombre, perfil.Ubicacion, ct);
        var detalle = "served=" + served + " expected=" + expected.Sha256Thumbprint;
        // The profile already names the expected certificate but something else is served, so this
        // reports a separate code instead of the raw thumbprints.
        return (nombre is not null && string.Equals(nombre, NombreDeCertificado(b, expected.Sha256Thumbprint), StringComparison.Ordinal))
            ? new VerifyResult(false, served, "panos-profile-not-assigned")
            : new VerifyResult(false, served, detalle);
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // Parses the reference built in BackupAsync. With fewer than three parts, or an empty
        // profile or certificate name, there is nothing to restore and the method returns.
        var parts = backup.BackupReference.Split(':');
        if (parts.Length < 3 || string.IsNullOrEmpty(parts[1]) || string.IsNullOrEmpty(parts[2])) return;
        // Without the shared marker the profile is assumed to be in vsys.
        var ubicacion = parts.Length > 3 && parts[3] == MarcaDeShared ? PanOsUbicacion.Shared : PanOsUbicacion.Vsys;

        var conn = await ConnAsync(b.SiteName, ct);
        // The wait is started with the leaf installed in this run, if any, because the install
        // commit may already have restarted management with that leaf.
        var espera = new EsperaDeLaGestion(TechoDeLaGestionCaida, conn,
            _instaladas.TryGetValue(b.SiteName, out var huellaNueva) ? huellaNueva : null);
        Func<Exception, TargetOperationFailedException> sinVolver = ex => new TargetOperationFailedException(
            "panos-management-restarted",
            $"La gestión del firewall '{conn.Host}' rechazó o cortó la conexión mientras se volvía a poner '{parts[2]}' " +
            $"en el perfil '{parts[1]}', y no volvió en {TechoDeLaGestionCaida.TotalSeconds:0} s. Si el perfil es el " +
            "de la interfaz de gestión, el commit de la instalación reinicia el servidor web de PAN-OS. Orbit no sabe qué certificado quedó en el perfil: miralo en el firewall, y el trabajo de commit en Tasks.",
            ex);
        await AunqueLaGestionReinicieAsync(
            c => _client.SetProfileCertificateAsync(c, parts[1], parts[2], ubicacion, ct),
            espera,
            sinVolver,
            ct);
        // La misma espera: si la gestión ya volvió con otra hoja, el commit se pide con esa conexión.
        await AunqueLaGestionReinicieAsync(c => _client.CommitAsync(c, ct), espera, sinVolver, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        PaloAltoConnection conn;
        // A missing or unreadable connection record is reported as a test result rather than
        // thrown. Cancellation still propagates.
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "no-connection-record") { Causa = ex }; }

        try
        {
            await _client.TestConnectionAsync(conn, ct);
            // A successful test returns a token tied to the host and the pinned management
            // thumbprint.
            return new ConnectionTestResult(true, ManagementTlsPinning.TokenDeConexionOk("paloalto:" + conn.Host, conn.ManagementCertThumbprint));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(ex)) { Causa = ex }; }
    }

    private async Task<PaloAltoConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        var json = await _vault.Lease.ReadAsync("paloalto-conn:" + siteName, ct);
        // A JSON null record throws here instead of returning a null connection.
        return JsonSerializer.Deserialize<PaloAltoConnection>(json, JsonOpts)
               ?? throw new InvalidOperationException("Conexión PaloAlto inválida en el vault.");
    }
}
