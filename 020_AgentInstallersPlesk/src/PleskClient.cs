using System.Net;
using System.Net.Http.Headers;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using System.Xml.Linq;

namespace Agent.Installers.Plesk;

/// <summary>
/// Habla directamente con la API XML de Plesk: un POST de cada paquete al panel sobre
/// https://host:puerto/enterprise/control/agent.php, con el certificado del panel fijado.
/// Sin SDK: solo HTTP y XML vía <see cref="PleskXml"/>.
/// </summary>
public sealed class PleskClient : IPleskClient
{
    /// <summary>Tiempo máximo de cada paquete.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Applies to the whole exchange of one packet: connect, send, and read the bounded body.
    /// </summary>
    private readonly TimeSpan _timeout;

    /// <summary>Tamaño máximo de una respuesta que se lee.</summary>
    private const long MaxRespuestaBytes = PleskXml.MaxResponseBytes;

    /// <summary>Ruta del punto de petición XML.</summary>
    public const string Ruta = "/enterprise/control/agent.php";

    /// <summary>Cuántas suscripciones se piden por id en cada consulta.</summary>
    public const int Lote = 100;

    /// <param name="timeout">Tiempo máximo de cada paquete; por defecto
    /// <see cref="DefaultTimeout"/>.</param>
    public PleskClient(TimeSpan? timeout = null)
    {
        // Null means DefaultTimeout. Any other value is kept as given.
        _timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>Nombres de las suscripciones que la cuenta ve.</summary>
    public async Task<IReadOnlyList<string>> ListSubscriptionsAsync(PleskConnection connection, CancellationToken ct)
    {
        // The empty filter asks for every subscription the account can see. Results without a name
        // are left out.
        var respuesta = await EnviarAsync(connection, PleskXml.WebspaceGet(PleskXml.FiltroVacio(), ["gen_info"]), "webspace get", ct);
        var nombres = new List<string>();
        nombres.AddRange(Validos(respuesta, "webspace", "get", "webspace get")
            .Select(NombreDe).OfType<string>());
        return nombres;
    }

    /// <summary>Un hospedaje por su nombre: primero como suscripción y, si no, como sitio con
    /// su suscripción detrás.</summary>
    public async Task<PleskHosting?> GetHostingAsync(PleskConnection connection, string dominio, CancellationToken ct)
    {
        var suscripcion = ElPedido(await LeerAsync(connection, "webspace",
            PleskXml.WebspaceGet(PleskXml.Filtro("name", dominio), ["gen_info", "hosting"]), ct), dominio);
        if (suscripcion != null)
        {
            // A subscription is its own subscription, so its name fills both the hosting and the
            // owner.
            return new PleskHosting(NombreDe(suscripcion)!, true, NombreDe(suscripcion)!,
                Propiedades(suscripcion), AsciiDe(suscripcion));
        }
        var sitios = await LeerAsync(connection, "site",
            PleskXml.SiteGet(PleskXml.Filtro("name", dominio), ["gen_info", "hosting"]), ct);
        var sitio = ElPedido(sitios, dominio);
        if (sitio == null)
        {
            return null;
        }
        // A site must carry its webspace-id to resolve its owner. Without it the lookup fails
        // instead of returning a site with no subscription.
        var webspaceId = PleskXml.Texto(sitio.Element("data")?.Element("gen_info")?.Element("webspace-id"))
            ?? throw new TargetOperationFailedException("plesk-api-error",
                "Plesk contestó el sitio sin la suscripción a la que pertenece.");
        var suscripciones = await LeerAsync(connection, "webspace",
            PleskXml.WebspaceGet(PleskXml.Filtro("id", webspaceId), ["gen_info"]), ct);
        // The first result with a name is taken. If none is visible to the account, the lookup
        // fails instead of returning null.
        var suscripcionNombre = suscripciones.Select(NombreDe).FirstOrDefault(n => n != null)
            ?? throw new TargetOperationFailedException("plesk-api-error",
                "Plesk contestó un sitio de una suscripción que la cuenta no ve.");
        return new PleskHosting(NombreDe(sitio)!, false, suscripcionNombre,
            Propiedades(sitio), AsciiDe(sitio));
    }

    /// <summary>Los hospedajes de la cuenta &mdash;suscripciones y sitios&mdash;, en lotes de
    /// <see cref="Lote"/> los nombres y por id en cada consulta.</summary>
    public async Task<IReadOnlyList<PleskHosting>> ListHostingsAsync(PleskConnection connection, CancellationToken ct)
    {
        // Entries without an id or a name are dropped, because the lot queries filter by id and
        // the sites are mapped back to a name.
        var planes = Validos(await EnviarAsync(connection, PleskXml.WebspaceGet(PleskXml.FiltroVacio(), ["gen_info"]), "webspace get", ct),
                "webspace", "get", "webspace get")
            .Select(s => new { Id = PleskXml.Texto(s.Element("id")), Nombre = NombreDe(s) })
            .Where(s => s.Id != null && s.Nombre != null)
            .Select(s => (Id: s.Id!, Nombre: s.Nombre!))
            .ToList();
        var todos = new List<PleskHosting>();
        // Subscriptions are queried in lots of Lote ids, with two requests per lot (webspace, then
        // site). For example, 250 subscriptions give lots of 100, 100 and 50, which is six
        // requests after the initial listing.
        foreach (var lote in planes.Chunk(Lote))
        {
            var ids = lote.Select(s => s.Id).ToArray();
            // Maps a site's webspace-id back to the subscription name within this lot only.
            var nombres = lote.ToDictionary(s => s.Id, s => s.Nombre, StringComparer.Ordinal);
            foreach (var s in await LeerAsync(connection, "webspace", PleskXml.WebspaceGet(PleskXml.Filtro("id", ids), ["gen_info", "hosting"]), ct))
            {
                var n = NombreDe(s);
                if (n != null)
                {
                    todos.Add(new PleskHosting(n, true, n, Propiedades(s), AsciiDe(s)));
                }
            }
            foreach (var s in await LeerAsync(connection, "site", PleskXml.SiteGet(PleskXml.Filtro("parent-id", ids), ["gen_info", "hosting"]), ct))
            {
                var n = NombreDe(s);
                if (n == null)
                {
                    continue;
                }
                var datos = s.Element("data")?.Element("gen_info");
                var suscripcionId = PleskXml.Texto(datos?.Element("webspace-id"));
                // A site whose webspace-id is missing or not in the current lot is skipped, not
                // reported with an unknown subscription.
                if (suscripcionId != null && nombres.TryGetValue(suscripcionId, out var suscripcion))
                {
                    todos.Add(new PleskHosting(n, false, suscripcion, Propiedades(s), AsciiDe(s)));
                }
            }
        }
        return todos;
    }

    /// <summary>Las propiedades del hospedaje de un resultado: los elementos
    /// <c>property</c> de su <c>hosting/vrt_hst</c>, por nombre y valor.</summary>
    private static IReadOnlyDictionary<string, string>? Propiedades(XElement resultado)
    {
        var vertical = resultado.Element("data")?.Element("hosting")?.Element("vrt_hst");
        if (vertical == null)
        {
            return null;
        }
        var propiedades = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var propiedad in vertical.Elements("property"))
        {
            var nombre = PleskXml.Texto(propiedad.Element("name"));
            if (nombre != null)
            {
                // With duplicate property names the first one wins. A property without a value
                // element is stored as an empty string.
                propiedades.TryAdd(nombre, propiedad.Element("value")?.Value ?? string.Empty);
            }
        }
        return propiedades;
    }

