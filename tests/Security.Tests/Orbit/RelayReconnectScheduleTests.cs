/*
 * Checks RelayReconnectSchedule: the base delay for each failure count, the delay when a second
 * argument is given, and how the failure count changes after a connection.
 */
using Orbit.Transport.Channels;

namespace Security.Tests.Orbit;

public sealed class RelayReconnectScheduleTests
{
    [Fact]
    public void Delays_grow_to_a_minute_spread_within_bounds_and_reset_after_a_stable_connection()
    {
        // Failures 0 to 5 wait 0, 2, 10, 30 and 60 s, then stay at 60 s.
        Assert.Equal(new[] { 0, 2, 10, 30, 60, 60 },
            Enumerable.Range(0, 6).Select(f => (int)RelayReconnectSchedule.DelayFor(f).TotalSeconds));

        // The first attempt spreads over 0–2 s; later ones keep at least half the step.
        Assert.Equal(TimeSpan.FromSeconds(1), RelayReconnectSchedule.DelayFor(0, 0.5));
        // With a second argument of 1, failure 2 waits 5 s. With 7, failure 9 waits 30 s, and with
        // NaN it waits the full 60 s.
        Assert.Equal(TimeSpan.FromSeconds(5), RelayReconnectSchedule.DelayFor(2, 1));
        Assert.Equal(TimeSpan.FromSeconds(30), RelayReconnectSchedule.DelayFor(9, 7));
        Assert.Equal(TimeSpan.FromSeconds(60), RelayReconnectSchedule.DelayFor(9, double.NaN));

        // Each 5-second connection adds one failure: 0 becomes 3 after three.
        var failures = 0;
        for (var i = 0; i < 3; i++)
            failures = RelayReconnectSchedule.AfterConnection(failures, TimeSpan.FromSeconds(5));
        Assert.Equal(3, failures);
        // A 30-second connection resets the count to 0.
        Assert.Equal(0, RelayReconnectSchedule.AfterConnection(failures, TimeSpan.FromSeconds(30)));
    }
}
