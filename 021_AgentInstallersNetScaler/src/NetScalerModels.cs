namespace Agent.Installers.NetScaler;

/// <summary>
/// Rutas del certificado y de la llave en la appliance.
/// </summary>
public sealed record NetScalerFileRef(string CertFile, string KeyFile);

/// <summary>Vínculo de un certkey: su nombre, si es SNI y si es de CA.</summary>
public sealed record NetScalerBinding(string CertKeyName, bool EsSni, bool EsCa);

/// <summary>Nombre de un virtual server de la appliance.</summary>
public sealed record NetScalerVServer(string Name);

/// <summary>Par certificado/llave con su huella y, si lo hay, el nombre del certkey
/// enlazado.</summary>
public sealed record NetScalerCertKey(NetScalerFileRef Files, string Thumbprint, string? LinkedCertKeyName = null);
