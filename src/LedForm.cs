/*
 * Hosts the borderless LED display window, a 384 by 256 topmost form at the screen origin. It
 * holds both lanes' LaneLights side by side and a ResultsPanel starting at x 128. The
 * start-sequence methods drive both lanes together, while lane-specific methods route to a single
 * lane. Result and logo updates are forwarded unchanged to the results panel.
 */
namespace Peldevik.DragRacing.Local;

internal sealed class LedForm : Form
{
    private readonly LaneLights _lane1Lights = new();
    private readonly LaneLights _lane2Lights = new();
    private readonly ResultsPanel _resultsPanel = new();

    public LedForm()
    {
        Text = "PELDEVIK DRAG RACING - LED";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(0, 0);
        Size = new Size(384, 256);
        BackColor = Color.Black;
        TopMost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Default;
        _lane1Lights.Location = new Point(0, 0);
        _lane2Lights.Location = new Point(64, 0);
        _resultsPanel.Location = new Point(128, 0);
        Controls.AddRange(new Control[] { _lane1Lights, _lane2Lights, _resultsPanel });
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The cursor is hidden while the form is shown and shown again when it closes. Cursor.Hide
        // and Cursor.Show calls are counted, so these two must stay paired.
        Cursor.Hide();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Cursor.Show();
        base.OnFormClosed(e);
    }

    public void Reset()
    {
        _lane1Lights.Reset();
        _lane2Lights.Reset();
    }

    public void ShowAmber1()
    {
        _lane1Lights.ShowAmber1();
        _lane2Lights.ShowAmber1();
    }

    public void ShowAmber2()
    {
        _lane1Lights.ShowAmber2();
        _lane2Lights.ShowAmber2();
    }

    public void ShowAmber3()
    {
        _lane1Lights.ShowAmber3();
        _lane2Lights.ShowAmber3();
    }

    public void ShowGreenBoth()
    {
        _lane1Lights.ShowGreen();
        _lane2Lights.ShowGreen();
    }

    /// <summary>
    /// Any LaneId other than Lane1 goes to lane 2, here and in the other per-lane methods.
    /// </summary>
    public void ShowGreen(LaneId lane)
    {
        if (lane == LaneId.Lane1) _lane1Lights.ShowGreen();
        else _lane2Lights.ShowGreen();
    }

    public void ShowRed(LaneId lane)
    {
        if (lane == LaneId.Lane1) _lane1Lights.ShowRedBlinking();
        else _lane2Lights.ShowRedBlinking();
    }

    public void ShowWinner(LaneId lane)
    {
        if (lane == LaneId.Lane1) _lane1Lights.ShowWinnerBlinking();
        else _lane2Lights.ShowWinnerBlinking();
    }

    public void ShowJumpStart(LaneId lane)
    {
        if (lane == LaneId.Lane1) _lane1Lights.ShowJumpStart();
        else _lane2Lights.ShowJumpStart();
    }

    /// <summary>
    /// Each lane keeps its own run and pilot numbers, so the two lanes can show different ready
    /// screens.
    /// </summary>
    public void ShowReady(LaneId lane, int runNo, string pilotNo, bool freePractice)
    {
        if (lane == LaneId.Lane1) _lane1Lights.ShowReady(runNo, pilotNo, freePractice);
        else _lane2Lights.ShowReady(runNo, pilotNo, freePractice);
    }

    public void UpdateResults(LaneState lane1, LaneState lane2, double? speed1, double? speed2, string unit, string finishLabel, TimeSpan? clockOffset) => _resultsPanel.UpdateResults(lane1, lane2, speed1, speed2, unit, finishLabel, clockOffset);
    public void SetLogo(Image? image) => _resultsPanel.SetLogo(image);
}
