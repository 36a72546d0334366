namespace Agent.Installers.Cerberus;

/// <summary>
/// El certificado, la llave y la cadena de Cerberus, y si la llave lleva clave.
/// </summary>
public sealed record ParDeCerberus(
    string? CertificateFile,
    string? PrivateKeyFile,
    string? CaCertificatesFile,
    bool LlaveConClave);
