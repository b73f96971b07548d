/*
 * Main window of a drag racing timing program; it holds the controls, run and result lists, lane
 * state, device ports and timers as fields of one partial class. The constructor seeds
 * configuration lists, builds the layout, restores the auto-saved event, applies theme and
 * language and fills the grid. It then starts three timers that drive the UI: a running clock, a
 * display-panel refresh and a license heartbeat. Showing the window opens the LED form and starts
 * the update and license checks without waiting for them. Closing asks for confirmation and saves
 * the event, and only after the form has closed are the connections dropped and the LED form
 * closed.
 */
using System.IO.Ports;
using System.ComponentModel;

namespace Peldevik.DragRacing.Local;

internal sealed partial class MainForm : Form
{
    internal static string AppVersionText => AppVersion;
    private const string AppVersion = "v0.1.114";
    private const string AppVersionNumber = "0.1.114";
    private const string UpdateInfoUrl = "https://updates.example/downloads/app-update.json";
    /// <summary>
    /// Reads the HelpUrl key from the application configuration and falls back to an empty string
    /// when the key is absent, so callers never get null.
    /// </summary>
    private static string OnlineHelpUrl => System.Configuration.ConfigurationManager.AppSettings["HelpUrl"] ?? "";
    private const string SoftwareStartLabel = "DEPART LOGICIEL";
    private const string LegacyPcStartLabel = "HEURE PC";
    private const double TimySyncWarningSeconds = 0.1;
    private const int TimySyncFreshMinutes = 30;
    private const int TimySyncWarningCooldownMinutes = 5;
    private const int LedPanelReservedWidth = 390;
    private readonly LedForm _ledForm = new LedForm();
    private readonly PictureBox _mainLogo = new PictureBox();
    private readonly ComboBox _treeMode = new ComboBox();
    private readonly ComboBox _categoryFilter = new ComboBox();
    /// <summary>
    /// Run numbers are limited to 1–9999 and start at 1.
    /// </summary>
    private readonly NumericUpDown _runNumber = new NumericUpDown { Minimum = 1, Maximum = 9999, Value = 1, Width = 74 };
    private readonly CheckBox _autoStartToggle = new CheckBox { Text = "AUTOSTART", Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
    /// <summary>
    /// The three auto-start inputs: a whole-number timeout of 3–20 (default 7), then the lower and
    /// upper delay bounds, each 0–5 in steps of 0.1 with defaults 0.6 and 1.3.
    /// </summary>
    private readonly NumericUpDown _autoStartTimeout = new NumericUpDown { Minimum = 3, Maximum = 20, Value = 7, Width = 54 };
    private readonly NumericUpDown _autoStartMinDelay = new NumericUpDown { Minimum = 0, Maximum = 5, DecimalPlaces = 1, Increment = 0.1M, Value = 0.6M, Width = 54 };
    private readonly NumericUpDown _autoStartMaxDelay = new NumericUpDown { Minimum = 0, Maximum = 5, DecimalPlaces = 1, Increment = 0.1M, Value = 1.3M, Width = 54 };
    private readonly CheckBox _freePracticeToggle = new CheckBox { Text = "FREE PRACTICE", Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
    private readonly Label _freePracticeBlinkLabel = new Label { Text = "FREE PRACTICE ACTIF", AutoSize = false };
    private readonly DataGridView _participantGrid = Grid(false);
    private readonly GroupBox _runQueueBox = new GroupBox { Text = "AU DEPART / PROCHAINS RUNS" };
    private readonly Label _currentRunLabel = BigLabel("Run actuel: --");
    private readonly Label _queueLane1 = BigLabel("Lane 1: --");
    private readonly Label _queueLane2 = BigLabel("Lane 2: --");
    private readonly ListBox _nextRuns = new ListBox();
    private readonly GroupBox _lane1Box = new GroupBox { Text = "LANE 1" };
    private readonly GroupBox _lane2Box = new GroupBox { Text = "LANE 2" };
    private readonly Label _lane1Pilot = BigLabel("A depart: --");
    private readonly Label _lane2Pilot = BigLabel("A depart: --");
    private readonly TextBox _lane1ManualNumber = new TextBox();
    private readonly TextBox _lane2ManualNumber = new TextBox();
    private readonly Label _status = new Label { Text = "Pret", AutoSize = false };
    private readonly ListBox _log = new ListBox();
    private Button? _callStartButton;
    private Button? _startButton;
    private Button? _validateButton;
    private Button? _printRunsButton;
    private Button? _ticketButton;
    /// <summary>
    /// Lane 1 and lane 2 each keep their own string-keyed maps of text boxes, one for raw values
    /// and one for calculated values.
    /// </summary>
    private readonly Dictionary<string, TextBox> _lane1Raw = new();
    private readonly Dictionary<string, TextBox> _lane2Raw = new();
    private readonly Dictionary<string, TextBox> _lane1Calc = new();
    private readonly Dictionary<string, TextBox> _lane2Calc = new();
    private readonly Dictionary<string, List<Control>> _timingRows = new();
    private readonly ComboBox _timyPort = new ComboBox();
    private readonly ComboBox _timy2Port = new ComboBox();
    private readonly ComboBox _mt1Port = new ComboBox();
    private readonly ComboBox _displayPort = new ComboBox();
    private readonly TextBox _ticketPrinterLane1Ip = new TextBox();
    private readonly TextBox _ticketPrinterLane1Port = new TextBox { Text = "9100" };
    private readonly TextBox _ticketPrinterLane2Ip = new TextBox();
    private readonly TextBox _ticketPrinterLane2Port = new TextBox { Text = "9100" };
    private readonly CheckBox _combineLaneTickets = new CheckBox { Text = "Regrouper les impressions sur un seul ticket", AutoSize = true };
    private readonly NumericUpDown _combinedTicketCopies = new NumericUpDown { Minimum = 1, Maximum = 10, Value = 2, Width = 72 };
    private readonly CheckBox _livePublishingEnabled = new CheckBox { Text = "Publier live / secretariat", AutoSize = true };
    private readonly TextBox _liveSlug = new TextBox { Text = "demo" };
    private readonly TextBox _liveToken = new TextBox { UseSystemPasswordChar = true };
    private readonly CheckBox _timyEnabled = new CheckBox { Text = "Timy USB/COM", AutoSize = true };
    private readonly CheckBox _timy2Enabled = new CheckBox { Text = "Timy 2 USB/COM", AutoSize = true };
    private readonly CheckBox _mt1TcpEnabled = new CheckBox { Text = "MT1 TCP :4448", AutoSize = true };
    private readonly CheckBox _mt1ComEnabled = new CheckBox { Text = "MT1 COM", AutoSize = true };
    private readonly CheckBox _displayEnabled = new CheckBox { Text = "Panneau THCOM08 (TAG Heuer)", AutoSize = true };
    private readonly CheckBox _sendResultsToTimy = new CheckBox { Text = "Renvoyer resultats au Timy apres RUN VALID", AutoSize = true };
    private readonly NumericUpDown _speedDistance = new NumericUpDown { Minimum = 0.1M, Maximum = 100, DecimalPlaces = 3, Value = 20, Width = 90 };
    private readonly ComboBox _speedDistanceUnit = new ComboBox();
    private readonly ComboBox _speedUnit = new ComboBox();
    private readonly ComboBox _trackMode = new ComboBox();
    private readonly ComboBox _themeMode = new ComboBox();
    private readonly Button _themeBackButton = new Button { Text = "Fond" };
    private readonly Button _themeTextButton = new Button { Text = "Texte" };
    private readonly Dictionary<string, ComboBox> _channelSelectors = new();
    private readonly BindingList<Competitor> _competitors = new();
    private readonly BindingList<ClassRule> _classRules = new();
    private readonly BindingList<RunPair> _runs = new();
    /// <summary>
    /// Results are loaded in the field initializer, which C# runs before the constructor body, so
    /// stored results already exist when the constructor restores the event.
    /// </summary>
    private readonly BindingList<RunResult> _results = ResultsStore.Load();
    private readonly BindingList<AuditEntry> _auditLog = new();
    private readonly LaneState _lane1 = new();
    private readonly LaneState _lane2 = new();
    /// <summary>
    /// 33 ms gives roughly 30 ticks per second for the running clocks.
    /// </summary>
    private readonly System.Windows.Forms.Timer _runningClock = new() { Interval = 33 };
    /// <summary>
    /// The blink timer flips every 500 ms; the constructor wires its handler but does not start it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _freePracticeBlink = new() { Interval = 500 };
    /// <summary>
    /// A 100 ms interval gives ten display-panel updates per second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _displayPanelClock = new() { Interval = 100 };
    /// <summary>
    /// 60000 ms means the license is rechecked once a minute.
    /// </summary>
    private readonly System.Windows.Forms.Timer _licenseHeartbeat = new() { Interval = 60000 };
    private readonly BindingList<DisplayLineConfig> _displayLines = new();
    private readonly Dictionary<int, string> _lastDisplayText = new();
    /// <summary>
    /// Ordinal comparison makes frame keys match only on the exact same characters, case included.
    /// </summary>
    private readonly Dictionary<string, DateTime> _recentTimingFrames = new(StringComparer.Ordinal);
    private readonly LicenseService _license = new();
    private SerialPort? _timySerial;
    private SerialPort? _timy2Serial;
    private SerialPort? _mt1Serial;
    private SerialPort? _displaySerial;
    private AlgeTimyUsbBridge? _timyUsbBridge;
    private readonly Dictionary<int, int> _nativeTimyAssignments = new();
    private CancellationTokenSource? _mt1TcpCts;
    private CancellationTokenSource? _autoStartCts;
    /// <summary>
    /// Each nullable time stays null until the matching event has happened.
    /// </summary>
    private DateTime? _runStartUtc;
    private DateTime? _lane1FinishFreezeUntilUtc;
    private DateTime? _lane2FinishFreezeUntilUtc;
    private DateTime? _lane1FinishReceivedUtc;
    private DateTime? _lane2FinishReceivedUtc;
    private bool _displayPanelTestActive;
    private int _displayPanelTestStep;
    private DateTime _displayPanelTestNextUtc;
    private Image? _mainLogoImage;
    private Image? _displayLogoImage;
    private SettingsForm? _settingsForm;
    private int _runNo = 1;
    private EventDocument _event = new();
    private string? _eventPath;
    private bool _lane1JumpFlashed;
    private bool _lane2JumpFlashed;
    private bool _lane1WinnerFlashed;
    private bool _lane2WinnerFlashed;
    private bool _exitConfirmed;
    private bool _startLocked;
    private RunPair? _loadedRun;
    private bool _freePracticeBlinkOn = true;
    private DateTime _lastLivePublishUtc = DateTime.MinValue;
    private bool _awaitingExternalGreen;
    private bool _timySyncPromptShown;
    private bool _timySyncArmed;
    private TimeSpan? _timyClockOffset;
    private DateTime? _lastTimySyncUtc;
    private DateTime _lastTimySyncWarningUtc = DateTime.MinValue;
    private int _livePublishRunning;

    internal event Action<string, int, string>? TimingFrameReceived;

    /// <summary>
    /// Set only after the user confirms exit; OnFormClosing checks it first, so a later close call
    /// skips the prompt.
    /// </summary>
    internal bool IsClosingApp { get; private set; }

    /// <summary>
    /// The setup order matters: layout is built before ports are listed and the saved event is
    /// restored, and theme, button styling and language come after restore and logo loading. The
    /// grid and category filter are filled last, just before the timers are started.
    /// </summary>
    public MainForm()
    {
        Text = "PELDEVIK DRAG RACING v0.1.114";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1900, 1120);
        MinimumSize = new Size(1500, 1020);
        WindowState = FormWindowState.Maximized;
        Cursor = Cursors.Default;
        // The icon path is built from the application base directory, so it does not depend on the
        // working directory; if the file is missing, the default form icon stays.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        if (File.Exists(iconPath))
        {
            Icon = new Icon(iconPath);
        }

        // These three seed calls run before BuildLayout.
        SeedDisplayLines();
        SeedChannelSelectors();
        SeedThemeControls();
        BuildLayout();
        RefreshPorts();
        RestoreAutoSavedEvent();
        LoadLogos();
        // The event-based theme is applied first, and AppTheme.Apply then styles the whole control
        // tree of the form.
        ApplyThemeFromEvent();
        AppTheme.Apply(this);
        StyleActionButtons(this);
        ApplyLanguage();
        RefreshCategoryFilter();
        RefreshParticipantGrid();

        // Both lambdas ignore sender and event arguments; the running clock starts at once, while
        // the blink timer is only wired.
        _runningClock.Tick += (_, _) => UpdateRunningClocks();
        _runningClock.Start();
        _freePracticeBlink.Tick += (_, _) => ToggleFreePracticeBlink();
        // On each tick the panel test, while active, replaces the normal refresh; otherwise the
        // panel is updated with false.
        _displayPanelClock.Tick += (_, _) =>
        {
            if (_displayPanelTestActive)
            {
                UpdateDisplayPanelTest();
                return;
            }

            UpdateDisplayPanel(false);
        };
        _displayPanelClock.Start();
        // The heartbeat passes false, while the first check in OnShown passes true.
        _licenseHeartbeat.Tick += async (_, _) => await ValidateLicenseAsync(false);
        _licenseHeartbeat.Start();
        UpdateActionGuidance();
    }

    /// <summary>
    /// Runs once the window is first displayed, after the constructor has finished.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Maximized is set again after the base handler, even though the constructor already set
        // it.
        WindowState = FormWindowState.Maximized;
        _ledForm.Show();
        Cursor.Show();
        // Both tasks are discarded rather than awaited, so OnShown returns at once and the window
        // stays responsive while they run.
        _ = CheckForUpdatesAsync();
        _ = ValidateLicenseAsync(true);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Once the user has confirmed, or the app is already closing, the base handler runs
        // directly with no prompt and no second save.
        if (IsClosingApp || _exitConfirmed)
        {
            base.OnFormClosing(e);
            return;
        }

        // Any answer other than Yes sets Cancel, which keeps the form open and leaves both flags
        // false.
        if (MessageBox.Show(this, "Etes-vous sur de vouloir quitter ?", "Quitter PELDEVIK DRAG RACING", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        // Both flags are set before saving, so any later pass through this method goes straight to
        // the base handler.
        IsClosingApp = true;
        _exitConfirmed = true;
        // The event is saved while the form and its data are still intact, before the base closing
        // logic runs.
        SaveCurrentEvent(null);
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // This runs only when closing was not cancelled, so devices are disconnected only on a
        // real exit.
        DisconnectAll();
        // The LED form is closed only if it has not already been disposed.
        if (!_ledForm.IsDisposed)
        {
            _ledForm.Close();
        }

        base.OnFormClosed(e);
    }
}
