/*
 * Disposable base type that exposes a secret lease to its holder.
 */
using ControlPlane.Core.Contracts;

namespace Agent.Security;

public abstract class SecretLeaseHandle : IDisposable
{
    public abstract ISecretLease Lease { get; }

    public abstract void Dispose();
}
