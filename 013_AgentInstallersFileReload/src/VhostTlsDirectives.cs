namespace Agent.Installers.FileReload;

/// <summary>
/// What a vhost says about TLS today — notes its shape only, knows nothing of decisions or apply.
/// </summary>
public sealed record VhostTlsDirectives(
    string? CertificateFile,
    string? CertificateKeyFile,
    string? CertificateChainFile,
    string? OrbitCertificateName);
