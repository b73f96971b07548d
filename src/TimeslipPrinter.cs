/*
 * Prints a single run's timeslip. Print builds a print document, shows a printer dialog owned by
 * the given window, and prints only if the user confirms. The page handler lays the slip out top
 * to bottom on one page. It moves a vertical cursor through the event header, competitor details,
 * timings, result and a print timestamp, with horizontal rules between groups.
 */
using System.Drawing.Printing;
using System.Globalization;

namespace Peldevik.DragRacing.Local;

internal static class TimeslipPrinter
{
    public static void Print(RunResult result, EventDocument eventDocument, IWin32Window owner)
    {
        using var document = new PrintDocument
        {
            DocumentName = $"Timeslip Run {result.RunNo} Lane {result.Lane}"
        };
        // The handler captures the result and event, so the drawing happens inside
        // document.Print(), while the document is still alive in this using scope.
        document.PrintPage += (_, e) => DrawTimeslip(e, result, eventDocument);
        using var dialog = new PrintDialog
        {
            Document = document,
            UseEXDialog = true,
            AllowCurrentPage = false,
            AllowPrintToFile = true,
            AllowSelection = false,
            AllowSomePages = false
        };
        // If the dialog is cancelled, nothing is printed.
        if (dialog.ShowDialog(owner) == DialogResult.OK) document.Print();
    }

    private static void DrawTimeslip(PrintPageEventArgs e, RunResult result, EventDocument eventDocument)
    {
        var graphics = e.Graphics;
        if (graphics is null) return;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var bounds = e.MarginBounds;
        // When the margins leave under 220 hundredths of an inch of width, the slip uses the whole
        // page minus 10 units on each side.
        if (bounds.Width < 220)
        {
            bounds = new Rectangle(10, 10, e.PageBounds.Width - 20, e.PageBounds.Height - 20);
        }

        var x = bounds.Left;
        var y = bounds.Top;
        var width = bounds.Width;
        using var titleFont = new Font("Arial", 13, FontStyle.Bold);
        using var labelFont = new Font("Arial", 10, FontStyle.Bold);
        using var valueFont = new Font("Arial", 9, FontStyle.Regular);
        using var winnerFont = new Font("Arial", 18, FontStyle.Bold);
        using var smallFont = new Font("Arial", 7.5f, FontStyle.Regular);
        using var pen = new Pen(Color.Black, 1);
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using var left = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
        using var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };

