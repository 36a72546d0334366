/*
 * Opens Exchange operations only over WsMan: any connection whose resolved mode is not WsMan is
 * rejected, otherwise the executor is connected and wrapped in TareaProgramadaExecutor inside
 * WsManExchangeOps; thumbprint lookup is delegated to ServedCertificateProbe.
 */
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Exchange;

public sealed class ExchangeOpsFactory(IWsManExecutorFactory wsman) : IExchangeOpsFactory
{
    public async Task<IExchangePowerShellOps> OpenAsync(ExchangeConnection connection, CancellationToken ct)
    {
        if (connection.ResolvedExecutionMode != ExchangeExecutionMode.WsMan)
            throw new InvalidOperationException(
                $"Este destino Exchange declara modo '{connection.ResolvedExecutionMode}' y el producto sólo " +
                "ofrece 'WsMan'. El modo local nunca se ejercitó contra un Exchange real: el código sigue en " +
                "el Satellite, pero no hay forma de elegirlo.");

        var endpoint = connection.ToWsManEndpoint();
        var executor = await wsman.ConnectAsync(endpoint, ct);
        // The endpoint credentials are passed on alongside the already connected executor.
        return new WsManExchangeOps(new TareaProgramadaExecutor(executor, endpoint.Username, endpoint.Password));
    }

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) =>
        ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
