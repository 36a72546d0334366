// Part of the stubs/WinRm stand-in (a Windows host over WinRM): where a service that keeps its certificate outside
// its own files reads it when it starts (TlsDelServicio.Origen), and the FTP exchange an explicit-FTPS port speaks in
// clear before its TLS (TlsDelServicio.AuthTls): Cerberus FTP Server's greeting, AUTH TLS → 234, as RFC 4217 says.
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WinRm;

public static class OrigenDelCertificado
{
    /// <summary>"registro:&lt;value&gt;" (SQL Server: the thumbprint in the registry); "cerberus:&lt;settings.xml&gt;" (its secure block's pair).</summary>
    public static X509Certificate2 Cargar(HostDeWindows host, TlsDelServicio tls)
    {
        var servicio = host.Estado.Servicios.First(s => ReferenceEquals(s.Tls, tls));
        var origen = tls.Origen!;
        if (origen.StartsWith("registro:", StringComparison.Ordinal)) return EstadoDeSqlServer.AlArrancar(host, servicio, origen["registro:".Length..]);
        if (origen.StartsWith("cerberus:", StringComparison.Ordinal)) return Cerberus.AlArrancar(host, origen["cerberus:".Length..]);
        throw new InvalidOperationException($"Origen del certificado desconocido: {origen}");
    }
}

/// <summary>The clear-text part of an explicit FTPS session, on the ports whose service says AuthTls.</summary>
public static class FtpsExplicito
{
    public static Func<Stream, CancellationToken, Task>? Para(HostDeWindows host, int puerto)
    {
        lock (host.Cerrojo)
            return host.Estado.Servicios.Any(s => s.Tls is { AuthTls: true } tls && tls.Port == puerto && s.Status == "Running")
                ? NegociarAsync : null;
    }

    private static async Task NegociarAsync(Stream red, CancellationToken ct)
    {
        await EscribirAsync(red, "220-Cerberus FTP Server - Home Edition\r\n220 Welcome to Cerberus FTP Server\r\n", ct);
        while (true)
        {
            var orden = await LeerLineaAsync(red, ct);
            if (orden.Equals("AUTH TLS", StringComparison.OrdinalIgnoreCase) || orden.Equals("AUTH SSL", StringComparison.OrdinalIgnoreCase))
            {
                await EscribirAsync(red, "234 Authentication method accepted\r\n", ct);
                return;
            }
            if (orden.Equals("QUIT", StringComparison.OrdinalIgnoreCase))
            {
                await EscribirAsync(red, "221 Goodbye\r\n", ct);
                throw new IOException("QUIT");
            }
            await EscribirAsync(red, "530 Please login with USER and PASS after AUTH TLS.\r\n", ct);
        }
    }

    private static Task EscribirAsync(Stream red, string texto, CancellationToken ct)
        => red.WriteAsync(Encoding.ASCII.GetBytes(texto), ct).AsTask();

    private static async Task<string> LeerLineaAsync(Stream red, CancellationToken ct)
    {
        var linea = new StringBuilder();
        var uno = new byte[1];
        while (linea.Length < 512)
        {
            if (await red.ReadAsync(uno, ct) == 0) throw new IOException("El cliente cerró.");
            if (uno[0] == '\n') return linea.ToString().TrimEnd('\r');
            linea.Append((char)uno[0]);
        }
        throw new IOException("Línea demasiado larga.");
    }
}
