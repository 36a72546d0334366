// Stand-in for a Sophos Firewall (SFOS) XML API: POST /webconsole/APIController, multipart/form-data with the
// request in the part "reqxml" (<Request><Login>…</Login><Get|Set>…</Request>) and, for an upload, the PKCS#12 in
// a part named after its file. It answers what SophosClient sends: Get of AdminSettings, FirewallRule,
// FirewallRuleGroup and Certificate (with a Name filter); Set of Certificate (UploadCertificate, pkcs12), and
// Set operation="update" of FirewallRule, FirewallRuleGroup and AdminSettings. A wrong login answers
// <Login><status>Authentication Failure</status> and nothing else, as the firewall does. Updating a rule takes it
// out of its rule groups, as the firewall does (the installer puts it back). Each HTTPS WAF rule serves, on its
// listen port on loopback, the certificate it names; the portal serves its certificate on --portal-port, if given.
//   dotnet run --project stubs/Devices -- sophos [--port 4444] --username admin --password <p>
//       --rules web:9443:www.example.test+shop.example.test[,api:9444:api.example.test] [--group "WAF rules"]
//       [--portal-port 9440]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace Devices;

public sealed class SophosDevice : IDevice, IDisposable
{
    public const string ApplianceCertificate = "ApplianceCertificate";

    private readonly object _lock = new();
    private readonly string _username;
    private readonly string _password;
    private readonly int? _portalPort;
    private readonly Dictionary<string, X509Certificate2> _certificados = new(StringComparer.Ordinal);
    private readonly List<XElement> _reglas = [];
    private readonly Dictionary<string, List<string>> _grupos = new(StringComparer.Ordinal);
    private XElement _portal;

    public SophosDevice(DeviceOptions o)
    {
        _username = o.Require("username");
        _password = o.Require("password");
        _portalPort = o.OptionalInt("portal-port");
        var grupo = o.Get("group", "WAF rules");
        _grupos[grupo] = [];
        // A firewall (network) rule: listed, but not a WAF rule.
        _reglas.Add(new XElement("FirewallRule", new XElement("Name", "LAN to WAN"), new XElement("PolicyType", "Network"),
            new XElement("NetworkPolicy", new XElement("Action", "Accept"))));
        foreach (var entry in o.RequireList("rules"))
        {
            var parts = entry.Split(':');
            if (parts.Length != 3 || !int.TryParse(parts[1], out var port))
                throw new ArgumentException($"--rules: '{entry}' no es regla:puerto:dominio[+dominio...].");
            var dominios = parts[2].Split('+', StringSplitOptions.RemoveEmptyEntries);
            _reglas.Add(new XElement("FirewallRule",
                new XElement("Name", parts[0]),
                new XElement("PolicyType", "HTTPBased"),
                new XElement("HTTPBasedPolicy",
                    new XElement("HTTPS", "Enable"),
                    new XElement("Certificate", ApplianceCertificate),
                    new XElement("ListenPort", port),
                    new XElement("Domains", dominios.Select(d => new XElement("Domain", d))))));
            _grupos[grupo].Add(parts[0]);
        }
        _certificados[ApplianceCertificate] = SelfSigned("CN=Appliance Certificate");
        _portal = new XElement("WebAdminSettings",
            new XElement("HTTPSport", "4444"), new XElement("UserPortalHTTPSPort", "443"),
            new XElement("VPNPortalHTTPSPort", "8443"), new XElement("Certificate", ApplianceCertificate));
        lock (_lock) Servir();
    }

    public BoundTlsPorts Ports { get; } = new();

    /// <summary>How many times a certificate was uploaded under each name.</summary>
    public Dictionary<string, int> Uploads { get; } = new(StringComparer.Ordinal);

    /// <summary>The certificate names in the store.</summary>
    public IReadOnlyList<string> Certificates() { lock (_lock) return [.. _certificados.Keys]; }

    /// <summary>The certificate a rule names.</summary>
    public string? RuleCertificate(string rule) { lock (_lock) return Regla(rule)?.Element("HTTPBasedPolicy")?.Element("Certificate")?.Value; }

    /// <summary>The rule groups that hold the rule.</summary>
    public IReadOnlyList<string> GroupsOf(string rule) { lock (_lock) return [.. _grupos.Where(g => g.Value.Contains(rule)).Select(g => g.Key)]; }

