namespace ControlPlane.Core.Contracts;

/// <summary>
/// De qué manera hay que mostrar una corrida que se apartó: en cuarentena, o avisando que no
/// se sabe cómo le fue al objetivo.
/// </summary>
public static class ApartadoDeLaEstacion
{
    /// <summary>
    /// La corrida apartada por cualquier otro motivo.
    /// </summary>
    public const string Cuarentena = "cuarentena";

    /// <summary>
    /// La corrida apartada cuyo motivo comienza con <see cref="ComienzoDelResultadoDesconocido"/>.
    /// </summary>
    public const string ResultadoDesconocido = "resultado-desconocido";

    /// <summary>
    /// Con qué comienza el motivo de las corridas de <see cref="ResultadoDesconocido"/>.
    /// </summary>
    public const string ComienzoDelResultadoDesconocido = "No se sabe si quedó instalado el certificado de ";

    /// <summary>
    /// La acción que queda en el registro cuando una reconciliación en la cola se canceló porque
    /// el objetivo volvió a contestar.
    /// </summary>
    public const string AccionDeLaConciliacionCancelada = "TargetReleasedCancellingReconciliation";

    /// <summary>
    /// De qué manera verla según su marca de archivado y su motivo.
    /// <see langword="null"/> si no está apartada.
    /// </summary>
    public static string? De(bool apartada, string? motivo) =>
        !apartada
            ? null
            : motivo is not null && motivo.StartsWith(ComienzoDelResultadoDesconocido, StringComparison.Ordinal)
                ? ResultadoDesconocido
                : Cuarentena;
}
