// Stand-in for a Plesk server's XML API (POST /enterprise/control/agent.php, <packet> in and out), with the
// operators PleskClient sends: webspace/get, site/get, certificate/get-pool, certificate/install,
// webspace|site/set (hosting certificate_name), certificate/remove and server/get/stat. Credentials travel in
// the KEY header (secret key) or in HTTP_AUTH_LOGIN/HTTP_AUTH_PASSWD; a wrong one answers the packet-level
// error the panel gives (11003 for a key, 1001 for a login). A name the panel does not know answers 1013.
// One subscription and its sites, each with SSL on and a self-signed certificate of its own at start; each
// domain serves on its own loopback TLS port the certificate its hosting names.
//   dotnet run --project stubs/Devices -- plesk [--port 8443] --key <k> | --login <u> --password <p>
//       --domains example.test:9443[,shop.example.test:9444...]   (the first is the subscription, the rest its sites)
//       [--version 18.0.62]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Devices;

/// <summary>
/// Keeps one subscription and its sites in memory, each with an assigned certificate and its own
/// loopback TLS port, and answers XML packets posted to the agent endpoint. Credentials are checked
/// first, then the packet's first operator and operation pick a handler under one lock. Installing
/// into a subscription's pool, or assigning a pool certificate to a hosting, rebinds that domain's
/// port to serve it.
/// </summary>
public sealed class PleskDevice : IDevice, IDisposable
{
    private readonly object _lock = new();
    private readonly string? _key;
    private readonly string? _login;
    private readonly string? _password;
    private readonly string _version;
    private readonly List<Dominio> _dominios = [];
    // The certificate pool of each subscription (by its id): name → the certificate as installed.
    private readonly Dictionary<int, Dictionary<string, Certificado>> _pools = [];

