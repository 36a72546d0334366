using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>Baja el paquete (<c>DownloadUrl</c>) y su firma CMS (<c>SignatureUrl</c>) por HTTP(S); quien los usa los verifica.</summary>
public sealed class HttpReprofilePackageSource : IReprofilePackageSource
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public async Task<ReprofilePackageBytes> FetchAsync(ReprofilePackageDescriptor descriptor, CancellationToken ct) =>
        new(await Http.GetByteArrayAsync(descriptor.DownloadUrl, ct), await Http.GetByteArrayAsync(descriptor.SignatureUrl, ct));
}
