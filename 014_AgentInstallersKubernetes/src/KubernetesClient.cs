using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlPlane.Core;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Kubernetes;

/// <summary>
/// Besides the optional in-memory backup dictionary, instances keep no per-call state: every HTTP
/// client is created and disposed inside the call that uses it.
/// </summary>
public sealed class KubernetesClient : IKubernetesClient
{
    /// <summary>
    /// When set, it replaces the whole production handler, including the CA-pinned validation and
    /// the custom transport; it is invoked once for each HttpClient created.
    /// </summary>
    private readonly Func<KubernetesConnection, HttpMessageHandler>? _handlerFactory;

    // Respaldo en memoria (sólo lo usa el control plane), con la misma clave que el de archivo.
    private readonly ConcurrentDictionary<string, string>? _respaldoEnMemoria;
    /// <summary>
    /// Awaited before each HttpClient is built; a non-null result aborts the call with code
    /// eks-api-server-not-public and that text as the message.
    /// </summary>
    private readonly Func<KubernetesConnection, CancellationToken, Task<string?>>? _motivoDelApiServer;

    // Transporte propio hacia el API server; null ⇒ HttpClientHandler normal.
    private readonly Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? _conectar;
    // Con qué sonda se mira el certificado que se sirve.
    private readonly IServedEndpointObserver _sonda;

    /// <summary>
    /// Public constructor: file-backed backups (or none if the directory is null), no reachability
    /// check, no custom transport, and a TlsServedEndpointObserver as the probe.
    /// </summary>
    public KubernetesClient(
        string? backupDirectory = null,
        Func<KubernetesConnection, HttpMessageHandler>? handlerFactory = null)
        : this(backupDirectory, handlerFactory, respaldoEnMemoria: null, motivoDelApiServer: null, conectar: null, new TlsServedEndpointObserver())
    {
    }

    /// <summary>
    /// All construction ends here; a non-null in-memory dictionary is what switches every backup
    /// method from files to memory.
    /// </summary>
    private KubernetesClient(
        string? backupDirectory,
        Func<KubernetesConnection, HttpMessageHandler>? handlerFactory,
        ConcurrentDictionary<string, string>? respaldoEnMemoria,
        Func<KubernetesConnection, CancellationToken, Task<string?>>? motivoDelApiServer,
        Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? conectar,
        IServedEndpointObserver sonda)
    {
        // A relative directory is rejected, so sidecar paths never depend on the process's current
        // directory; null passes here and only throws once a file backup is first touched, through
        // DirectorioDelSidecar.
        if (backupDirectory is not null && !Path.IsPathFullyQualified(backupDirectory))
        {
            throw new ArgumentException($"El directorio de respaldos del Secret tiene que ser una ruta absoluta y es '{backupDirectory}'.", nameof(backupDirectory));
        }

        DirectorioDeRespaldos = backupDirectory;
        _handlerFactory = handlerFactory;
        _respaldoEnMemoria = respaldoEnMemoria;
        _motivoDelApiServer = motivoDelApiServer;
        _conectar = conectar;
        _sonda = sonda;
    }

    /// <summary>
    /// El del control plane. Respalda el Secret en memoria, no en disco: el respaldo dura lo que dura el proceso.
    /// </summary>
    /// <param name="motivoDelApiServer">Devuelve el motivo por el que no se puede llegar al API server, o <c>null</c> si sí.</param>
    public static KubernetesClient ParaElControlPlane(
        Func<KubernetesConnection, CancellationToken, Task<string?>> motivoDelApiServer,
        Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>> conectar,
        IServedEndpointObserver sonda,
        Func<KubernetesConnection, HttpMessageHandler>? handlerFactory = null)
        => new(backupDirectory: null, handlerFactory, new ConcurrentDictionary<string, string>(), motivoDelApiServer, conectar, sonda);

    /// <summary>
    /// Absolute path or null; with null and no in-memory store, every backup, restore or destroy
    /// throws before any Secret is changed.
    /// </summary>
    public string? DirectorioDeRespaldos { get; }

    public const string SinComprobar = "Xx"; // el código de un permiso que NO se pudo mirar, para que el mensaje lo diga
    private const int IntentosDeAsociar = 3; // 1 intento + 2 reintentos tras un 409

    /// <summary>
    /// Collection URL for Secrets: a trailing slash on ApiServerUrl is trimmed and the effective
    /// namespace is escaped, so namespace web gives …/api/v1/namespaces/web/secrets. Creation POSTs
    /// here.
    /// </summary>
    private static string CollectionUrl(KubernetesConnection conn)
        => $"{conn.ApiServerUrl.TrimEnd('/')}/api/v1/namespaces/{Uri.EscapeDataString(conn.NamespaceEfectivo)}/secrets";

    /// <summary>
    /// Single-Secret URL used by GET, PATCH and DELETE: the collection URL plus the escaped
    /// resolved Secret name.
    /// </summary>
    private static string ItemUrl(KubernetesConnection conn)
        => $"{CollectionUrl(conn)}/{Uri.EscapeDataString(conn.SecretResuelto)}";

    /// <summary>
    /// The caller owns the returned client and disposes it with using, which also disposes the
    /// handler it wraps. The bearer token is set as a default header, so every request on this
    /// client carries it.
    /// </summary>
    private async Task<HttpClient> CreateHttpClientAsync(KubernetesConnection conn, CancellationToken ct)
    {
        // Si hay un motivo por el que no se puede llegar al API server, se dice antes de abrir la conexión.
        if (_motivoDelApiServer is not null)
        {
            var pendiente = await _motivoDelApiServer(conn, ct);
            if (pendiente is not null)
            {
                // Thrown before any handler exists, so nothing is sent, not even a TLS handshake.
                throw new TargetOperationFailedException("eks-api-server-not-public", pendiente);
            }
        }

        // An injected factory wins; only without one is the production handler built, and that one
        // throws if the connection has no CA.
        return new HttpClient(_handlerFactory?.Invoke(conn) ?? HandlerDeProduccion(conn))
        {
            Timeout = TimeSpan.FromSeconds(100),
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", conn.Token) }
        };
    }

