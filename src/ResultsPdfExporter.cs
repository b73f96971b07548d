/*
 * Renders a results table onto fixed-size page bitmaps and writes them into a hand-built PDF as
 * one full-page JPEG image per page. Export calls RenderPages, which first measures the header and
 * footer on a scratch surface to find how many rows fit, splits the rows into per-page chunks, and
 * then draws the header, footer and table on each bitmap. WriteImagePdf then encodes every bitmap
 * as JPEG and emits the catalog, the page tree, a page, content and image object per page, and a
 * cross-reference table of byte offsets. The measuring methods repeat the drawing arithmetic, so a
 * gap or cap changed on one side must be changed on the other, or row chunking stops matching what
 * the page can hold.
 */
using System.Drawing.Imaging;
using System.Text;

namespace Peldevik.DragRacing.Local;

internal static class ResultsPdfExporter
{
    /// <summary>
    /// The bitmap is 1240 by 1754 pixels, the same proportion as the 595 by 842 point page
    /// WriteImagePdf declares, so the image fills the page without distortion.
    /// </summary>
    private const int PageWidth = 1240;
    private const int PageHeight = 1754;
    private const int Margin = 70;
    /// <summary>
    /// CmToPx divides by this page height, so one centimetre is 1754 / 29.7, about 59.06 px.
    /// </summary>
    private const float PageHeightCm = 29.7f;
    private const int SignatureBandHeight = 40;

    /// <summary>
    /// Pages are written first and disposed afterwards, because WriteImagePdf still encodes every
    /// bitmap; a file that can't be written still releases them.
    /// </summary>
    public static void Export(string path, EventDocument eventDocument, string reportTitle, IReadOnlyList<string> columns, IReadOnlyList<Dictionary<string, string>> rows)
    {
        var pages = RenderPages(eventDocument, reportTitle, columns, rows);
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

    private static List<Image> RenderPages(EventDocument eventDocument, string reportTitle, IReadOnlyList<string> columns, IReadOnlyList<Dictionary<string, string>> rows)
    {
        var pages = new List<Image>();

        // The 1x1 bitmap exists only to supply a Graphics for MeasureString, so the layout can be
        // known before any page is created.
        using var measureSurface = new Bitmap(1, 1);
        using var measureGraphics = Graphics.FromImage(measureSurface);
        var layout = MeasureLayout(measureGraphics, eventDocument, reportTitle);
        var rowHeight = CalculateRowHeight(columns.Count, layout.TableHeight);
        // One row slot is kept for the column header. For example, a 1000 px table with 8 columns
        // gives 32 px rows, floor(31.25) = 31 slots, and so 30 data rows per page; the result is
        // never below 1.
        var rowsPerPage = Math.Max(1, (int)Math.Floor(layout.TableHeight / rowHeight) - 1);
        // With no rows there is still one empty chunk, so the PDF gets one page with the header,
        // the footer and the table's column header.
        var chunks = rows.Count == 0
            ? (IReadOnlyList<Dictionary<string, string>[]>)new[] { Array.Empty<Dictionary<string, string>>() }
            : rows.Chunk(rowsPerPage).ToList();

        var pageCount = chunks.Count;
        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            var page = new Bitmap(PageWidth, PageHeight);
            using var g = Graphics.FromImage(page);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(Color.White);

            // DrawHeader repeats MeasureLayout's arithmetic while drawing, and its TableTop places
            // the table; the chunk sizes came from MeasureLayout, so both must agree.
            var pageLayout = DrawHeader(g, eventDocument, reportTitle);
            DrawFooter(g, eventDocument, pageIndex + 1, pageCount);
            // 1100 is PageWidth minus both margins.
            DrawTable(g, columns, chunks[pageIndex], new Rectangle(Margin, pageLayout.TableTop, 1100, pageLayout.TableHeight));
            pages.Add(page);
        }

        return pages;
    }

