// Part of the stubs/WinRm stand-in (a Windows host over WinRM): the TLS ports the host's state binds (IIS bindings,
// Tomcat's connector, Apache's vhost, …). Each connection gets the certificate the state names at that moment, chosen
// by the name the client asks for (SNI), so a probe sees a bind, or a write plus restart, as soon as it lands.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace WinRm;

public sealed class PuertosServidos(Func<int, string?, X509Certificate2?> servido) : IDisposable
{
    private readonly ConcurrentDictionary<int, TcpListener> escuchas = new();
    private readonly CancellationTokenSource fin = new();

    /// <summary>What a port speaks in clear before its TLS (explicit FTPS), or null.</summary>
    public Func<int, Func<Stream, CancellationToken, Task>?>? AntesDelTls { get; init; }

    /// <summary>Listens on 127.0.0.1:<paramref name="puerto"/> from now on (once).</summary>
    public void Escuchar(int puerto) => escuchas.GetOrAdd(puerto, p =>
    {
        var escucha = new TcpListener(IPAddress.Loopback, p);
        escucha.Start();
        _ = AceptarAsync(escucha, p);
        return escucha;
    });

    private async Task AceptarAsync(TcpListener escucha, int puerto)
    {
        while (!fin.IsCancellationRequested)
        {
            TcpClient cliente;
            try { cliente = await escucha.AcceptTcpClientAsync(fin.Token); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (cliente)
                await using (var tls = new SslStream(cliente.GetStream()))
                {
                    try
                    {
                        if (AntesDelTls?.Invoke(puerto) is { } antes) await antes(cliente.GetStream(), fin.Token);
                        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            // No certificate for that name: the handshake fails, as http.sys does.
                            ServerCertificateSelectionCallback = (_, nombre) => servido(puerto, string.IsNullOrEmpty(nombre) ? null : nombre)!,
                        }, fin.Token);
                        var buffer = new byte[4096];
                        _ = await tls.ReadAsync(buffer, fin.Token).AsTask().WaitAsync(TimeSpan.FromSeconds(2), fin.Token);
                        await tls.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), fin.Token);
                    }
                    catch (Exception) { }
                }
            });
        }
    }

    public void Dispose()
    {
        fin.Cancel();
        foreach (var escucha in escuchas.Values) escucha.Stop();
    }
}
