namespace ControlPlane.Core.Contracts.Plugins;

/// <summary>De qué tipo es la respuesta de un campo: cómo se pinta y con qué se compara.</summary>
public enum FieldKind
{
    /// <summary>Texto libre.</summary>
    Text,
    /// <summary>Un desplegable: el valor es una de <see cref="FieldSpec.Options"/>.</summary>
    Select,
    /// <summary>Un host o una dirección; se compara sin distinguir mayúsculas.</summary>
    Host,
    /// <summary>Una huella de certificado; se compara sin distinguir mayúsculas.</summary>
    Thumbprint,
}

/// <summary>Una opción de un desplegable: su valor canónico y los otros nombres que también valen.</summary>
public sealed record FieldOption(string Value, IReadOnlyList<string> Aliases);

/// <summary>El campo solo está cuando el campo <see cref="WhenKey"/> vale la opción <see cref="EqualsOption"/>.</summary>
public sealed record FieldVisibility(string WhenKey, string EqualsOption);

/// <summary>A dónde va el valor de un campo.</summary>
public enum CampoDelSitio
{
    /// <summary>A la conexión del destino, no al sitio.</summary>
    No,
    /// <summary>Lo dice cada sitio (su ubicación).</summary>
    EnElSitio,
    /// <summary>Lo dice el sitio o, si no, la clave de la conexión, que vale para todos sus sitios.</summary>
    EnElSitioOClave,
}

/// <summary>La forma que tiene que tener un valor: la expresión regular y cómo se le dice al operador.</summary>
public sealed record FormaDelValor(string Patron, string QueAdmite);
