using Microsoft.AspNetCore.Http.Connections.Client;

namespace Agent.Transport;

/// <summary>
/// DEVELOPMENT ONLY (<c>--dev-trust-server</c>): accepts the self-signed certificate of a gateway
/// on loopback, for the HTTP requests and the WebSocket alike. A gateway anywhere else is refused,
/// so the flag can never turn off certificate checks on the network.
/// </summary>
public static class DevServerCertificateTrust
{
    public static void ApplyTo(HttpConnectionOptions options, Uri hubUrl, bool trust)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(hubUrl);
        if (!trust) return;
        if (!hubUrl.IsLoopback)
            throw new InvalidOperationException($"--dev-trust-server sólo vale para un gateway en loopback, no para {hubUrl.Host}.");
        // The SignalR client hands its own HttpClientHandler to the factory.
        options.HttpMessageHandlerFactory = handler =>
        {
            if (handler is HttpClientHandler client) client.ServerCertificateCustomValidationCallback = static (_, _, _, _) => true;
            return handler;
        };
        options.WebSocketConfiguration += socket => socket.RemoteCertificateValidationCallback = static (_, _, _, _) => true;
    }
}
