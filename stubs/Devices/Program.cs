// Stand-in for the network devices the installers and discoverers talk to (PAN-OS, FortiGate,
// Proxmox, ...): one device per process, its management API over HTTPS on loopback only with a
// self-signed certificate it makes at start (its SHA-256 printed, to pin), and on each TLS port its
// state binds, the certificate that state names (BoundTlsPorts). A file per device kind; each answers
// only the calls the project's client makes and keeps what it is sent in memory.
//   dotnet run --project stubs/Devices -- <kind> [--port <n>] [--<option> <value> ...]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Logging.Console;

namespace Devices;

/// <summary>A device kind: its routes on the management API, from the options it is started with.</summary>
public interface IDevice
{
    void Map(WebApplication app);
}

/// <summary>
/// A device whose management API itself serves a certificate its state binds (Proxmox: pveproxy serves the uploaded
/// certificate on the API port); null, the stand-in's own.
/// </summary>
public interface IServesManagementCertificate
{
    X509Certificate2? ManagementCertificate { get; }
}

public static class DevicesProgram
{
    /// <summary>Each device file adds its kind here.</summary>
    private static readonly Dictionary<string, Func<DeviceOptions, IDevice>> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["checkpoint"] = o => new CheckPointDevice(o),
        ["sophos"] = o => new SophosDevice(o),
        ["netscaler"] = o => new NetScalerDevice(o),
        ["kubernetes"] = o => new KubernetesDevice(o),
        ["f5"] = o => new F5Device(o),
        ["fortiweb"] = o => new FortiWebDevice(o),
        ["plesk"] = o => new PleskDevice(o),
        ["cpanel"] = o => new CpanelDevice(o),
        ["digitalocean"] = o => new DigitalOceanDevice(o),
        ["proxmox"] = o => new ProxmoxDevice(o),
        ["panos"] = o => new PanOsDevice(o),
        ["fortigate"] = o => new FortiGateDevice(o),
        ["xenserver"] = o => new XenServerDevice(o),
        ["vsphere"] = o => new VsphereDevice(o),
    };

    public static async Task<int> Main(string[] args)
    {
        await using var device = await StartAsync(args);
        Console.WriteLine($"{device.Kind} (stand-in) escuchando en {device.Url}  sha256 {device.CertificateSha256}  (Ctrl+C para parar)");
        await device.App.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>Starts the device <c>args[0]</c>; <c>--port</c> defaults to a free one, the other options are the device's.</summary>
    public static async Task<RunningDevice> StartAsync(string[] args)
    {
        if (args.Length == 0 || !Kinds.TryGetValue(args[0], out var create))
            throw new ArgumentException($"Uso: <{string.Join('|', Kinds.Keys)}> [--port <n>] [--<opción> <valor> ...]");
        var options = DeviceOptions.Parse(args.Skip(1).ToArray());
        var device = create(options);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<ConsoleLoggerOptions>(console => console.LogToStandardErrorThreshold = LogLevel.Trace);
        var certificate = SelfSigned("CN=" + args[0] + " stand-in");
        X509Certificate2 Served() => (device as IServesManagementCertificate)?.ManagementCertificate ?? certificate;
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, options.Port,
            listen => listen.UseHttps(https => https.ServerCertificateSelector = (_, _) => Served())));
        var app = builder.Build();
        device.Map(app);
        await app.StartAsync();
        var port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        return new RunningDevice(args[0], app, device, port, Convert.ToHexString(SHA256.HashData(Served().RawData)));
    }

    /// <summary>A self-signed certificate for 127.0.0.1 and localhost, with its key.</summary>
    public static X509Certificate2 SelfSigned(string subject)
    {
        var (certificatePem, keyPem) = SelfSignedPem(subject, "127.0.0.1", "localhost");
        return BoundTlsPorts.FromPem(certificatePem, keyPem);
    }

    /// <summary>
    /// A self-signed ECDSA P-256 certificate, valid from yesterday for a year, naming <paramref name="names"/> (each an IP
    /// address or a DNS name; none, no SAN): its PEM and its key's (PKCS#8).
    /// </summary>
    public static (string CertificatePem, string KeyPem) SelfSignedPem(string subject, params string[] names)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        if (names.Length > 0)
        {
            var san = new SubjectAlternativeNameBuilder();
            foreach (var name in names)
                if (IPAddress.TryParse(name, out var address)) san.AddIpAddress(address); else san.AddDnsName(name);
            request.CertificateExtensions.Add(san.Build());
        }
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return (created.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
    }
}

/// <summary>A started device: the host, the device (its state, for tests), its port and the management certificate's SHA-256.</summary>
public sealed record RunningDevice(string Kind, WebApplication App, IDevice Device, int Port, string CertificateSha256) : IAsyncDisposable
{
    public string Url => $"https://127.0.0.1:{Port}";

    public async ValueTask DisposeAsync()
    {
        (Device as IDisposable)?.Dispose();
        await App.DisposeAsync();
    }
}

/// <summary>The command line after the kind: <c>--name value</c> pairs.</summary>
public sealed class DeviceOptions
{
    private readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

    public int Port => int.Parse(Get("port", "0"));

    public string Get(string name, string fallback) => values.TryGetValue(name, out var value) ? value : fallback;

    public string Require(string name) => values.TryGetValue(name, out var value)
        ? value : throw new ArgumentException($"Falta --{name}.");

    /// <summary>The option's value, or null when it is absent or empty.</summary>
    public string? Optional(string name) => Get(name, "") is { Length: > 0 } value ? value : null;

    /// <summary>The option as a number (a port), or null when it is absent or not one.</summary>
    public int? OptionalInt(string name) => int.TryParse(Get(name, ""), out var value) ? value : null;

    /// <summary>A comma-separated option's entries, trimmed, empty ones skipped; <paramref name="fallback"/>'s when absent.</summary>
    public string[] List(string name, string fallback = "") => Entries(Get(name, fallback));

    /// <summary>A comma-separated option's entries, as <see cref="List"/>; the option is required.</summary>
    public string[] RequireList(string name) => Entries(Require(name));

    private static string[] Entries(string value) => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static DeviceOptions Parse(string[] args)
    {
        var options = new DeviceOptions();
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--") || i + 1 >= args.Length)
                throw new ArgumentException($"Argumento desconocido: {args[i]}. Uso: --<opción> <valor>");
            options.values[args[i][2..]] = args[++i];
        }
        return options;
    }
}
