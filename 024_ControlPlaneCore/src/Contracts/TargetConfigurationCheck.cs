namespace ControlPlane.Core.Contracts;

/// <summary>
/// El chequeo de la configuración de un destino: si corrió, si salió bien y el detalle cuando no.
/// </summary>
public sealed record TargetConfigurationCheck(bool Ran, bool Ok, string? Detail)
{
    /// <summary>
    /// NotRun carries Ok = true, so a check that was skipped does not count as a failure; Ran is
    /// what tells it apart from Passed.
    /// </summary>
    public static readonly TargetConfigurationCheck NotRun = new(false, true, null);

    public static readonly TargetConfigurationCheck Passed = new(true, true, null);

    public static TargetConfigurationCheck Failed(string detail) => new(true, false, detail);
}
