/*
 * Walks every staging slot in ordinal order. In each slot it first sends any finished activation
 * result to a sink, then relaunches any deferred activation whose not-before time has come. A
 * result stays in its slot until the sink accepts it, so a refused report is retried on the next
 * pass. RunAsync repeats the pass on a periodic timer, logs failed passes and stops only on
 * cancellation or when the timer ends.
 */
using Microsoft.Extensions.Logging;

namespace Agent.Handlers;

/// <summary>
/// La vía de reporte y el reanudador de las activaciones que acabaron o quedaron diferidas.
/// </summary>
public sealed class ReprofileActivationPump(
    ReprofileStagingOptions staging,
    ReprofileActivationLauncher launcher,
    ILogger<ReprofileActivationPump>? logger = null)
{
    public static TimeSpan DefaultInterval { get; } = TimeSpan.FromMinutes(1);

    public async Task<ReprofileActivationPumpResult> PumpOnceAsync(
        IReprofileActivationSink sink, DateTime nowUtc, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sink);

        var reported = 0;
        var resumed = 0;

        // Within each slot the report comes first, so a result left by an earlier run goes out
        // before a deferred activation starts a new one.
        foreach (var slot in ReprofileActivationJournal.Slots(staging.StagingRoot))
        {
            // Cancellation is checked before each slot, in addition to the token handed to the
            // sink.
            ct.ThrowIfCancellationRequested();

            if (await TryReportAsync(slot, sink, ct))
            {
                reported++;
            }

            if (TryResume(slot, nowUtc))
            {
                resumed++;
            }
        }

        return new ReprofileActivationPumpResult(reported, resumed);
    }

    /// <summary>
    /// Corre una pasada por cada tick de su propio reloj, con el intervalo que se le da, hasta que se cancela.
    /// </summary>
    public async Task RunAsync(IReprofileActivationSink sink, Func<DateTime> clock,
        TimeSpan interval, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(clock);

        using var ticks = new PeriodicTimer(interval);
        // The first pass runs at once; later passes each follow a timer tick.
        while (true)
        {
            try
            {
                await PumpOnceAsync(sink, clock(), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                // Una pasada mala no mata el bucle: el desenlace está en el diario y se recoge en la próxima.
                logger?.LogWarning(e, "La pasada de activaciones de re-perfilado falló; se reintenta en el próximo ciclo.");
            }

            try
            {
                // WaitForNextTickAsync returns false once the timer is disposed, which also ends
                // the loop.
                if (!await ticks.WaitForNextTickAsync(ct))
                {
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task<bool> TryReportAsync(string slot, IReprofileActivationSink sink, CancellationToken ct)
    {
        var record = ReprofileActivationJournal.TryRead(slot);
        if (record is null)
        {
            return false;
        }

        var log = ReprofileActivationJournal.ReadLog(slot);
        var outcome = ReprofileActivationMarkers.Classify(record.ExitCode, log);

        var report = new ControlPlane.Core.Security.AgentReprofileActivationReport(
            record.PluginProfile, record.Version, outcome, record.ExitCode,
            record.StartedAtUtc, record.FinishedAtUtc);

        // A false from the sink leaves the result file in place, so the same record is read and
        // sent again on the next pass.
        if (!await sink.ReportAsync(report, ct))
        {
            logger?.LogWarning("El control plane no asentó el desenlace {Outcome} del re-perfilado {Profile}/{Version}; queda pendiente y se reintenta.",
                outcome, record.PluginProfile, record.Version);
            return false;
        }

        // Renaming the result aside is what stops a second report. If this throws after the sink
        // has accepted, the exception reaches RunAsync and the result may be sent again.
        ReprofileActivationJournal.MarkReported(slot);
        return true;
    }

    private bool TryResume(string slot, DateTime nowUtc)
    {
        var deferral = ReprofileActivationJournal.TryReadDeferral(slot);
        // A deferral that is due exactly now is started. With NotBeforeUtc at 02:00, a pass at
        // 01:59 skips it and a pass at 02:00 launches it.
        if (deferral is null || deferral.NotBeforeUtc > nowUtc)
        {
            return false;
        }

        // El marcador sale antes de lanzar: una activación diferida se arranca a lo sumo una vez, aunque el
        // lanzamiento falle.
        ReprofileActivationJournal.ClearDeferral(slot);

        try
        {
            launcher.Launch(slot, deferral.Runtime, deferral.PluginProfile, deferral.Version);
            logger?.LogWarning("Se abrió la ventana de mantenimiento: arranca la activación del re-perfilado {Profile}/{Version}.",
                deferral.PluginProfile, deferral.Version);
            return true;
        }
        catch (ReprofileActivationLaunchRejectedException e)
        {
            logger?.LogError(e, "El host rechazó el lanzador de la activación diferida del re-perfilado {Profile}/{Version}; el desenlace queda en el diario para reportarlo.",
                deferral.PluginProfile, deferral.Version);
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            logger?.LogError(e, "No se pudo arrancar la activación diferida del re-perfilado {Profile}/{Version}.",
                deferral.PluginProfile, deferral.Version);
            return false;
        }
    }
}
