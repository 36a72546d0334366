namespace Agent.Services;

/// <summary>Checks the runtime options before the agent uses them.</summary>
public static class AgentOptionsValidator
{
    /// <summary>
    /// The options with a transport the agent can use: <see cref="AgentTransportModes.OrbitRelay"/>
    /// without any relay, or no mode at all, falls back to <see cref="AgentTransportModes.DirectMtls"/>.
    /// <paramref name="fallbackReason"/> says why the mode changed, or is null when it did not.
    /// </summary>
    public static AgentOptions WithUsableTransport(AgentOptions options, out string? fallbackReason)
    {
        ArgumentNullException.ThrowIfNull(options);
        fallbackReason = null;
        if (string.IsNullOrWhiteSpace(options.TransportMode))
            fallbackReason = $"La configuración no indica transporte: se usa {AgentTransportModes.DirectMtls}.";
        else if (options.TransportMode == AgentTransportModes.OrbitRelay && options.Relays.Count == 0)
            fallbackReason = $"{AgentTransportModes.OrbitRelay} sin ningún relé configurado: se usa {AgentTransportModes.DirectMtls}.";
        if (fallbackReason is null) return options;
        return new AgentOptions
        {
            VaultDirectory = options.VaultDirectory,
            GatewayUrl = options.GatewayUrl,
            TransportMode = AgentTransportModes.DirectMtls,
            Relays = options.Relays,
            DevTrustServer = options.DevTrustServer,
            OfflineQueue = options.OfflineQueue,
            ReprofileLaunchGrace = options.ReprofileLaunchGrace,
        };
    }

    /// <summary>Throws <see cref="InvalidOperationException"/> naming the first setting that cannot work.</summary>
    public static void Validate(AgentOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!Uri.TryCreate(options.GatewayUrl, UriKind.Absolute, out var gateway) || gateway.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException($"Agent:GatewayUrl debe ser una URL https absoluta del hub del gateway (es '{options.GatewayUrl}').");
        if (options.DevTrustServer && !gateway.IsLoopback)
            throw new InvalidOperationException("Agent:DevTrustServer sólo vale para un gateway en loopback.");
        if (options.TransportMode is not (AgentTransportModes.DirectMtls or AgentTransportModes.OrbitRelay))
            throw new InvalidOperationException($"Agent:TransportMode '{options.TransportMode}' desconocido: los válidos son {AgentTransportModes.DirectMtls} y {AgentTransportModes.OrbitRelay}.");
        foreach (var relay in options.Relays)
        {
            if (!IsRelayUrl(relay?.Url))
                throw new InvalidOperationException($"Agent:Relays: '{relay?.Url}' no es una URL wss:// absoluta.");
        }
    }

    /// <summary>A relay is reached by an absolute <c>wss://</c> URL.</summary>
    public static bool IsRelayUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeWss;
}
