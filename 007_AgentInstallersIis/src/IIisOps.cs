namespace Agent.Installers.Iis;

/// <summary>
/// Operaciones sobre el IIS de un servidor: en el mismo equipo (<see cref="LocalIisOps"/>) o en otro
/// por PowerShell remoto (<see cref="WsManIisOps"/>).
/// </summary>
public interface IIisOps : IAsyncDisposable
{
    Task<IReadOnlyList<IisHttpsBinding>> EnumerateHttpsBindingsAsync(CancellationToken ct);

    /// <summary>
    /// Returns null when the binding has no certificate to report; in WsMan mode that is exit 65 or
    /// 66.
    /// </summary>
    Task<string?> GetBoundThumbprintAsync(string siteName, string hostname, int port, CancellationToken ct);

    /// <summary>
    /// Only a confirmed absence gives false; a failed check throws, so false cannot hide an error.
    /// </summary>
    Task<bool> SiteExistsAsync(string siteName, CancellationToken ct);

    Task<string> GetCertificateSha256Async(string storeThumbprint, CancellationToken ct);

    Task<string> ImportPfxAsync(byte[] pfxBytes, string? password, CancellationToken ct);

    Task ImportIntermediatesAsync(IReadOnlyList<byte[]> intermedios, CancellationToken ct);

    /// <summary>
    /// Callers must handle "iis-shared-binding": the local adapter rejects every SNI request, and
    /// the remote one rejects it when IIS lacks SNI.
    /// </summary>
    Task BindAsync(string siteName, string hostname, int port, string thumbprint, bool sni, CancellationToken ct);

    Task UnbindAsync(string siteName, string hostname, int port, CancellationToken ct);
}
