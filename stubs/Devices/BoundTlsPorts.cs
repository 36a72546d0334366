using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Devices;

/// <summary>
/// The TLS ports a device's state binds: each serves the certificate bound to it now, so a probe sees
/// the change as soon as an install lands. A port starts listening on its first bind.
/// </summary>
public sealed class BoundTlsPorts : IDisposable
{
    private readonly ConcurrentDictionary<int, X509Certificate2> bound = new();
    private readonly ConcurrentDictionary<int, TcpListener> listeners = new();
    private readonly CancellationTokenSource stop = new();

    /// <summary>Serves <paramref name="certificate"/> (with its key) on 127.0.0.1:<paramref name="port"/> from now on.</summary>
    public void Bind(int port, X509Certificate2 certificate)
    {
        bound[port] = certificate;
        listeners.GetOrAdd(port, p =>
        {
            var listener = new TcpListener(IPAddress.Loopback, p);
            listener.Start();
            _ = AcceptAsync(listener, p);
            return listener;
        });
    }

    /// <summary>A certificate with its key from PEM text (the leaf first; the key in PKCS#8, PKCS#1 or SEC1).</summary>
    public static X509Certificate2 FromPem(string certificatePem, string keyPem)
        => X509CertificateLoader.LoadPkcs12(X509Certificate2.CreateFromPem(certificatePem, keyPem).Export(X509ContentType.Pfx), null);

    private async Task AcceptAsync(TcpListener listener, int port)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                await using (var tls = new SslStream(client.GetStream()))
                {
                    try
                    {
                        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            ServerCertificateContext = SslStreamCertificateContext.Create(bound[port], null),
                        }, stop.Token);
                        // Answers one line, as a listener would, and closes.
                        var buffer = new byte[4096];
                        _ = await tls.ReadAsync(buffer, stop.Token).AsTask().WaitAsync(TimeSpan.FromSeconds(2), stop.Token);
                        await tls.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), stop.Token);
                    }
                    catch (Exception) { }
                }
            });
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        foreach (var listener in listeners.Values) listener.Stop();
    }
}
