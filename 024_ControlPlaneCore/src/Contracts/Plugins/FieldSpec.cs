namespace ControlPlane.Core.Contracts.Plugins;

using System.Text.Json.Serialization;

/// <summary>
/// Una pregunta que un plugin le hace al usuario. El Hub la pinta sola
/// como un campo; no conoce a los plugins.
///
/// <b>A dónde va.</b> <see cref="DelSitio"/> dice dónde se resuelve el
/// valor: en el Sitio, en Este dispositivo, o en una clave del vault.
///
/// <b>Cuándo cuenta: <see cref="RequeridoCon"/>.</b> La visibilidad
/// (<see cref="VisibleWhen"/>) quita del todo un campo. Esa otra dice
/// cuándo un campo que sí está es de verdad obligatorio.
///
/// <para>
/// El <see cref="DefaultValue"/> solo precarga en la creación.
/// </para>
///
/// <para>
/// <b>El vacío: forma, acota y vale.</b>
/// <see cref="Forma"/> dice qué forma tiene el valor, con los
/// adjetivos (<see cref="AcotadoPor"/>) que esa forma acepta.
/// <see cref="ElVacioVale"/> es lo que damos en lugar del vacío.
///
/// <see cref="HelpDetail"/> es la explicación larga del campo;
/// <see cref="Label"/> es su rótulo.
/// </para>
/// </summary>
public sealed record FieldSpec(
        // La clave en la que se guarda en los ajustes.
        string Key,

        // El rótulo que ve el usuario.
        string Label,

        // De qué tipo es la respuesta (texto, número, desplegable...).
        // Dice cómo pintar el campo y con qué validarlo.
        FieldKind Kind,

        bool Required,

        // Donde se guarda cada valor en los ajustes.
        IReadOnlyList<string> StorageKeys,

        // Donde acaba cada valor en el vault.
        IReadOnlyList<string> VaultKeys,

        // El texto va como lista, una entrada por renglón.
        bool AsLines,

        // La ayuda de debajo del campo.
        string Help,

        // Los valores entre los que se elige, cuando el campo es un
        // desplegable.
        IReadOnlyList<FieldOption>? Options = null,

        // El panel agrupa en recuadros los campos con el mismo nombre.
        string? Group = null,
        FieldVisibility? VisibleWhen = null,

        // El detalle que se abre aparte de la ayuda.
        string? HelpDetail = null,

        // Los campos de los que basta uno.
        string? RequiredOneOf = null,
        string? DefaultValue = null,

        // A dónde va el valor: al sitio, a este dispositivo o a una
        // clave del vault.
        CampoDelSitio DelSitio = CampoDelSitio.No,

        // La forma del valor y los adjetivos que acepta.
        FormaDelValor? Forma = null,
        IReadOnlyList<string>? AcotadoPor = null,
        [property: JsonIgnore] bool ElVacioEsUnLugar = false,
        bool SoloConUbicaPorSitio = false,
        [property: JsonIgnore] Func<string, string>? ElVacioVale = null,
        bool EnLaCuenta = false,
        bool LoAcunaOrbit = false,
        bool Engancha = false,
        [property: JsonIgnore] IReadOnlyList<string>? AcotadoPorLaCuenta = null,
        [property: JsonIgnore] IReadOnlyList<(string, string)>? NoAcotan = null,

        // Qué decirle al operador cuando el campo queda vacío.
        [property: JsonIgnore] string? ElVacioCuentaComo = null,

        [property: JsonIgnore] FieldVisibility? RequeridoCon = null,

        [property: JsonIgnore] bool ElVacioEsElDominioDelSitio = false,
        string? SinSatellite = null,

        // Lo que el plugin deduce de los valores tecleados; no se manda.
        [property: JsonIgnore] Func<IReadOnlyDictionary<string, string>, string?>? DeLaCredencial = null,

        bool DiceAdondeVa = false,

        string? SoloEnElLugar = null)
{
    /// <summary>
    /// True only for the two site-bound values of DelSitio (EnElSitio and EnElSitioOClave); every
    /// other value, including the default CampoDelSitio.No, gives false. Because it is a get-only
    /// property of the record, System.Text.Json writes it out with the other public properties.
    /// Unlike the parameters marked JsonIgnore, such as ElVacioVale, ElVacioCuentaComo,
    /// RequeridoCon, AcotadoPorLaCuenta, NoAcotan and DeLaCredencial, it is sent to the Hub. Those
    /// ignored members exist only in the process that builds the spec and arrive as their defaults
    /// on any copy read back from JSON. The delegates, ElVacioVale and DeLaCredencial, could not be
    /// turned into JSON anyway. Record equality compares them by reference, so two specs built with
    /// separate lambdas are never equal, even when the lambdas do the same thing.
    /// </summary>
    public bool EsUbicacionDelSitio =>
        DelSitio is CampoDelSitio.EnElSitio
        or CampoDelSitio.EnElSitioOClave;
}
