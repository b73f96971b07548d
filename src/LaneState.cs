/*
 * Holds one lane's state during a run: the competitor details, status text and the raw time-of-day
 * reading of each timing point. The computed properties turn those readings into seconds. Reaction
 * and Total are measured from the green time, and every elapsed time runs from the reaction-beam
 * reading. A computed figure is null while either of its readings is missing.
 */
namespace Peldevik.DragRacing.Local;

internal sealed class LaneState
{
    public Competitor? Competitor { get; set; }
    public string Driver { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public string Status { get; set; } = "READY";
    public string DecisionNote { get; set; } = "";

    public TimeSpan? GreenTime { get; set; }
    public TimeSpan? ReactionBeamTime { get; set; }
    public TimeSpan? SixtyFootTime { get; set; }
    public TimeSpan? ThreeThirtyFootTime { get; set; }
    public TimeSpan? EighthTime { get; set; }
    public TimeSpan? ThousandFootTime { get; set; }
    public TimeSpan? SpeedTrapTime { get; set; }
    public TimeSpan? FinishTime { get; set; }

    public bool IsStaged { get; set; }
    public bool IsWinner { get; set; }
    public int FaultOrder { get; set; }

    /// <summary>
    /// Reaction uses the signed difference, so a beam reading before green gives a negative value,
    /// such as -0.05 s.
    /// </summary>
    public double? Reaction => GreenTime.HasValue && ReactionBeamTime.HasValue ? SignedElapsedSeconds(GreenTime.Value, ReactionBeamTime.Value) : null;
    /// <summary>
    /// The elapsed times start at the reaction-beam reading, not at green, so Total roughly equals
    /// Reaction plus Finish.
    /// </summary>
    private TimeSpan? EtStartTime => ReactionBeamTime;
    public double? EtEighth => EtStartTime.HasValue && EighthTime.HasValue ? ElapsedSeconds(EtStartTime.Value, EighthTime.Value) : null;
    public double? Et60 => EtStartTime.HasValue && SixtyFootTime.HasValue ? ElapsedSeconds(EtStartTime.Value, SixtyFootTime.Value) : null;
    public double? Et330 => EtStartTime.HasValue && ThreeThirtyFootTime.HasValue ? ElapsedSeconds(EtStartTime.Value, ThreeThirtyFootTime.Value) : null;
    public double? Et1000 => EtStartTime.HasValue && ThousandFootTime.HasValue ? ElapsedSeconds(EtStartTime.Value, ThousandFootTime.Value) : null;
    public double? Finish => EtStartTime.HasValue && FinishTime.HasValue ? ElapsedSeconds(EtStartTime.Value, FinishTime.Value) : null;
    public double? Total => GreenTime.HasValue && FinishTime.HasValue ? ElapsedSeconds(GreenTime.Value, FinishTime.Value) : null;

    /// <summary>
    /// A negative difference is read as passing midnight. For example, a start at 23:59:58 and an
    /// end at 00:00:03 give -23:59:55, plus one day, which is 5 s.
    /// </summary>
    private static double ElapsedSeconds(TimeSpan start, TimeSpan end)
    {
        var elapsed = end - start;
        if (elapsed < TimeSpan.Zero) elapsed += TimeSpan.FromDays(1);
        return elapsed.TotalSeconds;
    }

    /// <summary>
    /// Differences beyond ±12 h are folded back by one day. Green at 10:00:00.500 and beam at
    /// 10:00:00.450 stay at -0.05 s. Green at 23:59:59.900 and beam at 00:00:00.200 first give
    /// about -24 h, which becomes 0.3 s.
    /// </summary>
    private static double SignedElapsedSeconds(TimeSpan start, TimeSpan end)
    {
        var elapsed = end - start;
        if (elapsed > TimeSpan.FromHours(12)) elapsed -= TimeSpan.FromDays(1);
        if (elapsed < TimeSpan.FromHours(-12)) elapsed += TimeSpan.FromDays(1);
        return elapsed.TotalSeconds;
    }
}
