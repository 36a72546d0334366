/*
 * Declares a private record that groups a product's reload and validation command strings.
 */
namespace ControlPlane.Core.Contracts.Plugins;

public static partial class PluginManifestCatalog
{
    /// <summary>
    /// Each of the two commands has a help text and a Docker variant.
    /// </summary>
    private sealed record ComandosDelProducto(
        string Recarga, string AyudaDeRecarga, string RecargaEnDocker,
        string Validacion, string AyudaDeValidacion, string ValidacionEnDocker);
}
