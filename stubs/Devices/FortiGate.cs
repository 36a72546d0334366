// Stand-in for a FortiGate's REST API (FortiOS 7.x, /api/v2, Authorization: Bearer <token>), as FortiGateClient calls
// it: monitor/vpn-certificate/ca/import, cmdb/vpn.certificate/local (GET one, POST, DELETE), the consumer objects
// cmdb/vpn.ssl/settings (servercert), cmdb/system/global (admin-server-cert) and cmdb/user/setting (auth-cert) by GET
// and PUT, monitor/system/status (serial, version, build) and cmdb/firewall/vip (list, GET one, PUT). A wrong token
// answers 401 as FortiOS does. CA imports answer as FortiOS does: -328 when the CA is already there, -324 for an RSA CA
// on an evaluation licence (a serial starting FGVMEV), and 500 without a code while the CA store is still settling from
// the previous import (--ca-settle-ms). A certificate in use cannot be deleted (-23). Each TLS VIP serves, on its
// extport on loopback, the first certificate of its list; the SSL-VPN serves its servercert on --sslvpn-port, if
// given; the API port serves the admin-server-cert once it is set to one of the local certificates.
//   dotnet run --project stubs/Devices -- fortigate [--port 9443] --token <t> [--serial FGVM01TM24000001]
//       [--version v7.4.3 --build 2573] [--vips web:9444[,nat:2222:static-nat]] [--vip-certificate-form list|name]
//       [--sslvpn-port 10443] [--ca-settle-ms 0]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Devices;

public sealed class FortiGateDevice : IDevice, IServesManagementCertificate, IDisposable
{
    private sealed class Vip(string nombre, string tipo, int puerto, List<string> certificados)
    {
        public string Nombre { get; } = nombre;
        public string Tipo { get; } = tipo;
        public int Puerto { get; } = puerto;
        public List<string> Certificados { get; set; } = certificados;
        public bool Tls => Tipo == "server-load-balance";
    }

    private const string AutoFirmado = "self-sign";
    private readonly object _lock = new();
    private readonly string _token;
    private readonly string _serial;
    private readonly string _version;
    private readonly int _build;
    private readonly bool _vipComoLista;
    private readonly int? _puertoSslVpn;
    private readonly TimeSpan _asentamientoDeCa;
    private readonly Dictionary<string, (X509Certificate2 Certificado, string Range)> _locales = new(StringComparer.Ordinal);
    private readonly List<(string Nombre, byte[] Der)> _cas = [];
    private readonly Dictionary<string, string> _consumidores = new(StringComparer.Ordinal);
    private readonly List<Vip> _vips = [];
    private DateTimeOffset _ultimaCa = DateTimeOffset.MinValue;

    public FortiGateDevice(DeviceOptions o)
    {
        _token = o.Require("token");
        _serial = o.Get("serial", "FGVM01TM24000001");
        _version = o.Get("version", "v7.4.3");
        _build = int.Parse(o.Get("build", "2573"));
        _vipComoLista = o.Get("vip-certificate-form", "list") == "list";
        _puertoSslVpn = o.OptionalInt("sslvpn-port");
        _asentamientoDeCa = TimeSpan.FromMilliseconds(int.Parse(o.Get("ca-settle-ms", "0")));
        foreach (var nombre in new[] { "Fortinet_Factory", "Fortinet_SSL", AutoFirmado })
            _locales[nombre] = (DevicesProgram.SelfSigned("CN=" + nombre), "global");
        _consumidores["vpn.ssl/settings:servercert"] = "Fortinet_Factory";
        _consumidores["system/global:admin-server-cert"] = AutoFirmado;
        _consumidores["user/setting:auth-cert"] = "Fortinet_Factory";
        foreach (var entry in o.List("vips"))
        {
            var parts = entry.Split(':');
            if (parts.Length is < 2 or > 3 || !int.TryParse(parts[1], out var port) || (parts.Length == 3 && parts[2] != "static-nat"))
                throw new ArgumentException($"--vips: '{entry}' no es nombre:puerto[:static-nat].");
            _vips.Add(parts.Length == 3 ? new Vip(parts[0], "static-nat", port, []) : new Vip(parts[0], "server-load-balance", port, ["Fortinet_SSL"]));
        }
        lock (_lock) Servir();
    }

    public BoundTlsPorts Ports { get; } = new();