        // The logo gets a 42-unit box, and the cursor moves 48 so that a gap is left below it.
        DrawLogo(graphics, new Rectangle(x, y, width, 42));
        y += 48;
        // A blank event name falls back to a fixed title, while other names are trimmed.
        var eventLine = string.IsNullOrWhiteSpace(eventDocument.Name) ? "PELDEVIK DRAG RACING" : eventDocument.Name.Trim();
        graphics.DrawString(eventLine, titleFont, Brushes.Black, new RectangleF(x, y, width, 22), center);
        y += 24;
        var subtitle = FormatEventSubtitle(eventDocument);
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            graphics.DrawString(subtitle, smallFont, Brushes.Black, new RectangleF(x, y, width, 16), center);
            y += 18;
        }
        graphics.DrawLine(pen, x, y, x + width, y);
        y += 8;
        // Run and lane share one line, each drawn in half the width, left-aligned and
        // right-aligned.
        graphics.DrawString($"RUN {result.RunNo}", winnerFont, Brushes.Black, new RectangleF(x, y, width / 2f, 34), left);
        graphics.DrawString($"LANE {result.Lane}", winnerFont, Brushes.Black, new RectangleF(x + width / 2f, y, width / 2f, 34), right);
        y += 38;
        // Each DrawPair call moves y down by 22 through the ref parameter, so the rows stack in
        // call order.
        DrawPair(graphics, "No", result.Number, x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "Nom", result.Name, x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "Categorie", result.Category, x, ref y, width, labelFont, valueFont, left, right);
        // The vehicle and decision rows appear only when non-blank, while other blank values print
        // as "--".
        if (!string.IsNullOrWhiteSpace(result.Vehicle)) DrawPair(graphics, "Vehicule", result.Vehicle, x, ref y, width, labelFont, valueFont, left, right);
        y += 4;
        graphics.DrawLine(pen, x, y, x + width, y);
        y += 8;
        DrawPair(graphics, "Dial-in", Format(result.DialIn), x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "RT", Format(result.Reaction), x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "60 ft", Format(result.Et60), x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "330 ft", Format(result.Et330), x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "1/8", Format(result.EtEighth), x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "1000 ft", Format(result.Et1000), x, ref y, width, labelFont, valueFont, left, right);
        // The finish row's label follows the event's track mode.
        DrawPair(graphics, FinishLabel(eventDocument.TrackMode), Format(result.Finish), x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "Total", Format(result.Total), x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "Vitesse", FormatSpeed(result.Speed), x, ref y, width, labelFont, valueFont, left, right);
        y += 4;
        graphics.DrawLine(pen, x, y, x + width, y);
        y += 8;
        DrawPair(graphics, "Breakout", result.Breakout ? "OUI" : "NON", x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "Winner", result.Winner ? "OUI" : "NON", x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "Marge", Format(result.Margin), x, ref y, width, labelFont, valueFont, left, right);
        DrawPair(graphics, "Statut", result.Status, x, ref y, width, labelFont, valueFont, left, right);
        if (!string.IsNullOrWhiteSpace(result.DecisionNote)) DrawPair(graphics, "Decision", result.DecisionNote, x, ref y, width, labelFont, valueFont, left, right);
        y += 8;
        // The timestamp uses local time in a fixed day-first pattern, whatever the machine's
        // culture.
        graphics.DrawString(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture), smallFont, Brushes.Black, new RectangleF(x, y, width, 16), center);
        // The slip is always one page.
        e.HasMorePages = false;
    }

    /// <summary>
    /// The label takes the left 42% of the width, and the value is right-aligned in the remaining
    /// 58%. Each row is 20 units high and is spaced 22 apart.
    /// </summary>
    private static void DrawPair(Graphics graphics, string label, string value, int x, ref int y, int width, Font labelFont, Font valueFont, StringFormat left, StringFormat right)
    {
        graphics.DrawString(label, labelFont, Brushes.Black, new RectangleF(x, y, width * 0.42f, 20), left);
        graphics.DrawString(string.IsNullOrWhiteSpace(value) ? "--" : value, valueFont, Brushes.Black, new RectangleF(x + width * 0.42f, y, width * 0.58f, 20), right);
        y += 22;
    }

    private static void DrawLogo(Graphics graphics, Rectangle box)
    {
        // TicketLogo.png is tried first and DefaultLogo.png next, both under Assets in the app
        // folder. With neither present, the slip prints without a logo.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "TicketLogo.png");
        if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "Assets", "DefaultLogo.png");
        if (!File.Exists(path)) return;
        // Any failure in loading or drawing the image is swallowed, which only drops the logo.
        try
        {
            using var image = Image.FromFile(path);
            // The image is scaled to fit the box with its aspect ratio kept, then centred. A
            // 400×100 image in a 300×42 box gives ratio min(0.75, 0.42) = 0.42, so it is drawn at
            // 168×42 and offset 66 from the left.
            var ratio = Math.Min((float)box.Width / image.Width, (float)box.Height / image.Height);
            var width = image.Width * ratio;
            var height = image.Height * ratio;
            var x = box.X + (box.Width - width) / 2f;
            var y = box.Y + (box.Height - height) / 2f;
            graphics.DrawImage(image, x, y, width, height);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The non-nullable overload treats zero and negatives as no value and prints "--", while the
    /// nullable one prints 0 as "0". Both use up to three decimals, so 6.1 prints as "6.1".
    /// </summary>
    private static string Format(double value) => value > 0 ? value.ToString("0.###", CultureInfo.InvariantCulture) : "--";
    private static string Format(double? value) => value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "--";
    /// <summary>
    /// Unlike the other formats, this one uses the current culture, so the decimal separator can be
    /// a comma. It always appends km/h.
    /// </summary>
    private static string FormatSpeed(double? value) => value.HasValue ? $"{value.Value:0.##} km/h" : "--";

    /// <summary>
    /// Modes must match exactly, including case, and any other mode is labelled "Finish".
    /// </summary>
    private static string FinishLabel(string mode) => mode switch
    {
        "100 m" => "100 m",
        "200 m" => "200 m",
        "1000 ft" => "1000 ft",
        "1/4 mile / 400 m" => "1/4 mile",
        _ => "Finish"
    };

    private static string FormatEventSubtitle(EventDocument eventDocument)
    {
        // An unset start date is left out, and blank parts are dropped. This gives "place -
        // dd.MM.yyyy", or either part alone without the dash.
        var date = eventDocument.StartDate == default ? "" : eventDocument.StartDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        var parts = new[] { eventDocument.Location, date }.Where(p => !string.IsNullOrWhiteSpace(p));
        return string.Join(" - ", parts);
    }
}
