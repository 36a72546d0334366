namespace Agent.Transport;

/// <summary>Opens a connection through a satellite relay.</summary>
public interface ISatelliteRelayConnector
{
    /// <summary>
    /// The token can cancel the attempt before a connection is returned.
    /// </summary>
    Task<SatelliteRelayConnection> ConnectAsync(CancellationToken cancellationToken);
}