    /// <summary>
    /// Returns the top of the table and its height, measured from there down to 12 px above the
    /// footer line, with the same gaps, fonts and height caps that DrawHeader uses.
    /// </summary>
    private static PdfLayout MeasureLayout(Graphics g, EventDocument eventDocument, string reportTitle)
    {
        var y = Margin;
        // The header image takes the template's image first and only falls back to the template
        // banner path, then the event banner path, when the template has no path of its own.
        y += MeasureTemplateImage(eventDocument.PdfTemplate.HeaderImage, eventDocument.PdfTemplate.HeaderBannerPath, eventDocument.HeaderBannerPath);
        y += 14;
        using var mainFont = new Font("Arial", 31, FontStyle.Bold);
        using var reportTitleFont = new Font("Arial", 20, FontStyle.Bold);
        using var metaFont = new Font("Arial", 15, FontStyle.Regular);

        // Each header block is capped: 92 px for the title, 62 px for the report title and 68 px
        // for the meta line.
        y += MeasureDrawnHeight(g, EventTitle(eventDocument), mainFont, 92);
        y += 8;
        y += MeasureDrawnHeight(g, reportTitle, reportTitleFont, 62);
        y += 8;
        y += MeasureDrawnHeight(g, ReportMeta(eventDocument), metaFont, 68);
        y += 22;

        var footerTop = MeasureFooterTop(g, eventDocument);
        // The table keeps at least 200 px however tall the header and footer grow.
        return new PdfLayout(y, Math.Max(200, footerTop - y - 12));
    }

    private static PdfLayout DrawHeader(Graphics g, EventDocument eventDocument, string reportTitle)
    {
        var y = Margin;
        y += DrawTemplateImage(g, eventDocument.PdfTemplate.HeaderImage, eventDocument.PdfTemplate.HeaderBannerPath, eventDocument.HeaderBannerPath, y);
        y += 14;
        using var mainFont = new Font("Arial", 31, FontStyle.Bold);
        using var reportTitleFont = new Font("Arial", 20, FontStyle.Bold);
        using var metaFont = new Font("Arial", 15, FontStyle.Regular);
        using var mainBrush = new SolidBrush(Color.Black);
        using var darkGrayBrush = new SolidBrush(Color.FromArgb(72, 72, 72));
        // Header lines are centred horizontally and anchored at the top of their box.
        using var stringFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };

        y += DrawWrappedText(g, EventTitle(eventDocument), mainFont, mainBrush, new RectangleF(Margin, y, 1100, 92), stringFormat);
        y += 8;
        y += DrawWrappedText(g, reportTitle, reportTitleFont, mainBrush, new RectangleF(Margin, y, 1100, 62), stringFormat);
        y += 8;
        y += DrawWrappedText(g, ReportMeta(eventDocument), metaFont, darkGrayBrush, new RectangleF(Margin, y, 1100, 68), stringFormat);
        y += 22;

