/*
 * Draws a 256-pixel-square black scoreboard with two lanes of drag-racing results side by side and
 * a logo strip below. UpdateResults replaces the whole snapshot and repaints. OnPaint stacks each
 * lane as a fixed column of title, competitor number, reaction, 60 ft, eighth-mile, elapsed time
 * and speed rows. A timer keeps repainting while a lane is mid-run, so the running time counts up
 * live against the local clock shifted by the stored offset. Absent values are shown as "--".
 */
namespace Peldevik.DragRacing.Local;

internal sealed class ResultsPanel : Panel
{
    /// <summary>
    /// Fires about 30 times a second, but the tick handler only repaints while a run is in
    /// progress.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 33 };
    
    private LaneState _lane1 = new();
    private LaneState _lane2 = new();
    private double? _speed1, _speed2;
    private string _unit = "km/h";
    private string _finishLabel = "FIN";
    /// <summary>
    /// Passed to TimingMath.ApplyClockOffset so the live running time uses the same time base as
    /// the lane's beam timestamps.
    /// </summary>
    private TimeSpan? _clockOffset;
    private Image? _logo;
    /// <summary>
    /// The default logo is the panel's own; an image handed to SetLogo stays its caller's.
    /// </summary>
    private Image? _defaultLogo;

    public ResultsPanel()
    {
        Size = new Size(256, 256);
        BackColor = Color.Black;
        BorderStyle = BorderStyle.None;
        Padding = Padding.Empty;
        Margin = Padding.Empty;
        DoubleBuffered = true;
        
        _refresh.Tick += (_, _) =>
        {
            // A lane counts as running once its reaction beam has a time but no finish has been
            // recorded. Idle or finished lanes produce no repaint traffic.
            if ((_lane1.ReactionBeamTime.HasValue && !_lane1.Finish.HasValue)
                || (_lane2.ReactionBeamTime.HasValue && !_lane2.Finish.HasValue))
            {
                Invalidate();
            }
        };
        _refresh.Start();
        
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "DefaultLogo.png");
        if (File.Exists(logoPath))
        {
            // Both fields hold the same bitmap, so SetLogo can still dispose it after _logo has
            // been replaced.
            _logo = _defaultLogo = new Bitmap(logoPath);
        }
    }
    
    public void SetLogo(Image? image)
    {
        // After the first call _defaultLogo stays null, so the default bitmap is disposed at most
        // once. Passing null leaves no logo, and DrawLogo then skips drawing.
        _defaultLogo?.Dispose();
        _defaultLogo = null;
        _logo = image;
        Invalidate();
    }
    
    public void UpdateResults(
        LaneState lane1,
        LaneState lane2,
        double? speed1,
        double? speed2,
        string unit,
        string finishLabel,
        TimeSpan? clockOffset)
    {
        // Every field is overwritten on each call, so callers must pass the full current state
        // rather than only the values that changed.
        _lane1 = lane1;
        _lane2 = lane2;
        _speed1 = speed1;
        _speed2 = speed2;
        _unit = unit;
        _finishLabel = finishLabel;
        _clockOffset = clockOffset;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.Clear(Color.Black);
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;

        // Lane 1 spans x 2 to 127 and lane 2 spans x 132 to 254. Both end at y 224, which leaves
        // the band from y 232 free for the logo.
        DrawLane(e.Graphics, new RectangleF(2, 4, 125, 220), "LANE 1", _lane1, _speed1);
        DrawLane(e.Graphics, new RectangleF(132, 4, 122, 220), "LANE 2", _lane2, _speed2);
        DrawLogo(e.Graphics);
    }

    private void DrawLane(
        Graphics graphics,
        RectangleF area,
        string title,
        LaneState lane,
        double? speed)
    {
        using var titleFont = new Font("Consolas", 11.2f, FontStyle.Bold);
        using var titleBrush = new SolidBrush(Color.FromArgb(255, 230, 35));
        using var valueBrush = new SolidBrush(Color.White);
        using var format = new StringFormat
        {
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };
        
        // The y cursor steps down by each row's height plus a gap. Starting at 4, the rows begin
        // at 4, 26, 58, 84, 110, 136 and 178. The 42-high speed row then ends at 220, inside the
        // area's 224 bottom.
        float y = area.Y;
        
        // Lane title
        graphics.DrawString(title, titleFont, titleBrush, 
            new RectangleF(area.X, y, area.Width, 20), format);
        y += 22;
        
        // Competitor number
        var number = lane.Competitor?.Number ?? "--";
        DrawCenteredAutoText(graphics, number, area.X, y, area.Width, 30, 23, 12, titleBrush);
        y += 32;
        
        // Reaction Time
        DrawMetricPair(graphics, "RT", "", Format(lane.Reaction, "0.000"), area.X, y, area.Width, 21, valueBrush);
        y += 26;
        
        // 60ft
        DrawMetricPair(graphics, "60", "ft", Format(lane.Et60, "0.000"), area.X, y, area.Width, 21, valueBrush);
        y += 26;
        
        // 1/8 mile
        DrawMetricPair(graphics, "1/8", "m", Format(lane.EtEighth, "0.000"), area.X, y, area.Width, 21, valueBrush);
        y += 26;
        
        // Elapsed Time or Running Time
        DrawCenteredAutoText(graphics, RunningOrNet(lane), area.X, y, area.Width, 41, 28, 14, titleBrush);
        y += 42;
        
        // Speed
        if (speed.HasValue)
        {
            var speedText = $"{speed.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} {_unit}";
            DrawCenteredAutoText(graphics, speedText, area.X, y, area.Width, 42, 18, 10, valueBrush);
        }
    }
    
    private string RunningOrNet(LaneState lane)
    {
        // A recorded finish always wins over the live clock. Before the reaction beam is broken,
        // the row shows "--".
        if (lane.Finish.HasValue)
        {
            return lane.Finish.Value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }
        
        if (!lane.ReactionBeamTime.HasValue)
        {
            return "--";
        }
        
        // Live running time
        var now = TimingMath.ApplyClockOffset(DateTime.Now.TimeOfDay, _clockOffset);
        var elapsed = (now - lane.ReactionBeamTime.Value).TotalSeconds;
        // A negative result means the run crossed midnight. For example, a beam at 23:59:58 and a
        // clock reading of 00:00:01 give -86397 s, and adding 86400 s yields 3 s.
        if (elapsed < 0)
        {
            elapsed += TimeSpan.FromDays(1).TotalSeconds;
        }
        
        // At 100 s or more one decimal is dropped to keep the text narrow. For example, 123.4567
        // is shown as "123.46".
        var format = elapsed >= 100 ? "0.00" : "0.000";
        return elapsed.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }
    
    private static void DrawCenteredAutoText(
        Graphics graphics,
        string text,
        float x,
        float y,
        float width,
        float height,
        float maxSize,
        float minSize,
        Brush brush)
    {
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap
        };
        
        Font? font = null;
        // Tries whole-point sizes downward from maxSize, and the first size whose text fits the
        // width minus 4 px wins. If nothing fits, the loop ends holding the minSize font, and
        // NoWrap clips the overflow.
        for (var size = maxSize; size >= minSize; size -= 1)
        {
            // Disposes each rejected trial font, so only the chosen font survives to the using
            // block below.
            font?.Dispose();
            font = new Font("Arial Narrow", size, FontStyle.Bold);
            if (graphics.MeasureString(text, font).Width <= width - 4)
            {
                break;
            }
        }
        
        using (font)
        {
            graphics.DrawString(text, font!, brush, new RectangleF(x, y, width, height), format);
        }
    }
    
    private static void DrawMetricPair(
        Graphics graphics,
        string label,
        string unit,
        string value,
        float x,
        float y,
        float width,
        float height,
        Brush brush)
    {
        using var labelFont = new Font("Arial Narrow", 11.5f, FontStyle.Bold);
        using var unitFont = new Font("Arial Narrow", 7.5f, FontStyle.Bold);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap
        };
        using var valueFormat = new StringFormat
        {
            Alignment = StringAlignment.Far,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap
        };
        
        // Draw label
        graphics.DrawString(label, labelFont, brush, 
            new RectangleF(x + 3, y, 30, height), format);
        
        // Draw unit after label
        if (!string.IsNullOrEmpty(unit))
        {
            // GenericTypographic measures without the usual padding, so the small unit lands right
            // after the label glyphs and 3 px lower.
            var labelSize = graphics.MeasureString(label, labelFont, PointF.Empty, StringFormat.GenericTypographic);
            graphics.DrawString(unit, unitFont, brush,
                new RectangleF(x + 4 + labelSize.Width, y + 3, 15, height - 3), format);
        }
        
        // Draw value
        graphics.DrawString(value, labelFont, brush,
            new RectangleF(x + 45, y, width - 48, height), valueFormat);
    }
    
    private void DrawLogo(Graphics graphics)
    {
        if (_logo is null)
            return;
            
        var logoRect = new RectangleF(72, 232, 112, 16);
        // A single scale factor keeps the aspect ratio. For example, a 224×64 image gives min(0.5,
        // 0.25) = 0.25, so it is drawn at 56×16 and centred at x = 100.
        var scale = Math.Min(logoRect.Width / _logo.Width, logoRect.Height / _logo.Height);
        var width = _logo.Width * scale;
        var height = _logo.Height * scale;
        var x = logoRect.X + (logoRect.Width - width) / 2;
        var y = logoRect.Y + (logoRect.Height - height) / 2;
        graphics.DrawImage(_logo, x, y, width, height);
    }
    
    private static string Format(double? value, string pattern)
    {
        // Null becomes "--". The invariant culture keeps "." as the decimal separator whatever the
        // machine's locale is.
        return value?.ToString(pattern, System.Globalization.CultureInfo.InvariantCulture) ?? "--";
    }
}
