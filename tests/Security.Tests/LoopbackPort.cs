using System.Net;
using System.Net.Sockets;
using ControlPlane.Core.Security;

namespace Security.Tests;

/// <summary>Loopback ports for the servers the tests start.</summary>
internal static class LoopbackPort
{
    /// <summary>A port free on 127.0.0.1 right now: nothing listens on it once this returns.</summary>
    public static int Free()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>The SHA-256 of what 127.0.0.1:<paramref name="port"/> serves for <paramref name="serverName"/>.</summary>
    public static async Task<string?> ServedAsync(int port, string serverName = "127.0.0.1")
        => (await ServedCertificateProbe.ObserveAsync(serverName, port, "127.0.0.1", TimeSpan.FromSeconds(10), InicioDeTls.Implicito, default)).Sha256Thumbprint;
}