    /// <summary>El resultado de un pedido por nombre cuyo <c>name</c> o <c>ascii-name</c>
    /// coincide con el dominio pedido.</summary>
    private static XElement? ElPedido(IReadOnlyList<XElement> resultados, string dominio)
        => resultados.FirstOrDefault(r => string.Equals(NombreDe(r), dominio, StringComparison.OrdinalIgnoreCase)
            || string.Equals(PleskXml.Texto(r.Element("data")?.Element("gen_info")?.Element("ascii-name")), dominio,
                StringComparison.OrdinalIgnoreCase));

    /// <summary>Lee uno de estos operadores atendidos en <c>get</c> y devuelve sus resultados
    /// válidos: el 1013 del soporte no instalado no falla; otro resultado sin &eacute;xito falla
    /// con su código.</summary>
    private async Task<IReadOnlyList<XElement>> LeerAsync(PleskConnection connection, string operador,
        XElement paquete, CancellationToken ct)
        => Validos(await EnviarAsync(connection, paquete, operador + " get", ct), operador, "get", operador + " get");

    private static IReadOnlyList<XElement> Validos(XDocument respuesta, string operador, string operacion, string paso)
    {
        var resultados = PleskXml.Resultados(respuesta, operador, operacion);
        // Code 1013 does not raise an error, but those results are still dropped below because
        // they are not OK. A response made only of 1013 results yields an empty list.
        var error = resultados.FirstOrDefault(r => !PleskXml.EsOk(r)
            && PleskXml.Codigo(r) != PleskXml.NoExiste);
        if (error != null)
        {
            throw PleskXml.Fallo(PleskXml.Codigo(error), paso, false);
        }
        var validos = new List<XElement>();
        validos.AddRange(resultados.Where(PleskXml.EsOk));
        return validos;
    }

