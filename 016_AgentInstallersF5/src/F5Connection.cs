namespace Agent.Installers.F5;

/// <summary>
/// Conexión a un BIG-IP, leída del vault (<c>f5-conn:{sitio}</c>): el host de gestión (puede llevar «:puerto»), el
/// usuario del iControl REST, la partición de los objetos y la huella SHA-256 del certificado de gestión.
/// </summary>
public sealed record F5Connection(
    string Host,
    string Username,
    string Password,
    string? Partition = null,
    string? ManagementCertThumbprint = null)
{
    /// <summary>La partición del destino: la de la conexión, recortada, o <c>Common</c> si no dice ninguna.</summary>
    public string ParticionResuelta => string.IsNullOrWhiteSpace(Partition) ? "Common" : Partition.Trim();
}

/// <summary>Un par certificado/llave subido al BIG-IP: los nombres de sus objetos de archivo.</summary>
public sealed record F5CertKeyRef(string Cert, string Key);

/// <summary>El tipo de llave de un par certificado/llave del BIG-IP.</summary>
public enum F5TipoDeLlave
{
    Rsa,
    Ecdsa,
}
