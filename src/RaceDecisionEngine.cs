/*
 * Decides the outcome of a two-lane drag race from each lane's competitor, reaction, finish,
 * status text and dial-in. Evaluate settles byes first, then a pending negative reaction in
 * bracket mode, then declared or detected faults, then the total time of reaction plus finish.
 * Fault and timed results pass through WithMetrics, which adds breakout flags and package values
 * to the notes. Winner builds every single-winner decision, so the notes follow one convention:
 * the winner's note is "GAGNANT" and the loser's note repeats its status.
 */
namespace Peldevik.DragRacing.Local;

internal static class RaceDecisionEngine
{
    private enum FaultKind
    {
        Breakout,
        Boundary,
        Red,
        Late,
        Terminal
    }

    /// <summary>
    /// Severity ranks faults from 1 (Breakout) to 5 (Terminal); the lower value is the lesser
    /// fault. Each kind has its own severity, so two faults with equal severity are always of the
    /// same kind.
    /// </summary>
    private sealed record RaceFault(FaultKind Kind, int Severity, string Label);

    public static RaceDecision Evaluate(
        LaneState lane1,
        LaneState lane2,
        bool bracketMode,
        bool breakoutEnabled)
    {
        // An empty lane gives the other lane a bye, and two empty lanes give an empty decision.
        // Later code relies on both competitors being non-null.
        var hasCompetitor1 = lane1.Competitor is not null;
        var hasCompetitor2 = lane2.Competitor is not null;
        if (hasCompetitor1 && !hasCompetitor2)
        {
            return Winner(1, "BYE RUN", "NO OPPONENT");
        }

        if (!hasCompetitor1 && hasCompetitor2)
        {
            return Winner(2, "NO OPPONENT", "BYE RUN");
        }

        if (!hasCompetitor1 && !hasCompetitor2)
        {
            return new RaceDecision();
        }

        var l1Rt = lane1.Reaction;
        var l2Rt = lane2.Reaction;
        // A lane is held as waiting only when its reaction is negative, the other lane has no
        // reaction yet and the other lane has not declared a fault, so a red light isn't ruled on
        // before the opponent has left.
        var l1WaitingRt = l1Rt is < 0 && l2Rt is null && !HasDeclaredFault(lane2.Status);
        var l2WaitingRt = l2Rt is < 0 && l1Rt is null && !HasDeclaredFault(lane1.Status);
        if (bracketMode && (l1WaitingRt || l2WaitingRt))
        {
            var trustart = EvaluateTruStart(l1Rt, l2Rt);
            if (trustart is not null)
            {
                return trustart;
            }
        }

        // Breakout flags and packages are computed before the fault check so that fault and timed
        // results both carry them.
        var l1Breakout = breakoutEnabled && IsBreakout(lane1);
        var l2Breakout = breakoutEnabled && IsBreakout(lane2);
        var l1Package = Package(lane1);
        var l2Package = Package(lane2);
        var fault1 = DetectFault(lane1, l1Breakout);
        var fault2 = DetectFault(lane2, l2Breakout);
        if (fault1 is not null || fault2 is not null)
        {
            return WithMetrics(DecideFaults(lane1, lane2, fault1, fault2), l1Breakout, l2Breakout, l1Package, l2Package);
        }

        if (lane1.Reaction is not null && lane2.Reaction is not null &&
            lane1.Finish is not null && lane2.Finish is not null)
        {
            // Example: lane 1 RT 0.020 + 10.050 = 10.070 and lane 2 RT 0.100 + 10.000 = 10.100, so
            // lane 1 wins by 0.030. Lane 1 also had the slower finish and the quicker reaction, so
            // this is a holeshot.
            var time1 = lane1.Reaction.Value + lane1.Finish.Value;
            var time2 = lane2.Reaction.Value + lane2.Finish.Value;
            var margin = Math.Abs(time1 - time2);
            // An exact tie goes to lane 1 because of <=.
            var lane1First = time1 <= time2;
            var holeshot = lane1First
                ? lane1.Finish > lane2.Finish && lane1.Reaction < lane2.Reaction
                : lane2.Finish > lane1.Finish && lane2.Reaction < lane1.Reaction;
            return WithMetrics(lane1First
                ? Winner(
                    1,
                    holeshot ? "WIN HOLESHOT" : "WIN",
                    "LOSE",
                    margin)
                : Winner(
                    2,
                    "LOSE",
                    holeshot ? "WIN HOLESHOT" : "WIN",
                    margin), l1Breakout, l2Breakout, l1Package, l2Package);
        }

        // Missing times give no winner, so the existing statuses are kept and only metric notes
        // are added.
        return new RaceDecision
        {
            Lane1Status = lane1.Status,
            Lane2Status = lane2.Status,
            Lane1Breakout = l1Breakout,
            Lane2Breakout = l2Breakout,
            Lane1Package = l1Package,
            Lane2Package = l2Package,
            Lane1Note = Note(l1Breakout, l1Package),
            Lane2Note = Note(l2Breakout, l2Package)
        };
    }

