using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Contracts.Plugins;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// La ubicación del sitio: los datos que, dentro de un mismo destino, dicen dónde vive cada sitio (el
/// VIP, la regla del WAF, el contenedor…). Los declara el manifiesto del tipo de destino
/// (<see cref="FieldSpec.DelSitio"/>); un dato que el tipo no declara no es de la ubicación.
/// </summary>
public static class UbicacionDelSitio
{
    private static readonly TimeSpan TopeDeLaForma = TimeSpan.FromMilliseconds(250);

    /// <summary>Los campos de ubicación del tipo de destino; ninguno si el tipo no los declara.</summary>
    public static IReadOnlyList<FieldSpec> Campos(string targetType)
        => PluginManifestCatalog.FindTargetType(targetType)?.Tipo is { } tipo
            ? tipo.ConfigFields.Concat(tipo.CredentialFields).Where(f => f.EsUbicacionDelSitio).ToList()
            : [];

    /// <summary>Si el tipo de destino sitúa sus sitios con una ubicación.</summary>
    public static bool LaAdmite(string targetType) => Campos(targetType).Count > 0;

    /// <summary>
    /// Lo que la conexión guardada dice de la ubicación, para los sitios que no dicen otra: solo los
    /// campos que admiten la clave de la conexión (<see cref="CampoDelSitio.EnElSitioOClave"/>), con su
    /// valor recortado. Una conexión vacía o ilegible no dice nada.
    /// </summary>
    public static IReadOnlyDictionary<string, string> DeLaConexion(string targetType, string? conexionJson)
    {
        var resultado = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(conexionJson))
            return resultado;
        JsonObject? conexion;
        try { conexion = JsonNode.Parse(conexionJson) as JsonObject; }
        catch (JsonException) { return resultado; }
        if (conexion is null)
            return resultado;

        foreach (var campo in Campos(targetType).Where(c => c.DelSitio == CampoDelSitio.EnElSitioOClave))
        {
            var valor = campo.StorageKeys
                .Select(k => conexion.FirstOrDefault(p => string.Equals(p.Key, k, StringComparison.OrdinalIgnoreCase)).Value)
                .OfType<JsonValue>()
                .Select(v => v.TryGetValue<string>(out var s) ? s.Trim() : null)
                .FirstOrDefault(s => !string.IsNullOrEmpty(s));
            if (valor is not null)
                resultado[campo.Key] = valor;
        }
        return resultado;
    }

    /// <summary>
    /// Por qué el comando no admitiría esta ubicación, o <c>null</c> si la admite: cada dato tiene que
    /// ser un campo de ubicación del tipo, no vacío, con una de sus opciones y con su forma; y los
    /// obligatorios que están a la vista tienen que estar.
    /// </summary>
    public static string? MotivoDelComando(string targetType, IReadOnlyDictionary<string, string> ubicacion)
    {
        ArgumentNullException.ThrowIfNull(ubicacion);
        var tipo = PluginManifestCatalog.FindTargetType(targetType)?.Tipo;
        var campos = Campos(targetType);

        foreach (var (clave, valor) in ubicacion)
        {
            var campo = Campo(campos, clave);
            if (campo is null)
                return campos.Count == 0
                    ? $"El tipo de destino {targetType} no sitúa sus sitios con una ubicación («{clave}»)."
                    : $"«{clave}» no es un dato de la ubicación de {targetType}; admite {string.Join(", ", campos.Select(c => c.Key))}.";
            if (string.IsNullOrWhiteSpace(valor))
                return $"«{campo.Label}» está vacío en la ubicación del sitio.";
            if (campo.Options is { } opciones && campo.ResolveOption(valor.Trim()) is null)
                return $"«{valor.Trim()}» no es un valor de «{campo.Label}»; admite {string.Join(", ", opciones.Select(o => o.Value))}.";
            if (campo.Forma is { } forma && !Regex.IsMatch(valor.Trim(), forma.Patron, RegexOptions.CultureInvariant, TopeDeLaForma))
                return $"«{campo.Label}» tiene que ser {forma.QueAdmite}.";
        }

        foreach (var campo in campos.Where(c => c.Required))
            if (campo.IsVisible(tipo!, ubicacion) && !ubicacion.Keys.Any(k => string.Equals(k, campo.Key, StringComparison.OrdinalIgnoreCase)))
                return $"Falta «{campo.Label}» en la ubicación del sitio.";
        return null;
    }

    /// <summary>
    /// La conexión guardada con la ubicación del sitio encima: cada dato del sitio reemplaza al de la
    /// conexión (las opciones, por su valor canónico). Sin ubicación, la conexión tal cual. Una ubicación
    /// que el comando no admite se rechaza con <c>site-location-not-valid</c> antes de tocar nada.
    /// </summary>
    public static string ConLaDelSitio(string conexionJson, TargetBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var ubicacion = binding.Site?.Ubicacion;
        if (ubicacion is null || ubicacion.Count == 0)
            return conexionJson;

        if (MotivoDelComando(binding.TargetType, ubicacion) is { } motivo)
            throw new TargetOperationFailedException(TargetFailureTokens.UbicacionDelSitioNoValida, motivo + " No se tocó nada.");

        var conexion = JsonNode.Parse(conexionJson) as JsonObject
            ?? throw new InvalidOperationException("La conexión guardada no es un objeto JSON.");
        var campos = Campos(binding.TargetType);
        foreach (var (clave, valor) in ubicacion)
        {
            var campo = Campo(campos, clave)!;
            var canonico = campo.ResolveOption(valor.Trim())?.Value ?? valor.Trim();
            foreach (var destino in campo.StorageKeys)
            {
                foreach (var viejo in conexion.Where(p => string.Equals(p.Key, destino, StringComparison.OrdinalIgnoreCase)).Select(p => p.Key).ToList())
                    conexion.Remove(viejo);
                conexion[destino] = canonico;
            }
        }
        return conexion.ToJsonString();
    }

    private static FieldSpec? Campo(IReadOnlyList<FieldSpec> campos, string clave)
        => campos.FirstOrDefault(c => string.Equals(c.Key, clave, StringComparison.OrdinalIgnoreCase));
}
