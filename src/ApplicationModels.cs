/*
 * Holds the plain data objects that describe competitors, paired runs, pass results, per-category
 * rules, audit entries, display lines and practice summaries, plus one live trace window for
 * incoming timing frames. Most types are mutable property bags whose string properties start as
 * non-null defaults, so readers need not null-check them. Timing values on results and summaries
 * are nullable doubles, so a split that was never recorded stays distinct from zero. The trace
 * window attaches to an event on MainForm only while it is shown.
 */
using System.Globalization;

namespace Peldevik.DragRacing.Local;

/// <summary>
/// Pairs a line number with a source and an alignment, both held as free text; a new instance
/// starts with the default text values rather than empty strings.
/// </summary>
internal sealed class DisplayLineConfig
{
    public int Line { get; set; }
    public string Source { get; set; } = "Vide";
    public string Alignment { get; set; } = "Gauche";
}

/// <summary>
/// One recorded pass for one lane. CreatedAt takes the local clock when the object is constructed,
/// not when the pass ran.
/// </summary>
internal sealed class RunResult
{
    public int RunNo { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string SessionMode { get; set; } = "Qualification";
    public int AttemptNo { get; set; }
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public int Lane { get; set; }
    public double DialIn { get; set; }
    public string Status { get; set; } = "";
    public bool Winner { get; set; }
    public bool Breakout { get; set; }
    /// <summary>
    /// Package and Margin are nullable, so a value that was not computed reads as null rather than
    /// 0.
    /// </summary>
    public double? Package { get; set; }
    public double? Margin { get; set; }
    public int FaultOrder { get; set; }
    public string StartTime { get; set; } = "";
    /// <summary>
    /// Reaction and each split through Total are nullable, so a split the timer never reported is
    /// not confused with a real 0.000.
    /// </summary>
    public double? Reaction { get; set; }
    public double? Et60 { get; set; }
    public double? Et330 { get; set; }
    public double? EtEighth { get; set; }
    public double? Et1000 { get; set; }
    public double? Speed { get; set; }
    public double? Finish { get; set; }
    public double? Total { get; set; }
    public string DecisionNote { get; set; } = "";
    public string FaultReason { get; set; } = "";
    public string OperatorComment { get; set; } = "";
}

/// <summary>
/// Records one change to one field of a run, with before and after values kept as text so any field
/// type fits; CreatedAt is the local time at construction.
/// </summary>
internal sealed class AuditEntry
{
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public int RunNo { get; set; }
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public int Lane { get; set; }
    public string Field { get; set; } = "";
    public string OldValue { get; set; } = "";
    public string NewValue { get; set; } = "";
    public string Operator { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>
/// Per-category settings. A new rule defaults to a full tree, bracket racing, breakout enabled and
/// a pro-tree value of 0.5 seconds.
/// </summary>
internal sealed class ClassRule
{
    public string Category { get; set; } = "";
    public string TreeMode { get; set; } = "Full Tree";
    public string RaceMode { get; set; } = "Bracket";
    public bool BreakoutEnabled { get; set; } = true;
    public double ProTreeSeconds { get; set; } = .5;
    public bool ThirdPlaceRun { get; set; }
}

/// <summary>
/// Window that prints each timing frame accepted by the caller's filter, as a yellow timestamped
/// header followed by the raw line in white.
/// </summary>
internal sealed class TimingTraceForm : System.Windows.Forms.Form
{
    private readonly MainForm _main;
    private readonly System.Func<string, int, bool> _filter;
    private readonly System.Windows.Forms.RichTextBox _trace = new() { Dock = System.Windows.Forms.DockStyle.Fill, ReadOnly = true, BackColor = System.Drawing.Color.Black, ForeColor = System.Drawing.Color.FromArgb(70, 255, 120), Font = new System.Drawing.Font("Consolas", 11), BorderStyle = System.Windows.Forms.BorderStyle.None };
    public TimingTraceForm(MainForm main, string title, System.Func<string, int, bool> filter)
    {
        _main = main; _filter = filter; Text = title; StartPosition = System.Windows.Forms.FormStartPosition.CenterParent; Size = new System.Drawing.Size(760, 440); MinimumSize = new System.Drawing.Size(560, 300); BackColor = System.Drawing.Color.Black;
        var info = new System.Windows.Forms.Label { Text = "Appuyez sur le bouton de test du Timy/MT1. Les trames recues s'affichent ici en direct.", Dock = System.Windows.Forms.DockStyle.Top, Height = 42, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new System.Windows.Forms.Padding(12, 0, 12, 0), BackColor = System.Drawing.Color.FromArgb(22, 22, 22), ForeColor = System.Drawing.Color.White };
        var clear = new System.Windows.Forms.Button { Text = "Effacer", Dock = System.Windows.Forms.DockStyle.Bottom, Height = 36 }; clear.Click += (_, _) => _trace.Clear();
        // The Fill control is added first so that the top label and bottom button, docked after it
        // in layout order, claim their edges and the trace box takes the remaining space.
        Controls.Add(_trace); Controls.Add(clear); Controls.Add(info);
        UiText.Apply(this);
        // Subscribing on Shown and unsubscribing on FormClosed limits the handler to the window's
        // visible lifetime, so the event on MainForm stops referencing a closed form.
        Shown += (_, _) => _main.TimingFrameReceived += AppendFrame; FormClosed += (_, _) => _main.TimingFrameReceived -= AppendFrame;
    }
    /// <summary>
    /// Runs the filter on whatever thread raised the event, then re-posts itself to the UI thread
    /// with BeginInvoke, so rejected frames never cost a UI round trip.
    /// </summary>
    private void AppendFrame(string source, int timerNo, string line)
    {
        if (!_filter(source, timerNo)) return;
        if (InvokeRequired) { BeginInvoke(new System.Action(() => AppendFrame(source, timerNo, line))); return; }
        // Moving the caret to the end before each SelectionColor makes the color apply to the text
        // appended next.
        _trace.SelectionStart = _trace.TextLength;
        _trace.SelectionColor = System.Drawing.Color.FromArgb(255, 230, 35);
        _trace.AppendText($"{DateTime.Now:HH:mm:ss.fff}  {source}  T{timerNo}{System.Environment.NewLine}");
        _trace.SelectionColor = System.Drawing.Color.White;
        // Trailing CR/LF is stripped and two newlines are added, leaving one blank line between
        // frames whatever line ending the source sent.
        _trace.AppendText(line.TrimEnd('\r', '\n') + System.Environment.NewLine + System.Environment.NewLine);
        _trace.SelectionStart = _trace.TextLength;
        _trace.ScrollToCaret();
    }
}

/// <summary>
/// Eleven status codes, held as a shared array.
/// </summary>
internal static class RaceStatuses
{
    public static readonly string[] Official = ["OK", "RED", "BREAKOUT", "DNF", "DNS", "DSQ", "NT", "BYE", "LATE", "BOUNDARY", "TECH DQ"];
}

internal sealed class Competitor
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public string RegistrationCategory { get; set; } = "";
    public string Category { get; set; } = "";
    public string LicenseType { get; set; } = "";
    public bool IsElectric { get; set; }
    public double DialIn { get; set; }
}

/// <summary>
/// Pairs up to two competitors for one run; either lane may be null.
/// </summary>
internal sealed class RunPair
{
    public int RunNo { get; set; }
    public string Round { get; set; } = "Round 1";
    public string Category { get; set; } = "";
    public Competitor? Lane1 { get; set; }
    public Competitor? Lane2 { get; set; }
    public double HandicapLane1 { get; set; }
    public double HandicapLane2 { get; set; }
    public string Status { get; set; } = "READY";
    /// <summary>
    /// Shows "number - name", or an empty string when the lane has no competitor.
    /// </summary>
    public string Lane1Name => Lane1 is null ? "" : $"{Lane1.Number} - {Lane1.Name}";
    public string Lane2Name => Lane2 is null ? "" : $"{Lane2.Number} - {Lane2.Name}";
}

/// <summary>
/// Aggregate of one competitor's practice passes; the Best fields stay null until a value exists.
/// </summary>
internal sealed class PracticeSummary
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public string Category { get; set; } = "";
    public double DialIn { get; set; }
    public int Attempts { get; set; }
    public double? BestEt { get; set; }
    public double? BestReaction { get; set; }
    public double? BestSpeed { get; set; }
    public DateTime? LastPass { get; set; }
    public RunResult? BestResult { get; set; }
    /// <summary>
    /// Invariant culture keeps a point as the separator: BestEt 6.5 gives "6.500", BestSpeed
    /// 180.456 gives "180.46", and null gives an empty string.
    /// </summary>
    public string BestEtText => BestEt is null ? "" : BestEt.Value.ToString("0.000", CultureInfo.InvariantCulture);
    public string BestReactionText => BestReaction is null ? "" : BestReaction.Value.ToString("0.000", CultureInfo.InvariantCulture);
    public string BestSpeedText => BestSpeed is null ? "" : BestSpeed.Value.ToString("0.00", CultureInfo.InvariantCulture);
}