    /// <summary>
    /// Returns null when neither reaction is negative, so the caller goes on to normal evaluation.
    /// </summary>
    private static RaceDecision? EvaluateTruStart(double? l1Rt, double? l2Rt)
    {
        if (l1Rt is < 0 && l2Rt is null)
        {
            return new RaceDecision
            {
                Lane1Status = "TRUSTART WAIT",
                Lane2Status = "WAIT RT",
                Lane1Note = "RT negatif, attente Lane 2",
                Lane2Note = "TruSTART"
            };
        }

        if (l2Rt is < 0 && l1Rt is null)
        {
            return new RaceDecision
            {
                Lane1Status = "WAIT RT",
                Lane2Status = "TRUSTART WAIT",
                Lane1Note = "TruSTART",
                Lane2Note = "RT negatif, attente Lane 1"
            };
        }

        if (l1Rt is < 0 && l2Rt is < 0)
        {
            // With both reactions negative, the more negative one left earlier and loses.
            return l1Rt < l2Rt
                ? Winner(2, "JUMP START", "WIN")
                : Winner(1, "WIN", "JUMP START");
        }

        if (l1Rt is < 0)
        {
            return Winner(2, "JUMP START", "WIN");
        }

        if (l2Rt is < 0)
        {
            return Winner(1, "WIN", "JUMP START");
        }

        return null;
    }

    private static RaceDecision DecideFaults(
        LaneState lane1,
        LaneState lane2,
        RaceFault? fault1,
        RaceFault? fault2)
    {
        // A single fault loses to the clean lane, and the faulted lane's status becomes its fault
        // label.
        if (fault1 is not null && fault2 is null)
        {
            return Winner(2, fault1.Label, "WIN");
        }

        if (fault2 is not null && fault1 is null)
        {
            return Winner(1, "WIN", fault2.Label);
        }

        if (fault1 is null || fault2 is null)
        {
            return new RaceDecision();
        }

        // With different severities, the lesser fault wins. Example: a breakout (1) against a jump
        // start (3) gives lane 1 "WIN - BREAKOUT".
        if (fault1.Severity != fault2.Severity)
        {
            return fault1.Severity < fault2.Severity
                ? Winner(1, "WIN - " + fault1.Label, fault2.Label)
                : Winner(2, fault1.Label, "WIN - " + fault2.Label);
        }

        // In a double breakout, the penalty is dial-in minus finish, and the smaller penalty wins.
        // Example: dial 10.00 with finish 9.95 gives 0.05, and dial 9.00 with finish 8.90 gives
        // 0.10. Lane 1 wins by a margin of 0.05. Penalties within 1e-7 count as a tie and are left
        // for manual decision.
        if (fault1.Kind == FaultKind.Breakout && lane1.Finish is not null && lane2.Finish is not null)
        {
            var penalty1 = lane1.Competitor!.DialIn - lane1.Finish.Value;
            var penalty2 = lane2.Competitor!.DialIn - lane2.Finish.Value;
            if (Math.Abs(penalty1 - penalty2) < 0.0000001)
            {
                return DoubleFault(fault1.Label, fault2.Label, "DOUBLE BREAKOUT A EGALITE - DECISION MANUELLE");
            }

            return penalty1 < penalty2
                ? Winner(1, "WIN", "BREAKOUT", Math.Abs(penalty1 - penalty2))
                : Winner(2, "BREAKOUT", "WIN", Math.Abs(penalty1 - penalty2));
        }

        // For other equal faults, the lane that faulted first loses. When no order can be found,
        // both fault labels are kept and no winner is set.
        var faultLane = FirstFaultLane(lane1, lane2, fault1.Kind);
        if (faultLane == 1)
        {
            return Winner(2, fault1.Label, "WIN - " + fault2.Label);
        }

        if (faultLane == 2)
        {
            return Winner(1, "WIN - " + fault1.Label, fault2.Label);
        }

        return DoubleFault(fault1.Label, fault2.Label, "MEME FAUTE - ORDRE A CONFIRMER");
    }

