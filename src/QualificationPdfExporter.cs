/*
 * Turns a qualification run list into a multi-page PDF of pairings. Export first has RenderPages
 * draw each page as a 1240×1754 bitmap, which matches A4 at 150 dpi. Each page holds optional
 * header and footer banner images, the event title block and up to eight run rows. WriteImagePdf
 * then JPEG-encodes each bitmap and places it as a full-page image in a hand-built PDF 1.4 file.
 * FormatEventSubtitle and FormatEventDates build the location and date line under the title, and
 * Export disposes the bitmaps once writing has finished or failed.
 */
using System.Drawing.Imaging;

namespace Peldevik.DragRacing.Local;

/// <summary>
/// Génère le PDF des duels de qualification.
/// Le document est rendu en A4 portrait avec bandeaux d'en-tête et de pied de page et tableau Run/Lane 1/VS/Lane 2.
/// </summary>
internal static class QualificationPdfExporter
{
    /// <summary>
    /// Page bitmap size in pixels; WriteImagePdf reuses these constants as the declared image width
    /// and height, so they must match the bitmaps drawn here.
    /// </summary>
    private const int PageWidth = 1240;
    private const int PageHeight = 1754;

    public static void Export(string path, EventDocument eventDocument, IReadOnlyList<RunPair> runs)
    {
        // The bitmaps must stay alive until WriteImagePdf has encoded them, and they are disposed
        // only afterwards, also when the file can't be written.
        var pages = RenderPages(eventDocument, runs);
        try
        {
            WriteImagePdf(path, pages);
        }
        finally
        {
            foreach (var page in pages)
            {
                page.Dispose();
            }
        }
    }

    private static List<Image> RenderPages(EventDocument eventDocument, IReadOnlyList<RunPair> runs)
    {
        var images = new List<Image>();
        var rowsPerPage = 8;
        // An empty run list still yields one page holding banners and header; otherwise Chunk
        // splits the runs into groups of eight, so 17 runs give pages of 8, 8 and 1.
        var chunks = runs.Count == 0 ? new List<RunPair[]> { Array.Empty<RunPair>() } : runs.Chunk(rowsPerPage).ToList();

        foreach (var chunk in chunks)
        {
            var image = new Bitmap(PageWidth, PageHeight);
            // Only the Graphics is disposed per page; the bitmap itself is returned to Export,
            // which disposes it after writing.
            using var g = Graphics.FromImage(image);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.White);

            DrawBanner(g, eventDocument.HeaderBannerPath, new Rectangle(0, 0, PageWidth, 176));
            // The footer band starts at 1578 = 1754 - 176, so it sits flush with the bottom of the
            // page.
            DrawBanner(g, eventDocument.FooterBannerPath, new Rectangle(0, 1578, PageWidth, 176));
            DrawHeader(g, eventDocument);
            DrawRuns(g, chunk);

            images.Add(image);
        }

