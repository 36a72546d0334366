namespace ControlPlane.Core.Domain;

/// <summary>
/// Las dos directivas tls de un despliegue.
/// </summary>
public sealed record DirectivasTls(string? CertificadoFile, string? MarcaDeOrbit);