    /// <summary>
    /// Returns 1 or 2 for the lane that faulted first, or 0 when that can't be told. For red
    /// lights, beam time decides first, then the more negative reaction. In all cases the
    /// fault-order counter is used after that, where 0 means unset and a set value beats an unset
    /// one.
    /// </summary>
    private static int FirstFaultLane(LaneState lane1, LaneState lane2, FaultKind kind)
    {
        if (kind == FaultKind.Red)
        {
            var beamComparison = CompareTimeOfDay(lane1.ReactionBeamTime, lane2.ReactionBeamTime);
            if (beamComparison != 0)
            {
                return beamComparison < 0 ? 1 : 2;
            }

            if (lane1.Reaction is not null && lane2.Reaction is not null &&
                Math.Abs(lane1.Reaction.Value - lane2.Reaction.Value) > 0.0000001)
            {
                return lane1.Reaction < lane2.Reaction ? 1 : 2;
            }
        }

        if (lane1.FaultOrder > 0 && lane2.FaultOrder > 0 && lane1.FaultOrder != lane2.FaultOrder)
        {
            return lane1.FaultOrder < lane2.FaultOrder ? 1 : 2;
        }

        if (lane1.FaultOrder > 0 && lane2.FaultOrder == 0)
        {
            return 1;
        }

        if (lane2.FaultOrder > 0 && lane1.FaultOrder == 0)
        {
            return 2;
        }

        return 0;
    }

    /// <summary>
    /// Compares two times of day across midnight by folding the gap into ±12 hours. Example:
    /// 23:59:59 minus 00:00:01 is 23:59:58, which is over 12 hours, so it becomes −2 s. The first
    /// time counts as earlier and the result is −1. A missing time gives 0 (no order).
    /// </summary>
    private static int CompareTimeOfDay(TimeSpan? first, TimeSpan? second)
    {
        if (first is null || second is null)
        {
            return 0;
        }

        var delta = first.Value - second.Value;
        if (delta > TimeSpan.FromHours(12))
        {
            delta -= TimeSpan.FromDays(1);
        }

        if (delta < -TimeSpan.FromHours(12))
        {
            delta += TimeSpan.FromDays(1);
        }

        return delta.CompareTo(TimeSpan.Zero);
    }

    /// <summary>
    /// Builds a result with no winner, in which both lanes keep their own labels and share one
    /// note.
    /// </summary>
    private static RaceDecision DoubleFault(string status1, string status2, string note)
    {
        return new RaceDecision
        {
            Lane1Status = status1,
            Lane2Status = status2,
            Lane1Note = note,
            Lane2Note = note
        };
    }

    /// <summary>
    /// Checks run from most to least severe, and the first match decides the kind. For example, a
    /// status holding both "DNF" and "RED" is Terminal. Only a Terminal fault keeps the raw trimmed
    /// status as its label. "NT" must be a whole word here, while the other tokens match anywhere,
    /// case-insensitively.
    /// </summary>
    private static RaceFault? DetectFault(LaneState lane, bool breakout)
    {
        var status = lane.Status ?? "";
        if (Contains(status, "DSQ") || Contains(status, "TECH DQ") || Contains(status, "DNF") || ContainsWord(status, "NT"))
        {
            return new RaceFault(FaultKind.Terminal, 5, status.Trim());
        }

        if (Contains(status, "DNS") || Contains(status, "LATE") || Contains(status, "PRESENTATION"))
        {
            return new RaceFault(FaultKind.Late, 4, "LATE / DNS");
        }

        if ((lane.Reaction is < 0) || Contains(status, "RED") || Contains(status, "JUMP"))
        {
            return new RaceFault(FaultKind.Red, 3, "JUMP START");
        }

        if (Contains(status, "BOUNDARY") || Contains(status, "CENTRE") || Contains(status, "CENTER"))
        {
            return new RaceFault(FaultKind.Boundary, 2, "BOUNDARY");
        }

        if (breakout || Contains(status, "BREAKOUT"))
        {
            return new RaceFault(FaultKind.Breakout, 1, "BREAKOUT");
        }

        return null;
    }

