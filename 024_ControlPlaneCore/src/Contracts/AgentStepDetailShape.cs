using System.Text.RegularExpressions;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// La <b>forma</b> del detalle de paso que manda el agente. No dice nada sobre si una
/// combinación de campos está <i>completa</i>.
/// </summary>
public static class AgentStepDetailShape
{
    /// <summary>
    /// Un <c>paso</c> o un <c>paso=estado</c>, medido sobre toda la cadena.
    /// </summary>
    private static readonly Regex Token = new(
        @"^[a-z][a-z0-9-]{2,47}(=[A-Za-z0-9]{1,64})?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Si <paramref name="detalle"/> tiene la forma del campo, y solo eso.
    /// </summary>
    public static bool EsToken([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? detalle) =>
        detalle is not null && Token.IsMatch(detalle);
}
