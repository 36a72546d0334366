// Stand-in for a Palo Alto Networks firewall's XML API (PAN-OS, /api/), as PanOsClient calls it with &key=<api key>:
// type=config action=get|set on the ssl-tls-service-profile lists of a vsys and of shared; type=import
// category=certificate|private-key (format=pem, multipart part "file", [vsys=V]); type=commit, which enqueues a commit
// job; type=op <show><jobs><id>N</id></jobs></show> and <show><system><info/></system></show>. A wrong key answers
// 403 "Invalid Credential" as PAN-OS does. Imports and sets change the candidate configuration; a commit job runs at
// once, polled or not: it validates the candidate (each profile's certificate must exist, with its private key, where
// the profile can see it) and ends FIN/OK, making it the running configuration, or FIN/FAIL with the reasons; the
// first --commit-polls polls of its status still see it ACT. Each profile given with a port serves, there, the
// certificate the running configuration names, unless --keep-old-certificate yes (the data plane keeps the old one, so
// a verify fails). With --management-profile P the API itself serves the certificate of profile P, and a commit that
// changes it restarts the web server as it ends: the status poll that would first see the job ended drops its
// connection, and the API serves the new certificate from then on.
//   dotnet run --project stubs/Devices -- panos [--port 8443] --api-key <k> --profiles portal:9443[:shared][,...]
//       [--vsys vsys1] [--commit-polls 1] [--keep-old-certificate yes] [--management-profile portal]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Devices;

public sealed partial class PanOsDevice : IDevice, IServesManagementCertificate, IDisposable
{
    private const string Shared = "shared";

    /// <summary>A certificate object: the certificate and, once imported, its private key (PEM).</summary>
    private sealed record Certificado(X509Certificate2 Publico, string Pem, string? ClavePem);

    /// <summary>A commit job: the candidate it applies, and the status polls that still see it active.</summary>
    private sealed class Trabajo(int id, Dictionary<(string, string), string> perfiles, int sondeos)
    {
        public int Id { get; } = id;
        public Dictionary<(string Ubicacion, string Nombre), string> Perfiles { get; } = perfiles;
        public int Sondeos { get; set; } = sondeos;
        public string Estado { get; set; } = "ACT";
        public string Resultado { get; set; } = "PEND";
        public List<string> Detalles { get; } = [];
        /// <summary>The management certificate the web server restarts with when the job ends, if it changes.</summary>
        public X509Certificate2? Reinicio { get; set; }
    }

    private readonly object _lock = new();
    private readonly string _apiKey;
    private readonly string _vsys;
    private readonly int _sondeosPorCommit;
    // (ubicación, nombre): "shared" o el vsys.
    private readonly Dictionary<(string Ubicacion, string Nombre), Certificado> _certificados = [];
    private readonly Dictionary<(string Ubicacion, string Nombre), string> _candidata = [];
    private Dictionary<(string Ubicacion, string Nombre), string> _activa = [];
    private readonly Dictionary<(string Ubicacion, string Nombre), int> _puertos = [];
    private readonly Dictionary<int, Trabajo> _trabajos = [];
    private bool _cambiosSinCommit;
    private readonly string? _perfilDeGestion;
    private X509Certificate2? _deGestion;

    public PanOsDevice(DeviceOptions o)
    {
        _apiKey = o.Require("api-key");
        _vsys = o.Get("vsys", "vsys1");
        _sondeosPorCommit = int.Parse(o.Get("commit-polls", "1"));
        KeepOldCertificate = o.Get("keep-old-certificate", "no") == "yes";
        _perfilDeGestion = o.Get("management-profile", "") is { Length: > 0 } gestion ? gestion : null;
        foreach (var entry in o.RequireList("profiles"))
        {
            var parts = entry.Split(':');
            if (parts.Length is < 2 or > 3 || !int.TryParse(parts[1], out var port) || (parts.Length == 3 && parts[2] != Shared))
                throw new ArgumentException($"--profiles: '{entry}' no es perfil:puerto[:shared].");
            var perfil = (parts.Length == 3 ? Shared : _vsys, parts[0]);
            var (pem, clave) = DevicesProgram.SelfSignedPem("CN=" + parts[0]);
            var nombre = parts[0] + "-default";
            _certificados[(perfil.Item1, nombre)] = new(X509Certificate2.CreateFromPem(pem), pem, clave);
            _candidata[perfil] = nombre;
            _puertos[perfil] = port;
        }
        _activa = new(_candidata);
        _deGestion = DeGestion();
        lock (_lock) Servir();
    }

