using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Domain;

/// <summary>
/// Regla única de cuándo se renueva un certificado.
/// </summary>
public static class CertificateRenewalPolicy
{
    /// <summary>Margen mínimo de anticipación, en días.</summary>
    public const int MinimumLeadDays = 3;

    /// <summary>Margen máximo de anticipación, en días.</summary>
    public const int MaximumLeadDays = 365;

    /// <summary>Margen por defecto cuando no hay uno configurado válido.</summary>
    public const int DefaultLeadDays = 15;

    /// <summary>
    /// El margen de fábrica es un sexto de la vida: en lo largo queda la
    /// ventana canónica de 15 días.
    /// </summary>
    public const int LifeFractionDenominator = 6;

    /// <summary>El tercio de la vida que nunca se consume en anticipación.</summary>
    public const int TercioQueQuedaSinRenovar = 3;

    /// <summary>True si el margen está dentro de los límites.</summary>
    public static bool IsValidLeadDays(int value) => value >= MinimumLeadDays && value <= MaximumLeadDays;

    /// <summary>La vida en días enteros, redondeada al más cercano.</summary>
    public static int DiasDeVida(TimeSpan vida) => (int)Math.Floor(vida.TotalDays + 0.5);

    /// <summary>
    /// Una autoridad mide la vida en la grilla temporal con la que guarda la
    /// fecha —al minuto—, no en ticks: cada fecha se trunca al minuto antes
    /// de restar, así que la diferencia son siempre minutos enteros.
    /// </summary>
    public static TimeSpan VidaAlMinuto(DateTime desde, DateTime hasta)
        => AlMinuto(hasta) - AlMinuto(desde);

    /// <summary>
    /// Whole ticks are cut down to the minute and the Kind is kept. For example, 10:05:59.9 becomes
    /// 10:05:00.
    /// </summary>
    private static DateTime AlMinuto(DateTime t)
        => new(t.Ticks - (t.Ticks % TimeSpan.TicksPerMinute), t.Kind);

    /// <summary>
    /// Los dos tercios de la vida, en días enteros hacia abajo, sobre la misma
    /// medición de <see cref="DiasDeVida"/>.
    /// </summary>
    public static int MaximaAnticipacion(TimeSpan vida) => DiasDeVida(vida) * 2 / TercioQueQuedaSinRenovar;

    /// <summary>
    /// True si el margen deja al menos un tercio de la vida sin renovar. Se
    /// compara en números enteros, sin redondeo de coma flotante.
    /// </summary>
    public static bool DejaUnTercioDeLaVida(TimeSpan vida, int dias)
        => dias * (long)TercioQueQuedaSinRenovar <= DiasDeVida(vida) * (long)(TercioQueQuedaSinRenovar - 1);

    /// <summary>
    /// El margen global configurado, acotado a los límites; el de fábrica si
    /// no es un número.
    /// </summary>
    public static int ResolveGlobalLeadDays(string? configured)
    {
        // A non-numeric value falls back to 15 days. A numeric value is clamped, so 1 becomes 3
        // and 1000 becomes 365.
        if (!int.TryParse(configured, out var days))
            return DefaultLeadDays;
        return Math.Clamp(days, MinimumLeadDays, MaximumLeadDays);
    }

    /// <summary>
    /// La anticipación para una vida: el margen escrito cuando gobierna; dos
    /// tercios de la vida si el escrito cabe en ella pero no deja un tercio;
    /// si no, un sexto de la vida.
    /// </summary>
    public static TimeSpan ResolveLead(TimeSpan vida, int? configurado)
    {
        // For example, a 90-day life with 20 days written gives 60 ≤ 180, so 20 governs. Writing
        // 70 days fails the one-third check.
        if (ElMargenEscritoGobierna(vida, configurado))
            return TimeSpan.FromDays(configurado!.Value);
        // A written margin that fits the life but leaves less than a third gives two thirds of the
        // life. For example, a 90-day life with 70 days written gives 60 days.
        if (configurado is int dias && TimeSpan.FromDays(dias) < vida)
            return vida * (TercioQueQuedaSinRenovar - 1) / TercioQueQuedaSinRenovar;
        // With no margin, or one that does not fit the life, the lead is a sixth. For example, a
        // 90-day life gives 15 days.
        return vida / LifeFractionDenominator;
    }

    /// <summary>
    /// True si hay un margen escrito menor que la vida que además deja un
    /// tercio de ella sin renovar.
    /// </summary>
    public static bool ElMargenEscritoGobierna(TimeSpan vida, int? configurado) =>
        configurado is int dias
        && TimeSpan.FromDays(dias) < vida
        && DejaUnTercioDeLaVida(vida, dias);

    /// <summary>
    /// Desde cuándo se renueva: el margen escrito cuando gobierna; si no, la
    /// ventana sugerida, y sin ella la anticipación calculada.
    /// </summary>
    public static DateTime ResolveRenewFrom(
        DateTime notAfterUtc, TimeSpan vida, int? configurado, VentanaDeRenovacionSugerida? sugerida)
    {
        // A governing written margin overrides the suggested window. Otherwise the suggested
        // window wins over the computed lead.
        if (ElMargenEscritoGobierna(vida, configurado))
            return notAfterUtc - TimeSpan.FromDays(configurado!.Value);
        if (sugerida is not null)
            return sugerida.DesdeUtc;
        return notAfterUtc - ResolveLead(vida, configurado);
    }

    /// <summary>
    /// La vida del certificado medida al minuto; sin un inicio anterior a la
    /// caducidad, seis veces el margen.
    /// </summary>
    public static TimeSpan ResolveLife(DateTime? notBeforeUtc, DateTime notAfterUtc, int leadDays)
    {
        // A missing start, or one not before expiry, gives a life of six times the margin. For
        // example, a 15-day margin gives 90 days.
        if (notBeforeUtc is DateTime desde && notAfterUtc > desde)
            return VidaAlMinuto(desde, notAfterUtc);
        return TimeSpan.FromDays(leadDays) * LifeFractionDenominator;
    }
}
