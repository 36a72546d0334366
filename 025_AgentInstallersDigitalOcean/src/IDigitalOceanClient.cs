namespace Agent.Installers.DigitalOcean;

/// <summary>Capa mockeable: API de Certificates de DigitalOcean + handshake TLS para el verify.</summary>
public interface IDigitalOceanClient
{
    /// <summary>
    /// Returns the ID the provider assigns, which the installer stores per site for rollback.
    /// </summary>
    Task<string> CreateCertificateAsync(DigitalOceanConnection conn, string name, string leafPem, string privateKeyPem, string chainPem, CancellationToken ct);
    Task DeleteCertificateAsync(DigitalOceanConnection conn, string id, CancellationToken ct);
    /// <summary>
    /// Completes only if an authenticated read of certificates succeeds. Otherwise it throws.
    /// </summary>
    Task TestConnectionAsync(DigitalOceanConnection conn, CancellationToken ct);
    /// <summary>SHA256 hex del cert servido, o <c>null</c> si no se pudo hacer el handshake.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
