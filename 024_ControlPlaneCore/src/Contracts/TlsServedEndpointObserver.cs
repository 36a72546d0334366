using ControlPlane.Core.Security;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// El observador de endpoints por TLS directo: lee el certificado que el endpoint sirve con el apretón de
/// <c>ServedCertificateProbe</c>.
/// </summary>
public sealed class TlsServedEndpointObserver : IServedEndpointObserver
{
    /// <summary>
    /// This only delegates to the probe, so timeouts, validation and errors are whatever
    /// ServedCertificateProbe does.
    /// </summary>
    public Task<ServedCertificateObservation> ObserveAsync(string host, int port, CancellationToken ct) =>
        ServedCertificateProbe.ObserveAsync(host, port, ct);
}