    /// <summary>Adds a rule as the firewall's admin would (a WAF rule with HTTPS on or off, or a network rule).</summary>
    public void AddRule(string name, bool waf, bool https, int port, params string[] domains)
    {
        lock (_lock)
        {
            _reglas.Add(new XElement("FirewallRule", new XElement("Name", name), new XElement("PolicyType", waf ? "HTTPBased" : "Network"),
                new XElement(waf ? "HTTPBasedPolicy" : "NetworkPolicy",
                    new XElement("HTTPS", https ? "Enable" : "Disable"),
                    new XElement("Certificate", ApplianceCertificate),
                    new XElement("ListenPort", port),
                    new XElement("Domains", domains.Select(d => new XElement("Domain", d))))));
            Servir();
        }
    }

    public void Map(WebApplication app) => app.MapPost("/webconsole/APIController", async (HttpRequest request) =>
    {
        var form = await request.ReadFormAsync();
        var respuesta = new XElement("Response", new XAttribute("APIVersion", "2000.1"), new XAttribute("IPS_CAT_VER", "1"));
        XElement pedido;
        try { pedido = XElement.Parse(form["reqxml"].ToString()); }
        catch (System.Xml.XmlException)
        {
            respuesta.Add(new XElement("Status", new XAttribute("code", "529"), "Input request file is Invalid"));
            return Xml(respuesta);
        }
        var login = pedido.Element("Login");
        if (login?.Element("Username")?.Value != _username || login?.Element("Password")?.Value != _password)
        {
            respuesta.Add(new XElement("Login", new XElement("status", "Authentication Failure")));
            return Xml(respuesta);
        }
        respuesta.Add(new XElement("Login", new XElement("status", "Authentication Successful")));
        var archivos = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var archivo in form.Files)
        {
            using var memoria = new MemoryStream();
            await archivo.CopyToAsync(memoria);
            archivos[archivo.FileName] = memoria.ToArray();
        }
        lock (_lock)
        {
            foreach (var operacion in pedido.Elements().Where(e => e.Name != "Login"))
                foreach (var entidad in operacion.Elements())
                    respuesta.Add(operacion.Name.LocalName switch
                    {
                        "Get" => Leer(entidad),
                        "Set" => Escribir(entidad, operacion.Attribute("operation")?.Value ?? "add", archivos),
                        _ => Estado(entidad.Name.LocalName, "529", "Input request file is Invalid"),
                    });
            Servir();
        }
        return Xml(respuesta);
    });

    private static IResult Xml(XElement respuesta) => Results.Content(respuesta.ToString(), "application/xml");

    private IEnumerable<XElement> Leer(XElement entidad)
    {
        switch (entidad.Name.LocalName)
        {
            case "AdminSettings":
                return [new XElement("AdminSettings", new XAttribute("transactionid", ""), new XElement(_portal))];
            // A Get of FirewallRule returns every rule and ignores any Filter in the request,
            // whereas the firewall's XML API applies Filter criteria to a Get; only the
            // Certificate case below reads a Name filter.
            case "FirewallRule":
                return _reglas.Count == 0 ? [SinRegistros("FirewallRule")]
                    : _reglas.Select(r => new XElement("FirewallRule", new XAttribute("transactionid", ""), r.Elements()));
            case "FirewallRuleGroup":
                return _grupos.Select(g => new XElement("FirewallRuleGroup", new XAttribute("transactionid", ""),
                    new XElement("Name", g.Key),
                    new XElement("SecurityPolicyList", g.Value.Select(r => new XElement("SecurityPolicy", r))),
                    new XElement("Policytype", "Any")));
            case "Certificate":
                var filtro = entidad.Element("Filter")?.Elements("key").FirstOrDefault(k => k.Attribute("name")?.Value == "Name")?.Value;
                var nombres = _certificados.Keys.Where(n => filtro is null || n == filtro).ToList();
                return nombres.Count == 0 ? [SinRegistros("Certificate")]
                    : nombres.Select(n => new XElement("Certificate", new XAttribute("transactionid", ""),
                        new XElement("Name", n), new XElement("CertificateFormat", "pkcs12")));
            default:
                return [Estado(entidad.Name.LocalName, "529", "Input request file is Invalid")];
        }
    }

    private XElement Escribir(XElement entidad, string operacion, Dictionary<string, byte[]> archivos)
    {
        var tipo = entidad.Name.LocalName;
        switch (tipo)
        {
            case "Certificate" when entidad.Element("Action")?.Value == "UploadCertificate":
            {
                var nombre = entidad.Element("Name")?.Value;
                if (string.IsNullOrEmpty(nombre) || entidad.Element("CertificateFormat")?.Value != "pkcs12"
                    || entidad.Element("CertificateFile")?.Value is not { } archivo || !archivos.TryGetValue(archivo, out var p12))
                    return Estado(tipo, "500", "Operation failed. Certificate file is missing.");
                X509Certificate2 certificado;
                try { certificado = X509CertificateLoader.LoadPkcs12(p12, entidad.Element("Password")?.Value, X509KeyStorageFlags.Exportable); }
                catch (CryptographicException) { return Estado(tipo, "500", "Operation failed. Invalid certificate password."); }
                if (!certificado.HasPrivateKey) return Estado(tipo, "500", "Operation failed. Private key is missing.");
                // Uploading under a name already in the store replaces that certificate.
                _certificados[nombre] = certificado;
                Uploads[nombre] = Uploads.GetValueOrDefault(nombre) + 1;
                return Estado(tipo, "200", "Configuration applied successfully.");
            }
            case "FirewallRule" when operacion == "update":
            {
                var nombre = entidad.Element("Name")?.Value;
                var i = _reglas.FindIndex(r => r.Element("Name")?.Value == nombre);
                if (i < 0) return Estado(tipo, "541", "Operation failed. Entity not found.");
                if (entidad.Element("HTTPBasedPolicy")?.Element("Certificate")?.Value is { } cert && !_certificados.ContainsKey(cert))
                    return Estado(tipo, "541", $"Operation failed. Certificate '{cert}' does not exist.");
                var nueva = new XElement("FirewallRule", entidad.Elements());
                _reglas[i] = nueva;
                // Updating a rule detaches it from its rule groups.
                foreach (var grupo in _grupos.Values) grupo.Remove(nombre!);
                return Estado(tipo, "200", "Configuration applied successfully.");
            }
            case "FirewallRuleGroup" when operacion == "update":
            {
                var nombre = entidad.Element("Name")?.Value;
                if (nombre is null || !_grupos.ContainsKey(nombre)) return Estado(tipo, "541", "Operation failed. Entity not found.");
                var reglas = entidad.Element("SecurityPolicyList")?.Elements("SecurityPolicy").Select(e => e.Value).ToList() ?? [];
                if (reglas.FirstOrDefault(r => Regla(r) is null) is { } falta)
                    return Estado(tipo, "541", $"Operation failed. Rule '{falta}' does not exist.");
                _grupos[nombre] = reglas.Distinct().ToList();
                return Estado(tipo, "200", "Configuration applied successfully.");
            }
            case "AdminSettings" when operacion == "update":
            {
                var web = entidad.Element("WebAdminSettings");
                if (web?.Element("Certificate")?.Value is not { } cert || !_certificados.ContainsKey(cert))
                    return Estado(tipo, "541", "Operation failed. Certificate does not exist.");
                foreach (var campo in web.Elements())
                {
                    if (_portal.Element(campo.Name) is { } actual) actual.Value = campo.Value;
                    else _portal.Add(new XElement(campo));
                }
                return Estado(tipo, "200", "Configuration applied successfully.");
            }
            // Any Set that matches none of the cases above answers code 529, so adding a
            // FirewallRule with operation="add" fails here, whereas the firewall accepts Set
            // operation="add" for new rules.
            default:
                return Estado(tipo, "529", "Input request file is Invalid");
        }
    }

    private XElement? Regla(string nombre) => _reglas.FirstOrDefault(r => r.Element("Name")?.Value == nombre);

    private static XElement Estado(string tipo, string codigo, string texto)
        => new(tipo, new XAttribute("transactionid", ""), new XElement("Status", new XAttribute("code", codigo), texto));

    private static XElement SinRegistros(string tipo) => new(tipo, new XElement("Status", "No. of records Zero."));

    /// <summary>Each HTTPS WAF rule serves the certificate it names on its listen port; the portal on --portal-port.</summary>
    private void Servir()
    {
        foreach (var regla in _reglas)
        {
            var web = regla.Element("HTTPBasedPolicy");
            if (web?.Element("HTTPS")?.Value != "Enable" || !int.TryParse(web.Element("ListenPort")?.Value, out var puerto)) continue;
            if (web.Element("Certificate")?.Value is { } nombre && _certificados.TryGetValue(nombre, out var cert))
                Ports.Bind(puerto, cert);
        }
        if (_portalPort is { } portal && _certificados.TryGetValue(_portal.Element("Certificate")!.Value, out var delPortal))
            Ports.Bind(portal, delPortal);
    }

    private static X509Certificate2 SelfSigned(string subject)
    {
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    public void Dispose() => Ports.Dispose();
}
