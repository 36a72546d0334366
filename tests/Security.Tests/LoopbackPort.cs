using System.Net;
using System.Net.Sockets;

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
}
