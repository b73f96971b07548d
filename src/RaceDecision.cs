/*
 * Holds one race outcome per lane: winner and breakout flags, optional package values and margin,
 * and a status defaulting to "OK" with an empty note.
 */
namespace Peldevik.DragRacing.Local;
internal sealed class RaceDecision
{
    public bool Lane1Winner { get; init; }
    public bool Lane2Winner { get; init; }
    public bool Lane1Breakout { get; init; }
    public bool Lane2Breakout { get; init; }
    public double? Lane1Package { get; init; }
    public double? Lane2Package { get; init; }
    public double? Margin { get; init; }
    public string Lane1Status { get; init; } = "OK";
    public string Lane2Status { get; init; } = "OK";
    public string Lane1Note { get; init; } = "";
    public string Lane2Note { get; init; } = "";
}
