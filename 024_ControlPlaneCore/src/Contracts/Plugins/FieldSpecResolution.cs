namespace ControlPlane.Core.Contracts.Plugins;

/// <summary>
/// Lectura del catálogo de campos: resolución de opciones (valor o alias → valor canónico) y visibilidad
/// condicional. Se evalúa igual en el cliente y en el servidor (valor crudo y alias cuentan como hit).
/// </summary>
public static class FieldSpecResolution
{
    /// <summary>Devuelve la opción cuyo <b>valor o alias</b> casa con el valor dado; null si sin opciones o sin coincidencia.</summary>
    // Valor o alias del desplegable, sin distinguir mayúsculas.
    public static FieldOption? ResolveOption(this FieldSpec field, string? value)
    {
        if (field.Options is null)
        {
            return null;
        }

        // A null value is matched as the empty string, so an option or alias equal to "" still
        // resolves.
        var v = value ?? string.Empty;
        // The first option in catalog order wins when a value or alias repeats across options.
        return field.Options.FirstOrDefault(o =>
            string.Equals(o.Value, v, StringComparison.OrdinalIgnoreCase) || o.Aliases.Any(a => string.Equals(a, v, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>¿El campo es visible para los valores actuales? Se evalúa igual en cliente y servidor.</summary>
    public static bool IsVisible(this FieldSpec field, TargetTypeManifest type, IReadOnlyDictionary<string, string> cfg)
    {
        if (field.VisibleWhen is null)
        {
            return true;
        }

        // Only the first field with that key counts, config fields before credential fields.
        var depender = type.ConfigFields.Concat(type.CredentialFields).FirstOrDefault(f => f.Key == field.VisibleWhen.WhenKey);
        if (depender is null)
        {
            // A condition pointing at an unknown key never hides the field.
            return true;
        }

        cfg.TryGetValue(depender.Key, out var value);
        var option = depender.ResolveOption(value);
        // An unset or unrecognised value also keeps the field visible; only a resolved option with
        // a different canonical value hides it.
        return option is null || option.Value == field.VisibleWhen.EqualsOption;
    }
}
