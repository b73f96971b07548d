/*
 * Captures an immutable copy of one lane's timing state and reports which fields differ between
 * two such copies as labelled before/after text pairs. From copies a LaneState. Diff is called on
 * the earlier snapshot with the later one, walks a fixed list of fields, and yields an entry only
 * where the formatted values differ. Because the comparison is done on formatted strings, equality
 * follows display precision rather than the raw values.
 */
using System.Globalization;

namespace Peldevik.DragRacing.Local;

internal sealed class LaneAuditSnapshot
{
    public string Number { get; init; } = "";
    public string Name { get; init; } = "";
    public string Status { get; init; } = "";
    public int FaultOrder { get; init; }
    public TimeSpan? GreenTime { get; init; }
    public TimeSpan? ReactionBeamTime { get; init; }
    public TimeSpan? SixtyFootTime { get; init; }
    public TimeSpan? ThreeThirtyFootTime { get; init; }
    public TimeSpan? EighthTime { get; init; }
    public TimeSpan? ThousandFootTime { get; init; }
    public TimeSpan? SpeedTrapTime { get; init; }
    public TimeSpan? FinishTime { get; init; }
    public double? Reaction { get; init; }
    public double? Et60 { get; init; }
    public double? Et330 { get; init; }
    public double? EtEighth { get; init; }
    public double? Et1000 { get; init; }
    public double? Finish { get; init; }
    public double? Total { get; init; }

    /// <summary>
    /// Without a competitor, Number becomes empty and Name falls back to the lane's Driver value.
    /// </summary>
    public static LaneAuditSnapshot From(LaneState lane) => new()
    {
        Number = lane.Competitor?.Number ?? "",
        Name = lane.Competitor?.Name ?? lane.Driver,
        Status = lane.Status,
        FaultOrder = lane.FaultOrder,
        GreenTime = lane.GreenTime,
        ReactionBeamTime = lane.ReactionBeamTime,
        SixtyFootTime = lane.SixtyFootTime,
        ThreeThirtyFootTime = lane.ThreeThirtyFootTime,
        EighthTime = lane.EighthTime,
        ThousandFootTime = lane.ThousandFootTime,
        SpeedTrapTime = lane.SpeedTrapTime,
        FinishTime = lane.FinishTime,
        Reaction = lane.Reaction,
        Et60 = lane.Et60,
        Et330 = lane.Et330,
        EtEighth = lane.EtEighth,
        Et1000 = lane.Et1000,
        Finish = lane.Finish,
        Total = lane.Total
    };

    /// <summary>
    /// Number and Name are never compared, and entries come out in the order listed here. The
    /// method is a lazy iterator, so nothing is compared until the result is enumerated. An
    /// unchanged lane yields an empty sequence.
    /// </summary>
    public IEnumerable<(string Field, string Before, string After)> Diff(LaneAuditSnapshot after)
    {
        foreach (var item in Compare("Status", Status, after.Status)) yield return item;
        foreach (var item in Compare("Ordre faute", FaultOrder.ToString(), after.FaultOrder.ToString())) yield return item;
        foreach (var item in Compare("Heure depart vert", GreenTime, after.GreenTime)) yield return item;
        foreach (var item in Compare("Heure reaction", ReactionBeamTime, after.ReactionBeamTime)) yield return item;
        foreach (var item in Compare("Heure 60 ft", SixtyFootTime, after.SixtyFootTime)) yield return item;
        foreach (var item in Compare("Heure 330 ft", ThreeThirtyFootTime, after.ThreeThirtyFootTime)) yield return item;
        foreach (var item in Compare("Heure 1/8", EighthTime, after.EighthTime)) yield return item;
        foreach (var item in Compare("Heure 1000 ft", ThousandFootTime, after.ThousandFootTime)) yield return item;
        foreach (var item in Compare("Heure vitesse", SpeedTrapTime, after.SpeedTrapTime)) yield return item;
        foreach (var item in Compare("Heure finish", FinishTime, after.FinishTime)) yield return item;
        foreach (var item in Compare("RT calcule", Reaction, after.Reaction)) yield return item;
        foreach (var item in Compare("60 ft calcule", Et60, after.Et60)) yield return item;
        foreach (var item in Compare("330 ft calcule", Et330, after.Et330)) yield return item;
        foreach (var item in Compare("1/8 calcule", EtEighth, after.EtEighth)) yield return item;
        foreach (var item in Compare("1000 ft calcule", Et1000, after.Et1000)) yield return item;
        foreach (var item in Compare("Finish calcule", Finish, after.Finish)) yield return item;
        foreach (var item in Compare("Total vert-arrivee", Total, after.Total)) yield return item;
    }

    private static IEnumerable<(string Field, string Before, string After)> Compare(string field, string oldValue, string newValue)
    {
        // The comparison is ordinal, so a change in letter case alone counts as a change.
        if (!string.Equals(oldValue, newValue, StringComparison.Ordinal)) yield return (field, oldValue, newValue);
    }

    /// <summary>
    /// Null formats as an empty string, so a time that appears for the first time gives an empty
    /// Before and the new value as After.
    /// </summary>
    private static IEnumerable<(string Field, string Before, string After)> Compare(string field, TimeSpan? oldValue, TimeSpan? newValue)
    {
        var before = Format(oldValue);
        var after = Format(newValue);
        if (!string.Equals(before, after, StringComparison.Ordinal)) yield return (field, before, after);
    }

    private static IEnumerable<(string Field, string Before, string After)> Compare(string field, double? oldValue, double? newValue)
    {
        var before = Format(oldValue);
        var after = Format(newValue);
        if (!string.Equals(before, after, StringComparison.Ordinal)) yield return (field, before, after);
    }

    /// <summary>
    /// Times keep only hours, minutes, seconds and milliseconds, and hh is the hours component
    /// without days. Values that differ by less than a millisecond produce identical strings and
    /// therefore no diff entry.
    /// </summary>
    private static string Format(TimeSpan? value) => value.HasValue ? value.Value.ToString(@"hh\:mm\:ss\.fff") : "";
    /// <summary>
    /// Values are rounded to at most three decimals with invariant culture. For example, 0.4001 and
    /// 0.4004 both give "0.4" and are not reported, while 6.1234 and 6.1236 give "6.123" and
    /// "6.124" and are.
    /// </summary>
    private static string Format(double? value) => value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "";
}
