/*
 * Holds the API token and an optional certificate-name prefix for one site.
 */
namespace Agent.Installers.DigitalOcean;

public sealed record DigitalOceanConnection(string ApiToken, string? CertificateNamePrefix = null);
