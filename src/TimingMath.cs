/*
 * Time-of-day helpers. One shifts a clock reading by an optional offset and wraps the result into
 * one day. The other computes the speed across a trap from two readings.
 */
namespace Peldevik.DragRacing.Local;

internal static class TimingMath
{
    public static TimeSpan ApplyClockOffset(TimeSpan clock, TimeSpan? offset)
    {
        // A null offset leaves the clock as it is. The loops fold the sum into [0, 24 h), so
        // 23:59:50 plus 20 s gives 00:00:10.
        var value = clock + (offset ?? TimeSpan.Zero);
        while (value < TimeSpan.Zero) value += TimeSpan.FromDays(1);
        while (value >= TimeSpan.FromDays(1)) value -= TimeSpan.FromDays(1);
        return value;
    }

    public static double? CalculateTrapSpeed(double distanceMeters, TimeSpan? trapStart, TimeSpan? trapFinish, bool milesPerHour)
    {
        if (!trapStart.HasValue || !trapFinish.HasValue || distanceMeters <= 0) return null;
        var seconds = (trapFinish.Value - trapStart.Value).TotalSeconds;
        // A finish earlier than the start is taken as crossing midnight. Equal readings return
        // null instead of dividing by zero.
        if (seconds < 0) seconds += TimeSpan.FromDays(1).TotalSeconds;
        if (seconds <= 0) return null;
        var metersPerSecond = distanceMeters / seconds;
        // For example, 20 m in 0.2 s is 100 m/s, which is 360 km/h or about 223.7 mph.
        return milesPerHour ? metersPerSecond * 2.2369362921 : metersPerSecond * 3.6;
    }
}
