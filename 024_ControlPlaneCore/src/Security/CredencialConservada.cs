using System.Text.Json;
using System.Text.Json.Nodes;
using ControlPlane.Core.Contracts.Plugins;

namespace ControlPlane.Core.Security;

/// <summary>
/// «Conservar la que ya usa» solo vale si la credencial guardada sigue yendo al mismo sitio. Si
/// bastara cualquier guardado, quien edita el destino podría redirigir el secreto a un host que el
/// operador nunca eligió.
///
/// La pregunta no es <b>qué</b> credencial admite el tipo, sino <b>adónde va a parar</b>. Por eso lo
/// decide lo que marca el manifiesto (<see cref="FieldSpec.DiceAdondeVa"/>) y no una lista escrita aquí.
/// </summary>
public static class CredencialConservada
{
    /// <summary>
    /// El destino cambió desde que se guardó esa credencial: es otro equipo.
    /// No es un fallo del sistema, es una decisión que el operador no tomó.
    /// </summary>
    public const string CambioAdondeVa = "CREDENTIAL_KEEP_TARGET_CHANGED";

    /// <summary>No hay credencial guardada con la que conservar nada.</summary>
    public const string SinRegistroGuardado = "CREDENTIAL_KEEP_NOTHING_STORED";

    /// <summary>
    /// El registro guardado o el tipo de destino no se pueden leer: no hay nada que comparar.
    /// </summary>
    public const string RegistroIlegible = "CREDENTIAL_KEEP_UNREADABLE";

    /// <summary>
    /// El manifiesto del tipo de destino no marca ningún campo que diga adónde va la credencial:
    /// sin ellos no se puede comprobar que el destino siga siendo el mismo.
    /// </summary>
    public const string SinDestinoMarcado = "CREDENTIAL_KEEP_UNSUPPORTED";

    /// <summary>Los campos a los que va a parar lo que se guarda con este formulario.</summary>
    public static bool DiceAdondeVa(FieldSpec campo) => campo.DiceAdondeVa;

    /// <summary>
    /// A type qualifies only if its manifest marks at least one field as destination; an unknown
    /// type or one with no marked fields gives false.
    /// </summary>
    public static bool AdmiteConservar(string tipo)
    {
        var manifiesto = PluginManifestCatalog.FindTargetType(tipo)?.Item2;
        return manifiesto is not null && Destino(manifiesto).Count > 0;
    }

    // Destino del manifiesto: los campos de configuración y de credencial que dicen adónde va.
    private static IReadOnlyList<FieldSpec> Destino(TargetTypeManifest manifiesto)
        => manifiesto.ConfigFields.Concat(manifiesto.CredentialFields).Where(DiceAdondeVa).ToList();

    /// <summary>
    /// Qué se guarda al «Conservar la que ya usa».
    /// <c>Error == null</c> → <c>Resultado</c> es lo nuevo unido a lo que había.
    /// <c>Error != null</c> → no se conserva, y dice por qué.
    /// </summary>
    public static (string? Resultado, string? Error) Combinar(string tipo, string guardado, string nuevo)
    {
        var manifiesto = PluginManifestCatalog.FindTargetType(tipo)?.Item2;
        if (manifiesto is null)
            return (null, RegistroIlegible);

        var destino = Destino(manifiesto);
        if (destino.Count == 0)
            return (null, SinDestinoMarcado);

        JsonObject viejo, combinado;
        try
        {
            // A valid JSON that is not an object (an array, a number, null) is treated like
            // unparsable text, so both end in RegistroIlegible.
            viejo = (JsonNode.Parse(guardado) as JsonObject) ?? throw new JsonException();
            combinado = (JsonNode.Parse(nuevo) as JsonObject) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            return (null, RegistroIlegible);
        }

        // Si alguno de estos campos difiere, la credencial guardada estaba atada a OTRO destino:
        // conservarla sería entregársela a un sitio que nadie eligió.
        bool mismoDestino = destino.All(c => c.VaultKeys.All(k =>
            Igual(c, Texto(viejo, k), Texto(combinado, k))));
        // Comparison runs over VaultKeys with the stored values, so a marked field that is absent
        // in both records counts as equal and does not block keeping.
        if (!mismoDestino)
            return (null, CambioAdondeVa);

        // Los campos de credencial que el formulario no trae se rellenan desde lo que había.
        // En los campos con alternativa basta con que quede una.
        foreach (var grupo in manifiesto.CredentialFields.GroupBy(c => c.RequiredOneOf ?? "\0" + c.Key))
        {
            // Fields sharing a RequiredOneOf form one group; a field without one gets its own
            // group keyed by "\0" plus its Key, which cannot collide with a real group name. If
            // the form brings any key of the group, nothing in that group is copied from the old
            // record.
            var claves = grupo.SelectMany(c => c.VaultKeys).Distinct(StringComparer.Ordinal).ToArray();
            bool alguna = claves.Any(k => Texto(combinado, k) is not null);
            if (!alguna)
                foreach (var k in claves)
                    combinado[k] = viejo[k]?.DeepClone();
        }

        // Keys the form brought win; only whole groups left empty are filled from what was stored.
        return (combinado.ToJsonString(), null);
    }

