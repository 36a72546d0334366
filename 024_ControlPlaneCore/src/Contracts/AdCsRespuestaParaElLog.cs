namespace ControlPlane.Core.Contracts;

/// <summary>
/// Cómo se asoma al log lo que el agente de la autoridad le respondió — recortado y de una
/// línea.
/// </summary>
public static class AdCsRespuestaParaElLog
{
    /// <summary>
    /// Cuánto de lo que devolvió el agente se muestra.
    /// </summary>
    public const int Largo = 800;

    /// <summary>
    /// <paramref name="respuesta"/> en una sola línea y no más largo que <see cref="Largo"/>.
    /// </summary>
    public static string Recortar(string? respuesta)
    {
        if (string.IsNullOrEmpty(respuesta))
        {
            return "(no devolvió nada)";
        }
        // Every line break style becomes a space, so a multi-line agent reply occupies exactly one
        // log line.
        var enUnaLinea = respuesta.ReplaceLineEndings(" ");
        // A 900-character reply keeps its first 800 characters plus the ellipsis, 801 in all. A
        // reply of exactly 800 is returned unchanged.
        return enUnaLinea.Length <= Largo ? enUnaLinea : enUnaLinea[..Largo] + "…";
    }
}
