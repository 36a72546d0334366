using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>Fetches the bytes of a reprofile package.</summary>
public interface IReprofilePackageSource
{
    /// <summary>
    /// descriptor selects the package; its bytes come back as ReprofilePackageBytes.
    /// </summary>
    Task<ReprofilePackageBytes> FetchAsync(ReprofilePackageDescriptor descriptor, CancellationToken ct);
}