    /// <summary>Lanza el fallo del primer resultado del operador que no da &eacute;xito, o uno
    /// genérico si el paquete no trae resultado suyo.</summary>
    private static void Exigir(XDocument respuesta, string operador, string operacion, string paso, bool esLaSubida)
    {
        var resultados = PleskXml.Resultados(respuesta, operador, operacion);
        // Unlike Validos, an empty result list here is a failure. Write operations must return at
        // least one result from their operator.
        if (resultados.Count == 0)
        {
            // esLaSubida is passed through to the failure so PleskXml.Fallo can treat the
            // certificate install differently; only InstallCertificateAsync sets it to true.
            throw PleskXml.Fallo(default(int?), paso, esLaSubida);
        }
        var error = resultados.FirstOrDefault(r => !PleskXml.EsOk(r));
        if (error != null)
        {
            throw PleskXml.Fallo(PleskXml.Codigo(error), paso, esLaSubida);
        }
    }

    /// <summary>POST del paquete al panel en <see cref="Ruta"/> con el cuerpo en bytes, las
    /// cabeceras de la conexión y Content-Type text/xml; charset=UTF-8. Un 401/403 es credencial
    /// rechazada; otro estado sin éxito o una respuesta demasiado grande, fallo de la operación;
    /// pasado el <see cref="_timeout"/>, un <see cref="TimeoutException"/>.</summary>
    private async Task<XDocument> EnviarAsync(PleskConnection connection, XElement operador, string paso, CancellationToken ct)
    {
        var (host, port) = connection.ApiAuthority();
        var cabeceras = connection.Cabeceras();
        var cuerpo = PleskXml.Paquete(operador);
        // A fresh handler pinned to the panel's certificate thumbprint is created for each packet,
        // and the HttpClient disposes of it when the using block ends.
        var handler = ManagementTlsPinning.CreateHandler(connection.ManagementCertThumbprint,
            connection.PinningName);
        // Redirects are not followed, so a 3xx answer reaches the non-2xx check below and fails as
        // "plesk-api-error" instead of re-sending the body and credential headers to another
        // address.
        handler.AllowAutoRedirect = false;
        using var http = new HttpClient(handler)
        {
            BaseAddress = new UriBuilder(Uri.UriSchemeHttps, host, port).Uri,
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // The body is sent as the bytes produced by PleskXml.Paquete, and the charset in the
        // header declares them as UTF-8.
        using var pedido = new HttpRequestMessage(HttpMethod.Post, Ruta) { Content = new ByteArrayContent(cuerpo) };
        pedido.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "UTF-8" };
        foreach (var (nombre, valor) in cabeceras)
        {
            // Connection headers are added without validation, so values the HTTP stack would
            // reject as malformed are still sent as given.
            pedido.Headers.TryAddWithoutValidation(nombre, valor);
        }
        using var plazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        plazo.CancelAfter(_timeout);
        HttpStatusCode estado;
        byte[]? bytes;
        try
        {
            // ResponseHeadersRead leaves the body unread here, so LeerAcotadoAsync can enforce
            // MaxRespuestaBytes while streaming instead of buffering everything first.
            using var respuesta = await http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, plazo.Token);
            estado = respuesta.StatusCode;
            // The body of a non-success answer is never read. Its bytes stay empty, and the status
            // checks below throw before they are used.
            bytes = respuesta.IsSuccessStatusCode
                ? await LeerAcotadoAsync(respuesta.Content, plazo.Token) : [];
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Plesk no contestó {paso} en {_timeout.TotalSeconds:0.#} s.");
        }
        if (estado is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new TargetOperationFailedException("plesk-credentials-rejected",
                $"Plesk rechazó la credencial en {paso} ({(int)estado}).");
        }
        if ((int)estado is < 200 or > 299)
        {
            throw new TargetOperationFailedException("plesk-api-error",
                $"Plesk contestó {(int)estado} a {paso}.");
        }
        // Null only comes from LeerAcotadoAsync when the body exceeds MaxRespuestaBytes, whether
        // it was declared by Content-Length or counted while reading.
        if (bytes == null)
        {
            throw new TargetOperationFailedException("plesk-api-error",
                $"La respuesta de Plesk a {paso} pasa de {MaxRespuestaBytes} bytes y no se leyó.");
        }
        var respuestaXml = PleskXml.Leer(bytes);
        PleskXml.ExigirSistema(respuestaXml);
        return respuestaXml;
    }

