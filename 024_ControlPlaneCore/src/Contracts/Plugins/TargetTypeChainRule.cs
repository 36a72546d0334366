using ControlPlane.Core.Security;

namespace ControlPlane.Core.Contracts.Plugins;

/// <summary>
/// Regla de la cadena por tipo de destino, declarada por el plugin (<c>chain_includes_root</c>): si el tipo
/// de destino sirve la cadena con la raíz, o si el destino se alimenta solo de las hojas (hosting, que la AC
/// aporta). Único punto que decide el alcance de la cadena al distribuir o al copiar al repositorio — los
/// consumidores no conocen códigos de tipo.
/// </summary>
public static class TargetTypeChainRule
{
    /// <summary>¿El tipo de destino incluye la raíz en la cadena que sirve? Sin manifiesto: no (hoja sola es el default — IIS/Caddy).</summary>
    public static bool IncludesRoot(string? targetTypeCode)
    {
        // A null code, an unknown type or a manifest without the flag all yield false, so
        // leaf-only is the default.
        return targetTypeCode is not null && PluginManifestCatalog.FindTargetType(targetTypeCode)?.Manifest?.ChainIncludesRoot == true;
    }

    /// <summary>La cadena que manda el destino de ese tipo (cf. <see cref="IncludesRoot"/>).</summary>
    public static string PemFor(CadenaArmada cadena, string? targetTypeCode)
    {
        // The root is appended only when the type's manifest asks for it; every other caller gets
        // the chain without it.
        return cadena.Pem(IncludesRoot(targetTypeCode));
    }

    /// <summary>¿El tipo de destino se alimenta de las hojas (hosting)? Sin manifiesto: no.</summary>
    public static bool ServesLeafOnly(string? targetTypeCode)
    {
        // Independent of IncludesRoot: a type can lack both flags, and then neither rule applies.
        return targetTypeCode is not null && PluginManifestCatalog.FindTargetType(targetTypeCode)?.Manifest?.ServesLeafOnly == true;
    }
}