    public BoundTlsPorts Ports { get; } = new();

    /// <summary>When set, a commit leaves the TLS ports serving what they served.</summary>
    public bool KeepOldCertificate { get; set; }

    public X509Certificate2? ManagementCertificate { get { lock (_lock) return _deGestion; } }

    /// <summary>How many times a job's status was asked for.</summary>
    public int JobPolls { get; private set; }

    /// <summary>The certificate a profile names in the running configuration (or the candidate), or null.</summary>
    public string? ProfileCertificate(string profile, bool candidate = false, bool shared = false)
    {
        lock (_lock) return (candidate ? _candidata : _activa).GetValueOrDefault((shared ? Shared : _vsys, profile));
    }

    /// <summary>An administrator's uncommitted change: the profile names <paramref name="certificate"/> in the candidate.</summary>
    public void SetCandidateProfile(string profile, string certificate)
    {
        lock (_lock) { _candidata[(_vsys, profile)] = certificate; _cambiosSinCommit = true; }
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/api/", (HttpRequest request) => Atender(request, null));
        app.MapPost("/api/", async (HttpRequest request) =>
        {
            IFormFile? archivo = null;
            if (request.HasFormContentType) archivo = (await request.ReadFormAsync()).Files.GetFile("file");
            string? contenido = null;
            if (archivo is not null)
            {
                using var lector = new StreamReader(archivo.OpenReadStream());
                contenido = await lector.ReadToEndAsync();
            }
            return Atender(request, contenido);
        });
    }

    private IResult Atender(HttpRequest request, string? archivo)
    {
        var q = request.Query;
        if (q["key"] != _apiKey)
            return Xml(new XElement("response", new XAttribute("status", "error"), new XAttribute("code", "403"),
                new XElement("result", new XElement("msg", "Invalid Credential"))), 403);
        lock (_lock)
        {
            return (q["type"].ToString(), q["action"].ToString(), q["category"].ToString()) switch
            {
                ("config", "get", _) => Leer(q["xpath"].ToString()),
                ("config", "set", _) => Escribir(q["xpath"].ToString(), q["element"].ToString()),
                ("import", _, "certificate") => ImportarCertificado(q["certificate-name"].ToString(), Ubicacion(q["vsys"]), archivo),
                ("import", _, "private-key") => ImportarClave(q["certificate-name"].ToString(), Ubicacion(q["vsys"]), archivo, q["passphrase"].ToString()),
                ("commit", _, _) => Commit(q["cmd"].ToString()),
                ("op", _, _) => Operacion(q["cmd"].ToString(), request.HttpContext),
                _ => Error("Illegal value for parameter \"type\""),
            };
        }
    }

    private static string Ubicacion(Microsoft.Extensions.Primitives.StringValues vsys) => string.IsNullOrEmpty(vsys) ? Shared : vsys.ToString();

    [GeneratedRegex(@"^(?:/config/devices/entry\[@name='localhost\.localdomain'\]/vsys/entry\[@name='(?<vsys>[^']+)'\]|/config/(?<shared>shared))/ssl-tls-service-profile(?:/entry\[@name='(?<perfil>[^']+)'\])?$")]
    private static partial Regex XpathDePerfiles();

    private IResult Leer(string xpath)
    {
        var m = XpathDePerfiles().Match(xpath);
        if (!m.Success) return Error("Bad Xpath", "6");
        var ubicacion = m.Groups["shared"].Success ? Shared : m.Groups["vsys"].Value;
        var entradas = _candidata.Where(p => p.Key.Ubicacion == ubicacion && (!m.Groups["perfil"].Success || p.Key.Nombre == m.Groups["perfil"].Value))
            .Select(p => new XElement("entry", new XAttribute("name", p.Key.Nombre), new XElement("certificate", p.Value),
                new XElement("protocol-settings", new XElement("min-version", "tls1-2"), new XElement("max-version", "max"))))
            .ToList();
        if (entradas.Count == 0)
            return Xml(new XElement("response", new XAttribute("status", "success"), new XAttribute("code", "7"), new XElement("result")));
        var resultado = new XElement("result", new XAttribute("total-count", entradas.Count), new XAttribute("count", entradas.Count));
        resultado.Add(m.Groups["perfil"].Success ? entradas : [new XElement("ssl-tls-service-profile", entradas)]);
        return Xml(new XElement("response", new XAttribute("status", "success"), new XAttribute("code", "19"), resultado));
    }