    /// <summary>Lee el cuerpo de la respuesta en tramos acotados, cortando
    /// por encima de <c>MaxRespuestaBytes</c> aunque no traiga cabecera
    /// Content‑Length (chunked).</summary>
    private static async Task<byte[]?> LeerAcotadoAsync(HttpContent content, CancellationToken ct)
    {
        // A declared length over the limit is rejected before any byte is read. A missing length
        // (chunked) falls through to the counted loop.
        if (content.Headers.ContentLength is > MaxRespuestaBytes)
        {
            return null;
        }
        await using var stream = await content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var bloque = new byte[81920];
        int leidos;
        while ((leidos = await stream.ReadAsync(bloque, ct)) > 0)
        {
            // The check happens before writing, so the buffer never holds more than
            // MaxRespuestaBytes. With the 8 MiB limit, a body of exactly 8,388,608 bytes is
            // accepted and one more byte returns null.
            if (buffer.Length + leidos > MaxRespuestaBytes)
            {
                return null;
            }
            buffer.Write(bloque, 0, leidos);
        }
        return buffer.ToArray();
    }

    /// <summary>Certificados del repositorio de una suscripción.</summary>
    public async Task<IReadOnlyList<string>> ListCertificatesAsync(PleskConnection connection, string suscripcion, CancellationToken ct)
    {
        // Certificate names come from the certificates/certificate elements of every valid result.
        // Certificates without a name are dropped.
        var respuesta = await EnviarAsync(connection, PleskXml.CertificateGetPool(suscripcion), "certificate get-pool", ct);
        var nombres = new List<string>();
        nombres.AddRange(Validos(respuesta, "certificate", "get-pool", "certificate get-pool")
            .SelectMany(x => x.Elements("certificates").Elements("certificate"))
            .Select(c => PleskXml.Texto(c.Element("name"))).OfType<string>());
        return nombres;
    }

    /// <summary>Instala un certificado por nombre.</summary>
    public async Task InstallCertificateAsync(PleskConnection connection, string suscripcion, string nombre, string certPem, string keyPem, string? caPem, CancellationToken ct)
    {
        Exigir(await EnviarAsync(
            connection,
            PleskXml.CertificateInstall(suscripcion, nombre, certPem, keyPem, caPem),
            "certificate install", ct), "certificate", "install", "certificate install", esLaSubida: true);
    }

    /// <summary>Asigna el certificado al hospedaje.</summary>
    public async Task AssignCertificateAsync(PleskConnection connection, PleskHosting lugar, string nombre, CancellationToken ct)
    {
        // The operator follows the kind of hosting: subscriptions use webspace set and sites use
        // site set, and the result is checked under the same operator.
        var operador = lugar.EsSuscripcion ? "webspace" : "site";
        Exigir(await EnviarAsync(
            connection,
            PleskXml.HostingSet(lugar, nombre),
            operador + " set", ct), operador, "set", operador + " set", esLaSubida: false);
    }