    private HttpMessageHandler HandlerDeProduccion(KubernetesConnection conn)
    {
        // Built before the transport branch, so a missing or unreadable CA fails the call the same
        // way on both paths.
        var validar = BuildTlsValidation(conn);

        // Sin transporte propio, el handler de siempre; con él, las conexiones se abren por ese transporte.
        if (_conectar is null)
        {
            // Plain path: only certificate validation is customised; other settings keep
            // HttpClientHandler defaults.
            return new HttpClientHandler { ServerCertificateCustomValidationCallback = validar };
        }

        // Custom-transport path: every connection is opened by _conectar, redirects are not
        // followed and no proxy is used. The SslOptions callback adapts the sockets signature to
        // the shared validator, passing a null request and wrapping a plain X509Certificate in an
        // X509Certificate2.
        var bypass = new SocketsHttpHandler
        {
            ConnectCallback = _conectar,
            AllowAutoRedirect = false,
            UseProxy = false,
            SslOptions =
            {
                RemoteCertificateValidationCallback = (_, certificado, cadena, errores)
                    => validar(null, certificado as X509Certificate2 ?? (certificado is null ? null! : new X509Certificate2(certificado)), cadena, errores),
            },
        };
        return bypass;
    }

    // Sin la CA del API server no se conecta: por esta conexión suben el bearer token y la llave
    // privada del certificado, y la cadena sólo se valida contra esa CA.
    private static Func<HttpRequestMessage?, X509Certificate2?, X509Chain?, SslPolicyErrors, bool> BuildTlsValidation(KubernetesConnection conn)
    {
        // Whitespace-only PEM counts as missing, and the exception comes before any connection is
        // opened.
        if (string.IsNullOrWhiteSpace(conn.CaCertPem))
        {
            throw new InvalidOperationException(
                $"El destino Kubernetes '{conn.ApiServerUrl}' no tiene declarado el certificado raíz de su API server. Sin él no se puede distinguir el cluster de alguien puesto en el medio, y por esta conexión suben el bearer token y la llave privada del certificado. Cargá el campo «Certificado raíz del API server»: sale del mismo Secret que el token, en `ca.crt`.");
        }

        // Parsed once per handler; the same CA object is then reused for every handshake made
        // through it.
        var ca = X509Certificate2.CreateFromPem(conn.CaCertPem);

        // The platform's SslPolicyErrors matter only for the host-name check; untrusted-root and
        // chain errors it reports are ignored, because a fresh chain is built against the declared
        // CA alone.
        bool Validar(HttpRequestMessage? _, X509Certificate2? serverCert, X509Chain? cadena, SslPolicyErrors errors)
        {
            // A handshake without a server certificate is rejected outright.
            if (serverCert is null)
            {
                return false;
            }

            // Un nombre que no coincide se rechaza; el resto lo decide la cadena contra la CA declarada.
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                return false;
            }

            using var chain = new X509Chain();
            // CustomRootTrust makes the declared CA the only anchor, so a certificate that chains
            // only to a system-trusted root fails.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            // No revocation lookup is made while building the chain.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            using var serverCopy = new X509Certificate2(serverCert.RawData); // copia independiente del certificado recibido
            // True only if a chain to the declared CA builds without errors; for example, an
            // expired or not-yet-valid server certificate makes it false.
            return chain.Build(serverCopy);
        }

