/*
 * Renders an elimination bracket as one bitmap page and wraps it in a hand-written one-page PDF.
 * Export drives the flow: RenderPage paints the header (logo, event name, location and dates) and
 * then the bracket, and WriteImagePdf embeds that bitmap as a JPEG stretched over an A4 landscape
 * page. The bracket layout comes only from run round names made of "Elim", a bracket size, any
 * word, then "R" and a round number. Runs whose names do not parse are left off the page. Fonts,
 * brushes and pens are created inside each drawing call and disposed there by using declarations.
 */
using System.Drawing.Imaging;
using System.Text;

namespace Peldevik.DragRacing.Local;

internal static class BracketPdfExporter {
    /// <summary>
    /// Bitmap size in pixels; its aspect ratio is very close to the 842 by 595 point MediaBox, so
    /// stretching the image onto the page barely distorts it. Margin is the left and right inset
    /// shared by the header rule and the bracket grid.
    /// </summary>
    private const int PageWidth = 1754, PageHeight = 1240, Margin = 54;
    public static void Export(string path, EventDocument eventDocument, IReadOnlyList<RunPair> runs) {
        // The caller-side using disposes the bitmap once the PDF is written.
        using var image = RenderPage(eventDocument, runs);
        WriteImagePdf(path, [image]);
    }
    private static Image RenderPage(EventDocument eventDocument, IReadOnlyList<RunPair> runs) {
        var bmp = new Bitmap(PageWidth, PageHeight);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        DrawHeader(g, eventDocument);
        DrawBracket(g, runs);
        return bmp;
    }
    private static void DrawHeader(Graphics g, EventDocument eventDocument) {
        // The logo gets a 190 by 54 box at the top left; the title and subtitle are centred in the
        // band from x 260 to PageWidth minus 260, which leaves that box clear.
        var logo = new Rectangle(Margin, 28, 190, 54);
        DrawLogo(g, logo);
        using var title = new Font("Arial", 28, FontStyle.Bold);
        using var sub = new Font("Arial", 15, FontStyle.Regular);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        string eventName = string.IsNullOrWhiteSpace(eventDocument.Name) ? "GRILLE ELIMINATOIRE" : eventDocument.Name.Trim();
        g.DrawString(eventName, title, Brushes.Black, new RectangleF(260, 24, PageWidth - 520, 40), sf);
        string subTitle = FormatEventSubtitle(eventDocument);
        if (!string.IsNullOrWhiteSpace(subTitle)) g.DrawString(subTitle, sub, Brushes.DimGray, new RectangleF(260, 66, PageWidth - 520, 26), sf);
        using var pen = new Pen(Color.FromArgb(30, 30, 30), 2);
        g.DrawLine(pen, Margin, 104, PageWidth - Margin, 104);
    }
    private static void DrawBracket(Graphics g, IReadOnlyList<RunPair> sourceRuns) {
        // Runs with an unparsable round name, or a size or round of zero or less, are dropped; the
        // rest are grouped by round and ordered by run number inside it, which fixes their
        // top-to-bottom order in each column.
        var parsed = sourceRuns
            .Select(r => new { Run = r, Parsed = TryParseRound(r.Round, out int size, out int round) ? (Size: size, Round: round) : (Size: 0, Round: 0) })
            .Where(x => x.Parsed.Size > 0 && x.Parsed.Round > 0)
            .OrderBy(x => x.Parsed.Round)
            .ThenBy(x => x.Run.RunNo)
            .ToList();
        if (parsed.Count == 0) {
            using var f = new Font("Arial", 22, FontStyle.Bold);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString("Aucune grille eliminatoire generee", f, Brushes.Black, new RectangleF(Margin, 200, PageWidth - Margin * 2, 80), sf);
            return;
        }
        // The largest bracket size among the runs decides the column count, so runs from a smaller
        // bracket are still drawn in the same grid.
        int size = parsed.Max(x => x.Parsed.Size);
        int rounds = RoundCount(size);
        var columns = Enumerable.Range(1, rounds).Select(round => new BracketColumn(round, RoundTitle(size, round))).ToList();

        var gridRect = new Rectangle(Margin, 132, PageWidth - Margin * 2, PageHeight - 178);
        int gap = 24;
        // Width is shared evenly after the gaps; for size 8 there are 3 columns, giving (1646 -
        // 48) / 3 = 532 pixels each.
        int columnWidth = (gridRect.Width - gap * (columns.Count - 1)) / columns.Count;
        using var colHeader = new Font("Arial", 17, FontStyle.Bold);
        using var runFont = new Font("Arial", 10.5f, FontStyle.Bold);
        using var pilotFont = new Font("Arial", 11.5f, FontStyle.Bold);
        using var detailFont = new Font("Arial", 8.5f, FontStyle.Regular);
        using var headerBrush = new SolidBrush(Color.FromArgb(255, 221, 74));
        using var boxBrush = new SolidBrush(Color.FromArgb(248, 248, 248));
        using var byeBrush = new SolidBrush(Color.FromArgb(234, 234, 234));
        using var border = new Pen(Color.FromArgb(65, 65, 65), 1.5f);
        using var connector = new Pen(Color.FromArgb(120, 120, 120), 2);
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        foreach (var column in columns) {
            int x = gridRect.X + (column.Round - 1) * (columnWidth + gap);
            g.FillRectangle(headerBrush, x, gridRect.Y, columnWidth, 34);
            g.DrawRectangle(border, x, gridRect.Y, columnWidth, 34);
            g.DrawString(column.Title, colHeader, Brushes.Black, new RectangleF(x, gridRect.Y, columnWidth, 34), center);
            var runs = parsed.Where(p => p.Parsed.Round == column.Round).Select(p => p.Run).ToList();
            // A column shows the expected heat count for the bracket (size 8, round 1: 8/2 = 4),
            // at least one, and more if that round actually has more runs.
            int maxRuns = Math.Max(Math.Max(1, size / (int)Math.Pow(2, column.Round)), runs.Count);
            // Heats start 52 pixels below the grid top, under the 34 pixel column header. With 4
            // heats: slot 251, box 104 after clamping. A card never outgrows its slot: 32 heats
            // give 31 pixel slots and cards.
            int slot = (gridRect.Height - 58) / maxRuns;
            int boxH = Math.Min(slot, Math.Clamp(slot - 14, 58, 104));
            for (int i = 0; i < maxRuns; i++) {
                // Centres the card in its slot, so its midpoint sits about slot/2 into the slot.
                // The connector target below relies on this.
                int y = gridRect.Y + 52 + i * slot + Math.Max(0, (slot - boxH) / 2);
                var box = new Rectangle(x, y, columnWidth, boxH);
                // Slots beyond the runs that exist are drawn as empty cards.
                var run = i < runs.Count ? runs[i] : null;
                // What a small card can't hold is cut at its edge rather than drawn over the next.
                g.SetClip(Rectangle.Inflate(box, 1, 1));
                DrawRunCard(g, run, box, boxBrush, byeBrush, border, runFont, pilotFont, detailFont);
                g.ResetClip();
                // The last column gets no connectors.
                if (column.Round < columns.Count) {
                    int nextX = x + columnWidth + gap;
                    int midY = y + boxH / 2;
                    // Assumes the next column holds half as many heats. With 4 heats, nextSlot is
                    // 1004 / 2 = 502, so heats 0 and 1 both lead to y = 132 + 52 + 251 = 435,
                    // which is where a 104 pixel card centred in a 502 pixel slot has its
                    // midpoint.
                    int nextSlot = (gridRect.Height - 58) / Math.Max(1, maxRuns / 2);
                    int nextY = gridRect.Y + 52 + (i / 2) * nextSlot + nextSlot / 2;
                    // The connector runs right to the middle of the gap, vertically to the target
                    // height, then into the next column's left edge, so each pair of heats joins
                    // at one point.
                    g.DrawLine(connector, box.Right, midY, nextX - gap / 2, midY);
                    g.DrawLine(connector, nextX - gap / 2, midY, nextX - gap / 2, nextY);
                    g.DrawLine(connector, nextX - gap / 2, nextY, nextX, nextY);
                }
            }
        }
    }
    private static void DrawRunCard(Graphics g, RunPair? run, Rectangle rect, Brush boxBrush, Brush byeBrush, Pen border, Font runFont, Font pilotFont, Font detailFont) {
        g.FillRectangle(boxBrush, rect);
        g.DrawRectangle(border, rect);
        // No run for this slot means a pending heat.
        if (run == null) {
            using var brush = new SolidBrush(Color.FromArgb(140, 140, 140));
            g.DrawString("A venir", detailFont, brush, new RectangleF(rect.X + 8, rect.Y + 8, rect.Width - 16, rect.Height - 16));
            return;
        }
        g.DrawString($"Run {run.RunNo}", runFont, Brushes.Black, new RectangleF(rect.X + 8, rect.Y + 5, rect.Width - 16, 18));
        // Under the 26 pixel run header the rest is split between the two lanes; a 104 pixel card
        // gives each lane (104 - 28) / 2 = 38 pixels.
        int playerHeight = (rect.Height - 28) / 2;
        // A lane is highlighted as the winner only when Status is exactly "LANE1_WIN" or
        // "LANE2_WIN"; any other status highlights neither lane.
        DrawCompetitor(g, run.Lane1, new Rectangle(rect.X + 8, rect.Y + 26, rect.Width - 16, playerHeight), pilotFont, detailFont, byeBrush, run.Status == "LANE1_WIN");
        DrawCompetitor(g, run.Lane2, new Rectangle(rect.X + 8, rect.Y + 26 + playerHeight, rect.Width - 16, playerHeight), pilotFont, detailFont, byeBrush, run.Status == "LANE2_WIN");
    }
    private static void DrawCompetitor(Graphics g, Competitor? c, Rectangle rect, Font pilotFont, Font detailFont, Brush byeBrush, bool winner) {
        // A missing competitor is shown as a shaded bye rather than an empty row.
        if (c == null) {
            g.FillRectangle(byeBrush, rect);
            g.DrawString("BYE", pilotFont, Brushes.DimGray, new RectangleF(rect.X + 4, rect.Y + 2, rect.Width - 8, rect.Height - 4));
            return;
        }
        if (winner) {
            using var w = new SolidBrush(Color.FromArgb(215, 255, 225));
            g.FillRectangle(w, rect);
        }
        using var divider = new Pen(Color.FromArgb(210, 210, 210), 1);
        // The light line at the top of each lane separates it from the row above.
        g.DrawLine(divider, rect.Left, rect.Top, rect.Right, rect.Top);
        string name = "#" + c.Number + "  " + c.Name;
        g.DrawString(name, pilotFont, Brushes.Black, new RectangleF(rect.X + 4, rect.Y + 1, rect.Width - 8, 20));
        // The dial-in is shown with up to three decimals and trailing zeros dropped.
        string details = $"{c.Category}  IDX {c.DialIn:0.###}";
        g.DrawString(details, detailFont, Brushes.DimGray, new RectangleF(rect.X + 4, rect.Y + 21, rect.Width - 8, 16));
    }
    private static void DrawLogo(Graphics g, Rectangle box) {
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "DefaultLogo.png");
        // A missing logo file leaves the header without a logo.
        if (!File.Exists(path)) return;
        // Any failure while loading or drawing the logo is swallowed so the rest of the header
        // still renders.
        try {
            using var img = Image.FromFile(path);
            // Scales to fit while keeping the aspect ratio: a 400 by 100 image gets min(0.475,
            // 0.54) = 0.475, drawn 190 by 47.5, left-aligned and centred vertically.
            float ratio = Math.Min((float)box.Width / img.Width, (float)box.Height / img.Height);
            float w = img.Width * ratio, h = img.Height * ratio;
            g.DrawImage(img, box.X, box.Y + (box.Height - h) / 2, w, h);
        } catch { }
    }
    private static bool TryParseRound(string roundName, out int size, out int round) {
        size = 0; round = 0;
        var parts = roundName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the first, second and fourth words are checked, for example "Elim 16 x R2" gives
        // size 16 and round 2; a failed TryParse leaves its out value at 0, which DrawBracket then
        // filters out.
        return parts.Length >= 4 && parts[0] == "Elim" && int.TryParse(parts[1], out size) && parts[3].StartsWith("R") && int.TryParse(parts[3][1..], out round);
    }
    /// <summary>
    /// Rounds needed for a bracket of this size, rounded up to the next power of two: 8 gives 3, 12
    /// gives 4, and anything above 32 gives 6.
    /// </summary>
    private static int RoundCount(int size) => size <= 2 ? 1 : size <= 4 ? 2 : size <= 8 ? 3 : size <= 16 ? 4 : size <= 32 ? 5 : 6;
    private static string RoundTitle(int size, int round) {
        // Entrants left in this round: size 16 gives 16 in round 1 (1/8) and 2 in round 4; any
        // value not listed, including 2 and sizes that are not powers of two, is titled Finale.
        int roundSize = size / (int)Math.Pow(2, round - 1);
        return roundSize switch { 64 => "1/32", 32 => "1/16", 16 => "1/8", 8 => "1/4", 4 => "1/2", _ => "Finale" };
    }
    private static string FormatEventSubtitle(EventDocument eventDocument) {
        string location = eventDocument.Location.Trim();
        string dates = FormatEventDates(eventDocument.StartDate, eventDocument.EndDate);
        // Location and dates are joined with " - " only when both are present; either one alone is
        // shown by itself.
        if (string.IsNullOrWhiteSpace(location)) return dates;
        return string.IsNullOrWhiteSpace(dates) ? location : location + " - " + dates;
    }
    private static string FormatEventDates(DateTime start, DateTime end) {
        // DateTime default values mean the date is not set.
        if (start == default && end == default) return "";
        // A missing start or end date, or a one-day event, shows the single date that is set.
        if (start == default || end == default || start.Date == end.Date) return (start == default ? end : start).ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // Same month and year share one suffix, in the form dd au dd.MM.yyyy.
        if (start.Month == end.Month && start.Year == end.Year) return $"{start:dd} au {end:dd.MM.yyyy}";
        return $"{start:dd.MM.yyyy} au {end:dd.MM.yyyy}";
    }
    /// <summary>
    /// Writes a minimal PDF 1.4 by hand: object 1 is the catalog, object 2 the page tree, and each
    /// page takes three objects numbered 3 + 3i (page), +1 (content stream) and +2 (image).
    /// </summary>
    private static void WriteImagePdf(string path, IReadOnlyList<Image> pages) {
        using var output = File.Create(path);
        // Text is written as ASCII straight to the file, so output.Position is always the byte
        // offset needed for the cross-reference table.
        void Write(string text) { byte[] b = Encoding.ASCII.GetBytes(text); output.Write(b, 0, b.Length); }
        var offsets = new List<long>();
        Write("%PDF-1.4\n");
        // Each offset is recorded just before its object is written, so the list stays in
        // object-number order, which the xref table below depends on.
        offsets.Add(output.Position); Write("1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");
        offsets.Add(output.Position); Write($"2 0 obj << /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{3 + i * 3} 0 R"))}] /Count {pages.Count} >> endobj\n");
        for (int i = 0; i < pages.Count; i++) {
            int pageObj = 3 + i * 3, contentObj = pageObj + 1, imgObj = pageObj + 2;
            // The MediaBox is A4 landscape in points.
            offsets.Add(output.Position); Write($"{pageObj} 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /XObject << /Im0 {imgObj} 0 R >> >> /Contents {contentObj} 0 R >> endobj\n");
            // The cm matrix scales the unit-square image to 842 by 595 points, so the bitmap fills
            // the whole page.
            string content = "q 842 0 0 595 0 0 cm /Im0 Do Q";
            offsets.Add(output.Position); Write($"{contentObj} 0 obj << /Length {content.Length} >> stream\n{content}\nendstream endobj\n");
            using var ms = new MemoryStream();
            // JPEG bytes are stored as-is and decoded by the reader through /DCTDecode; Width and
            // Height are taken from the constants, so each page image must be PageWidth by
            // PageHeight.
            pages[i].Save(ms, ImageFormat.Jpeg);
            byte[] bytes = ms.ToArray();
            offsets.Add(output.Position); Write($"{imgObj} 0 obj << /Type /XObject /Subtype /Image /Width {PageWidth} /Height {PageHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {bytes.Length} >> stream\n");
            output.Write(bytes, 0, bytes.Length); Write("\nendstream endobj\n");
        }
        long xref = output.Position;
        // Entry 0 is the required free head of the list; then one in-use entry per recorded
        // offset, each padded to ten digits.
        Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (long off in offsets) Write($"{off:0000000000} 00000 n \n");
        Write($"trailer << /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
    }
    /// <summary>
    /// One bracket column: its round number and the heading shown above it.
    /// </summary>
    private sealed record BracketColumn(int Round, string Title);
}
