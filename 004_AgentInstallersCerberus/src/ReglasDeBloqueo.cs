/*
 * Protection settings: whether it is active, an attempt count and a window in seconds.
 */
namespace Agent.Installers.Cerberus;

public sealed record ReglasDeBloqueo(bool Activa, int Intentos, int VentanaEnSegundos)
{
    public static ReglasDeBloqueo DeFabrica { get; } = new(true, 5, 120);

    //                     Los que caben en la ventana sin pasarse
    public int Toleradas => Activa ? Math.Max(Intentos - 1, 0) : int.MaxValue;

    /// <summary>
    /// A zero or negative window falls back to the default 120 seconds.
    /// </summary>
    public TimeSpan Ventana => TimeSpan.FromSeconds(VentanaEnSegundos > 0 ? VentanaEnSegundos : DeFabrica.VentanaEnSegundos);
}
