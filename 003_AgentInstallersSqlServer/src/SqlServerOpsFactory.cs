/*
 * Opens SQL Server certificate operations over WS-Management. OpenAsync first rejects any
 * connection whose resolved execution mode is not WsMan. It then connects through the injected
 * executor factory and wraps the resulting transport in WsManSqlServerCertOps. Thumbprint lookups
 * go straight to ServedCertificateProbe, without using that factory.
 */
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.SqlServer;

public sealed class SqlServerOpsFactory : ISqlServerOpsFactory
{
    public SqlServerOpsFactory(IWsManExecutorFactory wsman)
    {
        _wsman = wsman;
    }

    public async Task<ISqlServerCertOps> OpenAsync(SqlServerConnection connection, CancellationToken ct)
    {
        // El declarado es el que manda, no el que el operador haya puesto por accidente al lado.
        if (connection.ResolvedExecutionMode != SqlServerExecutionMode.WsMan)
        {
            throw new InvalidOperationException(
                $"Este destino SQL Server declara modo '{connection.ResolvedExecutionMode}' y el producto sólo " +
                $"ofrece 'WsMan'. El modo local nunca se ejercitó contra una instancia real y exigía un Satellite " +
                $"instalado dentro del servidor de base de datos: el código sigue en el Satellite, pero no hay " +
                $"forma de elegirlo.");
        }

        // The connection is attempted only after the mode check, so a rejected mode never opens a
        // WS-Management session.
        var transport = await _wsman.ConnectAsync(connection.ToWsManEndpoint(), ct);
        return new WsManSqlServerCertOps(transport);
    }

    public Task<string> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        return ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
    }

    private readonly IWsManExecutorFactory _wsman;
}
