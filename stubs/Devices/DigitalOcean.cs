// Stand-in for the DigitalOcean API's certificates (https://api.digitalocean.com/v2/certificates: POST a custom
// certificate, GET the list, DELETE one), with the bearer token it is started with (another answers 401, as the
// API does), and for one load balancer whose HTTPS listener, on --lb-port, serves the certificate its state names.
// Binding the listener to an uploaded certificate is not one of the calls the agent makes, so the listener keeps
// the certificate it starts with.
// DigitalOceanClient names its host, so the stand-in answers as api.digitalocean.com: a hosts-file line maps the name
// to 127.0.0.1, it listens on 127.0.0.1:443, and its certificate for that name comes from a test CA it makes at
// start and writes to --ca-file, which the agent's process trusts through SSL_CERT_FILE (README: "Plesk, cPanel and DigitalOcean").
//   echo '127.0.0.1 api.digitalocean.com' >> /etc/hosts
//   dotnet run --project stubs/Devices -- digitalocean --port 443 --token <t> --lb-port <n> --ca-file /tmp/clm-do/ca.pem
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Devices;

public sealed class DigitalOceanDevice : IDevice, IServesManagementCertificate, IDisposable
{
    public const string ApiHost = "api.digitalocean.com";

    private readonly object _lock = new();
    private readonly string _token;
    private readonly int _lbPort;
    private readonly List<Certificado> _certificates = [];

    public DigitalOceanDevice(DeviceOptions o)
    {
        _token = o.Require("token");
        _lbPort = int.Parse(o.Require("lb-port"));
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=DigitalOcean stand-in test CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + ApiHost, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(ApiHost);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var leaf = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(6), RandomNumberGenerator.GetBytes(8));
        ManagementCertificate = BoundTlsPorts.FromPem(leaf.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
        if (o.Optional("ca-file") is { } caFile)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caFile))!);
            File.WriteAllText(caFile, ca.ExportCertificatePem());
        }

        // The load balancer's listener starts with a certificate of its own, uploaded like any other.
        var (lbPem, lbKeyPem) = DevicesProgram.SelfSignedPem("CN=lb.example.test");
        var inicial = Certificado.Subido("lb-initial", lbPem, lbKeyPem);
        _certificates.Add(inicial);
        ListenerCertificateId = inicial.Id;
        Ports.Bind(_lbPort, inicial.Served);
    }

    /// <summary>The certificate for api.digitalocean.com the API serves.</summary>
    public X509Certificate2? ManagementCertificate { get; }

    /// <summary>The load balancer's TLS port.</summary>
    public BoundTlsPorts Ports { get; } = new();

    /// <summary>The id of the certificate the load balancer's HTTPS listener uses.</summary>
    public string ListenerCertificateId { get; }

    /// <summary>The uploaded certificates: id, name and SHA-256 of the leaf.</summary>
    public IReadOnlyList<(string Id, string Name, string Sha256)> Certificates
    {
        get { lock (_lock) return [.. _certificates.Select(c => (c.Id, c.Name, c.Sha256))]; }
    }

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/v2/certificates").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString() == "Bearer " + _token
                ? await next(context)
                : Results.Json(new JsonObject { ["id"] = "Unauthorized", ["message"] = "Unable to authenticate you" }, statusCode: 401));

        api.MapPost("", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            string? Campo(string name) => body?[name]?.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string?)body[name] : null;
            var name = Campo("name");
            if (Campo("type") != "custom" || string.IsNullOrWhiteSpace(name))
                return Unprocessable("name and a type of custom are required here");
            lock (_lock)
            {
                if (_certificates.Any(c => c.Name == name))
                    return Unprocessable($"a certificate named {name} already exists");
                Certificado subido;
                try
                {
                    subido = Certificado.Subido(name, Campo("leaf_certificate") ?? "", Campo("private_key") ?? "");
                }
                catch (CryptographicException e)
                {
                    return Unprocessable("the leaf certificate and private key are not a valid pair: " + e.Message);
                }
                _certificates.Add(subido);
                return Results.Json(new JsonObject { ["certificate"] = subido.Json() }, statusCode: 201);
            }
        });

        api.MapGet("", (int? page, int? per_page) =>
        {
            var size = Math.Clamp(per_page ?? 20, 1, 200);
            lock (_lock)
                return Results.Json(new JsonObject
                {
                    ["certificates"] = new JsonArray([.. _certificates.Skip((Math.Max(page ?? 1, 1) - 1) * size).Take(size).Select(c => (JsonNode)c.Json())]),
                    ["links"] = new JsonObject(),
                    ["meta"] = new JsonObject { ["total"] = _certificates.Count },
                });
        });

        api.MapDelete("/{id}", (string id) =>
        {
            lock (_lock)
            {
                if (_certificates.FirstOrDefault(c => c.Id == id) is not { } certificado)
                    return Results.Json(new JsonObject { ["id"] = "not_found", ["message"] = "The resource you were accessing could not be found." }, statusCode: 404);
                if (id == ListenerCertificateId)
                    return Unprocessable("the certificate is in use by a load balancer");
                _certificates.Remove(certificado);
                return Results.NoContent();
            }
        });
    }

    private static IResult Unprocessable(string message)
        => Results.Json(new JsonObject { ["id"] = "unprocessable_entity", ["message"] = message }, statusCode: 422);

    public void Dispose() => Ports.Dispose();

    private sealed record Certificado(string Id, string Name, X509Certificate2 Served, DateTimeOffset CreatedAt)
    {
        public string Sha256 { get; } = Convert.ToHexString(SHA256.HashData(Served.RawData));

        public static Certificado Subido(string name, string leafPem, string keyPem)
            => new(Guid.NewGuid().ToString(), name, BoundTlsPorts.FromPem(leafPem, keyPem), DateTimeOffset.UtcNow);

        public JsonObject Json() => new()
        {
            ["id"] = Id,
            ["name"] = Name,
            ["type"] = "custom",
            ["state"] = "verified",
            ["not_after"] = Served.NotAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["sha1_fingerprint"] = Convert.ToHexString(SHA1.HashData(Served.RawData)).ToLowerInvariant(),
            ["dns_names"] = new JsonArray([.. Served.Extensions.OfType<X509SubjectAlternativeNameExtension>()
                .SelectMany(e => e.EnumerateDnsNames()).Select(n => (JsonNode)n)]),
            ["created_at"] = CreatedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
        };
    }
}
