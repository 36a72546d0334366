using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;
using Orbit.Transport.Channels;

namespace Agent.Transport;

/// <summary>
/// Opens the agent's link through the configured Orbit relays, tried in order: the relay's WebSocket
/// (<see cref="OrbitRelayClientSocket.Create"/>, pinned when the relay has a pin), then <see cref="RelayClientHandshake"/>
/// with the agent's identity key, role <see cref="Role"/>, and as channel binding the SHA-256 of the certificate this TLS
/// connection presented. The first relay that registers the agent gives the <see cref="SatelliteRelayConnection"/>; when
/// none does, the last refusal is thrown.
/// </summary>
public sealed class SatelliteRelayConnector(IReadOnlyList<AgentRelayTarget> relays, X509Certificate2 identity, ILogger logger)
    : ISatelliteRelayConnector
{
    public const string Role = "agent";

    /// <summary>How long one relay has to accept the WebSocket and finish the handshake.</summary>
    public static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(30);

    public async Task<SatelliteRelayConnection> ConnectAsync(CancellationToken cancellationToken)
    {
        Exception? last = null;
        foreach (var relay in relays)
        {
            try { return await ConnectToAsync(relay, cancellationToken); }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                logger.LogWarning("El relé {Relay} no registró al agente: {Message}", relay.Url, ex.GetBaseException().Message);
                last = ex;
            }
        }
        throw last ?? new SatelliteRelayRefusedException("", "RELAY_NONE_CONFIGURED");
    }

    private async Task<SatelliteRelayConnection> ConnectToAsync(AgentRelayTarget relay, CancellationToken cancellationToken)
    {
        var url = new Uri(relay.Url);
        var socket = OrbitRelayClientSocket.Create(relay.TlsPinSha256);
        // The certificate the relay presented is kept, the pin's check (or the platform's, without a pin) still decides.
        X509Certificate2? presented = null;
        var check = socket.Options.RemoteCertificateValidationCallback;
        socket.Options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
        {
            var accepted = check?.Invoke(sender, certificate, chain, errors) ?? errors == SslPolicyErrors.None;
            if (accepted && certificate is not null) presented = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            return accepted;
        };
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attempt.CancelAfter(AttemptTimeout);
        WebSocketRelayChannel? channel = null;
        try
        {
            await socket.ConnectAsync(url, attempt.Token);
            channel = new WebSocketRelayChannel(socket, url.Authority);
            using var key = identity.GetECDsaPrivateKey()
                ?? throw new InvalidOperationException("La identidad del agente no tiene llave ECDSA.");
            var code = await new RelayClientHandshake(key, Role, () => DateTimeOffset.UtcNow)
                .RunAsync(channel, OrbitRelayChannelBinding.ForCertificate(presented!), attempt.Token);
            if (code is not null) throw new SatelliteRelayRefusedException(relay.Url, code);
            logger.LogInformation("Registrado en el relé {Relay}.", relay.Url);
            return new SatelliteRelayConnection(channel, relay,
                new AgentTransportDescriptor(AgentTransportModes.OrbitRelay, AgentRelayList.Sha256(relays)), logger);
        }
        catch
        {
            if (channel is not null) await channel.DisposeAsync();
            else socket.Dispose();
            throw;
        }
        finally
        {
            presented?.Dispose();
        }
    }
}

/// <summary>A relay that did not register the agent, with the handshake's code (its own, or the relay's).</summary>
public sealed class SatelliteRelayRefusedException(string relayUrl, string code)
    : Exception($"{code} ({relayUrl})")
{
    public string Code { get; } = code;
}

/// <summary>The relay list as <see cref="AgentTransportDescriptor.RelayListSha256"/> names it.</summary>
public static class AgentRelayList
{
    /// <summary>Lowercase hex SHA-256 of the list's JSON (<c>[{"Url":…,"TlsPinSha256":…},…]</c>, in order).</summary>
    public static string Sha256(IReadOnlyList<AgentRelayTarget> relays) =>
        AgentMessageProtocol.HashHex(JsonSerializer.SerializeToUtf8Bytes(relays));
}
