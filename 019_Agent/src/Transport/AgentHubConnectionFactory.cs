using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.SignalR.Client;
using Orbit.Transport.Channels;

namespace Agent.Transport;

/// <summary>
/// The agent's relay hub connection: authenticated with the agent's
/// client certificate, optionally routed through a proxy, and — when automatic reconnect is
/// requested — reconnecting on the schedule of <see cref="ResilientRetryPolicy"/>.
/// </summary>
public static class AgentHubConnectionFactory
{
    /// <summary>The slowest delay of the relay reconnect schedule
    /// (<see cref="RelayReconnectSchedule.DelayFor"/>).</summary>
    public static readonly TimeSpan SlowestReconnectDelay = RelayReconnectSchedule.SlowestDelay;

    /// <param name="trustDevServerCertificate">Loopback only
    /// (<see cref="DevServerCertificateTrust"/>).</param>
    public static HubConnection Create(Uri hubUrl, X509Certificate2 identity, IWebProxy? proxy,
                                       bool automaticReconnect, bool trustDevServerCertificate = false)
    {
        // Both are required: the URL locates the hub and the certificate is the only credential
        // sent.
        ArgumentNullException.ThrowIfNull(hubUrl);
        ArgumentNullException.ThrowIfNull(identity);

        var builder = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                // The agent's certificate is offered during the TLS handshake as its identity to
                // the control service.
                options.ClientCertificates = new X509CertificateCollection { identity };
                // Without a proxy the transport's default routing stays in effect.
                if (proxy is not null) options.Proxy = proxy;
                DevServerCertificateTrust.ApplyTo(options, hubUrl, trustDevServerCertificate);
            });
        // Random.Shared is used because it is safe to call from the reconnect callback on any
        // thread.
        if (automaticReconnect) builder.WithAutomaticReconnect(new ResilientRetryPolicy(Random.Shared.NextDouble));
        return builder.Build();
    }

    /// <summary>
    /// A reconnect policy that never gives up: every retry's delay comes from
    /// <see cref="RelayReconnectSchedule.DelayFor"/>, jittered by the injected spread source
    /// (<see cref="System.Random.Shared"/> in production; injectable so a test constructs a
    /// deterministic delay schedule).
    /// </summary>
    public sealed class ResilientRetryPolicy : IRetryPolicy
    {
        private readonly Func<double> spread;

        public ResilientRetryPolicy(Func<double> spread) => this.spread = spread;

        public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
            RelayReconnectSchedule.DelayFor((int)Math.Min(retryContext.PreviousRetryCount, int.MaxValue), spread());
    }
}
