/*
 * Keeps everything about one event in EventDocument: settings, competitors, runs, results, display
 * lines and the audit log. EventStore saves and loads it as an indented JSON file. Properties
 * missing from a loaded file keep their initializer defaults. Replace refills a BindingList with
 * loaded items without swapping the list instance.
 */
using System.Text.Json;

namespace Peldevik.DragRacing.Local;

internal sealed class EventDocument
{
    public string Name { get; set; } = "";
    public string Location { get; set; } = "";
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime EndDate { get; set; } = DateTime.Today;
    public string OrganizerClub { get; set; } = "";
    public string HeaderBannerPath { get; set; } = "";
    public string FooterBannerPath { get; set; } = "";
    /// <summary>
    /// This default matches none of the explicit modes in the ticket printer's PrimaryEt and
    /// FinishLabel, so it takes their default arms: EtEighth first and the label FINISH.
    /// </summary>
    public string TrackMode { get; set; } = "1/8 mile / 660 ft";
    public string ThemeMode { get; set; } = "Sombre";
    /// <summary>
    /// unchecked is needed because the literal exceeds int.MaxValue, so the ARGB value is stored as
    /// a negative int.
    /// </summary>
    public int ThemeBackColorArgb { get; set; } = unchecked((int)0xFF000000);
    public int ThemeTextColorArgb { get; set; } = unchecked((int)0xFFFFFFFF);
    public bool TimyEnabled { get; set; }
    public bool Timy2Enabled { get; set; }
    public bool Mt1TcpEnabled { get; set; }
    public bool Mt1ComEnabled { get; set; }
    public bool DisplayEnabled { get; set; }
    public bool AutoStartEnabled { get; set; }
    public bool CombineLaneTickets { get; set; }
    public bool SendResultsToTimy { get; set; }
    public string TimyPort { get; set; } = "";
    public string Timy2Port { get; set; } = "";
    public string Mt1Port { get; set; } = "";
    public string DisplayPort { get; set; } = "";
    public decimal SpeedDistance { get; set; } = 20m;
    public string SpeedDistanceUnit { get; set; } = "metres";
    public string SpeedUnit { get; set; } = "km/h";
    public decimal AutoStartTimeout { get; set; } = 7m;
    public decimal AutoStartMinDelay { get; set; } = 0.6m;
    public decimal AutoStartMaxDelay { get; set; } = 1.3m;
    public string TicketPrinterLane1Ip { get; set; } = "";
    /// <summary>
    /// 9100 matches the port the ticket printer falls back to when this value is zero or less.
    /// </summary>
    public int TicketPrinterLane1Port { get; set; } = 9100;
    public string TicketPrinterLane2Ip { get; set; } = "";
    public int TicketPrinterLane2Port { get; set; } = 9100;
    /// <summary>
    /// Clamped to between 1 and 10 when combined tickets are printed.
    /// </summary>
    public int CombinedTicketCopies { get; set; } = 2;
    public bool LivePublishingEnabled { get; set; }
    public string LiveSlug { get; set; } = "demo";
    public string LiveToken { get; set; } = "";
    public Dictionary<string, string> ChannelAssignments { get; set; } = new();
    public PdfPrintTemplate PdfTemplate { get; set; } = new();
    public List<Competitor> Competitors { get; set; } = new();
    public List<ClassRule> ClassRules { get; set; } = new();
    public List<RunPair> Runs { get; set; } = new();
    public List<RunResult> Results { get; set; } = new();
    public List<DisplayLineConfig> DisplayLines { get; set; } = new();
    public List<AuditEntry> AuditLog { get; set; } = new();
}

internal sealed class PdfPrintTemplate
{
    public string HeaderBannerPath { get; set; } = "";
    public PdfImageTemplate HeaderImage { get; set; } = new();
    public PdfImageTemplate FooterImage { get; set; } = new();
    public bool CustomTextEnabled { get; set; }
    public string CustomText { get; set; } = "";
    public string CustomTextAlignment { get; set; } = "Centre";
    /// <summary>
    /// When a loaded file contains this property, deserialization assigns the file's list in place
    /// of these defaults rather than adding to them; when the file lacks it, the twenty default
    /// columns stay.
    /// </summary>
    public List<string> ResultColumns { get; set; } = new()
    {
        "category", "lane", "number", "name", "vehicle", "run", "status", "reaction", "et60", "et330", "etEighth", "et1000", "finish", "total", "speed", "dialIn", "package", "breakout", "winner", "margin"
    };
}

internal sealed class PdfImageTemplate
{
    public bool Enabled { get; set; }
    public string Path { get; set; } = "";
    public double HeightCm { get; set; } = 3.0;
    public string Alignment { get; set; } = "Centre";
}

internal static class EventStore
{
    /// <summary>
    /// Reading the path creates the folder under the user's application data if needed, so callers
    /// can write to the file at once.
    /// </summary>
    public static string AutoSavePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldevik", "DragRacingLocal");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "current_event.evt");
        }
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static void Save(string path, EventDocument document)
    {
        // Overwrites the whole file. Property names are written as declared because Options sets
        // no naming policy, which matches the default options that Load reads with.
        File.WriteAllText(path, JsonSerializer.Serialize(document, Options));
    }

    public static EventDocument Load(string path)
    {
        // A file holding the JSON literal null yields a fresh document instead of null; a missing
        // file or malformed JSON throws to the caller.
        return JsonSerializer.Deserialize<EventDocument>(File.ReadAllText(path)) ?? new EventDocument();
    }

    /// <summary>
    /// Clears the list and re-adds items one by one, so controls bound to this list keep the same
    /// instance and each addition raises the list's change notification.
    /// </summary>
    public static void Replace<T>(System.ComponentModel.BindingList<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }
}
