using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Tomcat;

/// <summary>
/// Factoría local de <see cref="ITomcatKeystoreOpsFactory"/>: una sola forma por servicio
/// instalado en este host (System.IO / System.Diagnostics.Process).
/// </summary>
public sealed class LocalTomcatKeystoreOpsFactory : ITomcatKeystoreOpsFactory
{
    /// <summary>
    /// Always the local substrate, whatever the connection says.
    /// </summary>
    public Task<ITomcatKeystoreOps> OpenAsync(TomcatConnection connection, CancellationToken ct) =>
        Task.FromResult<ITomcatKeystoreOps>(new TomcatKeystoreOps());

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