        return Validar;
    }

    /// <summary>
    /// Returns null only for 404. Any other non-success status throws HttpRequestException, so
    /// callers can tell an absent Secret from a failed read.
    /// </summary>
    private static async Task<JsonNode?> GetSecretNodeAsync(HttpClient http, KubernetesConnection conn, CancellationToken ct)
    {
        var resp = await http.GetAsync(ItemUrl(conn), ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsStringAsync(ct);
        return JsonNode.Parse(body);
    }

    /// <summary>
    /// Takes data[key], base64-decodes it and reads the bytes as UTF-8; a missing Secret, a missing
    /// key or an empty value all give null. Example: the value "LS0t" decodes to the text "---".
    /// </summary>
    private static string? DecodeData(JsonNode? secret, string key)
    {
        var raw = secret?["data"]?[key]?.GetValue<string>();
        return string.IsNullOrEmpty(raw) ? null : Encoding.UTF8.GetString(Convert.FromBase64String(raw));
    }

    /// <summary>
    /// Full Secret manifest of type kubernetes.io/tls, with both PEMs base64-encoded under tls.crt
    /// and tls.key. In this file only the create path calls it, with resourceVersion null.
    /// </summary>
    private static string BuildSecretJson(KubernetesConnection conn, string certChainPem, string privateKeyPem, string? resourceVersion)
    {
        // resourceVersion present ⇒ updating (optimistic-concurrency guard); null ⇒ creating a new one.
        var metadata = new JsonObject { ["name"] = conn.SecretResuelto, ["namespace"] = conn.NamespaceEfectivo };
        if (resourceVersion is not null)
        {
            metadata["resourceVersion"] = resourceVersion;
        }

        var body = new JsonObject
        {
            ["apiVersion"] = "v1",
            ["kind"] = "Secret",
            ["metadata"] = metadata,
            ["type"] = "kubernetes.io/tls",
            ["data"] = new JsonObject
            {
                ["tls.crt"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(certChainPem)),
                ["tls.key"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(privateKeyPem)),
            }
        };

        return body.ToJsonString();
    }

    /// <summary>
    /// PEM text of tls.crt, or null when the Secret or the key is absent; the Secret's type is not
    /// checked on this path.
    /// </summary>
    public async Task<string?> GetSecretCertificatePemAsync(KubernetesConnection conn, CancellationToken ct)
    {
        using var http = await CreateHttpClientAsync(conn, ct);
        var secret = await GetSecretNodeAsync(http, conn, ct);
        return DecodeData(secret, "tls.crt");
    }

    /// <summary>
    /// Create-or-update: a GET first, then a POST of a new Secret if it is absent, otherwise a
    /// merge patch of only tls.crt and tls.key. Other data keys, labels and annotations of an
    /// existing Secret are left as they are.
    /// </summary>
    public async Task UpsertTlsSecretAsync(KubernetesConnection conn, string certChainPem, string privateKeyPem, CancellationToken ct)
    {
        using var http = await CreateHttpClientAsync(conn, ct);
        var existente = await GetSecretNodeAsync(http, conn, ct);

        // Absent Secret: create it. A Secret created by someone else between the GET and the POST
        // makes the POST fail, and that surfaces as HttpRequestException, not as a conflict code.
        if (existente is null)
        {
            var json = BuildSecretJson(conn, certChainPem, privateKeyPem, resourceVersion: null);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var create = await http.PostAsync(CollectionUrl(conn), content, ct);
            create.EnsureSuccessStatusCode();
            return;
        }

        // An existing Secret of another type, or with no type field, is never written to.
        if (existente["type"]?.GetValue<string>() != "kubernetes.io/tls")
        {
            throw new TargetOperationFailedException(
                "kubernetes-secret-not-tls",
                $"El Secret '{conn.Namespace}/{conn.SecretName}' ya existe y no es kubernetes.io/tls: no se le " +
                "escribe nada. Elegí otro nombre de Secret en el sitio (Estaciones → Sitios).");
        }

        // The resourceVersion from the GET is sent back in the patch, so the API server answers
        // 409 if the Secret changed after that read.
        var resourceVersion = existente["metadata"]?["resourceVersion"]?.GetValue<string>();
        var patchBody = new JsonObject
        {
            ["metadata"] = new JsonObject { ["resourceVersion"] = resourceVersion },
            ["data"] = new JsonObject
            {
                ["tls.crt"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(certChainPem)),
                ["tls.key"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(privateKeyPem)),
            }
        };

        using (var content = new StringContent(patchBody.ToJsonString(), Encoding.UTF8))
        {
            // With the merge-patch content type, the API server merges the data map instead of
            // replacing the object.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/merge-patch+json");
            using var req = new HttpRequestMessage(HttpMethod.Patch, ItemUrl(conn)) { Content = content };
            var resp = await http.SendAsync(req, ct);

            // No retry on conflict: the caller gets k8s-secret-conflict, and the Secret keeps what
            // the other writer put there.
            if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                throw new TargetOperationFailedException(
                    "k8s-secret-conflict",
                    $"El clúster rechazó actualizar el Secret '{conn.Namespace}/{conn.SecretName}': alguien más lo " +
                    "cambió mientras tanto. Lo más común es que cert-manager u otro operador también lo administre.");
            }

            // 401 and 403 map to code Sp, the same code PermisosDelDespliegue gives the patch
            // check, so this error matches the pre-check.
            if (resp.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized)
            {
                throw new TargetOperationFailedException(
                    TargetFailureTokens.PermisosDeKubernetesInsuficientesEn("Sp"),
                    $"La ServiceAccount no tiene permiso para actualizar (patch) el Secret " +
                    $"'{conn.Namespace}/{conn.SecretName}'.");
            }

            // Any other failure status throws HttpRequestException.
            resp.EnsureSuccessStatusCode();
        }
    }
    /// <summary>
    /// Snapshot taken before a deployment so RestoreSecretAsync can undo it. The base64 values are
    /// stored as they are, without decoding; a key the Secret lacks is stored as null, which
    /// RestoreSecretAsync later refuses to replay.
    /// </summary>
    public async Task BackupSecretAsync(KubernetesConnection conn, CancellationToken ct)
    {
        // The previous backup is destroyed first, so if the GET below fails, no older snapshot for
        // this target is left to be replayed later.
        DestruirRespaldo(conn);
        using var http = await CreateHttpClientAsync(conn, ct);
        var secret = await GetSecretNodeAsync(http, conn, ct);

        // Example: a missing Secret is stored as {"existed":false}; an existing one as existed
        // true plus its tls.crt and tls.key strings.
        var node = secret is null
            ? new JsonObject { ["existed"] = false }
            : new JsonObject
            {
                ["existed"] = true,
                ["tls.crt"] = secret["data"]?["tls.crt"]?.GetValue<string>(),
                ["tls.key"] = secret["data"]?["tls.key"]?.GetValue<string>(),
            };

        // Stored under the same hashed key that RestoreSecretAsync and DestruirRespaldo compute,
        // in memory or on disk depending on the instance.
        GuardarRespaldo(conn, node.ToJsonString());
    }

    /// <summary>
    /// Undoes the last BackupSecretAsync for this target. The backup is read and checked before any
    /// request, and destroyed only after the delete or re-upsert succeeds, so any failure leaves it
    /// in place for another attempt.
    /// </summary>
    public async Task RestoreSecretAsync(KubernetesConnection conn, CancellationToken ct)
    {
        var json = await LeerRespaldoAsync(conn, ct)
                   ?? throw new InvalidOperationException(
                       $"Rollback de Kubernetes IMPOSIBLE: no hay respaldo del Secret '{conn.Namespace}/{conn.SecretName}' " +
                       $"del cluster '{conn.ApiServerUrl}' (se esperaba {DondeVaElRespaldo(conn)}). No se mandó ninguna " +
                       "petición: el Secret sigue con el certificado NUEVO que este despliegue instaló y no se deshizo nada. Hay que restaurar el contenido anterior a mano.");

        var node = JsonNode.Parse(json);
        // Anything other than existed true, including a missing flag, is handled as a Secret that
        // did not exist, and the current Secret is deleted.
        if (node?["existed"]?.GetValue<bool>() != true)
        {
            // No existía antes: deshacerlo es borrarlo.
            await DeleteSecretAsync(conn, ct);
        }
        else
        {
            // Sin certificado y llave no se puede reescribir un kubernetes.io/tls: se avisa
            // sin mandar ninguna petición.
            var certAnterior = node?["tls.crt"]?.GetValue<string>();
            var keyAnterior = node?["tls.key"]?.GetValue<string>();

            if (certAnterior is null || keyAnterior is null)
            {
                var faltantes = certAnterior is null
                    ? keyAnterior is null ? "ni 'tls.crt' ni 'tls.key'" : "'tls.crt'"
                    : "'tls.key'";

                throw new InvalidOperationException(
                    $"Rollback de Kubernetes IMPOSIBLE: el respaldo del Secret '{conn.Namespace}/{conn.SecretName}' del " +
                    $"cluster '{conn.ApiServerUrl}' dice que el Secret existía, pero no guardó {faltantes} — un Secret previo " +
                    "sin llave privada (armado a mano, o que sólo publica la parte pública) produce exactamente este respaldo, y un archivo truncado también. No se mandó ninguna petición: el Secret sigue con el certificado NUEVO que este despliegue instaló y no se deshizo nada. Hay que restaurar el contenido anterior a mano.");
            }

            // The stored values are base64 from the Secret's data map; they are decoded back to
            // PEM text because UpsertTlsSecretAsync encodes again.
            var restoredCert = Encoding.UTF8.GetString(Convert.FromBase64String(certAnterior));
            var restoredKey = Encoding.UTF8.GetString(Convert.FromBase64String(keyAnterior));
            // Goes through the normal upsert: a Secret removed in the meantime is recreated, while
            // one whose type has changed from kubernetes.io/tls makes the restore throw and keeps
            // the backup.
            await UpsertTlsSecretAsync(conn, restoredCert, restoredKey, ct);
        }

        // Done: drop the backup, both so a later Rollback can't replay an old one and so
        // no key material lingers once we no longer need it.
        DestruirRespaldo(conn);
    }

    /// <summary>
    /// A 404 counts as success, so the undo still completes if the Secret is already gone.
    /// </summary>
    private async Task DeleteSecretAsync(KubernetesConnection conn, CancellationToken ct)
    {
        using var http = await CreateHttpClientAsync(conn, ct);
        var resp = await http.DeleteAsync(ItemUrl(conn), ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return;
        }

        // Refusal gets its own code; every other failure throws HttpRequestException from the next
        // line.
        if (resp.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized)
        {
            throw new TargetOperationFailedException(
                "k8s-rbac-cannot-delete-secret",
                $"La ServiceAccount no puede borrar el Secret '{conn.NamespaceEfectivo}/{conn.SecretName}' que creó esta " +
                "instalación, así que no se pudo deshacer. Hace falta 'delete' sobre 'secrets' en ese namespace.");
        }

        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// One GET checks reachability, TLS trust and the token together; any non-success status,
    /// including 404 for a missing namespace, throws.
    /// </summary>
    public async Task TestConnectionAsync(KubernetesConnection conn, CancellationToken ct)
    {
        using var http = await CreateHttpClientAsync(conn, ct);

        // GET the namespace doesn't depend on the secretName — keeps the test passing even if
        // the Secret doesn't exist yet but the connection works.
        var ns = $"{conn.ApiServerUrl.TrimEnd('/')}/api/v1/namespaces/{Uri.EscapeDataString(conn.NamespaceEfectivo)}";
        var resp = await http.GetAsync(ns, ct);
        resp.EnsureSuccessStatusCode();
    }

    // Antes de tocar nada en el clúster: cada permiso que el despliegue va a usar, preguntado con
    // SelfSubjectAccessReview, y los que faltan juntos en un solo error.
    public async Task ComprobarPermisosAsync(KubernetesConnection conn, PruebaDePermisos prueba, CancellationToken ct)
    {
        using var http = await CreateHttpClientAsync(conn, ct);

        // Checked in list order; the first entry is always the Ingress list permission.
        var pedidos = PermisosDelDespliegue(prueba);

        var faltan = new List<PermisoDeKubernetes>();
        var sinComprobar = false; // la API no contestó una de las preguntas; las siguientes ya no se hacen
        foreach (var permiso in pedidos)
        {
            // The reviews run one at a time, and the first unanswered one (null) stops the loop,
            // so later permissions are neither confirmed nor reported.
            var deja = await PuedeAsync(http, conn, permiso, ct);
            if (deja is null)
            {
                sinComprobar = true;
                break;
            }
            // Only an explicit false counts as missing.
            if (deja == false)
            {
                faltan.Add(permiso);
            }
        }

        // Returns normally unless at least one permission was explicitly denied, even when the
        // loop stopped early without a denial.
        if (faltan.Count == 0)
        {
            return;
        }

        // Example: patch denied, then the delete review goes unanswered: the codes are Sp followed
        // by SinComprobar, and the message adds that the rest could not be checked.
        var codigos = faltan.Select(p => p.Codigo).ToList();
        if (sinComprobar)
        {
            codigos.Add(SinComprobar);
        }
        throw new TargetOperationFailedException(
            TargetFailureTokens.FaltanPermisosDeKubernetesEn(codigos),
            "A la ServiceAccount le falta: " + string.Join(", ", faltan.Select(p => $"{p.Verbo} {p.Recurso}")) + (sinComprobar ? " (el resto no se pudo comprobar)." : "."));
    }

    // Los permisos del despliegue. Listar Ingresses va por todo el clúster si la prueba lo pide, y si
    // no por su namespace; sin namespace no se pide nada más.
    public static IReadOnlyList<PermisoDeKubernetes> PermisosDelDespliegue(PruebaDePermisos prueba)
    {
        // ListaEnElCluster true passes a null namespace, which makes the list check cluster-wide.
        // Example: namespace web, SecretoPorCrear true, HayQueAsociar false gives five checks:
        // list ingresses, then get, create, patch and delete secrets, all in web.
        var permisos = new List<PermisoDeKubernetes>
        {
            new("list", "networking.k8s.io", "ingresses", prueba.ListaEnElCluster ? null : prueba.Namespace, null, "Il"),
        };
        var ns = prueba.Namespace;
        // Without a namespace, only the Ingress list check is returned.
        if (ns is null)
        {
            return permisos;
        }

        // The group "" is the core API group that secrets belong to; get, patch and delete are
        // scoped by prueba.Secreto, while create never carries a name.
        permisos.Add(new("get", "", "secrets", ns, prueba.Secreto, "Sg"));
        if (prueba.SecretoPorCrear)
        {
            permisos.Add(new("create", "", "secrets", ns, null, "Sc")); // todavía no hay Secret, hay que crearlo
        }
        permisos.Add(new("patch", "", "secrets", ns, prueba.Secreto, "Sp"));
        permisos.Add(new("delete", "", "secrets", ns, prueba.Secreto, "Sd")); // Rollback

        // These match the GET and PUT that PatchIngressTlsAsync makes, and use the codes Ig and Iu
        // that it reports on 401 or 403.
        if (prueba.HayQueAsociar)
        {
            permisos.Add(new("get", "networking.k8s.io", "ingresses", ns, prueba.Ingress, "Ig"));
            permisos.Add(new("update", "networking.k8s.io", "ingresses", ns, prueba.Ingress, "Iu"));
        }

        return permisos;
    }

    // → false/true si la API lo contestó. null si no: el mensaje lo deja dicho, en vez de mentir con un permiso falso.
    private static async Task<bool?> PuedeAsync(HttpClient http, KubernetesConnection conn, PermisoDeKubernetes permiso, CancellationToken ct)
    {
        // Only fields with a value are sent: a null namespace asks about every namespace, and a
        // null name asks about any object of that resource.
        var attrs = new JsonObject { ["verb"] = permiso.Verbo, ["group"] = permiso.Grupo, ["resource"] = permiso.Recurso };
        if (permiso.Namespace is { } ns)
        {
            attrs["namespace"] = ns;
        }
        if (permiso.Nombre is { } nombre)
        {
            attrs["name"] = nombre;
        }

        var body = new JsonObject
        {
            ["apiVersion"] = "authorization.k8s.io/v1",
            ["kind"] = "SelfSubjectAccessReview",
            ["spec"] = new JsonObject { ["resourceAttributes"] = attrs },
        };

        using var peticion = new StringContent(body.ToJsonString(), Encoding.UTF8);
        peticion.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // Reviews go to the authorization API group, not the core API used for Secrets.
        var url = $"{conn.ApiServerUrl.TrimEnd('/')}/apis/authorization.k8s.io/v1/selfsubjectaccessreviews";

        using var resp = await http.PostAsync(url, peticion, ct);
        if (!resp.IsSuccessStatusCode)
        {
            return null; // "no pude mirar" no es "te falta".
        }

        // Sin un status.allowed booleano tampoco se sabe: cuenta como no comprobado.
        var respuesta = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
        // Example: {"status":{"allowed":true}} gives true; a missing status, or allowed sent as
        // the string "true", gives null.
        return respuesta?["status"]?["allowed"] is JsonValue dejado && dejado.TryGetValue<bool>(out var si) ? si : null;
    }
    /// <summary>
    /// One permission question: verb, API group, resource, optional namespace and name, plus the
    /// short code reported when it is missing.
    /// </summary>
    public sealed record PermisoDeKubernetes(string Verbo, string Grupo, string Recurso, string? Namespace, string? Nombre, string Codigo);

    /// <summary>
    /// Backup key: the uppercase hex SHA-256 (64 characters) of the raw Namespace and SecretName
    /// properties, used both as dictionary key and as file name. AmbitoDelRespaldo, when set, is
    /// put first, so equal targets in different scopes get different keys.
    /// </summary>
    private static string IdDelRespaldo(KubernetesConnection conn)
    {
        // Clave del respaldo: hash de URL + namespace + Secret, con el ámbito delante si lo hay.
        var material = Encoding.UTF8.GetBytes(conn.AmbitoDelRespaldo is { } ambito
            ? $"{ambito}|{conn.ApiServerUrl}|{conn.Namespace}|{conn.SecretName}"
            : $"{conn.ApiServerUrl}|{conn.Namespace}|{conn.SecretName}");
        return Convert.ToHexString(SHA256.HashData(material));
    }

    /// <summary>
    /// Tira el respaldo en memoria de <c>conn</c>, si este cliente lo guarda en memoria.
    /// </summary>
    public void DescartarRespaldo(KubernetesConnection conn)
    {
        // File-backed instances do nothing here; their sidecar is removed only through
        // DestruirRespaldo.
        if (_respaldoEnMemoria is not null)
        {
            _respaldoEnMemoria.TryRemove(IdDelRespaldo(conn), out _);
        }
    }

    /// <summary>
    /// File name is the backup key plus .json inside the backup directory; throws if this instance
    /// has no directory.
    /// </summary>
    private string SidecarPath(KubernetesConnection conn)
        => Path.Combine(DirectorioDelSidecar(), $"{IdDelRespaldo(conn)}.json");

    private string DirectorioDelSidecar()
        => DirectorioDeRespaldos ?? throw new InvalidOperationException("El cliente de Kubernetes del Satellite no recibió el directorio de estado donde respaldar el Secret; no se tocó el Secret.");

    /// <summary>
    /// In memory, a later backup for the same key overwrites the earlier one; on disk, the file is
    /// recreated with restricted access.
    /// </summary>
    private void GuardarRespaldo(KubernetesConnection conn, string contenido)
    {
        if (_respaldoEnMemoria is not null)
        {
            _respaldoEnMemoria[IdDelRespaldo(conn)] = contenido;
            return;
        }

        WriteRestricted(SidecarPath(conn), contenido);
    }

    /// <summary>
    /// Null when no backup exists, which RestoreSecretAsync turns into its rollback-impossible
    /// error.
    /// </summary>
    private async Task<string?> LeerRespaldoAsync(KubernetesConnection conn, CancellationToken ct)
    {
        if (_respaldoEnMemoria is not null)
        {
            return _respaldoEnMemoria.TryGetValue(IdDelRespaldo(conn), out var json) ? json : null;
        }

        var path = SidecarPath(conn);
        return File.Exists(path) ? await File.ReadAllTextAsync(path, ct) : null;
    }

    /// <summary>
    /// In memory, only the entry is dropped; on disk, the file is zero-filled and deleted, and I/O
    /// or permission errors are swallowed.
    /// </summary>
    private void DestruirRespaldo(KubernetesConnection conn)
    {
        if (_respaldoEnMemoria is not null)
        {
            _respaldoEnMemoria.TryRemove(IdDelRespaldo(conn), out _);
            return;
        }

        DestroySidecar(SidecarPath(conn));
    }

    /// <summary>
    /// Used only in the missing-backup message, to say where the backup was expected.
    /// </summary>
    private string DondeVaElRespaldo(KubernetesConnection conn)
        => _respaldoEnMemoria is not null ? "en la memoria del control plane" : $"en '{SidecarPath(conn)}'";

    /// <summary>
    /// Order matters: the file is created empty (FileMode.Create truncates an existing one) and its
    /// access is changed before any content is written, so the content is written only after the
    /// restriction is applied.
    /// </summary>
    private void WriteRestricted(string path, string content)
    {
        Directory.CreateDirectory(DirectorioDelSidecar());
        using (new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) { } // create empty, locked against races
        if (OperatingSystem.IsWindows())
        {
            VaultFileSecurity.Restrict(new FileInfo(path));
        }
        else
        {
            // Unix mode 0600: read and write for the owner only.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        // This writes into the file that already exists, so the permissions set above stay in
        // place.
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Missing file is a no-op; IOException or UnauthorizedAccessException leaves the file on disk
    /// without reporting anything.
    /// </summary>
    private static void DestroySidecar(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            var size = new FileInfo(path).Length;
            if (size > 0)
            {
                // The backup holds key material: overwrite the content with zeros before deleting.
                // Best-effort: on a SSD this doesn't even guarantee removal (wear-leveling).
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
                // Buffer of at most 64 KiB, reused for every write. Example: a 100,000-byte file
                // gets 65,536 zero bytes and then 34,464, exactly its length.
                var zeros = new byte[Math.Min(size, 65536)];
                for (long offset = 0; offset < size; offset += zeros.Length)
                {
                    fs.Write(zeros, 0, (int)Math.Min(zeros.Length, size - offset));
                }
                // Flush(true) also flushes the operating system's buffers to the device before the
                // file is deleted.
                fs.Flush(true);
            }

            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Permission or in-use: the file stays on disk and the error is ignored.
        }
    }

    /// <summary>
    /// Todos los Ingress del namespace (o del clúster entero si <paramref name="ns"/> es null), con sus hosts, sus bloques <c>tls</c> y <c>status.loadBalancer</c>.
    /// </summary>
    public async Task<IReadOnlyList<KubernetesIngress>> ListIngressesAsync(KubernetesConnection conn, string? ns, CancellationToken ct)
    {
        using var http = await CreateHttpClientAsync(conn, ct);

        // Null ns lists Ingresses across all namespaces; otherwise only the escaped namespace is
        // listed.
        var path = ns is null ? "/apis/networking.k8s.io/v1/ingresses"
                              : $"/apis/networking.k8s.io/v1/namespaces/{Uri.EscapeDataString(ns)}/ingresses";
        var url = $"{conn.ApiServerUrl.TrimEnd('/')}{path}";
        var resp = await http.GetAsync(url, ct);
        // Refusal maps to code Il, the same code as the list check in PermisosDelDespliegue.
        if (resp.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized)
        {
            throw new TargetOperationFailedException(
                TargetFailureTokens.PermisosDeKubernetesInsuficientesEn("Il"),
                $"La ServiceAccount no puede listar los Ingress{(ns is null ? " del clúster" : $" del namespace '{ns}'")}. Hace falta 'get' y 'list' sobre 'ingresses' de networking.k8s.io para encontrar quién publica este host.");
        }
        resp.EnsureSuccessStatusCode();

        var body = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
        var lista = new List<KubernetesIngress>();
        // A body without items gives an empty list instead of an error.
        foreach (var item in body?["items"]?.AsArray() ?? new JsonArray())
        {
            var name = item?["metadata"]?["name"]?.GetValue<string>();
            var itemNs = item?["metadata"]?["namespace"]?.GetValue<string>();
            // Items missing a name or namespace are skipped, so every result has both.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(itemNs))
            {
                continue;
            }

            // Hosts come from spec.rules[].host; rules without a host are left out.
            var hosts = (item?["spec"]?["rules"]?.AsArray() ?? new JsonArray())
                .Select(r => r?["host"]?.GetValue<string>())
                .Where(h => !string.IsNullOrEmpty(h))
                .Select(h => h!)
                .ToList();

            // tlsSecretName and primeraHosts describe only the first tls entry with a secretName,
            // skipping earlier entries without one. Example: [{hosts:[a]}, {secretName:s,
            // hosts:[b]}] gives s and [b].
            var tlsEntries = item?["spec"]?["tls"]?.AsArray() ?? new JsonArray();
            // Primera entrada TLS con secretName no vacío.
            var primeraEntrada = tlsEntries.FirstOrDefault(t => !string.IsNullOrEmpty(t?["secretName"]?.GetValue<string>()));
            var tlsSecretName = primeraEntrada?["secretName"]?.GetValue<string>();
            var primeraHosts = (primeraEntrada?["hosts"]?.AsArray() ?? new JsonArray())
                .Select(h => h?.GetValue<string>())
                .Where(h => !string.IsNullOrEmpty(h))
                .Select(h => h!)
                .ToList();

            // Keeps every tls entry in order, with an empty secretName turned into null and empty
            // hosts dropped.
            var tls = (item?["spec"]?["tls"]?.AsArray() ?? new JsonArray())
                .Select(t =>
                {
                    var secretName = t?["secretName"]?.GetValue<string>();
                    var hostsTls = (t?["hosts"]?.AsArray() ?? new JsonArray())
                        .Select(h => h?.GetValue<string>())
                        .Where(h => !string.IsNullOrEmpty(h))
                        .Select(h => h!)
                        .ToList();
                    return new KubernetesTlsDelIngress(
                        secretName is { Length: > 0 } ? secretName : null,
                        hostsTls);
                })
                .ToList();

            // One address per load-balancer entry: the ip when it is non-empty, otherwise the
            // hostname; entries with neither are dropped.
            var loadBalancerIngress = (item?["status"]?["loadBalancer"]?["ingress"]?.AsArray() ?? new JsonArray())
                .Select(d => d?["ip"]?.GetValue<string>() is { Length: > 0 } ip ? ip : d?["hostname"]?.GetValue<string>())
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => s!)
                .ToList();

            lista.Add(new KubernetesIngress(name!, itemNs!, hosts, tlsSecretName, primeraHosts, tls, loadBalancerIngress));
        }

        return lista;
    }

    public async Task EnsureNamespaceAsync(KubernetesConnection conn, string ns, CancellationToken ct)
    {
        using var http = await CreateHttpClientAsync(conn, ct);
        var baseUrl = $"{conn.ApiServerUrl.TrimEnd('/')}/api/v1/namespaces";
        // Any GET failure other than 401 or 403, not only 404, falls through to a create attempt.
        var get = await http.GetAsync($"{baseUrl}/{Uri.EscapeDataString(ns)}", ct);
        if (get.IsSuccessStatusCode)
        {
            return;
        }

        // Refusal to read stops here with code Ng, without trying to create.
        if (get.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized)
        {
            throw new TargetOperationFailedException(
                TargetFailureTokens.PermisosDeKubernetesInsuficientesEn("Ng"),
                $"La ServiceAccount no puede leer el namespace '{ns}'.");
        }

        // JsonSerializer.Serialize quotes and escapes the name, so it goes into the manifest as a
        // valid JSON string.
        using var content = new StringContent($"{{\"apiVersion\":\"v1\",\"kind\":\"Namespace\",\"metadata\":{{\"name\":{JsonSerializer.Serialize(ns)}}}}}", Encoding.UTF8);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        var create = await http.PostAsync(baseUrl, content, ct);
        // 409 means the namespace exists by now, for example created by someone else after the
        // GET, so there is nothing left to do.
        if (create.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            return;
        }
        // Refused creation maps to Nc; any other failure throws HttpRequestException.
        if (create.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized)
        {
            throw new TargetOperationFailedException(
                TargetFailureTokens.PermisosDeKubernetesInsuficientesEn("Nc"),
                $"El namespace '{ns}' no existe y la ServiceAccount no puede crearlo. Hace falta 'create' sobre 'namespaces', o crealo a mano y volvé a intentar.");
        }

        create.EnsureSuccessStatusCode();
    }

    // Asocia el host al Secret en spec.tls del Ingress con GET + PUT del objeto entero. Un 409
    // (alguien lo cambió entre medio) se reintenta hasta IntentosDeAsociar veces.
    public async Task PatchIngressTlsAsync(KubernetesConnection conn, string ns, string ingressName, string host, string secretName, CancellationToken ct)
    {
        using var http = await CreateHttpClientAsync(conn, ct);
        // Namespace and Ingress name are escaped separately into the single-object URL.
        var url = $"{conn.ApiServerUrl.TrimEnd('/')}/apis/networking.k8s.io/v1/namespaces/{Uri.EscapeDataString(ns)}/ingresses/{Uri.EscapeDataString(ingressName)}";

        // Holds the last PUT response; IntentosDeAsociar is 3, so the loop always runs and this is
        // set before it is used below.
        HttpResponseMessage? resp = null;
        for (var intento = 0; intento < IntentosDeAsociar; intento++)
        {
            // Each attempt re-reads the Ingress, so the PUT carries its current resourceVersion; a
            // stale one gets 409 and the loop tries again.
            var get = await http.GetAsync(url, ct);
            // A refused GET maps to Ig, with a message asking for both get and update.
            ComprobarQueLaApiDeAsociarLoDeja(get, "'get' y 'update'", "Ig", ingressName, ns);
            get.EnsureSuccessStatusCode();

            var json = await get.Content.ReadAsStringAsync(ct);
            // The whole object is edited in place and sent back, so everything outside spec.tls
            // goes back as it was read.
            var ingress = JsonNode.Parse(json)!.AsObject();

            ConElBloqueDelHost(ingress, host, secretName);

            using var content = new StringContent(ingress.ToJsonString(), Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            resp = await http.PutAsync(url, content, ct);
            // Only 409 is retried; success or any other status ends the loop. Example: 409, 409,
            // 409 leaves the third 409 in resp, and EnsureSuccessStatusCode then throws.
            if (resp.StatusCode != System.Net.HttpStatusCode.Conflict)
            {
                break;
            }

            // Agotados los reintentos, el último 409 llega al EnsureSuccessStatusCode.
        }

        // A refused PUT maps to Iu.
        ComprobarQueLaApiDeAsociarLoDeja(resp!, "'update'", "Iu", ingressName, ns);
        resp!.EnsureSuccessStatusCode();
    }

    // Deja el host en el bloque spec.tls de este Secret y lo saca de los bloques de otros Secrets.
    private static void ConElBloqueDelHost(JsonObject ingress, string host, string secretName)
    {
        // spec and spec.tls are created when missing, so an Ingress without TLS gets its first
        // block.
        var spec = ingress["spec"] as JsonObject ?? (JsonObject)(ingress["spec"] = new JsonObject());
        var tls = spec["tls"] as JsonArray ?? (JsonArray)(spec["tls"] = new JsonArray());

        // Bloque de este cert: el primero que ya usa ESTE Secret.
        JsonObject? bloque = null;
        // Loops over a snapshot, because blocks may be removed from tls inside the loop.
        foreach (var existente in tls.OfType<JsonObject>().ToList())
        {
            // A block without hosts gets an empty array, and for another Secret that makes it
            // count as empty below.
            var hosts = existente["hosts"] as JsonArray ?? (JsonArray)(existente["hosts"] = new JsonArray());
            // Secret names are compared exactly; only the first block of this Secret takes the
            // host, and later blocks of the same Secret are left as they are.
            if (string.Equals(existente["secretName"]?.GetValue<string>(), secretName, StringComparison.Ordinal))
            {
                bloque ??= existente;
                continue;
            }

            // El host no puede colgar de dos certificados a la vez: se saca de los bloques de otros Secrets.
            foreach (var sobra in hosts.Where(h => EsteHost(h, host)).ToList())
            {
                hosts.Remove(sobra);
            }

            // Un bloque que se queda sin hosts se quita.
            if (hosts.Count == 0)
            {
                // Any block of another Secret with no hosts left is removed, including one that
                // had no hosts to begin with.
                tls.Remove(existente);
            }
        }

        // No block uses this Secret yet, so a new one holding only this host is appended at the
        // end.
        if (bloque is null)
        {
            tls.Add(new JsonObject
            {
                ["hosts"] = new JsonArray(host),
                ["secretName"] = secretName,
            });
            return;
        }

        // Added only if absent, compared ignoring case, so repeated calls don't duplicate it.
        // Example: [{hosts:[a.com, B.com], secretName:old}, {hosts:[c.com], secretName:new}] with
        // host b.com and Secret new leaves old with [a.com] and gives new [c.com, b.com].
        if (!bloque["hosts"]!.AsArray().Any(h => EsteHost(h, host)))
        {
            bloque["hosts"]!.AsArray().Add(host);
        }
    }

    // Cada entrada spec.tls con secretName de los Ingress del namespace, con sus hosts.
    public async Task<IReadOnlyList<KubernetesIngressTls>> ListIngressTlsAsync(KubernetesConnection conn, CancellationToken ct)
    {
        using var http = await CreateHttpClientAsync(conn, ct);

        // Only the connection's effective namespace is listed.
        var url = $"{conn.ApiServerUrl.TrimEnd('/')}/apis/networking.k8s.io/v1/namespaces/{Uri.EscapeDataString(conn.NamespaceEfectivo)}/ingresses";
        var resp = await http.GetAsync(url, ct);
        // Refusal maps to code Il.
        if (resp.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized)
        {
            throw new TargetOperationFailedException(
                TargetFailureTokens.PermisosDeKubernetesInsuficientesEn("Il"),
                $"La ServiceAccount no puede listar los Ingress del namespace '{conn.Namespace}'. Hace falta 'get' y 'list' sobre 'ingresses' de networking.k8s.io para comprobar que el certificado se esté sirviendo."
            );
        }
        resp.EnsureSuccessStatusCode();

        var body = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
        var lista = new List<KubernetesIngressTls>();
        foreach (var item in body?["items"]?.AsArray() ?? new JsonArray())
        {
            // A missing name is shown as "(sin nombre)" instead of skipping the item.
            var name = item?["metadata"]?["name"]?.GetValue<string>() ?? "(sin nombre)";
            foreach (var tls in item?["spec"]?["tls"]?.AsArray() ?? new JsonArray())
            {
                var secretName = tls?["secretName"]?.GetValue<string>();
                // Entries without a secretName are skipped; each other entry becomes its own
                // result, so one Ingress can yield several.
                if (string.IsNullOrEmpty(secretName))
                {
                    continue;
                }

                // Cada entrada tls tiene su propio secretName y sus hosts.
                var hosts = (tls?["hosts"]?.AsArray() ?? new JsonArray())
                    .Select(h => h?.GetValue<string>())
                    .Where(h => !string.IsNullOrEmpty(h))
                    .Select(h => h!)
                    .ToList();

                lista.Add(new KubernetesIngressTls(name, secretName, hosts));
            }
        }

        return lista;
    }

    // Sin transporte propio, un fallo de la sonda sube tal cual; con él, cualquier fallo que no sea
    // una cancelación se devuelve como null (no se sabe qué certificado se sirve).
    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        // Without a custom transport, the probe's exceptions propagate unchanged.
        if (_conectar is null)
        {
            return (await _sonda.ObserveAsync(host, port, ct)).Sha256Thumbprint;
        }

        // The filter checks only ct: any exception, including an OperationCanceledException not
        // caused by ct, becomes null, and only a cancelled caller token lets it propagate.
        try
        {
            return (await _sonda.ObserveAsync(host, port, ct)).Sha256Thumbprint;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Static, so one sink is shared by every instance; by default each message goes to standard
    /// error.
    /// </summary>
    public static Action<string>? WarnSink { get; set; } = static message => Console.Error.WriteLine(message);

    /// <summary>
    /// Host match ignoring case; a null node gives null and never matches a non-null host.
    /// </summary>
    private static bool EsteHost(JsonNode? h, string host) => string.Equals(h?.GetValue<string>(), host, StringComparison.OrdinalIgnoreCase);

    // 401/403 al asociar el Ingress: falta el permiso indicado por el código.
    private static void ComprobarQueLaApiDeAsociarLoDeja(HttpResponseMessage r, string verbo, string codigo, string ingressName, string ns)
    {
        // Only 401 and 403 throw; other statuses return, and the caller's EnsureSuccessStatusCode
        // handles them.
        if (r.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized)
        {
            throw new TargetOperationFailedException(
                TargetFailureTokens.PermisosDeKubernetesInsuficientesEn(codigo),
                $"La ServiceAccount no puede modificar el Ingress '{ingressName}' del namespace '{ns}'. Hace falta {verbo} sobre 'ingresses' de networking.k8s.io para asociarle el certificado.");
        }
    }
}
