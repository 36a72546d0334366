// Stand-in for the Orbit relay (the server between agents and the gateway): a WebSocket server over TLS on loopback
// only, with a self-signed certificate it makes (kept in --state-dir when given, so a restart keeps the pin it prints).
// It runs the relay handshake of Orbit.Transport.Protocol with each agent and pipes every session the agent opens to
// the gateway's address given with --gateway (the session's TLS stays end to end, agent to gateway). It prints the
// registered agents and the sessions it carries on stdout.
//   dotnet run --project stubs/Relay -- --gateway <host:port> [--port <n>] [--state-dir <dir>]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Orbit.Transport.Channels;

namespace Relay;

public static class RelayProgram
{
    private const string Usage = "Uso: --gateway <host:port> [--port <n>] [--state-dir <dir>]";

    public static async Task<int> Main(string[] args)
    {
        await using var relay = await StartAsync(args);
        Console.WriteLine($"Relay (stand-in) escuchando en {relay.Url}  pin SHA-256 {relay.PinSha256}  → gateway {relay.State.Gateway}  (Ctrl+C para parar)");
        await relay.App.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>
    /// Starts the relay; <c>--gateway</c> is required, <c>--port</c> defaults to a free one, <c>--state-dir</c> keeps the
    /// certificate (<c>relay.pfx</c>) and its pin (<c>pin</c>) across restarts.
    /// </summary>
    public static async Task<RunningRelay> StartAsync(string[] args, CancellationToken ct = default)
    {
        string? gateway = null, stateDirectory = null;
        var port = 0;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--gateway" when i + 1 < args.Length: gateway = args[++i]; break;
                case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
                case "--state-dir" when i + 1 < args.Length: stateDirectory = args[++i]; break;
                default: throw new ArgumentException($"Argumento desconocido: {args[i]}. {Usage}");
            }
        }
        if (string.IsNullOrEmpty(gateway) || !IPEndPoint.TryParse(gateway, out var gatewayEndpoint) || gatewayEndpoint.Port == 0)
            throw new ArgumentException($"--gateway es host:port del gateway (p. ej. 127.0.0.1:5443). {Usage}");

        var certificate = LoadOrCreateCertificate(stateDirectory);
        var state = new RelayState(gatewayEndpoint, certificate, Console.Out);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(state);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port,
            listen => listen.UseHttps(https => https.ServerCertificate = certificate)));
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            var socket = await context.WebSockets.AcceptWebSocketAsync();
            var remote = $"{context.Connection.RemoteIpAddress}:{context.Connection.RemotePort}";
            // Stopping the relay ends every link, as a relay going down does.
            using var served = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted,
                context.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
            await using var channel = new WebSocketRelayChannel(socket, remote);
            await state.ServeAsync(channel, served.Token);
        });
        await app.StartAsync(ct);
        var address = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
        var pin = Convert.ToHexStringLower(OrbitRelayChannelBinding.ForCertificate(certificate));
        if (stateDirectory is not null) await File.WriteAllTextAsync(Path.Combine(stateDirectory, "pin"), pin + "\n", ct);
        return new RunningRelay(app, new Uri($"wss://127.0.0.1:{address.Port}/"), pin, state);
    }

    private static X509Certificate2 LoadOrCreateCertificate(string? stateDirectory)
    {
        var file = stateDirectory is null ? null : Path.Combine(stateDirectory, "relay.pfx");
        if (file is not null && File.Exists(file)) return X509CertificateLoader.LoadPkcs12FromFile(file, null);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=orbit relay stand-in", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        var pfx = created.Export(X509ContentType.Pfx);
        if (file is not null)
        {
            Directory.CreateDirectory(stateDirectory!);
            File.WriteAllBytes(file, pfx);
        }
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }
}

/// <summary>A started relay: its <c>wss://</c> URL, the SHA-256 of its certificate (the pin), its state; disposal stops it.</summary>
public sealed class RunningRelay(WebApplication app, Uri url, string pinSha256, RelayState state) : IAsyncDisposable
{
    public WebApplication App { get; } = app;
    public Uri Url { get; } = url;
    public string PinSha256 { get; } = pinSha256;
    public RelayState State { get; } = state;

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
