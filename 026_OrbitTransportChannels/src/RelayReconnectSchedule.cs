namespace Orbit.Transport.Channels;

/// <summary>
/// Decide cuánto se espera antes de reintentar contactar con el relay.
/// </summary>
public static class RelayReconnectSchedule
{
    /// <summary>
    /// Indexed by the count of consecutive failures; from four failures on, SlowestDelay applies.
    /// </summary>
    private static readonly TimeSpan[] Schedule =
    [
        TimeSpan.Zero,
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30)
    ];

    public static readonly TimeSpan MinimumStableConnection = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan SlowestDelay = TimeSpan.FromMinutes(1);
    /// <summary>
    /// The first retry spreads over the same window as the second step, 2 s.
    /// </summary>
    public static readonly TimeSpan FirstAttemptSpread = Schedule[1];

    public static TimeSpan DelayFor(int consecutiveFailures) =>
        consecutiveFailures < Schedule.Length
            ? Schedule[consecutiveFailures]
            : SlowestDelay;

    /// <summary>
    /// Igual que <see cref="DelayFor(int)"/>, pero dispersado para que los agentes
    /// encendidos a la vez no se presenten juntos. El primer intento se reparte
    /// en <see cref="FirstAttemptSpread"/>; el resto conserva al menos la mitad
    /// del tiempo previsto.
    /// <para><paramref name="spread"/>: fracción de 0 a 1.</para>
    /// </summary>
    public static TimeSpan DelayFor(int consecutiveFailures, double spread)
    {
        // NaN or infinity is treated as no spread.
        var amount = double.IsFinite(spread) ? Math.Clamp(spread, 0, 1) : 0;

        // Example: failures 0 with spread 0.5 gives 1 s; failures 2 with spread 1 gives 10 s × 0.5
        // = 5 s.
        return consecutiveFailures == 0
            ? FirstAttemptSpread * amount
            : DelayFor(consecutiveFailures) * (1 - amount / 2);
    }

    /// <returns>El recuento para el siguiente reintento.</returns>
    public static int AfterConnection(int consecutiveFailures, TimeSpan lasted) =>
        lasted >= MinimumStableConnection ? 0 : consecutiveFailures + 1;
}