    private IResult Escribir(string xpath, string element)
    {
        var m = XpathDePerfiles().Match(xpath);
        if (!m.Success || !m.Groups["perfil"].Success) return Error("Bad Xpath", "6");
        XElement fragmento;
        try { fragmento = XElement.Parse("<entry>" + element + "</entry>"); }
        catch (System.Xml.XmlException) { return Error("Malformed Request", "3"); }
        var perfil = (m.Groups["shared"].Success ? Shared : m.Groups["vsys"].Value, m.Groups["perfil"].Value);
        if (fragmento.Element("certificate")?.Value is not { Length: > 0 } certificado)
        {
            if (!_candidata.ContainsKey(perfil)) return Error($"ssl-tls-service-profile -> {perfil.Item2} -> certificate is missing", "12");
        }
        else _candidata[perfil] = certificado;
        _cambiosSinCommit = true;
        return Xml(new XElement("response", new XAttribute("status", "success"), new XAttribute("code", "20"), new XElement("msg", "command succeeded")));
    }

    private IResult ImportarCertificado(string nombre, string ubicacion, string? pem)
    {
        X509Certificate2 certificado;
        try { certificado = X509Certificate2.CreateFromPem(pem ?? ""); }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            return Error($"Import of {nombre} failed. Failed to parse certificate", "");
        }
        // The same name again: the new certificate replaces it, and a key that was for another one goes.
        var anterior = _certificados.GetValueOrDefault((ubicacion, nombre));
        var clave = anterior is not null && anterior.Publico.RawData.AsSpan().SequenceEqual(certificado.RawData) ? anterior.ClavePem : null;
        _certificados[(ubicacion, nombre)] = new(certificado, certificado.ExportCertificatePem(), clave);
        _cambiosSinCommit = true;
        return Importado(nombre);
    }

    private IResult ImportarClave(string nombre, string ubicacion, string? pem, string passphrase)
    {
        if (string.IsNullOrEmpty(passphrase)) return Error($"Import of {nombre} failed. Passphrase is required", "");
        if (!_certificados.TryGetValue((ubicacion, nombre), out var certificado))
            return Error($"Import of {nombre} failed. Certificate {nombre} does not exist", "");
        try { using var _ = X509Certificate2.CreateFromPem(certificado.Pem, pem ?? ""); }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            return Error($"Import of {nombre} failed. Private key does not match certificate", "");
        }
        _certificados[(ubicacion, nombre)] = certificado with { ClavePem = pem };
        _cambiosSinCommit = true;
        return Importado(nombre);
    }

    private static IResult Importado(string nombre) => Xml(new XElement("response", new XAttribute("status", "success"),
        new XElement("result", $"Successfully imported {nombre} into candidate configuration")));

    private IResult Commit(string cmd)
    {
        if (cmd.Replace(" ", "") != "<commit></commit>") return Error("Malformed Request", "3");
        if (!_cambiosSinCommit)
            return Xml(new XElement("response", new XAttribute("status", "success"), new XAttribute("code", "19"),
                new XElement("msg", "There are no changes to commit.")));
        var trabajo = new Trabajo(_trabajos.Count + 1, new(_candidata), _sondeosPorCommit);
        _trabajos[trabajo.Id] = trabajo;
        _cambiosSinCommit = false;
        Ejecutar(trabajo);
        return Xml(new XElement("response", new XAttribute("status", "success"), new XAttribute("code", "19"),
            new XElement("result", new XElement("msg", new XElement("line", $"Commit job enqueued with jobid {trabajo.Id}")),
                new XElement("job", trabajo.Id))));
    }

    private IResult Operacion(string cmd, HttpContext contexto)
    {
        XElement comando;
        try { comando = XElement.Parse(cmd); }
        catch (System.Xml.XmlException) { return Error("Malformed Request", "3"); }
        if (comando.Name == "show" && comando.Element("system")?.Element("info") is not null)
            return Xml(new XElement("response", new XAttribute("status", "success"), new XElement("result", new XElement("system",
                new XElement("hostname", "PA-VM"), new XElement("model", "PA-VM"), new XElement("serial", "007051000012345"),
                new XElement("sw-version", "11.1.2"), new XElement("multi-vsys", "off")))));
        if (comando.Name == "show" && comando.Element("jobs")?.Element("id")?.Value is { } id)
        {
            JobPolls++;
            if (!int.TryParse(id, out var numero) || !_trabajos.TryGetValue(numero, out var trabajo))
                return Error($"job {id} not found", "");
            var activo = trabajo.Sondeos-- > 0;
            if (!activo && trabajo.Reinicio is { } nuevo)
            {
                (_deGestion, trabajo.Reinicio) = (nuevo, null);
                contexto.Abort();
                return Results.Empty;
            }
            return Xml(new XElement("response", new XAttribute("status", "success"), new XElement("result", new XElement("job",
                new XElement("id", trabajo.Id), new XElement("type", "Commit"), new XElement("status", activo ? "ACT" : trabajo.Estado),
                new XElement("result", activo ? "PEND" : trabajo.Resultado), new XElement("progress", activo ? 40 : 100),
                new XElement("details", activo ? null : trabajo.Detalles.Select(d => new XElement("line", d)))))));
        }
        return Error("Invalid command", "");
    }

    /// <summary>A job validates what it commits and ends.</summary>
    private void Ejecutar(Trabajo trabajo)
    {
        foreach (var ((ubicacion, perfil), nombre) in trabajo.Perfiles)
        {
            var certificado = _certificados.GetValueOrDefault((ubicacion, nombre))
                ?? (ubicacion != Shared ? _certificados.GetValueOrDefault((Shared, nombre)) : null);
            if (certificado is null)
                trabajo.Detalles.Add($"ssl-tls-service-profile -> {perfil} -> certificate '{nombre}' is not a valid reference");
            else if (certificado.ClavePem is null)
                trabajo.Detalles.Add($"ssl-tls-service-profile -> {perfil}: certificate '{nombre}' has no private key");
        }
        trabajo.Estado = "FIN";
        if (trabajo.Detalles.Count > 0)
        {
            trabajo.Resultado = "FAIL";
            trabajo.Detalles.Add("Commit failed");
            return;
        }
        trabajo.Resultado = "OK";
        trabajo.Detalles.Add("Configuration committed successfully");
        _activa = new(trabajo.Perfiles);
        if (DeGestion() is { } deGestion && deGestion.Thumbprint != _deGestion?.Thumbprint) trabajo.Reinicio = deGestion;
        if (!KeepOldCertificate) Servir();
    }

    /// <summary>The certificate, with its key, that the running configuration names for the management profile.</summary>
    private X509Certificate2? DeGestion() =>
        _perfilDeGestion is { } perfil && _activa.TryGetValue((_vsys, perfil), out var nombre) && _certificados.GetValueOrDefault((_vsys, nombre)) is { ClavePem: { } clave } c
            ? BoundTlsPorts.FromPem(c.Pem, clave) : null;

    /// <summary>Each profile's port serves the certificate (with its key) that the running configuration names.</summary>
    private void Servir()
    {
        foreach (var (perfil, puerto) in _puertos)
        {
            if (!_activa.TryGetValue(perfil, out var nombre)) continue;
            var certificado = _certificados.GetValueOrDefault((perfil.Ubicacion, nombre)) ?? _certificados.GetValueOrDefault((Shared, nombre));
            if (certificado?.ClavePem is { } clave) Ports.Bind(puerto, BoundTlsPorts.FromPem(certificado.Pem, clave));
        }
    }

    private static IResult Error(string mensaje, string codigo = "") => Xml(new XElement("response", new XAttribute("status", "error"),
        codigo.Length > 0 ? new XAttribute("code", codigo) : null,
        new XElement("msg", new XElement("line", mensaje))));

    private static IResult Xml(XElement respuesta, int estado = 200)
        => Results.Content(respuesta.ToString(SaveOptions.DisableFormatting), "application/xml", null, estado);

    public void Dispose() => Ports.Dispose();
}
