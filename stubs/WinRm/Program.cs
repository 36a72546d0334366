// Stand-in for a Windows host reached over WinRM (WS-Management over HTTPS): one ASP.NET Core program on loopback.
// /wsman takes the NTLM handshake the agent's WsManNegotiateHandler sends (HTTPS, channel binding to this listener's
// certificate, one user and password it is started with) and the shell messages WsManSoap writes (Create, Command,
// Send, Receive, Signal, Delete). Each script the agent sends is recognised by the text its builder writes (Guiones/),
// run against the host state in --state-dir (HostDeWindows), and answered with the stdout, stderr and exit code a
// Windows host would give. The ports that state binds serve the certificate it names (PuertosServidos). The
// listener's certificate is made on the first start and kept in the state directory (listener.pfx); its SHA-256,
// the pin for the agent's connection, is printed and written to <state-dir>/pin.
//   dotnet run --project stubs/WinRm -- --state-dir DIR --user USER --password PASSWORD [--port N]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace WinRm;

public static class WinRmProgram
{
    public static async Task<int> Main(string[] args)
    {
        await using var winrm = await StartAsync(args);
        Console.WriteLine($"WinRM (stand-in) de {winrm.Host.Estado.ComputerName} escuchando en {winrm.Url}  sha256 {winrm.CertificateSha256}  (Ctrl+C para parar)");
        await winrm.App.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>Starts the host: <c>--state-dir</c>, <c>--user</c> and <c>--password</c> required, <c>--port</c> free by default.</summary>
    public static async Task<RunningWinRm> StartAsync(string[] args)
    {
        var opciones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--") || i + 1 >= args.Length)
                throw new ArgumentException($"Argumento desconocido: {args[i]}. Uso: --state-dir DIR --user USER --password PASSWORD [--port N]");
            opciones[args[i][2..]] = args[++i];
        }
        string Exigir(string nombre) => opciones.TryGetValue(nombre, out var v) ? v : throw new ArgumentException($"Falta --{nombre}.");

        var host = new HostDeWindows(Exigir("state-dir"));
        // The listener's certificate is the host's: made once, kept in the state directory, its SHA-256 in "pin".
        var pfx = Path.Combine(Exigir("state-dir"), "listener.pfx");
        if (!File.Exists(pfx)) File.WriteAllBytes(pfx, Autofirmado("CN=" + host.Estado.ComputerName).Export(X509ContentType.Pfx));
        var certificado = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
        File.WriteAllText(Path.Combine(Exigir("state-dir"), "pin"), Convert.ToHexString(SHA256.HashData(certificado.RawData)));
        var ntlm = new NtlmServidor(Exigir("user"), Exigir("password"), host.Estado.ComputerName,
            NtlmServidor.TlsServerEndPoint(certificado.RawData));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback,
            int.Parse(opciones.GetValueOrDefault("port", "0")), listen => listen.UseHttps(certificado)));
        var app = builder.Build();
        var wsman = new ServicioWsMan(host, ntlm);
        app.MapPost("/wsman", wsman.AtenderAsync);
        await app.StartAsync();
        var puerto = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        return new RunningWinRm(app, host, puerto, Convert.ToHexString(SHA256.HashData(certificado.RawData)));
    }

    private static X509Certificate2 Autofirmado(string sujeto)
    {
        using var llave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pedido = new CertificateRequest(sujeto, llave, HashAlgorithmName.SHA256);
        var nombres = new SubjectAlternativeNameBuilder();
        nombres.AddIpAddress(IPAddress.Loopback);
        nombres.AddDnsName("localhost");
        pedido.CertificateExtensions.Add(nombres.Build());
        using var hecho = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(hecho.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>A started host: the web app, the host (its state, for tests), the WinRM port and the listener certificate's SHA-256.</summary>
public sealed record RunningWinRm(WebApplication App, HostDeWindows Host, int Port, string CertificateSha256) : IAsyncDisposable
{
    public string Url => $"https://127.0.0.1:{Port}/wsman";

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        Host.Dispose();
    }
}