    /// <summary>
    /// ¿Cambia el destino entre la conexión guardada y la que trae el formulario?
    /// Solo cuenta lo que el manifiesto marca como destino (<see cref="FieldSpec.DiceAdondeVa"/>).
    /// Un tipo o una conexión que no se pueden leer se dan por cambiados.
    /// </summary>
    public static bool CambiaAdondeVa(string tipo, string? conexionGuardada, string conexionNueva)
    {
        var manifiesto = PluginManifestCatalog.FindTargetType(tipo)?.Item2;
        if (manifiesto is null)
            return true;
        var destino = Destino(manifiesto);
        if (destino.Count == 0)
            return true;

        JsonObject viejo, nuevo;
        try
        {
            // A missing or blank stored connection is read as an empty object, so any marked value
            // in the new one counts as a change.
            viejo = (JsonNode.Parse(string.IsNullOrWhiteSpace(conexionGuardada) ? "{}" : conexionGuardada!) as JsonObject)
                    ?? throw new JsonException();
            nuevo = (JsonNode.Parse(string.IsNullOrWhiteSpace(conexionNueva) ? "{}" : conexionNueva) as JsonObject)
                    ?? throw new JsonException();
        }
        catch (JsonException)
        {
            return true;
        }

        // Unlike Combinar, this compares StorageKeys, so it checks the connection fields rather
        // than the vault record.
        return destino.Any(c => c.StorageKeys.Any(k => !Igual(c, Texto(viejo, k), Texto(nuevo, k))));
    }

    // Las direcciones y las huellas se comparan sin distinguir mayúsculas; el resto tal cual.
    private static bool Igual(FieldSpec campo, string? a, string? b)
        => string.Equals(a, b,
            campo.Kind is FieldKind.Host or FieldKind.Thumbprint
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    /// <summary>
    /// El valor como texto, que es como se compara: una lista se toma como su JSON y un valor en
    /// blanco se da por vacío. Limpiar aquí y no en cada llamada evita que vacío y «  » se
    /// consideren cambios.
    /// </summary>
    private static string? Texto(JsonObject json, string clave)
    {
        // Keys match ignoring case; with several keys differing only in case, the first one found
        // is used.
        var valor = json.FirstOrDefault(p => string.Equals(p.Key, clave, StringComparison.OrdinalIgnoreCase)).Value;
        var texto = valor switch
        {
            JsonValue v when v.TryGetValue<string>(out var s) => s,
            JsonArray a => a.Count == 0 ? null : a.ToJsonString(),
            null => null,
            _ => valor.ToJsonString()
        };
        // A value that is blank after trimming becomes null, so null, "" and "  " compare equal;
        // an empty array is also null.
        return texto is { } limpio && limpio.Trim() is { Length: > 0 } acotado ? acotado : null;
    }
}