    /// <summary>How many CA imports were asked for.</summary>
    public int CaImports { get; private set; }

    /// <summary>The imported CAs' subjects.</summary>
    public IReadOnlyList<string> CaSubjects() { lock (_lock) return [.. _cas.Select(c => X509CertificateLoader.LoadCertificate(c.Der).Subject)]; }

    /// <summary>The local certificates' names.</summary>
    public IReadOnlyList<string> LocalCertificates() { lock (_lock) return [.. _locales.Keys]; }

    /// <summary>The certificate names a VIP's ssl-certificate lists.</summary>
    public IReadOnlyList<string> VipCertificates(string vip) { lock (_lock) return [.. _vips.First(v => v.Nombre == vip).Certificados]; }

    /// <summary>The certificate a consumer field names (servercert, admin-server-cert, auth-cert).</summary>
    public string ConsumerCertificate(string campo) { lock (_lock) return _consumidores.First(c => c.Key.EndsWith(":" + campo)).Value; }

    public X509Certificate2? ManagementCertificate
    {
        get { lock (_lock) return _consumidores["system/global:admin-server-cert"] is var n && n != AutoFirmado ? _locales[n].Certificado : null; }
    }

    public void Map(WebApplication app)
    {
        // This stub checks only the Authorization: Bearer header. FortiOS also accepts the API
        // token as an access_token query parameter, which this stub answers with 401.
        var api = app.MapGroup("/api/v2").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString() == "Bearer " + _token
                ? await next(context)
                : Results.Json(new { http_status = 401, status = "error" }, statusCode: 401));

        api.MapGet("/monitor/system/status", () => Respuesta(new { model_name = "FortiGate", model_number = "VM64", hostname = "FGVM" },
            extra: new() { ["serial"] = _serial, ["version"] = _version, ["build"] = _build }));

        api.MapPost("/monitor/vpn-certificate/ca/import", async (HttpRequest request) =>
        {
            var cuerpo = await JsonNode.ParseAsync(request.Body) as JsonObject;
            lock (_lock)
            {
                CaImports++;
                byte[] der;
                X509Certificate2 ca;
                try
                {
                    der = Convert.FromBase64String(cuerpo?["file_content"]?.GetValue<string>() ?? "");
                    ca = X509CertificateLoader.LoadCertificate(der);
                }
                catch (Exception e) when (e is FormatException or CryptographicException or InvalidOperationException)
                {
                    return Falla(500, -651);
                }
                // The CA store takes a moment after each import; meanwhile it fails without a code.
                if (DateTimeOffset.UtcNow - _ultimaCa < _asentamientoDeCa)
                    return Results.Json(new { http_method = "POST", status = "error", http_status = 500 }, statusCode: 500);
                if (_cas.Any(c => c.Der.AsSpan().SequenceEqual(der))) return Falla(500, -328);
                if (_serial.StartsWith("FGVMEV", StringComparison.OrdinalIgnoreCase) && ca.GetRSAPublicKey() is not null)
                    return Falla(500, -324);
                var nombre = "CA_Cert_" + (_cas.Count + 1);
                _cas.Add((nombre, der));
                _ultimaCa = DateTimeOffset.UtcNow;
                return Respuesta(new { mkey = nombre });
            }
        });

        api.MapGet("/cmdb/vpn.certificate/local/{name}", (string name) =>
        {
            lock (_lock)
                return _locales.TryGetValue(name, out var local)
                    ? Respuesta(new[] { new { name, range = local.Range, source = "user" } })
                    : Falla(404, -3);
        });

        api.MapPost("/cmdb/vpn.certificate/local", async (HttpRequest request) =>
        {
            var cuerpo = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var nombre = cuerpo?["name"]?.GetValue<string>();
            lock (_lock)
            {
                if (string.IsNullOrEmpty(nombre)) return Falla(500, -651);
                if (_locales.ContainsKey(nombre)) return Falla(500, -5);
                try
                {
                    var certificado = BoundTlsPorts.FromPem(cuerpo!["certificate"]?.GetValue<string>() ?? "", cuerpo["private-key"]?.GetValue<string>() ?? "");
                    _locales[nombre] = (certificado, cuerpo["range"]?.GetValue<string>() ?? "vdom");
                }
                catch (Exception e) when (e is CryptographicException or ArgumentException) { return Falla(500, -651); }
                return Respuesta(new { mkey = nombre });
            }
        });

