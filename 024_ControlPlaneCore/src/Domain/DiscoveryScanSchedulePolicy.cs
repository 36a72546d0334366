namespace ControlPlane.Core.Domain;

/// <summary>
/// El despertador de los escaneos programados: límites del intervalo y
/// tamaño del lote reclamado por ronda.
/// </summary>
public static class DiscoveryScanSchedulePolicy
{
    /// <summary>
    /// Interval limits in minutes: at least 5 minutes, at most one week, and one day by default.
    /// </summary>
    public const int MinimumIntervalMinutes = 5;

    public const int MaximumIntervalMinutes = 10080;

    public const int DefaultIntervalMinutes = 1440;

    /// <summary>
    /// At most this many scans are claimed in each round.
    /// </summary>
    public const int ClaimBatchSize = 100;

    public static bool IsValidInterval(int value) =>
        value >= MinimumIntervalMinutes && value <= MaximumIntervalMinutes;
}
