/*
 * Declares an async, cancellable operation that stores a string value under a secret reference.
 */
namespace ControlPlane.Core.Contracts;

public interface IControlPlaneSecretWriter
{
    Task WriteAsync(string secretRef, string value, CancellationToken ct);
}