        api.MapDelete("/cmdb/vpn.certificate/local/{name}", (string name) =>
        {
            lock (_lock)
            {
                if (!_locales.ContainsKey(name)) return Falla(404, -3);
                if (_consumidores.ContainsValue(name) || _vips.Any(v => v.Certificados.Contains(name))) return Falla(500, -23);
                _locales.Remove(name);
                return Respuesta(new { mkey = name });
            }
        });

        foreach (var (ruta, campo) in new[] { ("vpn.ssl/settings", "servercert"), ("system/global", "admin-server-cert"), ("user/setting", "auth-cert") })
        {
            var clave = ruta + ":" + campo;
            api.MapGet("/cmdb/" + ruta, () => { lock (_lock) return Respuesta(new Dictionary<string, string> { [campo] = _consumidores[clave] }); });
            api.MapPut("/cmdb/" + ruta, async (HttpRequest request) =>
            {
                var cuerpo = await JsonNode.ParseAsync(request.Body) as JsonObject;
                var nombre = cuerpo?[campo]?.GetValue<string>();
                lock (_lock)
                {
                    if (nombre is null || !_locales.ContainsKey(nombre)) return Falla(500, -3);
                    _consumidores[clave] = nombre;
                    Servir();
                    return Respuesta(new { });
                }
            });
        }

        api.MapGet("/cmdb/firewall/vip", () => { lock (_lock) return Respuesta(_vips.Select(ComoJson).ToArray()); });

        api.MapGet("/cmdb/firewall/vip/{name}", (string name) =>
        {
            lock (_lock)
                return _vips.FirstOrDefault(v => v.Nombre == name) is { } vip ? Respuesta(new[] { ComoJson(vip) }) : Falla(404, -3);
        });

        api.MapPut("/cmdb/firewall/vip/{name}", async (string name, HttpRequest request) =>
        {
            var cuerpo = await JsonNode.ParseAsync(request.Body) as JsonObject;
            lock (_lock)
            {
                if (_vips.FirstOrDefault(v => v.Nombre == name) is not { } vip) return Falla(404, -3);
                var certificados = cuerpo?["ssl-certificate"] switch
                {
                    JsonArray lista => lista.Select(e => e?["name"]?.GetValue<string>()).ToList(),
                    JsonValue uno => [uno.GetValue<string>()],
                    _ => null,
                };
                if (certificados is null || certificados.Count == 0) return Falla(500, -651);
                if (certificados.Any(c => c is null || !_locales.ContainsKey(c))) return Falla(500, -3);
                vip.Certificados = certificados!;
                Servir();
                return Respuesta(new { mkey = name });
            }
        });
    }

    private object ComoJson(Vip vip)
    {
        var json = new Dictionary<string, object?> { ["name"] = vip.Nombre, ["type"] = vip.Tipo, ["extport"] = vip.Puerto.ToString(), ["extip"] = "127.0.0.1" };
        if (vip.Tls)
        {
            json["server-type"] = "https";
            json["ssl-certificate"] = _vipComoLista ? vip.Certificados.Select(c => new { name = c }).ToArray() : vip.Certificados.FirstOrDefault() ?? "";
        }
        return json;
    }

    /// <summary>Each TLS VIP serves the first certificate it lists; the SSL-VPN its servercert.</summary>
    private void Servir()
    {
        foreach (var vip in _vips.Where(v => v.Tls && v.Certificados.Count > 0))
            Ports.Bind(vip.Puerto, _locales[vip.Certificados[0]].Certificado);
        if (_puertoSslVpn is { } puerto)
            Ports.Bind(puerto, _locales[_consumidores["vpn.ssl/settings:servercert"]].Certificado);
    }

    private IResult Respuesta(object results, Dictionary<string, object>? extra = null)
    {
        // Every success reports http_method GET and vdom root, whatever the request's method or
        // vdom query parameter. FortiOS echoes the method actually used and honours ?vdom= to
        // choose the VDOM.
        var json = new Dictionary<string, object> { ["http_method"] = "GET", ["results"] = results, ["vdom"] = "root", ["status"] = "success", ["http_status"] = 200 };
        foreach (var (k, v) in extra ?? []) json[k] = v;
        return Results.Json(json);
    }

    private static IResult Falla(int estado, int codigo)
        => Results.Json(new { status = "error", http_status = estado, error = codigo }, statusCode: estado);

    public void Dispose() => Ports.Dispose();
}
