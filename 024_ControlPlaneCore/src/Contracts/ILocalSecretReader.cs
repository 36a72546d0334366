/*
 * Declares an async, cancellable lookup that returns a string for a secret reference.
 */
namespace ControlPlane.Core.Contracts;

public interface ILocalSecretReader
{
    Task<string> TryReadAsync(string secretRef, CancellationToken ct);
}