        var footerTop = MeasureFooterTop(g, eventDocument);
        return new PdfLayout(y, Math.Max(200, footerTop - y - 12));
    }

    /// <summary>
    /// Draws a grey rule at the footer top, then the footer image and optional custom text below
    /// it, and a signature line and page counter at a fixed height near the bottom.
    /// </summary>
    private static void DrawFooter(Graphics g, EventDocument eventDocument, int page, int pageCount)
    {
        var footerTop = MeasureFooterTop(g, eventDocument);
        using var linePen = new Pen(Color.FromArgb(214, 214, 214), 1);
        g.DrawLine(linePen, Margin, footerTop, PageWidth - Margin, footerTop);

        var y = footerTop + 12;
        // The footer image has no fallback paths, so only the template's own footer image can
        // appear.
        y += DrawTemplateImage(g, eventDocument.PdfTemplate.FooterImage, "", "", y);
        // This 8 px gap is drawn, while MeasureFooterTop reserves 10 px for the same case.
        if (eventDocument.PdfTemplate.FooterImage.Enabled
            && !string.IsNullOrWhiteSpace(eventDocument.PdfTemplate.FooterImage.Path))
        {
            y += 8;
        }

        if (eventDocument.PdfTemplate.CustomTextEnabled && !string.IsNullOrWhiteSpace(eventDocument.PdfTemplate.CustomText))
        {
            using var customFont = new Font("Arial", 12, FontStyle.Regular);
            using var grayBrush = new SolidBrush(Color.FromArgb(76, 76, 76));
            using var customFormat = FormatForAlignment(eventDocument.PdfTemplate.CustomTextAlignment, StringAlignment.Near);
            // The custom text box is capped at 86 px; longer text is cut with an ellipsis.
            DrawWrappedText(g, eventDocument.PdfTemplate.CustomText, customFont, grayBrush, new RectangleF(Margin, y, 1100, 86), customFormat);
        }

        using var footerFont = new Font("Arial", 11, FontStyle.Regular);
        using var footerPageFont = new Font("Arial", 10, FontStyle.Regular);
        using var footerBrush = new SolidBrush(Color.FromArgb(84, 84, 84));
        using var centerFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using var rightFormat = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };

        // 1648 plus the 28 px band ends at 1676, above the bottom margin at 1684, and it does not
        // depend on the footer content.
        var signatureY = 1648;
        g.DrawString("Timekeeping software by www.timing-vendor.example", footerFont, footerBrush, new RectangleF(Margin, signatureY, 1100, 28), centerFormat);
        // The counter box is the right-most 96 px inside the margin, drawn over the end of the
        // centred signature box, and prints for example 2/5.
        g.DrawString($"{page}/{pageCount}", footerPageFont, footerBrush, new RectangleF(PageWidth - Margin - 96, signatureY, 96, 28), rightFormat);
    }

    /// <summary>
    /// With no columns nothing is drawn, not even the header row.
    /// </summary>
    private static void DrawTable(Graphics g, IReadOnlyList<string> columns, IReadOnlyList<Dictionary<string, string>> rows, Rectangle bounds)
    {
        if (columns.Count == 0)
        {
            return;
        }

        // This is the same row height RenderPages used to chunk the rows, since both depend only
        // on the column count.
        var rowHeight = CalculateRowHeight(columns.Count, bounds.Height);
        using var headerFont = new Font("Arial", FontSize(columns.Count), FontStyle.Bold);
        using var bodyFont = new Font("Arial", FontSize(columns.Count), FontStyle.Regular);
        using var valueFont = new Font("Arial", FontSize(columns.Count), FontStyle.Bold);
        using var linePen = new Pen(Color.FromArgb(178, 178, 178), 1);
        using var headerBrush = new SolidBrush(Color.FromArgb(223, 223, 223));
        using var altBrush = new SolidBrush(Color.FromArgb(244, 244, 244));
        using var bestBrush = new SolidBrush(Color.FromArgb(255, 244, 186));
        using var winnerBrush = new SolidBrush(Color.FromArgb(219, 241, 219));
        using var textBrush = new SolidBrush(Color.Black);
        // Cells never wrap: overlong text ends in an ellipsis and is centred vertically.
        using var stringFormat = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Center };

        var widths = ColumnWidths(columns, bounds.Width);
        var y = (float)bounds.Y;
        g.FillRectangle(headerBrush, bounds.X, y, bounds.Width, rowHeight);
        var x = (float)bounds.X;
        for (var i = 0; i < columns.Count; i++)
        {
            var cell = new RectangleF(x, y, widths[i], rowHeight);
            g.DrawRectangle(linePen, cell.X, cell.Y, cell.Width, cell.Height);
            g.DrawString(ShortHeader(columns[i]), headerFont, textBrush, Inset(cell), stringFormat);
            x += widths[i];
        }

        y += rowHeight;
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            // Stops before a row would run past the bottom, allowing 1 px for float rounding; with
            // chunks of floor(height / rowHeight) - 1 rows, the header and the whole chunk fit.
            if (y + rowHeight > bounds.Bottom + 1)
            {
                break;
            }

            // The row index restarts on each page, so every page's first data row is unshaded.
            if (rowIndex % 2 == 1)
            {
                g.FillRectangle(altBrush, bounds.X, y, bounds.Width, rowHeight);
            }

            x = bounds.X;
            for (var i = 0; i < columns.Count; i++)
            {
                var cell = new RectangleF(x, y, widths[i], rowHeight);
                // A missing key leaves the value null, which CleanCellValue turns into an empty
                // string.
                rows[rowIndex].TryGetValue(columns[i], out var value);
                value = CleanCellValue(value);

                // Highlighted cells get a yellow or green fill and bold text; other cells keep the
                // regular font.
                var highlight = ShouldHighlight(columns[i], value);
                if (highlight == CellHighlight.Best)
                {
                    g.FillRectangle(bestBrush, cell);
                }
                if (highlight == CellHighlight.Winner)
                {
                    g.FillRectangle(winnerBrush, cell);
                }

                g.DrawRectangle(linePen, cell.X, cell.Y, cell.Width, cell.Height);
                g.DrawString(value ?? "", highlight == CellHighlight.None ? bodyFont : valueFont, textBrush, Inset(cell), stringFormat);
                x += widths[i];
            }

            y += rowHeight;
        }
    }

    /// <summary>
    /// Splits totalWidth by per-column weights. For example, Name (2.20) and Speed (0.95) in 1100
    /// px sum to 3.15 and get 768.25 and 331.75 px.
    /// </summary>
    private static float[] ColumnWidths(IReadOnlyList<string> columns, int totalWidth)
    {
        // Named keys match exactly and case-sensitively, "Run " prefixes match in any case, and
        // anything else weighs 1.
        var weights = columns.Select(c => c switch
        {
            "Classement" => 0.70f,
            "RunNo" => 0.72f,
            "AttemptNo" => 0.72f,
            "Lane" => 0.72f,
            "Number" => 0.86f,
            "Name" => 2.20f,
            "Vehicle" => 1.55f,
            "Category" => 1.35f,
            "Reaction" => 1.00f,
            "Best Run" => 1.22f,
            "Speed" => 0.95f,
            "Status" => 0.95f,
            "Winner" => 0.80f,
            "DecisionNote" => 1.75f,
            "OperatorComment" => 1.75f,
            "CreatedAt" => 1.28f,
            _ when c.StartsWith("Run ", StringComparison.OrdinalIgnoreCase) => 0.88f,
            _ => 1.00f
        }).ToArray();
        var sum = weights.Sum();
        return weights.Select(w => totalWidth * w / sum).ToArray();
    }

    /// <summary>
    /// Steps down from 37 to 25 px as columns are added; the height argument does not affect the
    /// result.
    /// </summary>
    private static float CalculateRowHeight(int columnCount, int height)
    {
        if (columnCount >= 14)
        {
            return 25;
        }

        if (columnCount >= 10)
        {
            return 28;
        }

        if (columnCount >= 7)
        {
            return 32;
        }

        return 37;
    }

    /// <summary>
    /// The thresholds differ from CalculateRowHeight's. For example, 10 columns get 28 px rows but
    /// 12.5 pt text.
    /// </summary>
    private static float FontSize(int columnCount)
    {
        if (columnCount >= 14)
        {
            return 10.2f;
        }

        if (columnCount >= 11)
        {
            return 11.2f;
        }

        if (columnCount >= 8)
        {
            return 12.5f;
        }

        return 14;
    }

    private static RectangleF Inset(RectangleF rect)
    {
        // Pads 5 px left and right and 2 px top and bottom, never shrinking a side below 1 px.
        return new RectangleF(rect.X + 5, rect.Y + 2, Math.Max(1, rect.Width - 10), Math.Max(1, rect.Height - 4));
    }

    private static string ShortHeader(string header)
    {
        // Maps column keys to short French labels; "Run 3" becomes "R3", and unknown keys print
        // unchanged.
        return header switch
        {
            "CreatedAt" => "Date",
            "RunNo" => "Run",
            "AttemptNo" => "Essai",
            "SessionMode" => "Mode",
            "Lane" => "Lane",
            "Number" => "No",
            "Name" => "Concurrent",
            "Finish" => "ET",
            "1/4 mile / 400 m" => "ET 1/4",
            "Finish 1000 ft" => "ET 1000",
            "100 m" => "ET 100m",
            "200 m" => "ET 200m",
            "Vehicle" => "Vehicule",
            "Category" => "Categorie",
            "DialIn" => "Index",
            "Speed" => "Vitesse",
            "Status" => "Resultat",
            "Winner" => "Gagnant",
            "Best Run" => "Best Run",
            "DecisionNote" => "Decision",
            "FaultReason" => "Faute",
            "OperatorComment" => "Note",
            _ when header.StartsWith("Run ", StringComparison.OrdinalIgnoreCase) => "R" + header[4..],
            _ => header
        };
    }

    /// <summary>
    /// Returns the drawn height rounded up, or 0 when there is no path, the file is absent, or
    /// loading or drawing throws, so a bad image never stops the page.
    /// </summary>
    private static int DrawTemplateImage(Graphics g, PdfImageTemplate template, string legacyTemplatePath, string eventLegacyPath, int y)
    {
        var imagePath = ImagePath(template, legacyTemplatePath, eventLegacyPath);
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return 0;
        }

        try
        {
            using var image = Image.FromFile(imagePath);
            var target = ImageTargetRectangle(image, template, y);
            g.DrawImage(image, target);
            return (int)Math.Ceiling(target.Height);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Gives the same height as DrawTemplateImage without drawing, by loading the file and sizing
    /// it at y = 0.
    /// </summary>
    private static int MeasureTemplateImage(PdfImageTemplate template, string legacyTemplatePath, string eventLegacyPath)
    {
        var imagePath = ImagePath(template, legacyTemplatePath, eventLegacyPath);
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return 0;
        }
        try
        {
            using var image = Image.FromFile(imagePath);
            var target = ImageTargetRectangle(image, template, 0);
            return (int)Math.Ceiling(target.Height);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// A template with a path but disabled returns "", and the fallback paths are then ignored
    /// because they apply only when the template path is blank.
    /// </summary>
    private static string ImagePath(PdfImageTemplate template, string legacyTemplatePath, string eventLegacyPath)
    {
        var hasTemplatePath = !string.IsNullOrWhiteSpace(template.Path);
        if (template.Enabled && hasTemplatePath)
        {
            return template.Path.Trim();
        }
        if (!hasTemplatePath && !string.IsNullOrWhiteSpace(legacyTemplatePath))
        {
            return legacyTemplatePath.Trim();
        }
        if (!hasTemplatePath && !string.IsNullOrWhiteSpace(eventLegacyPath))
        {
            return eventLegacyPath.Trim();
        }
        return "";
    }

    private static RectangleF ImageTargetRectangle(Image image, PdfImageTemplate template, int y)
    {
        var maxWidth = PageWidth - (Margin * 2);
        // A height of 0 or less defaults to 3 cm; other heights are clamped to 1–10 cm.
        var heightCm = template.HeightCm <= 0 ? 3d : Math.Clamp(template.HeightCm, 1d, 10d);
        var maxHeight = CmToPx(heightCm);
        // Scales to fit both the height cap and the 1100 px width while keeping the aspect ratio,
        // so small images are enlarged. For example, at 3 cm (about 177.2 px), a 600 by 200 image
        // gets ratio 0.886 and is drawn at about 531.6 by 177.2.
        var ratio = Math.Min(maxHeight / image.Height, (float)maxWidth / image.Width);
        var w = image.Width * ratio;
        var h = image.Height * ratio;
        // "Gauche" aligns left, "Droite" aligns right, and any other value centres the image.
        var x = template.Alignment switch
        {
            "Gauche" => Margin,
            "Droite" => PageWidth - Margin - w,
            _ => Margin + ((maxWidth - w) / 2)
        };
        return new RectangleF(x, y, w, h);
    }

    /// <summary>
    /// Reserves 54 px, plus the footer image, 10 px when one is configured, and custom text capped
    /// at 92 px, above the bottom margin.
    /// </summary>
    private static int MeasureFooterTop(Graphics g, EventDocument eventDocument)
    {
        var height = 54;
        height += MeasureTemplateImage(eventDocument.PdfTemplate.FooterImage, "", "");
        if (eventDocument.PdfTemplate.FooterImage.Enabled
            && !string.IsNullOrWhiteSpace(eventDocument.PdfTemplate.FooterImage.Path))
        {
            height += 10;
        }
        if (eventDocument.PdfTemplate.CustomTextEnabled && !string.IsNullOrWhiteSpace(eventDocument.PdfTemplate.CustomText))
        {
            using var customFont = new Font("Arial", 12, FontStyle.Regular);
            height += Math.Min(92, MeasureWrappedHeight(g, eventDocument.PdfTemplate.CustomText, customFont, PageWidth - (Margin * 2)) + 8);
        }
        // The footer line never rises above 1424 px, 330 px from the bottom; with only the base
        // reserve it sits at 1754 - 70 - 54 = 1630.
        return Math.Max(PageHeight - Margin - height, PageHeight - 330);
    }

    private static string EventTitle(EventDocument eventDocument)
    {
        // A blank event name falls back to a fixed uppercase title.
        return string.IsNullOrWhiteSpace(eventDocument.Name) ? "PELDEVIK DRAG RACING" : eventDocument.Name.Trim();
    }

    private static string ReportMeta(EventDocument eventDocument)
    {
        // Location, dates and track mode are joined with " - ", and blank parts are skipped; if
        // all are blank the meta line takes no height.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(eventDocument.Location))
        {
            parts.Add(eventDocument.Location.Trim());
        }

        var dates = FormatEventDates(eventDocument.StartDate, eventDocument.EndDate);
        if (!string.IsNullOrWhiteSpace(dates))
        {
            parts.Add(dates);
        }

        if (!string.IsNullOrWhiteSpace(eventDocument.TrackMode))
        {
            parts.Add(eventDocument.TrackMode.Trim());
        }

        return string.Join(" - ", parts);
    }

    /// <summary>
    /// A default value means the date is not set. A missing start or end date, or a start and end on
    /// the same day, prints the one date. The same month and year prints only the start day before
    /// "au" and the full end date. Slashes stay slashes whatever the machine's culture.
    /// </summary>
    private static string FormatEventDates(DateTime start, DateTime end)
    {
        if (start == default && end == default)
        {
            return "";
        }

        if (start == default || end == default || start.Date == end.Date)
        {
            return (start == default ? end : start).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        if (start.Month == end.Month && start.Year == end.Year)
        {
            return FormattableString.Invariant($"{start:dd} au {end:dd/MM/yyyy}");
        }

        return FormattableString.Invariant($"{start:dd/MM/yyyy} au {end:dd/MM/yyyy}");
    }

    /// <summary>
    /// Draws into a box of min(cap, measured + 4) px and returns that height rounded up; blank text
    /// draws nothing and returns 0.
    /// </summary>
    private static int DrawWrappedText(Graphics g, string text, Font font, Brush brush, RectangleF rect, StringFormat format)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var height = MeasureWrappedHeight(g, text, font, (int)rect.Width);
        var drawRect = new RectangleF(rect.X, rect.Y, rect.Width, Math.Min(rect.Height, height + 4));
        g.DrawString(text, font, brush, drawRect, format);
        return (int)Math.Ceiling(drawRect.Height);
    }

    /// <summary>
    /// The height DrawWrappedText takes for the same text in a 1100 px wide box of that height.
    /// </summary>
    private static int MeasureDrawnHeight(Graphics g, string text, Font font, int maxHeight)
    {
        // 1100 matches the width DrawHeader passes, so measured and drawn heights agree.
        var height = MeasureWrappedHeight(g, text, font, 1100);
        return height == 0 ? 0 : Math.Min(maxHeight, height + 4);
    }

    private static int MeasureWrappedHeight(Graphics g, string text, Font font, int width)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        // Passing a width makes MeasureString wrap at that width, so the height covers every
        // wrapped line.
        var size = g.MeasureString(text, font, width);
        return (int)Math.Ceiling(size.Height);
    }

    /// <summary>
    /// Uses the same "Gauche" and "Droite" keywords as image alignment, and centres for anything
    /// else.
    /// </summary>
    private static StringFormat FormatForAlignment(string alignment, StringAlignment lineAlignment)
    {
        return new StringFormat
        {
            Alignment = alignment switch
            {
                "Gauche" => StringAlignment.Near,
                "Droite" => StringAlignment.Far,
                _ => StringAlignment.Center
            },
            LineAlignment = lineAlignment,
            Trimming = StringTrimming.EllipsisCharacter
        };
    }

    private static float CmToPx(double cm)
    {
        return (float)((cm / PageHeightCm) * PageHeight);
    }

    private static string CleanCellValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var trimmed = value.Trim();
        // Zero-like numbers and "False" print as empty cells. The match is exact, so "false" or
        // "0.0000" still prints.
        return trimmed is "0" or "0.0" or "0.00" or "0.000" or "False"
            ? ""
            : trimmed;
    }

    private static CellHighlight ShouldHighlight(string column, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return CellHighlight.None;
        }

        // "Best Run" is checked first, so a WIN value in that column still gets the Best colour.
        if (column == "Best Run")
        {
            return CellHighlight.Best;
        }

        // Any non-empty Winner cell is highlighted, and in any column WIN or Oui, in any case, is
        // highlighted too.
        if (column == "Winner"
            || string.Equals(value, "WIN", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Oui", StringComparison.OrdinalIgnoreCase))
        {
            return CellHighlight.Winner;
        }

        return CellHighlight.None;
    }

    private static void WriteImagePdf(string path, IReadOnlyList<Image> pages)
    {
        using var output = File.Create(path);
        // All PDF syntax here is ASCII, so a string's length equals its byte count.
        void Write(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }

        // Offsets are added in object-number order, so entry k holds object k + 1, which is the
        // order the xref table needs.
        var offsets = new List<long>();
        Write("%PDF-1.4\n");
        offsets.Add(output.Position);
        Write("1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");

        offsets.Add(output.Position);
        Write($"2 0 obj << /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{3 + (i * 3)} 0 R"))}] /Count {pages.Count} >> endobj\n");

        for (var i = 0; i < pages.Count; i++)
        {
            // Page i uses objects 3 + 3i, 4 + 3i and 5 + 3i. For example, two pages use objects 3
            // to 8, and the xref size is 9.
            var page = 3 + (i * 3);
            var content = page + 1;
            var image = page + 2;

            offsets.Add(output.Position);
            // The MediaBox is A4 in points, and the image is exposed to the page as /Im0.
            Write($"{page} 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /XObject << /Im0 {image} 0 R >> >> /Contents {content} 0 R >> endobj\n");

            // The matrix scales the image's unit square to 595 by 842 points, filling the page.
            var contentText = "q 595 0 0 842 0 0 cm /Im0 Do Q";
            offsets.Add(output.Position);
            Write($"{content} 0 obj << /Length {contentText.Length} >> stream\n{contentText}\nendstream endobj\n");

            using var jpegStream = new MemoryStream();
            // JPEG bytes can be embedded unchanged under /DCTDecode; the declared width and height
            // come from the constants every page bitmap is created with.
            pages[i].Save(jpegStream, ImageFormat.Jpeg);
            var jpegBytes = jpegStream.ToArray();
            offsets.Add(output.Position);
            Write($"{image} 0 obj << /Type /XObject /Subtype /Image /Width {PageWidth} /Height {PageHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpegBytes.Length} >> stream\n");
            output.Write(jpegBytes, 0, jpegBytes.Length);
            Write("\nendstream endobj\n");
        }

        var xrefPosition = output.Position;
        // The count includes the mandatory free entry for object 0.
        Write($"xref\n0 {offsets.Count + 1}\n");
        Write("0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            // Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, "n", and a
            // space and newline.
            Write($"{offset:0000000000} 00000 n \n");
        }

        // startxref gives the byte position where the xref keyword starts.
        Write($"trailer << /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xrefPosition}\n%%EOF");
    }

    /// <summary>
    /// TableTop is the y of the table's header row, and TableHeight is the pixel height available
    /// to it.
    /// </summary>
    private readonly record struct PdfLayout(int TableTop, int TableHeight);

    private enum CellHighlight
    {
        None,
        Best,
        Winner
    }
}
