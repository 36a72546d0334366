namespace Agent.Installers.FileReload;



/// <summary>

/// Dónde quedan en disco el certificado, la llave y la cadena, y si esas rutas las eligió Orbit o la conexión.

/// </summary>

/// <param name="CertPath">Dónde quedó el certificado para que Orbit vuelva a encontrarlo.</param>

/// <param name="KeyPath">Dónde quedó la llave.</param>

/// <param name="ChainPath">Dónde quedó la cadena, si no viene dentro del certificado.</param>

/// <param name="IsCanonical">Si los archivos los nombró Orbit y no la conexión.</param>

public sealed record CertificateFileSet(string CertPath, string KeyPath, string? ChainPath, bool IsCanonical);
