/*
 * Connects SSH endpoints by delegating to SshExecutor.ConnectAsync and returning its executor.
 */
using ControlPlane.Core.Contracts;

namespace Agent.Remote;

public sealed class SshRemoteExecutorFactory : IRemoteExecutorFactory
{
    public Task<IRemoteExecutor> ConnectAsync(RemoteEndpoint endpoint, CancellationToken ct)
        => SshExecutor.ConnectAsync(endpoint, ct);
}