        return images;
    }

    private static void DrawHeader(Graphics g, EventDocument eventDocument)
    {
        using var bigTitle = new Font("Arial", 32, FontStyle.Bold);
        using var subtitle = new Font("Arial", 17, FontStyle.Regular);

        using var centerFormat = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        // A blank or missing name falls back to a fixed title; otherwise surrounding spaces are
        // trimmed.
        var eventName = string.IsNullOrWhiteSpace(eventDocument.Name) ? "Liste des qualifications" : eventDocument.Name.Trim();
        g.DrawString(eventName, bigTitle, Brushes.Black, new RectangleF(60, 202, PageWidth - 120, 48), centerFormat);
        g.DrawString("Liste des qualifications - duels de depart", subtitle, Brushes.DimGray, new RectangleF(60, 254, PageWidth - 120, 34), centerFormat);

        var eventSubtitle = FormatEventSubtitle(eventDocument);
        if (!string.IsNullOrWhiteSpace(eventSubtitle))
        {
            g.DrawString(eventSubtitle, subtitle, Brushes.DimGray, new RectangleF(60, 292, PageWidth - 120, 30), centerFormat);
        }
    }

    private static void DrawRuns(Graphics g, IReadOnlyList<RunPair> runs)
    {
        using var laneFont = new Font("Arial", 20, FontStyle.Bold);
        using var nameFont = new Font("Arial", 18, FontStyle.Bold);
        using var smallFont = new Font("Arial", 12, FontStyle.Regular);
        using var boldSmallFont = new Font("Arial", 11, FontStyle.Bold);
        using var borderPen = new Pen(Color.FromArgb(34, 34, 34), 2);
        using var rowBrush = new SolidBrush(Color.FromArgb(247, 247, 247));
        using var runBrush = new SolidBrush(Color.FromArgb(255, 221, 74));
        using var laneBrush = new SolidBrush(Color.FromArgb(18, 18, 18));
        using var borderBrush = new SolidBrush(Color.FromArgb(85, 85, 85));
        using var centerFormat = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        // Rows start below the header text and step 144 px (a 128 px row plus a 16 px gap); with
        // eight rows the last starts at 350 + 7 × 144 = 1358 and ends at 1486, above the footer
        // band at 1578.
        var y = 350;
        foreach (var pair in runs)
        {
            var rect = new Rectangle(80, y, PageWidth - 160, 128);
            g.FillRectangle(rowBrush, rect);
            g.DrawRectangle(borderPen, rect);

            g.FillRectangle(runBrush, rect.X, rect.Y, 132, rect.Height);
            g.DrawString($"Run: {pair.RunNo}", laneFont, Brushes.Black, new RectangleF(rect.X + 8, rect.Y, 116, rect.Height), centerFormat);

            var competitorA = new Rectangle(rect.X + 160, rect.Y + 18, 360, 92);
            // The Lane 2 box follows the VS box (614 to 700) with the same 14 px gap as the Lane 1
            // box before it, so it spans 714 to 1074.
            var competitorB = new Rectangle(rect.X + 634, rect.Y + 18, 360, 92);
            var vs = new Rectangle(rect.X + 534, rect.Y + 36, 86, 54);

            g.FillRectangle(laneBrush, competitorA);
            g.FillRectangle(laneBrush, competitorB);
            g.DrawString("VS", laneFont, Brushes.Black, vs, centerFormat);

            // nameFont, smallFont and boldSmallFont arrive in DrawCompetitor's laneFont,
            // detailFont and smallFont parameters respectively.
            DrawCompetitor(g, pair.Lane1, competitorA, "LANE 1", nameFont, smallFont, boldSmallFont, Brushes.White, borderBrush);
            DrawCompetitor(g, pair.Lane2, competitorB, "LANE 2", nameFont, smallFont, boldSmallFont, Brushes.White, borderBrush);

            y += 144;
        }
    }

    private static void DrawCompetitor(Graphics g, Competitor? competitor, Rectangle rect, string lane, Font laneFont, Font detailFont, Font smallFont, Brush textBrush, Brush muted)
    {
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        g.DrawString(lane, smallFont, Brushes.Gold, new RectangleF(rect.X + 8, rect.Y + 6, rect.Width - 16, 18), format);

        // A null competitor is shown as a bye: only the lane label and "BYE" are drawn, with no
        // number, name, category or vehicle line.
        if (competitor == null)
        {
            g.DrawString("BYE", laneFont, textBrush, new RectangleF(rect.X + 8, rect.Y + 30, rect.Width - 16, 28), format);
            return;
        }

        g.DrawString($"#{competitor.Number} - {competitor.Name}", laneFont, textBrush, new RectangleF(rect.X + 8, rect.Y + 28, rect.Width - 16, 30), format);
        g.DrawString($"{competitor.Category}   {competitor.Vehicle}", detailFont, Brushes.LightGray, new RectangleF(rect.X + 8, rect.Y + 62, rect.Width - 16, 22), format);
    }

    private static void DrawBanner(Graphics g, string? path, Rectangle box)
    {
        // A blank path or a file that does not exist leaves the band white.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            using var image = Image.FromFile(path);
            // The image is scaled to fit inside the box with its aspect ratio kept, then centred;
            // a 1000×100 image gives ratio = min(1.24, 1.76) = 1.24, so it is drawn at 1240×124
            // with a y offset of (176 - 124) / 2 = 26.
            var ratio = Math.Min((float)box.Width / image.Width, (float)box.Height / image.Height);
            var width = image.Width * ratio;
            var height = image.Height * ratio;
            var x = box.X + (box.Width - width) / 2;
            var y = box.Y + (box.Height - height) / 2;
            g.DrawImage(image, x, y, width, height);
        }
        catch
        {
            // Un bandeau illisible ne doit pas empêcher la génération du PDF.
        }
    }

    private static void WriteImagePdf(string path, IReadOnlyList<Image> pages)
    {
        // File.Create overwrites any existing file. Each object offset below is read from
        // output.Position just before that object is written, because the xref table must give
        // every object's exact byte offset.
        using var output = File.Create(path);
        void Write(string text)
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }

        // Offsets are collected in object-number order (1, 2, then three per page), which is the
        // order the xref section lists them in.
        var objectOffsets = new List<long>();

        Write("%PDF-1.4\n");
        objectOffsets.Add(output.Position);
        Write("1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");

        objectOffsets.Add(output.Position);
        // Page i uses object numbers 3 + 3i for the page, 4 + 3i for its content and 5 + 3i for
        // its image, so two pages list the kids "3 0 R 6 0 R".
        Write($"2 0 obj << /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{3 + i * 3} 0 R"))}] /Count {pages.Count} >> endobj\n");

        for (var i = 0; i < pages.Count; i++)
        {
            var pageObj = 3 + i * 3;
            var contentObj = pageObj + 1;
            var imageObj = pageObj + 2;

            objectOffsets.Add(output.Position);
            // A MediaBox of 595×842 points is A4; /Im0 is the name the content stream uses for
            // this page's image object.
            Write($"{pageObj} 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /XObject << /Im0 {imageObj} 0 R >> >> /Contents {contentObj} 0 R >> endobj\n");

            // The cm operator scales the image's unit square to 595×842 points, so the bitmap
            // fills the whole page.
            var content = "q 595 0 0 842 0 0 cm /Im0 Do Q";
            objectOffsets.Add(output.Position);
            // content.Length counts characters, which equals the byte count here because the text
            // is ASCII.
            Write($"{contentObj} 0 obj << /Length {content.Length} >> stream\n{content}\nendstream endobj\n");

            using var jpg = new MemoryStream();
            pages[i].Save(jpg, ImageFormat.Jpeg);
            var imageBytes = jpg.ToArray();

            objectOffsets.Add(output.Position);
            // The DCTDecode filter lets the JPEG bytes be embedded unchanged as the stream body,
            // with /Length set to their byte count.
            Write($"{imageObj} 0 obj << /Type /XObject /Subtype /Image /Width {PageWidth} /Height {PageHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {imageBytes.Length} >> stream\n");
            output.Write(imageBytes, 0, imageBytes.Length);
            Write("\nendstream endobj\n");
        }

        var xref = output.Position;
        // The subsection starts at object 0, the required free entry, hence count + 1 entries;
        // each entry line is exactly 20 bytes including its newline.
        Write($"xref\n0 {objectOffsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in objectOffsets)
        {
            Write($"{offset:0000000000} 00000 n \n");
        }

        // startxref gives the byte position of the "xref" keyword recorded above, so a reader can
        // locate the table from the end of the file.
        Write($"trailer << /Size {objectOffsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
    }

    private static string FormatEventSubtitle(EventDocument eventDocument)
    {
        // Location is trimmed; with no location only the dates are returned, with no dates only
        // the location, and with both they are joined by " - ".
        var location = eventDocument.Location.Trim();
        var dates = FormatEventDates(eventDocument.StartDate, eventDocument.EndDate);
        if (string.IsNullOrWhiteSpace(location))
        {
            return dates;
        }

        return string.IsNullOrWhiteSpace(dates) ? location : $"{location} - {dates}";
    }

    private static string FormatEventDates(DateTime start, DateTime end)
    {
        // default(DateTime) marks an unset date; two unset dates give an empty date part, and with
        // a blank location DrawHeader then draws no subtitle line.
        if (start == default && end == default)
        {
            return "";
        }

        // A missing start or end, or a same-day event, prints the single date that is set.
        if (start == default || end == default || start.Date == end.Date)
        {
            return (start == default ? end : start).ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Within one month and year the start is shortened to its day, so days 03 and 05 give "03
        // au 05.MM.yyyy"; otherwise both dates are printed in full.
        if (start.Month == end.Month && start.Year == end.Year)
        {
            return $"{start:dd} au {end:dd.MM.yyyy}";
        }

        return $"{start:dd.MM.yyyy} au {end:dd.MM.yyyy}";
    }
}
