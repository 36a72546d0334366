// Stand-in for a Proxmox VE host's REST API (pveproxy, /api2/json), as ProxmoxClient calls it with an API token
// (Authorization: PVEAPIToken <id>=<secret>, '=' or a space between them): GET /nodes, GET /nodes/{node}/version,
// GET /access/permissions?path=…, POST /nodes/{node}/certificates/custom (form: certificates, key, force, restart).
// A wrong token answers 401 as pveproxy does; an upload without Sys.Modify on /nodes/{node}, 403. The host answers
// as the first node listed: its pveproxy serves the certificate uploaded to that node on the API port itself (the
// port a Proxmox binding names), from the upload on; the other nodes keep theirs in memory.
//   dotnet run --project stubs/Devices -- proxmox [--port 8006] --token-id root@pam!orbit --token-secret <s>
//       [--nodes pve[,pve2...]] [--privileges Sys.Audit,Sys.Modify]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Devices;

public sealed class ProxmoxDevice : IDevice, IServesManagementCertificate
{
    private readonly object _lock = new();
    private readonly string _tokenId;
    private readonly string _tokenSecret;
    private readonly List<string> _nodes;
    private readonly HashSet<string> _privileges;
    private readonly Dictionary<string, X509Certificate2> _custom = new(StringComparer.Ordinal);

    public ProxmoxDevice(DeviceOptions o)
    {
        _tokenId = o.Require("token-id");
        _tokenSecret = o.Require("token-secret");
        _nodes = [.. o.List("nodes", "pve")];
        _privileges = [.. o.List("privileges", "Sys.Audit,Sys.Modify")];
    }

    /// <summary>The node the API answers as (its pveproxy is the one listening), or null with no node.</summary>
    public string? LocalNode => _nodes.FirstOrDefault();

    /// <summary>The custom certificate uploaded to <paramref name="node"/>, or null.</summary>
    public X509Certificate2? CustomCertificate(string node) { lock (_lock) return _custom.GetValueOrDefault(node); }

    public X509Certificate2? ManagementCertificate
    {
        get { lock (_lock) return LocalNode is { } local ? _custom.GetValueOrDefault(local) : null; }
    }

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/api2/json").AddEndpointFilter(async (context, next) =>
            Autenticado(context.HttpContext.Request) ? await next(context) : Results.StatusCode(401));

        api.MapGet("/nodes", () => Datos(_nodes.Select(n => new { node = n, status = "online", type = "node" })));

        api.MapGet("/nodes/{node}/version", (string node) => _nodes.Contains(node)
            ? Datos(new { version = "8.2.4", release = "8.2", repoid = "faa83925c9641325" })
            : Falla(500, $"hostname lookup '{node}' failed - failed to get address info for: {node}: Name or service not known"));

        api.MapGet("/access/permissions", (string? path) =>
        {
            // The token's privileges hold on / and below; a path under a node that does not exist gives none.
            var ruta = string.IsNullOrEmpty(path) ? "/" : path;
            var aplica = !ruta.StartsWith("/nodes/", StringComparison.Ordinal) || _nodes.Contains(ruta["/nodes/".Length..].Split('/')[0]);
            var privilegios = aplica ? _privileges.ToDictionary(p => p, _ => 1) : [];
            return Datos(new Dictionary<string, Dictionary<string, int>> { [ruta] = privilegios });
        });

        api.MapPost("/nodes/{node}/certificates/custom", async (string node, HttpRequest request) =>
        {
            if (!_nodes.Contains(node))
                return Falla(500, $"hostname lookup '{node}' failed - failed to get address info for: {node}: Name or service not known");
            if (!_privileges.Contains("Sys.Modify"))
                return Falla(403, $"Permission check failed (/nodes/{node}, Sys.Modify)");
            var form = await request.ReadFormAsync();
            string certificates = form["certificates"].ToString(), key = form["key"].ToString();
            X509Certificate2 certificado;
            try { certificado = BoundTlsPorts.FromPem(certificates, key); }
            catch (Exception e) when (e is CryptographicException or ArgumentException)
            {
                return Falla(400, "Parameter verification failed.", new { certificates = "unable to load certificate or key - " + e.Message });
            }
            lock (_lock)
            {
                if (_custom.ContainsKey(node) && form["force"] != "1")
                    return Falla(500, "Custom certificate file exists but force option is not set.");
                // restart=1: pveproxy reloads with it at once.
                _custom[node] = certificado;
            }
            var huella = string.Join(':', SHA256.HashData(certificado.RawData).Select(b => b.ToString("X2")));
            return Datos(new
            {
                filename = "pveproxy-ssl.pem",
                fingerprint = huella,
                subject = certificado.Subject,
                issuer = certificado.Issuer,
                notbefore = certificado.NotBefore.ToUniversalTime().Subtract(DateTime.UnixEpoch).TotalSeconds,
                notafter = certificado.NotAfter.ToUniversalTime().Subtract(DateTime.UnixEpoch).TotalSeconds,
            });
        });
    }

    /// <summary>PVEAPIToken user@realm!tokenid=secret (or a space before the secret).</summary>
    private bool Autenticado(HttpRequest request)
    {
        var cabecera = request.Headers.Authorization.ToString();
        const string esquema = "PVEAPIToken ";
        if (!cabecera.StartsWith(esquema, StringComparison.Ordinal)) return false;
        var valor = cabecera[esquema.Length..].Trim();
        var corte = valor.IndexOfAny(['=', ' '], valor.IndexOf('!') + 1);
        return corte > 0 && valor[..corte] == _tokenId && valor[(corte + 1)..].Trim() == _tokenSecret;
    }

    private static IResult Datos(object data) => Results.Json(new { data });

    private static IResult Falla(int estado, string mensaje, object? errores = null)
        => Results.Json(new { data = (object?)null, message = mensaje + "\n", errors = errores }, statusCode: estado);
}
