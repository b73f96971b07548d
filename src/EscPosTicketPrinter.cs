/*
 * Builds receipt-printer byte streams for drag-race run results and sends each one over a raw TCP
 * connection to the printer set for a lane. Print either sends one ticket per result to that
 * result's lane printer or, when the event asks for combined tickets, hands off to PrintCombined,
 * which prints one side-by-side ticket for both lanes in several copies. PrintTest sends a short
 * test ticket. Each Build method starts a fresh List<byte>, adds style commands through the small
 * Align/Bold/Size/Font/Underline helpers and text lines through Text, and ends with the same
 * four-byte trailer. Outcomes are reported through message boxes owned by the passed window.
 */
using System.Globalization;
using System.Text;
using System.Net.Sockets;

namespace Peldevik.DragRacing.Local;

internal static class EscPosTicketPrinter
{
    /// <summary>
    /// Line width in characters that Center and Truncate fit to; Dual's two 20-character cells plus
    /// their two-space gap add up to the same 42.
    /// </summary>
    private const int Columns = 42;

    /// <summary>
    /// Does nothing on an empty list. In per-lane mode each result goes to its own lane's printer:
    /// lane 1 uses the lane 1 settings and any other lane number uses the lane 2 settings, and a
    /// port of zero or less falls back to 9100. A missing IP or a failed send is recorded and the
    /// loop moves on, so one unreachable printer does not stop the other ticket; a single summary
    /// box follows, with a warning icon if anything failed.
    /// </summary>
    public static void Print(IReadOnlyList<RunResult> results, EventDocument eventDocument, IWin32Window owner)
    {
        if (results.Count == 0)
        {
            return;
        }

        var errors = new List<string>();
        var sent = 0;
        if (eventDocument.CombineLaneTickets)
        {
            PrintCombined(results, eventDocument, owner);
            return;
        }

        foreach (var result in results)
        {
            var ip = result.Lane == 1 ? eventDocument.TicketPrinterLane1Ip : eventDocument.TicketPrinterLane2Ip;
            var port = result.Lane == 1 ? eventDocument.TicketPrinterLane1Port : eventDocument.TicketPrinterLane2Port;
            if (string.IsNullOrWhiteSpace(ip))
            {
                errors.Add($"Lane {result.Lane}: IP imprimante non configuree.");
                continue;
            }

            try
            {
                // The opponent is the first result with a different lane; with a single result it
                // is null, and the ticket leaves out the VS line and the gap rows.
                var opponent = results.FirstOrDefault(r => r.Lane != result.Lane);
                Send(ip.Trim(), port <= 0 ? 9100 : port, BuildTicket(result, opponent, eventDocument));
                sent++;
            }
            catch (Exception ex)
            {
                errors.Add($"Lane {result.Lane}: {ex.Message}");
            }
        }

        var message = sent > 0 ? $"{sent} ticket(s) envoye(s)." : "Aucun ticket envoye.";
        if (errors.Count > 0)
        {
            message += "\n\n" + string.Join("\n", errors);
        }

        MessageBox.Show(owner, message, "Tickets thermiques", MessageBoxButtons.OK, errors.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    /// <summary>
    /// Picks one printer for both lanes: the lane 1 printer when its IP is set, otherwise the lane
    /// 2 printer. Either lane's result may be missing, and the builder prints dashes for it.
    /// </summary>
    private static void PrintCombined(IReadOnlyList<RunResult> results, EventDocument eventDocument, IWin32Window owner)
    {
        var lane1 = results.FirstOrDefault(result => result.Lane == 1);
        var lane2 = results.FirstOrDefault(result => result.Lane == 2);
        var useLane1Printer = !string.IsNullOrWhiteSpace(eventDocument.TicketPrinterLane1Ip);
        var ip = useLane1Printer ? eventDocument.TicketPrinterLane1Ip : eventDocument.TicketPrinterLane2Ip;
        var port = useLane1Printer ? eventDocument.TicketPrinterLane1Port : eventDocument.TicketPrinterLane2Port;
        if (string.IsNullOrWhiteSpace(ip))
        {
            MessageBox.Show(owner, "IP imprimante non configuree.", "Tickets thermiques", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Copies stay between 1 and 10: a setting of 0 prints one copy and 15 prints ten.
        var copies = Math.Clamp(eventDocument.CombinedTicketCopies, 1, 10);
        try
        {
            // The payload is built once, so every copy carries the same timestamp. Each copy opens
            // its own connection through Send, and an exception on any copy skips the remaining
            // ones and shows only the error.
            var payload = BuildCombinedTicket(lane1, lane2, eventDocument);
            for (var copy = 0; copy < copies; copy++)
            {
                Send(ip.Trim(), port <= 0 ? 9100 : port, payload);
            }

            MessageBox.Show(owner, $"{copies} ticket(s) regroupant les deux lanes envoye(s).", "Tickets thermiques", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.Message, "Tickets thermiques", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Uses the same lane-to-printer mapping and port fallback as Print, but reports the outcome at
    /// once in its own box.
    /// </summary>
    public static void PrintTest(int lane, EventDocument eventDocument, IWin32Window owner)
    {
        var ip = lane == 1 ? eventDocument.TicketPrinterLane1Ip : eventDocument.TicketPrinterLane2Ip;
        var port = lane == 1 ? eventDocument.TicketPrinterLane1Port : eventDocument.TicketPrinterLane2Port;
        if (string.IsNullOrWhiteSpace(ip))
        {
            MessageBox.Show(owner, $"Lane {lane}: IP imprimante non configuree.", "Test imprimante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            Send(ip.Trim(), port <= 0 ? 9100 : port, BuildTestTicket(lane));
            MessageBox.Show(owner, $"Test envoye a l'imprimante Lane {lane}.", "Test imprimante", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, $"Lane {lane}: {ex.Message}", "Test imprimante", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Opens a new TCP connection for each payload, with five-second send and receive timeouts,
    /// then writes the whole buffer and flushes. The using declarations close the stream and the
    /// connection on return, and connection or write failures reach the callers as exceptions.
    /// </summary>
    private static void Send(string ip, int port, byte[] payload)
    {
        using var client = new TcpClient { SendTimeout = 5000, ReceiveTimeout = 5000 };
        client.Connect(ip, port);
        using var stream = client.GetStream();
        stream.Write(payload, 0, payload.Length);
        stream.Flush();
    }

    /// <summary>
    /// Lays out a single-driver ticket: header, the driver's identity in bold, run and lane, one
    /// label/value row per timing field through Pair, optional gap rows against the opponent, then
    /// status, decision and print time, and the trailer. Missing timings print as dashes through
    /// Format.
    /// </summary>
    private static byte[] BuildTicket(RunResult result, RunResult? opponent, EventDocument eventDocument)
    {
        var bytes = new List<byte>();
        Add(bytes, 0x1B, 0x40);
        Align(bytes, 1);
        AddTicketHeader(bytes);
        Text(bytes, Separator());

        Bold(bytes, true);
        Size(bytes, 1);
        Text(bytes, Center($"NUMERO {result.Number}"));
        Size(bytes, 0);
        Text(bytes, Center(result.Name));
        Bold(bytes, false);
        Text(bytes, Center(result.Vehicle));
        Text(bytes, Center(result.Category));

        Text(bytes, Separator());
        Text(bytes, Center($"RUN N {result.RunNo}  LANE {result.Lane}"));
        if (opponent is not null)
        {
            Text(bytes, Center($"VS {opponent.Number} {opponent.Name}"));
        }
        Text(bytes, Separator());

        Align(bytes, 0);
        Pair(bytes, "START", string.IsNullOrWhiteSpace(result.StartTime) ? "--" : result.StartTime);
        // The ET row takes the mode-dependent headline time from PrimaryEt, so in 1000 ft mode it
        // shows Et1000 and falls back to Finish.
        Pair(bytes, "ET", Format(PrimaryEt(result, eventDocument.TrackMode)));
        Pair(bytes, "RT", Format(result.Reaction));
        Pair(bytes, "60 FT", Format(result.Et60));
        Pair(bytes, "330 FT", Format(result.Et330));
        Pair(bytes, "1/8", Format(result.EtEighth));
        Pair(bytes, "1000 FT", Format(result.Et1000));
        Pair(bytes, FinishLabel(eventDocument.TrackMode), Format(result.Finish));
        Pair(bytes, "TOTAL", Format(result.Total));
        Pair(bytes, "SPEED", result.Speed is null ? "--" : $"{result.Speed.Value:0.##} km/h");
        // A dial-in of zero or less counts as not set and prints dashes; otherwise it prints up to
        // three decimals, so 7.25 prints as 7.25.
        Pair(bytes, "DIAL", result.DialIn <= 0 ? "--" : result.DialIn.ToString("0.###", CultureInfo.InvariantCulture));
        Pair(bytes, "PACKAGE", Format(result.Package));
        Pair(bytes, "BREAKOUT", result.Breakout ? "YES" : "NO");
        Pair(bytes, "WINNER", result.Winner ? "YES" : "NO");
        Pair(bytes, "MARGE", Format(result.Margin));
        if (opponent is not null)
        {
            Text(bytes, Separator());
            // Each gap is this driver minus the opponent: reactions of 0.512 and 0.498 print
            // +0.014.
            Pair(bytes, "ECART RT", Delta(result.Reaction, opponent.Reaction));
            Pair(bytes, "ECART ET", Delta(PrimaryEt(result, eventDocument.TrackMode), PrimaryEt(opponent, eventDocument.TrackMode)));
            Pair(bytes, "ECART FIN", Delta(result.Finish, opponent.Finish));
        }

        Text(bytes, Separator());
        Pair(bytes, "STATUS", result.Status);
        if (!string.IsNullOrWhiteSpace(result.DecisionNote))
        {
            Pair(bytes, "DECISION", result.DecisionNote);
        }

        Align(bytes, 1);
        // Invariant culture keeps slashes as date separators whatever the machine's regional
        // settings.
        Text(bytes, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
        Text(bytes, "");
        Text(bytes, "");
        Add(bytes, 0x1D, 0x56, 0x42, 0x00);
        return bytes.ToArray();
    }

    /// <summary>
    /// Prints both lanes side by side on one ticket. Each Dual row pairs a lane 1 cell with a lane
    /// 2 cell, and the null-conditional reads turn a missing lane into dashes. et1 and et2 are
    /// computed once, so the ET row and the ET gap row agree.
    /// </summary>
    private static byte[] BuildCombinedTicket(RunResult? lane1, RunResult? lane2, EventDocument eventDocument)
    {
        var bytes = new List<byte>();
        Add(bytes, 0x1B, 0x40);
        Align(bytes, 1);
        AddTicketHeader(bytes);
        Text(bytes, Separator());
        AddDriverHeader(bytes, 1, lane1);
        Text(bytes, "");
        AddDriverHeader(bytes, 2, lane2);

        Text(bytes, Separator());
        Bold(bytes, true);
        Dual(bytes, "L1", "L2");
        Bold(bytes, false);

        Dual(bytes, ValueCell("START", lane1?.StartTime ?? "--"), ValueCell("START", lane2?.StartTime ?? "--"));
        var et1 = lane1 is null ? null : PrimaryEt(lane1, eventDocument.TrackMode);
        var et2 = lane2 is null ? null : PrimaryEt(lane2, eventDocument.TrackMode);
        Bold(bytes, true);
        Dual(bytes, ValueCell("ET/TIME", Format(et1)), ValueCell("ET/TIME", Format(et2)));
        Bold(bytes, false);
        DualMetric(bytes, "RT", lane1?.Reaction, lane2?.Reaction);
        DualMetric(bytes, "60 FT", lane1?.Et60, lane2?.Et60);
        DualMetric(bytes, "330 FT", lane1?.Et330, lane2?.Et330);
        DualMetric(bytes, "1/8", lane1?.EtEighth, lane2?.EtEighth);
        DualMetric(bytes, "1000 FT", lane1?.Et1000, lane2?.Et1000);
        DualMetric(bytes, FinishLabel(eventDocument.TrackMode), lane1?.Finish, lane2?.Finish);
        DualMetric(bytes, "TOTAL", lane1?.Total, lane2?.Total);
        Dual(bytes, ValueCell("SPEED", FormatSpeed(lane1?.Speed)), ValueCell("SPEED", FormatSpeed(lane2?.Speed)));
        Dual(bytes, ValueCell("DIAL", FormatDial(lane1)), ValueCell("DIAL", FormatDial(lane2)));
        Dual(bytes, ValueCell("PACKAGE", Format(lane1?.Package)), ValueCell("PACKAGE", Format(lane2?.Package)));
        Dual(bytes, ValueCell("BREAKOUT", YesNo(lane1?.Breakout)), ValueCell("BREAKOUT", YesNo(lane2?.Breakout)));
        Dual(bytes, ValueCell("WINNER", YesNo(lane1?.Winner)), ValueCell("WINNER", YesNo(lane2?.Winner)));
        Dual(bytes, ValueCell("MARGE", Format(lane1?.Margin)), ValueCell("MARGE", Format(lane2?.Margin)));
        Text(bytes, Separator());
        // The gap cells mirror each other: lane 1 shows lane1 minus lane2 and lane 2 the reverse,
        // so 0.512 against 0.498 prints +0.014 and -0.014.
        Dual(bytes, ValueCell("ECART RT", Delta(lane1?.Reaction, lane2?.Reaction)), ValueCell("ECART RT", Delta(lane2?.Reaction, lane1?.Reaction)));
        Dual(bytes, ValueCell("ECART ET", Delta(et1, et2)), ValueCell("ECART ET", Delta(et2, et1)));
        Dual(bytes, ValueCell("ECART FIN", Delta(lane1?.Finish, lane2?.Finish)), ValueCell("ECART FIN", Delta(lane2?.Finish, lane1?.Finish)));
        Dual(bytes, ValueCell("STATUS", lane1?.Status ?? "--"), ValueCell("STATUS", lane2?.Status ?? "--"));
        // The decision row appears only when at least one lane has a note; the other side then
        // shows dashes.
        if (!string.IsNullOrWhiteSpace(lane1?.DecisionNote) || !string.IsNullOrWhiteSpace(lane2?.DecisionNote))
        {
            Dual(bytes, ValueCell("DECISION", lane1?.DecisionNote ?? "--"), ValueCell("DECISION", lane2?.DecisionNote ?? "--"));
        }

        Text(bytes, Separator());
        // Lane 1 is checked first, so if both results are flagged as winners the footer names lane
        // 1.
        var winner = lane1?.Winner == true ? lane1 : lane2?.Winner == true ? lane2 : null;
        if (winner is not null)
        {
            Bold(bytes, true);
            Size(bytes, 1);
            Text(bytes, Center($"WINNER LANE {winner.Lane}"));
            Size(bytes, 0);
            Text(bytes, Center($"Nr. {winner.Number} {winner.Name}"));
            Bold(bytes, false);
        }
        else
        {
            Text(bytes, Center("WINNER --"));
        }

        // The footer prints only one margin: lane 1's when set, otherwise lane 2's.
        if (lane1?.Margin is not null || lane2?.Margin is not null)
        {
            Text(bytes, Center("MARGE " + Format(lane1?.Margin ?? lane2?.Margin)));
        }

        Text(bytes, Separator());
        // The run number comes from lane 1, else from lane 2, else 0 when both are missing.
        Text(bytes, Center($"RUN N {lane1?.RunNo ?? lane2?.RunNo ?? 0}"));
        Text(bytes, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
        Text(bytes, "");
        Text(bytes, "");
        Add(bytes, 0x1D, 0x56, 0x42, 0x00);
        return bytes.ToArray();
    }

    /// <summary>
    /// Writes the two header lines for one lane. The name and category line is cut to the 42-column
    /// width, and a null result gives "Nr. --" and "-- - --".
    /// </summary>
    private static void AddDriverHeader(List<byte> bytes, int lane, RunResult? result)
    {
        Bold(bytes, true);
        Text(bytes, $"LANE {lane}  Nr. {result?.Number ?? "--"}");
        Bold(bytes, false);
        Text(bytes, Truncate((result?.Name ?? "--") + " - " + (result?.Category ?? "--"), Columns));
    }

    private static void DualMetric(List<byte> bytes, string label, double? lane1, double? lane2)
    {
        Dual(bytes, ValueCell(label, Format(lane1)), ValueCell(label, Format(lane2)));
    }

    /// <summary>
    /// Each side is sanitized and then padded or cut to exactly 20 characters, so the second column
    /// starts at character 23.
    /// </summary>
    private static void Dual(List<byte> bytes, string lane1, string lane2)
    {
        Text(bytes, FitCell(lane1, 20) + "  " + FitCell(lane2, 20));
    }

    /// <summary>
    /// Builds a 20-character cell with the label on the left and the value right-aligned. The value
    /// width is 20 minus the label length and one space: for "RT" it is 17, so 0.512 gets 12 spaces
    /// in front; for "ECART FIN" it is 10. Longer values are cut on the right, and Math.Max keeps
    /// the width at least 1 for labels of 19 characters or more.
    /// </summary>
    private static string ValueCell(string label, string value)
    {
        label = Sanitize(label);
        value = Sanitize(string.IsNullOrWhiteSpace(value) ? "--" : value);
        var valueWidth = Math.Max(1, 20 - label.Length - 1);
        if (value.Length > valueWidth)
        {
            value = value[..valueWidth];
        }

        return label + " " + value.PadLeft(valueWidth);
    }

    /// <summary>
    /// Pads short text on the right and cuts longer text to exactly width characters.
    /// </summary>
    private static string FitCell(string value, int width)
    {
        value = Sanitize(value);
        return value.Length <= width ? value.PadRight(width) : value[..width];
    }

    /// <summary>
    /// Makes the same cut as FitCell but adds no padding, so short text keeps its length.
    /// </summary>
    private static string Truncate(string value, int width)
    {
        value = Sanitize(value);
        return value.Length <= width ? value : value[..width];
    }

    /// <summary>
    /// Prints up to two decimals with no space before the unit: 182.456 prints as 182.46km/h.
    /// </summary>
    private static string FormatSpeed(double? value) => value is null ? "--" : $"{value.Value:0.##}km/h";

    private static string FormatDial(RunResult? result) =>
        result is null || result.DialIn <= 0 ? "--" : result.DialIn.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null means the lane has no result, and it prints dashes rather than NO.
    /// </summary>
    private static string YesNo(bool? value) => value is null ? "--" : value.Value ? "YES" : "NO";

    /// <summary>
    /// A minimal ticket that uses the same header, text styles and trailer as real tickets, stamped
    /// with the lane number and the current time.
    /// </summary>
    private static byte[] BuildTestTicket(int lane)
    {
        var bytes = new List<byte>();
        Add(bytes, 0x1B, 0x40);
        Align(bytes, 1);
        AddTicketHeader(bytes);
        Text(bytes, Separator());
        Bold(bytes, true);
        Size(bytes, 1);
        Text(bytes, "TEST OK...");
        Size(bytes, 0);
        Text(bytes, $"IMPRIMANTE LANE {lane}");
        Bold(bytes, false);
        Text(bytes, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
        Text(bytes, Separator());
        Text(bytes, "");
        Text(bytes, "");
        Add(bytes, 0x1D, 0x56, 0x42, 0x00);
        return bytes.ToArray();
    }

    /// <summary>
    /// The header printed at the top of every ticket kind. Each style it switches on (bold,
    /// underline, size, font) is switched off again before it returns, so the caller's next text
    /// starts in normal style.
    /// </summary>
    private static void AddTicketHeader(List<byte> bytes)
    {
        Align(bytes, 1);
        Bold(bytes, true);
        Underline(bytes, true);
        Size(bytes, 0x31);
        Text(bytes, "PELDEVIK");
        Size(bytes, 0);
        Underline(bytes, false);
        Bold(bytes, false);
        Font(bytes, 1);
        Text(bytes, "official timekeeper");
        Font(bytes, 0);
        Bold(bytes, true);
        Size(bytes, 0x10);
        Text(bytes, "www.peldevik.com");
        Size(bytes, 0);
        Bold(bytes, false);
    }

    /// <summary>
    /// Writes a single-column row: the label padded to 10 characters, then the value cut to 31, so
    /// a row stays within 41 characters. A blank value prints dashes, and labels longer than 10
    /// characters are not cut.
    /// </summary>
    private static void Pair(List<byte> bytes, string label, string value)
    {
        var left = Sanitize(label).PadRight(10);
        var right = Sanitize(string.IsNullOrWhiteSpace(value) ? "--" : value);
        if (right.Length > 31)
        {
            right = right[..31];
        }

        Text(bytes, left + right);
    }

    /// <summary>
    /// Picks the headline ET for the track mode. 100 m and 200 m use Finish, then EtEighth; 1000 ft
    /// uses Et1000, then Finish; the quarter mile uses Finish only. Every other mode, including
    /// EventDocument's default "1/8 mile / 660 ft", uses EtEighth, then Finish. Mode strings must
    /// match exactly.
    /// </summary>
    private static double? PrimaryEt(RunResult result, string trackMode) => trackMode switch
    {
        "100 m" => result.Finish ?? result.EtEighth,
        "200 m" => result.Finish ?? result.EtEighth,
        "1000 ft" => result.Et1000 ?? result.Finish,
        "1/4 mile / 400 m" => result.Finish,
        _ => result.EtEighth ?? result.Finish
    };

    /// <summary>
    /// Gives the row label for the Finish field, using the same exact mode strings as PrimaryEt;
    /// unmatched modes print FINISH.
    /// </summary>
    private static string FinishLabel(string mode) => mode switch
    {
        "100 m" => "100 M",
        "200 m" => "200 M",
        "1000 ft" => "1000 FT",
        "1/4 mile / 400 m" => "1/4",
        _ => "FINISH"
    };

    /// <summary>
    /// Prints three fixed decimals in invariant culture, so 8.1 prints as 8.100 with a dot even on
    /// a comma-decimal machine.
    /// </summary>
    private static string Format(double? value) => value is null ? "--" : value.Value.ToString("0.000", CultureInfo.InvariantCulture);
    /// <summary>
    /// The three-part format gives an explicit sign: 0.014 prints +0.014, -0.2 prints -0.200, and
    /// exact zero prints 0.000 with no sign. If either side is missing, it prints dashes.
    /// </summary>
    private static string Delta(double? current, double? opponent) => current is null || opponent is null ? "--" : (current.Value - opponent.Value).ToString("+0.000;-0.000;0.000", CultureInfo.InvariantCulture);
    private static string Separator() => new('=', 21);

    /// <summary>
    /// Returns the text cut to 42 characters, or with half the spare width of spaces in front:
    /// "WINNER --" (9 characters) gets (42-9)/2 = 16 spaces.
    /// </summary>
    private static string Center(string text)
    {
        text = Sanitize(text);
        if (text.Length >= Columns)
        {
            return text[..Columns];
        }

        var left = (Columns - text.Length) / 2;
        return new string(' ', left) + text;
    }

    /// <summary>
    /// Every line passes through Sanitize before ASCII encoding, so any character the encoder sees
    /// is already ASCII or '?'. Each line ends with a 0x0A line feed.
    /// </summary>
    private static void Text(List<byte> bytes, string text)
    {
        bytes.AddRange(Encoding.ASCII.GetBytes(Sanitize(text)));
        bytes.Add(0x0A);
    }

    /// <summary>
    /// Turns any text into printable ASCII. Null or whitespace gives an empty string. FormD
    /// decomposition splits accented letters so their combining marks can be dropped, turning 'é'
    /// into 'e'. Any remaining character above 127, such as '€', becomes '?', and the result is
    /// recomposed and trimmed.
    /// </summary>
    private static string Sanitize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var normalized = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            builder.Append(ch <= 127 ? ch : '?');
        }

        return builder.ToString().Normalize(NormalizationForm.FormC).Trim();
    }
    /// <summary>
    /// Each style helper adds a fixed command prefix followed by its argument byte; Bold and
    /// Underline map true and false to 1 and 0.
    /// </summary>
    private static void Align(List<byte> bytes, byte mode) => Add(bytes, 0x1B, 0x61, mode);
    private static void Bold(List<byte> bytes, bool active) => Add(bytes, 0x1B, 0x45, active ? (byte)1 : (byte)0);
    private static void Font(List<byte> bytes, byte mode) => Add(bytes, 0x1B, 0x4D, mode);
    private static void Size(List<byte> bytes, byte mode) => Add(bytes, 0x1D, 0x21, mode);
    private static void Underline(List<byte> bytes, bool active) => Add(bytes, 0x1B, 0x2D, active ? (byte)1 : (byte)0);
    private static void Add(List<byte> bytes, params byte[] values) => bytes.AddRange(values);
}
