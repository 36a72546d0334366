using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Discovery;

/// <summary>
/// The TLS probe of a scan: connects to host:port, runs the handshake without judging the certificate
/// (<see cref="ServedCertificateProbe"/>) and describes the leaf the endpoint presents. An endpoint that
/// does not answer, or answers without TLS, comes back with <c>Error</c> set to the probe's token
/// (<see cref="TlsProbeTokens"/>) and <c>Reachable</c> false only when no connection was made.
/// </summary>
public sealed class TlsEndpointScanner : IEndpointScanner
{
    public async Task<DiscoveredCertInfo> ScanAsync(string host, int port, CancellationToken ct)
    {
        ServedCertificateObservation observed;
        try
        {
            observed = await ServedCertificateProbe.ObserveAsync(host, port, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            return Unanswered(host, port, !ServedCertificateProbe.NoLlegoAConectar(ex), TlsProbeTokens.Clasificar(ex));
        }
        if (observed.HojaServida is null) return Unanswered(host, port, true, TlsProbeTokens.SinCertificado);

        using var leaf = X509CertificateLoader.LoadCertificate(observed.HojaServida);
        var names = new List<string>();
        foreach (var san in leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>())
        {
            names.AddRange(san.EnumerateDnsNames());
            names.AddRange(san.EnumerateIPAddresses().Select(ip => ip.ToString()));
        }
        return new DiscoveredCertInfo(host, port, true, null, leaf.Subject, leaf.Issuer, names, leaf.SerialNumber,
            observed.Sha256Thumbprint, new DateTimeOffset(leaf.NotBefore.ToUniversalTime()), new DateTimeOffset(leaf.NotAfter.ToUniversalTime()));
    }

    private static DiscoveredCertInfo Unanswered(string host, int port, bool reachable, string error) =>
        new(host, port, reachable, error, null, null, null, null, null, null, null);
}