    /// <summary>Certificados asignados a la suscripción y a todos sus sitios.</summary>
    public async Task<IReadOnlyList<string>> CertificatesInUseAsync(PleskConnection connection, string suscripcion, CancellationToken ct)
    {
        // Unlike GetHostingAsync, a missing subscription here is an error, not null.
        var suscripcionResultado = ElPedido(await LeerAsync(connection, "webspace",
            PleskXml.WebspaceGet(PleskXml.Filtro("name", suscripcion), ["gen_info", "hosting"]), ct), suscripcion)
            ?? throw new TargetOperationFailedException("plesk-domain-not-found",
                "Plesk no contestó la suscripción del sitio.");
        var dominios = new List<PleskHosting>
        {
            new(suscripcion, true, suscripcion, Propiedades(suscripcionResultado)),
        };
        // Without an id in the answer, only the subscription's own certificate is counted and its
        // sites are not queried.
        var webspaceId = PleskXml.Texto(suscripcionResultado.Element("id"));
        if (webspaceId != null)
        {
            dominios.AddRange(await SitiosAsync(connection, webspaceId, suscripcion, ct));
        }
        var certificados = new List<string>();
        // Several hostings using the same certificate yield its name once, compared with exact
        // case.
        certificados.AddRange(dominios.Select(d => d.Certificado).OfType<string>().Distinct(StringComparer.Ordinal));
        return certificados;
    }

    /// <summary>Sitios de una suscripción, leídos por su id de padre.</summary>
    private async Task<IReadOnlyList<PleskHosting>> SitiosAsync(PleskConnection connection,
        string id, string suscripcion, CancellationToken ct)
    {
        var sitios = new List<PleskHosting>();
        var resultados = await LeerAsync(connection, "site",
            PleskXml.SiteGet(PleskXml.Filtro("parent-id", id), ["gen_info", "hosting"]), ct);
        // Sites without a name are skipped, as in ListHostingsAsync.
        sitios.AddRange(resultados.Where(s => NombreDe(s) != null)
            .Select(s => new PleskHosting(NombreDe(s)!, false, suscripcion, Propiedades(s))));
        return sitios;
    }

    /// <summary>Quita un certificado por nombre.</summary>
    public async Task RemoveCertificateAsync(PleskConnection connection, string suscripcion, string nombre, CancellationToken ct)
    {
        var respuesta = await EnviarAsync(
            connection,
            PleskXml.CertificateRemove(suscripcion, nombre),
            "certificate remove", ct);
        // 1013: el certificado ya no está, no había nada que borrar (el contrato de IPleskClient).
        if (PleskXml.Resultados(respuesta, "certificate", "remove").Any(r => PleskXml.Codigo(r) == PleskXml.NoExiste)) return;
        Exigir(respuesta, "certificate", "remove", "certificate remove", esLaSubida: false);
    }

    /// <summary><c>server get</c> con <c>stat</c> y el <c>plesk_version</c> del primer
    /// resultado correcto; sin dato, null.</summary>
    public async Task<string?> GetVersionAsync(PleskConnection connection, CancellationToken ct)
    {
        var respuesta = await EnviarAsync(connection, PleskXml.ServerGetStat(), "server get", ct);
        // Failed results are ignored here instead of raising an error, so a panel that refuses
        // stat yields null rather than an exception.
        return PleskXml.Resultados(respuesta, "server", "get")
            .Where(PleskXml.EsOk)
            .Select(x => PleskXml.Texto(x.Descendants("plesk_version").FirstOrDefault()))
            .FirstOrDefault(v => v != null);
    }

    /// <summary>Huella del certificado que el panel sirve de verdad en <c>host:port</c>,
    /// con un sondeo TLS directo.</summary>
    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);

    /// <summary>Nombre del gen_info.</summary>
    private static string? NombreDe(XElement resultado)
        => PleskXml.Texto(resultado.Element("data")?.Element("gen_info")?.Element("name"));

    /// <summary>Forma US-ASCII del gen_info, dominios con caracteres no ASCII.</summary>
    private static string? AsciiDe(XElement resultado)
        => PleskXml.Texto(resultado.Element("data")?.Element("gen_info")?.Element("ascii-name"));
}
