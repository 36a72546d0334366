using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Tomcat;

/// <summary>
/// Factoría de <see cref="ITomcatKeystoreOps"/>: un servicio en el host de ejecución no lleva canal
/// remoto y viaja por su sustrato local; el de una máquina Windows remota abre un enlace WS-Management;
/// y el de cualquier otra máquina remota abre su enlace SSH.
/// </summary>
public sealed class TomcatKeystoreOpsFactory : ITomcatKeystoreOpsFactory
{
    private readonly IRemoteExecutorFactory _remote;
    private readonly IWsManExecutorFactory _wsman;

    public TomcatKeystoreOpsFactory(IRemoteExecutorFactory remote, IWsManExecutorFactory wsman)
    {
        _remote = remote;
        _wsman = wsman;
    }

    /// <summary>
    /// Local mode needs no channel; WsMan targets get the Windows substrate; every other mode,
    /// including unlisted ones, goes over SSH.
    /// </summary>
    public async Task<ITomcatKeystoreOps> OpenAsync(TomcatConnection connection, CancellationToken ct)
    {
        switch (connection.ResolvedExecutionMode)
        {
            case ModoDeEjecucion.Local:
                return new TomcatKeystoreOps();
            case ModoDeEjecucion.WinRm:
                var wsmanExecutor = await _wsman
                    .ConnectAsync(ConexionRemotaDelDestino.AEndpointWsMan(connection), ct)
                    .ConfigureAwait(false);
                return new WindowsTomcatKeystoreOps(wsmanExecutor);
            default:
                var executor = await _remote.ConnectAsync(ConexionRemotaDelDestino.AEndpointRemoto(connection), ct)
                    .ConfigureAwait(false);
                return new RemoteTomcatKeystoreOps(executor);
        }
    }

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
