/*
 * Draws one lane's start-light column on a 64 by 256 panel: four lamps for the countdown and
 * green, a red lamp at the bottom, and full-panel screens for ready, jump start and winner. Each
 * public method sets a string state and repaints, and OnPaint chooses what to draw from that
 * state. A WinForms timer toggles _blinkOn for blinking states until a deadline. When the deadline
 * passes, the timer stops with the lamp left lit, and only the winner state then reverts to the
 * state saved in _stateAfterBlink.
 */
using System.Drawing.Drawing2D;

namespace Peldevik.DragRacing.Local;

internal sealed class LaneLights : Panel
{
    private readonly Image? _winnerImage;
    private readonly System.Windows.Forms.Timer _blink = new() { Interval = 500 };
    private string _state = "idle";
    private string _stateAfterBlink = "idle";
    private bool _blinkOn = true;
    /// <summary>
    /// A UTC deadline checked on each tick. DateTime.MaxValue means the blink never ends on its
    /// own.
    /// </summary>
    private DateTime _blinkUntil;
    private int _readyRunNo;
    private string _readyPilotNo = "";
    private bool _readyFreePractice;

    public LaneLights()
    {
        Size = new Size(64, 256);
        BackColor = Color.Black;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Winner.png");
        // Copying into a new Bitmap lets the loaded image be disposed at once, which releases the
        // lock GDI+ keeps on a file opened with Image.FromFile. If the file is absent, DrawWinner
        // falls back to lettering.
        if (File.Exists(path)) { using var image = Image.FromFile(path); _winnerImage = new Bitmap(image); }
        _blink.Tick += (_, _) =>
        {
            // Past the deadline, red and jump stay in their state and show steadily because
            // _blinkOn is forced true. Winner instead returns to the saved state. The interval
            // goes back to 500 ms for the next blink.
            if (DateTime.UtcNow >= _blinkUntil)
            {
                _blink.Stop();
                _blinkOn = true;
                if (_state == "winner") _state = _stateAfterBlink;
                _blink.Interval = 500;
                Invalidate();
                return;
            }
            _blinkOn = !_blinkOn;
            Invalidate();
        };
    }

    public void Reset() => SetState("idle");
    public void ShowAmber1() => SetState("amber1");
    public void ShowAmber2() => SetState("amber2");
    public void ShowAmber3() => SetState("amber3");
    public void ShowGreen() => SetState("green");

    public void ShowWinnerBlinking()
    {
        // Saving only when not already in winner keeps a repeated call from recording winner as
        // the state to return to, which would leave the panel stuck on it. The blink runs for 8 s
        // at 200 ms, about 40 toggles.
        if (_state != "winner") _stateAfterBlink = _state;
        _state = "winner";
        _blinkOn = true;
        _blinkUntil = DateTime.UtcNow.AddSeconds(8);
        _blink.Interval = 200;
        _blink.Start();
        Invalidate();
    }

    public void ShowReady(int runNo, string pilotNo, bool freePractice)
    {
        _readyRunNo = runNo;
        _readyPilotNo = pilotNo;
        _readyFreePractice = freePractice;
        // In free practice the ready screen blinks with no deadline, so it stops only on a later
        // call that goes through SetState.
        if (freePractice)
        {
            _state = "ready";
            _stateAfterBlink = "ready";
            _blinkOn = true;
            _blinkUntil = DateTime.MaxValue;
            _blink.Interval = 500;
            _blink.Start();
            Invalidate();
            return;
        }

        SetState("ready");
    }

    public void ShowRedBlinking()
    {
        _state = "red";
        _stateAfterBlink = "red";
        _blinkOn = true;
        _blinkUntil = DateTime.UtcNow.AddSeconds(6);
        _blink.Interval = 500;
        _blink.Start();
        Invalidate();
    }

    public void ShowJumpStart()
    {
        _state = "jump";
        _stateAfterBlink = "jump";
        _blinkOn = true;
        _blinkUntil = DateTime.UtcNow.AddSeconds(10);
        _blink.Interval = 500;
        _blink.Start();
        Invalidate();
    }

    /// <summary>
    /// Stopping the timer here ends any blink in progress, including an endless free-practice one.
    /// </summary>
    private void SetState(string state)
    {
        _state = state;
        _stateAfterBlink = state;
        _blink.Stop();
        _blink.Interval = 500;
        _blinkOn = true;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (_state == "winner")
        {
            e.Graphics.Clear(Color.Black);
            if (_blinkOn) DrawWinner(e.Graphics);
            return;
        }
        // During the off phase of a jump start this falls through to the lamp drawing, where no
        // lamp matches "jump", so the column shows all lamps dark.
        if (_state == "jump" && _blinkOn)
        {
            using var jumpBrush = new SolidBrush(Color.FromArgb(255, 32, 32));
            e.Graphics.FillRectangle(jumpBrush, ClientRectangle);
            return;
        }
        if (_state == "ready")
        {
            DrawReady(e.Graphics);
            return;
        }

        // The lamp slots start at y 4, 54, 104 and 154. Amber states are cumulative, with amber3
        // lighting the top three, while green lights only the fourth lamp and leaves the ambers
        // dark.
        for (var i = 0; i < 4; i++)
        {
            var colors = new[] { Color.FromArgb(255, 205, 0), Color.FromArgb(255, 205, 0), Color.FromArgb(255, 205, 0), Color.FromArgb(0, 255, 85) };
            var color = Color.FromArgb(34, 31, 28);
            var lit = false;
            if (_state == "amber1" && i == 0) { color = colors[0]; lit = true; }
            if (_state == "amber2" && i <= 1) { color = colors[1]; lit = true; }
            if (_state == "amber3" && i <= 2) { color = colors[2]; lit = true; }
            if (_state == "green" && i == 3) { color = colors[3]; lit = true; }
            // A bright lamp is 54 px drawn at (5, 1 + i*50), three pixels up and left of the 48 px
            // dark lamp, so both share the centre (32, 28 + i*50). Its 64 px glow starts at x 0
            // and spans the whole panel width.
            if (lit) DrawBrightLamp(e.Graphics, color, 5, 1 + i * 50);
            else
            {
                using var brush = new SolidBrush(color);
                e.Graphics.FillEllipse(brush, 8, 4 + i * 50, 48, 48);
            }
        }
        // The red lamp sits in the fifth slot at y 204. It is lit only in the red state during an
        // on phase, which includes the steady phase after its 6 s blink.
        var red = _state == "red" && _blinkOn ? Color.FromArgb(255, 0, 0) : Color.FromArgb(34, 31, 28);
        if (_state == "red" && _blinkOn) DrawBrightLamp(e.Graphics, red, 5, 201);
        else
        {
            using var redBrush = new SolidBrush(red);
            e.Graphics.FillEllipse(redBrush, 8, 204, 48, 48);
        }
    }