    /// <summary>
    /// When lane is neither 1 nor 2, neither winner flag is set and both notes repeat the statuses.
    /// </summary>
    private static RaceDecision Winner(int lane, string status1, string status2, double? margin = null)
    {
        return new RaceDecision
        {
            Lane1Status = status1,
            Lane2Status = status2,
            Lane1Winner = lane == 1,
            Lane2Winner = lane == 2,
            Margin = margin,
            Lane1Note = lane == 1 ? "GAGNANT" : status1,
            Lane2Note = lane == 2 ? "GAGNANT" : status2
        };
    }

    /// <summary>
    /// Rebuilds the decision with the same outcome and appends the breakout and package metric to
    /// each note.
    /// </summary>
    private static RaceDecision WithMetrics(
        RaceDecision decision,
        bool l1Breakout,
        bool l2Breakout,
        double? l1Package,
        double? l2Package)
    {
        return new RaceDecision
        {
            Lane1Status = decision.Lane1Status,
            Lane2Status = decision.Lane2Status,
            Lane1Winner = decision.Lane1Winner,
            Lane2Winner = decision.Lane2Winner,
            Lane1Breakout = l1Breakout,
            Lane2Breakout = l2Breakout,
            Lane1Package = l1Package,
            Lane2Package = l2Package,
            Margin = decision.Margin,
            Lane1Note = AppendMetric(decision.Lane1Note, l1Breakout, l1Package),
            Lane2Note = AppendMetric(decision.Lane2Note, l2Breakout, l2Package)
        };
    }

    /// <summary>
    /// A breakout means finishing quicker than a positive dial-in.
    /// </summary>
    private static bool IsBreakout(LaneState lane)
    {
        return lane.Competitor?.DialIn > 0 && lane.Finish is not null && lane.Finish.Value < lane.Competitor.DialIn;
    }

    /// <summary>
    /// Package is reaction plus the absolute gap between finish and dial-in. Example: RT 0.030,
    /// dial 10.00 and finish 10.04 give 0.070. It is null without a positive dial-in, a finish or a
    /// non-negative reaction.
    /// </summary>
    private static double? Package(LaneState lane)
    {
        return lane.Competitor is null || lane.Competitor.DialIn <= 0 || lane.Finish is null || lane.Reaction is null || lane.Reaction < 0
            ? null
            : lane.Reaction.Value + Math.Abs(lane.Finish.Value - lane.Competitor.DialIn);
    }

    private static bool Contains(string? value, string token)
    {
        return (value ?? "").IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Splits on spaces and common punctuation so that a token such as "NT" matches only as a
    /// separate word.
    /// </summary>
    private static bool ContainsWord(string? value, string token)
    {
        return (value ?? "")
            .Split(new[] { ' ', '-', '/', ',', ';', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(part => string.Equals(part, token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Used only to decide whether the opponent's status blocks the reaction-time wait.
    /// </summary>
    private static bool HasDeclaredFault(string? status)
    {
        return Contains(status, "DSQ")
            || Contains(status, "TECH DQ")
            || Contains(status, "DNF")
            || Contains(status, "NT")
            || Contains(status, "DNS")
            || Contains(status, "LATE")
            || Contains(status, "PRESENTATION")
            || Contains(status, "RED")
            || Contains(status, "JUMP")
            || Contains(status, "BOUNDARY")
            || Contains(status, "CENTRE")
            || Contains(status, "CENTER")
            || Contains(status, "BREAKOUT");
    }

    /// <summary>
    /// Returns an empty string when there is no breakout and no package. The package uses three
    /// decimals in the invariant culture, so the decimal separator is always a dot.
    /// </summary>
    private static string Note(bool breakout, double? package)
    {
        var parts = new List<string>();
        if (breakout)
        {
            parts.Add("BREAKOUT");
        }

        if (package is not null)
        {
            parts.Add("Package " + package.Value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
        }

        return string.Join(" - ", parts);
    }

    /// <summary>
    /// Joins the existing note and the metric with " - " and drops whichever of the two is blank.
    /// </summary>
    private static string AppendMetric(string? note, bool breakout, double? package)
    {
        var metric = Note(breakout, package);
        if (string.IsNullOrWhiteSpace(note))
        {
            return metric;
        }

        if (string.IsNullOrWhiteSpace(metric))
        {
            return note;
        }

        return note + " - " + metric;
    }
}
