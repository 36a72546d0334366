namespace ControlPlane.Core.Contracts.Plugins;

/// <summary>
/// Lo que un tipo de destino declara: los campos de su conexión y de su credencial y, si el endpoint
/// de un sitio se sitúa por uno de ellos, cuál (<see cref="ElSitioDelEndpointEs"/>).
/// </summary>
public sealed record TargetTypeManifest(
    string Code,
    IReadOnlyList<FieldSpec> ConfigFields,
    IReadOnlyList<FieldSpec> CredentialFields,
    string? ElSitioDelEndpointEs = null);

/// <summary>
/// Un plugin: los tipos de destino que atiende y lo que declara de la cadena que sirven
/// (ver <see cref="TargetTypeChainRule"/>).
/// </summary>
public sealed record PluginManifest(
    IReadOnlyList<TargetTypeManifest> TargetTypes,
    bool ChainIncludesRoot = false,
    bool ServesLeafOnly = false);
