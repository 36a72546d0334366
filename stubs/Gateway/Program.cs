// Stand-in for the control-plane gateway: the SignalR hub the agent enrolls with and reports to,
// over HTTPS on loopback only, with a self-signed server certificate it makes at start. With
// --commands it signs the file's commands for the agent and prints each verified result on stdout
// (the format is in GatewayCommands.cs).
//   dotnet run --project stubs/Gateway -- --token <one-time token> --state-dir <dir> [--port <n>] [--commands <file>]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging.Console;

namespace Gateway;

public static class GatewayProgram
{
    public const string HubPath = "/agents";

    public static async Task<int> Main(string[] args)
    {
        await using var gateway = await StartAsync(args);
        // Notes go to stderr: stdout carries only the results, one JSON line each.
        Console.Error.WriteLine($"Gateway (stand-in) escuchando en {gateway.HubUrl}  (Ctrl+C para parar)");
        await gateway.App.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>
    /// Starts the gateway; <c>--token</c> and <c>--state-dir</c> are required, <c>--port</c> defaults to a free one,
    /// <c>--commands</c> names the command file (none: no commands).
    /// </summary>
    public static async Task<RunningGateway> StartAsync(string[] args, CancellationToken ct = default)
    {
        string? token = null, stateDirectory = null, commandFile = null;
        var port = 0;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--token" when i + 1 < args.Length: token = args[++i]; break;
                case "--state-dir" when i + 1 < args.Length: stateDirectory = args[++i]; break;
                case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
                case "--commands" when i + 1 < args.Length: commandFile = args[++i]; break;
                default: throw new ArgumentException($"Argumento desconocido: {args[i]}. Uso: --token <t> --state-dir <dir> [--port <n>] [--commands <file>]");
            }
        }
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(stateDirectory))
            throw new ArgumentException("Uso: --token <t> --state-dir <dir> [--port <n>] [--commands <file>]");

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.Configure<ConsoleLoggerOptions>(console => console.LogToStandardErrorThreshold = LogLevel.Trace);
        builder.Services.AddSingleton(new GatewayState(stateDirectory, token));
        builder.Services.AddSingleton(sp => new GatewayCommands(sp.GetRequiredService<GatewayState>(),
            sp.GetRequiredService<IHubContext<GatewayHub>>(), commandFile, Console.Out));
        // Results carry data (a CSR, a discovery report) beyond SignalR's default 32 KB message.
        builder.Services.AddSignalR(hub => hub.MaximumReceiveMessageSize = 4 * 1024 * 1024);
        var certificate = CreateServerCertificate();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(https =>
        {
            https.ServerCertificate = certificate;
            // Agents present self-signed identities; the hub decides who they are.
            https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
            https.AllowAnyClientCertificate();
        })));
        var app = builder.Build();
        app.MapHub<GatewayHub>(HubPath);
        // The command file is read now, so a bad line stops the gateway before any agent connects.
        app.Services.GetRequiredService<GatewayCommands>();
        await app.StartAsync(ct);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new RunningGateway(app, new Uri(address.TrimEnd('/') + HubPath));
    }

    private static X509Certificate2 CreateServerCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=clm gateway stand-in", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>A started gateway: its hub URL, and disposal stops it.</summary>
public sealed class RunningGateway(WebApplication app, Uri hubUrl) : IAsyncDisposable
{
    public WebApplication App { get; } = app;
    public Uri HubUrl { get; } = hubUrl;

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