    private void DrawWinner(Graphics graphics)
    {
        if (_winnerImage is not null)
        {
            graphics.DrawImage(_winnerImage, ClientRectangle);
            return;
        }

        using var font = new Font("Arial Narrow", 31, FontStyle.Bold);
        using var brush = new SolidBrush(Color.FromArgb(255, 238, 0));
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var text = "WINNER";
        // The fallback writes WINNER one letter per 42 px row, so its 6 rows use 252 of the 256 px
        // height.
        for (var i = 0; i < text.Length; i++)
            graphics.DrawString(text[i].ToString(), font, brush, new RectangleF(0, i * 42, Width, 42), format);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _blink.Dispose();
            _winnerImage?.Dispose();
        }
        base.Dispose(disposing);
    }

    private static void DrawBrightLamp(Graphics graphics, Color color, int x, int y)
    {
        using var glow = new SolidBrush(Color.FromArgb(170, color));
        using var border = new SolidBrush(Color.FromArgb(110, Color.White));
        using var center = new SolidBrush(color);
        using var highlight = new SolidBrush(Color.FromArgb(130, 255, 255, 210));
        graphics.FillEllipse(glow, x - 5, y - 5, 64, 64);
        graphics.FillEllipse(center, x, y, 54, 54);
        graphics.FillEllipse(border, x + 7, y + 7, 40, 40);
        graphics.FillEllipse(highlight, x + 18, y + 12, 18, 14);
    }

    private void DrawReady(Graphics graphics)
    {
        graphics.Clear(Color.Black);
        using var white = new SolidBrush(Color.White);
        using var gold = new SolidBrush(Color.FromArgb(255, 238, 0));
        using var green = new SolidBrush(Color.FromArgb(35, 255, 40));
        using var runFont = new Font("Arial", _readyFreePractice ? 26 : 16, FontStyle.Bold);
        using var runNumberFont = CreateRunFont(graphics);
        using var labelFont = new Font("Arial", 7, FontStyle.Bold);
        using var pilotFont = CreatePilotFont(graphics);
        using var meaningFont = new Font("Arial", 10, FontStyle.Bold);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        if (_readyFreePractice)
        {
            // Only FP blinks; the FREE PRACTICE label below it stays shown in both phases.
            if (_blinkOn)
                graphics.DrawString("FP", runFont, gold, new RectangleF(0, 0, Width, 38), format);
            graphics.DrawString("FREE\nPRACTICE", labelFont, white, new RectangleF(0, 38, Width, 32), format);
        }
        else
        {
            graphics.DrawString("RUN", runFont, white, new RectangleF(0, 0, Width, 30), format);
            graphics.DrawString(_readyRunNo.ToString(), runNumberFont, white, new RectangleF(0, 30, Width, 62), format);
        }
        graphics.DrawString(_readyPilotNo, pilotFont, gold, new RectangleF(0, 96, Width, 82), format);
        graphics.DrawString("GET\nREADY", meaningFont, green, new RectangleF(0, 190, Width, 54), format);
    }

    /// <summary>
    /// Steps down from 48 to 25 points until "000" fits within Width - 4, which is 60 px. The size
    /// therefore depends on three-digit width, not on the actual pilot number, and 24 is used if
    /// none fits. The caller disposes the returned font.
    /// </summary>
    private Font CreatePilotFont(Graphics graphics)
    {
        for (var size = 48f; size > 24; size -= 1)
        {
            using var font = new Font("Arial Narrow", size, FontStyle.Bold);
            if (graphics.MeasureString("000", font).Width <= Width - 4)
                return new Font("Arial Narrow", size, FontStyle.Bold);
        }
        return new Font("Arial Narrow", 24, FontStyle.Bold);
    }

    private Font CreateRunFont(Graphics graphics)
    {
        // Unlike the pilot font, this measures the actual run number, with a negative number
        // measured as "0". Sizes run from 34 down to 21, then fall back to 20.
        var text = Math.Max(0, _readyRunNo).ToString();
        for (var size = 34f; size > 20; size -= 1)
        {
            using var font = new Font("Arial Narrow", size, FontStyle.Bold);
            if (graphics.MeasureString(text, font).Width <= Width - 4)
                return new Font("Arial Narrow", size, FontStyle.Bold);
        }
        return new Font("Arial Narrow", 20, FontStyle.Bold);
    }
}