    public PleskDevice(DeviceOptions o)
    {
        _key = o.Optional("key");
        _login = o.Optional("login");
        _password = o.Optional("password");
        if (_key is null && (_login is null || _password is null))
            throw new ArgumentException("Falta --key, o --login y --password.");
        _version = o.Get("version", "18.0.62");
        var id = 1;
        foreach (var entry in o.RequireList("domains"))
        {
            var parts = entry.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out var port))
                throw new ArgumentException($"--domains: '{entry}' no es dominio:puerto.");
            var dominio = new Dominio(id++, parts[0].ToLowerInvariant(), _dominios.Count == 0 ? null : _dominios[0].Id, port);
            _dominios.Add(dominio);
            if (dominio.WebspaceId is null) _pools[dominio.Id] = new(StringComparer.Ordinal);
            // Each domain starts with a certificate of its own, in the subscription's pool and assigned.
            var inicial = Certificado.Emitir(dominio.Name);
            var nombre = dominio.Name + " (initial)";
            _pools[dominio.WebspaceId ?? dominio.Id][nombre] = inicial;
            Asignar(dominio, nombre, inicial);
        }
    }

    /// <summary>The TLS ports the domains serve on.</summary>
    public BoundTlsPorts Ports { get; } = new();

    /// <summary>Called with "operator/operation" (e.g. "certificate/remove") before the packet is answered: a test's
    /// stand-in for another admin working on the panel at the same time.</summary>
    public Action<string>? BeforeAnswering { get; set; }

    /// <summary>The certificate name the domain's hosting has assigned.</summary>
    public string? AssignedTo(string domain)
    {
        lock (_lock) return Find(domain)?.CertificateName;
    }

    /// <summary>The names in the subscription's certificate pool.</summary>
    public IReadOnlyList<string> Pool(string subscription)
    {
        lock (_lock) return Find(subscription) is { WebspaceId: null } s ? [.. _pools[s.Id].Keys] : [];
    }

    /// <summary>Removes a certificate from the subscription's pool, as another admin would.</summary>
    public void RemoveFromPool(string subscription, string name)
    {
        lock (_lock) if (Find(subscription) is { WebspaceId: null } s) _pools[s.Id].Remove(name);
    }

    public void Map(WebApplication app) => app.MapPost("/enterprise/control/agent.php", async (HttpRequest request) =>
    {
        var body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
        XElement respuesta;
        if (Credencial(request.Headers) is { } rechazo)
        {
            respuesta = Sistema(rechazo, rechazo == 11003 ? "Secret key is invalid" : "Authentication failed - wrong password.");
        }
        else
        {
            XDocument pedido;
            try
            {
                pedido = XDocument.Load(XmlReader.Create(new StringReader(body), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }));
            }
            catch (XmlException e)
            {
                return Xml(Sistema(1014, "Parser error: " + e.Message));
            }
            var operador = pedido.Root?.Elements().FirstOrDefault();
            var operacion = operador?.Elements().FirstOrDefault();
            if (pedido.Root?.Name != "packet" || operador is null || operacion is null)
                return Xml(Sistema(1014, "Parser error: Request is invalid."));
            BeforeAnswering?.Invoke(operador.Name.LocalName + "/" + operacion.Name.LocalName);
            lock (_lock)
            {
                respuesta = Contestar(operador.Name.LocalName, operacion);
            }
        }
        return Xml(respuesta);
    });

    private static IResult Xml(XElement packet)
        => Results.Content(new XDocument(new XDeclaration("1.0", "UTF-8", null), packet).ToString(), "text/xml", Encoding.UTF8);

    /// <summary>null when the headers carry the right key or login; otherwise the error code the panel answers.</summary>
    private int? Credencial(IHeaderDictionary headers)
    {
        if (headers.TryGetValue("KEY", out var key))
            return _key is not null && key == _key ? null : 11003;
        if (headers.TryGetValue("HTTP_AUTH_LOGIN", out var login) && headers.TryGetValue("HTTP_AUTH_PASSWD", out var password))
            return _login is not null && login == _login && password == _password ? null : 1001;
        return 1001;
    }

    private static XElement Sistema(int codigo, string texto)
        => new("packet", new XElement("system", new XElement("status", "error"), new XElement("errcode", codigo), new XElement("errtext", texto)));

    private XElement Contestar(string operador, XElement operacion)
    {
        // The server/get answer always names Debian as the operating system, whatever host this
        // runs on; a real panel reports its own.
        IEnumerable<XElement>? resultados = (operador, operacion.Name.LocalName) switch
        {
            ("webspace" or "site", "get") => Get(operador == "webspace", operacion),
            ("webspace" or "site", "set") => Set(operador == "webspace", operacion),
            ("certificate", "get-pool") => GetPool(operacion),
            ("certificate", "install") => [Install(operacion)],
            ("certificate", "remove") => [Remove(operacion)],
            ("server", "get") => [Ok(null, new XElement("stat", new XElement("version",
                new XElement("plesk_version", _version), new XElement("plesk_os", "Debian"))))],
            _ => null,
        };
        return resultados is null
            ? Sistema(1014, $"Parser error: unknown operation {operador}/{operacion.Name.LocalName}.")
            : new XElement("packet", new XElement(operador, new XElement(operacion.Name, resultados)));
    }

    private IEnumerable<XElement> Get(bool webspace, XElement get)
    {
        var filtro = get.Element("filter");
        var datasets = get.Element("dataset")?.Elements().Select(d => d.Name.LocalName).ToHashSet() ?? [];
        var delTipo = _dominios.Where(d => (d.WebspaceId is null) == webspace).ToList();
        if (filtro is null || !filtro.HasElements)
            return delTipo.Select(d => Resultado(d, datasets, null)).ToList();
        var resultados = new List<XElement>();
        foreach (var criterio in filtro.Elements())
        {
            var valor = criterio.Value.Trim();
            var hallados = criterio.Name.LocalName switch
            {
                "name" => delTipo.Where(d => d.Name == valor.ToLowerInvariant()),
                "id" => delTipo.Where(d => d.Id.ToString() == valor),
                "parent-id" when !webspace => delTipo.Where(d => d.WebspaceId.ToString() == valor),
                _ => [],
            };
            var lista = hallados.ToList();
            resultados.AddRange(lista.Select(d => Resultado(d, datasets, valor)));
            // A parent with no sites is an empty answer; a name or id that does not exist is 1013.
            if (lista.Count == 0 && criterio.Name.LocalName != "parent-id")
                resultados.Add(Error(1013, (webspace ? "Webspace" : "Site") + " does not exist", valor));
        }
        return resultados;
    }

    private static XElement Resultado(Dominio d, HashSet<string> datasets, string? filtro)
    {
        var data = new XElement("data");
        if (datasets.Contains("gen_info"))
            data.Add(new XElement("gen_info", new XElement("name", d.Name), new XElement("ascii-name", d.Name),
                d.WebspaceId is { } padre ? new XElement("webspace-id", padre) : null));
        // The hosting dataset always reports ssl as true and otherwise carries only the
        // certificate name; a real panel reports the domain's actual hosting properties.
        if (datasets.Contains("hosting"))
            data.Add(new XElement("hosting", new XElement("vrt_hst",
                Propiedad("ssl", "true"),
                d.CertificateName is { } nombre ? Propiedad("certificate_name", nombre) : null)));
        return Ok(filtro, new XElement("id", d.Id), data);
    }

    private static XElement Propiedad(string nombre, string valor)
        => new("property", new XElement("name", nombre), new XElement("value", valor));

    private IEnumerable<XElement> Set(bool webspace, XElement set)
    {
        // Only the certificate_name property is read. Any other hosting property in the request is
        // ignored and the domain still answers ok, whereas a real panel would apply it.
        var nombre = set.Element("values")?.Element("hosting")?.Element("vrt_hst")?.Elements("property")
            .FirstOrDefault(p => p.Element("name")?.Value == "certificate_name")?.Element("value")?.Value;
        var resultados = new List<XElement>();
        foreach (var criterio in set.Element("filter")?.Elements("name") ?? [])
        {
            var d = _dominios.FirstOrDefault(x => (x.WebspaceId is null) == webspace && x.Name == criterio.Value.Trim().ToLowerInvariant());
            if (d is null)
                resultados.Add(Error(1013, (webspace ? "Webspace" : "Site") + " does not exist", criterio.Value));
            else if (nombre is null || !_pools[d.WebspaceId ?? d.Id].TryGetValue(nombre, out var certificado))
                resultados.Add(Error(1013, $"Certificate '{nombre}' does not exist", criterio.Value));
            else
            {
                Asignar(d, nombre, certificado);
                resultados.Add(Ok(criterio.Value, new XElement("id", d.Id)));
            }
        }
        return resultados;
    }

    private IEnumerable<XElement> GetPool(XElement getPool)
        => (getPool.Element("filter")?.Elements("domain-name") ?? []).Select(criterio =>
            Find(criterio.Value.Trim()) is { } d
                ? Ok(criterio.Value, new XElement("certificates",
                    _pools[d.WebspaceId ?? d.Id].Keys.Select(n => new XElement("certificate", new XElement("name", n)))))
                : Error(1013, "Domain does not exist", criterio.Value)).ToList();

    private XElement Install(XElement install)
    {
        var nombre = install.Element("name")?.Value ?? "";
        var suscripcion = Find(install.Element("webspace")?.Value.Trim() ?? "");
        var contenido = install.Element("content");
        if (suscripcion is not { WebspaceId: null })
            return Error(1013, "Webspace does not exist", null);
        var pool = _pools[suscripcion.Id];
        if (nombre.Length == 0 || pool.ContainsKey(nombre))
            return Error(1007, $"Certificate with name '{nombre}' already exists", null);
        try
        {
            var certPem = contenido?.Element("cert")?.Value ?? "";
            var keyPem = contenido?.Element("pvt")?.Value ?? "";
            pool[nombre] = new Certificado(certPem, keyPem, BoundTlsPorts.FromPem(certPem, keyPem));
            return Ok(null);
        }
        catch (CryptographicException e)
        {
            return Error(1014, "The certificate or its private key is invalid: " + e.Message, null);
        }
    }

    private XElement Remove(XElement remove)
    {
        var nombre = remove.Element("filter")?.Element("name")?.Value ?? "";
        var suscripcion = Find(remove.Element("webspace")?.Value.Trim() ?? "");
        if (suscripcion is not { WebspaceId: null })
            return Error(1013, "Webspace does not exist", nombre);
        return _pools[suscripcion.Id].Remove(nombre)
            ? Ok(nombre)
            : Error(1013, $"Certificate '{nombre}' does not exist", nombre);
    }

    private static XElement Ok(string? filtro, params object?[] contenido)
        => new("result", new XElement("status", "ok"), filtro is null ? null : new XElement("filter-id", filtro), contenido);

    private static XElement Error(int codigo, string texto, string? filtro)
        => new("result", new XElement("status", "error"), new XElement("errcode", codigo), new XElement("errtext", texto),
            filtro is null ? null : new XElement("filter-id", filtro));

    private Dominio? Find(string name) => _dominios.FirstOrDefault(d => d.Name == name.ToLowerInvariant());

    private void Asignar(Dominio dominio, string nombre, Certificado certificado)
    {
        dominio.CertificateName = nombre;
        Ports.Bind(dominio.Port, certificado.Served);
    }

    public void Dispose() => Ports.Dispose();

    private sealed class Dominio(int id, string name, int? webspaceId, int port)
    {
        public int Id { get; } = id;
        public string Name { get; } = name;
        public int? WebspaceId { get; } = webspaceId;
        public int Port { get; } = port;
        public string? CertificateName { get; set; }
    }

    private sealed record Certificado(string CertPem, string KeyPem, X509Certificate2 Served)
    {
        public static Certificado Emitir(string dominio)
        {
            var (certPem, keyPem) = DevicesProgram.SelfSignedPem("CN=" + dominio, dominio);
            return new Certificado(certPem, keyPem, BoundTlsPorts.FromPem(certPem, keyPem));
        }
    }
}
