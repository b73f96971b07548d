/*
 * Builds and wires the main window's setup controls: the two lane timing boxes, the channel
 * selectors, the theme pickers, the scoreboard display lines and the serial port lists. Channel
 * assignments flow three ways: defaults load from a JSON file in the user's AppData into the combo
 * boxes; each combo change copies all selections into the current event and saves it; the current
 * set can be written back as the new defaults. Visibility and labels of timing rows follow the
 * channel and track-mode selections. Many controls and lists are exposed through internal
 * properties so other forms can edit them directly.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.IO.Ports;

namespace Peldevik.DragRacing.Local;
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Fills the caller's dictionaries. raw and calc are keyed by the plain row key ("sixty"),
    /// while rows is keyed by key plus laneSuffix ("sixty1" when the suffix is "1"), which is the
    /// form the visibility and label lookups use. The "green" row is the exception and is stored
    /// without a suffix, so the second lane's call replaces the first lane's rows entry for it.
    /// </summary>
    private static void ConfigureLaneBox(GroupBox box, Label pilot, TextBox manualNumber, Dictionary<string, TextBox> raw, Dictionary<string, TextBox> calc, Dictionary<string, List<Control>> rows, string laneSuffix, int x, int y, int width, Action readyClick, Action<string> loadNumberClick, Action clearClick)
    {
        box.Location = new Point(x, y);
        box.Size = new Size(width, 360);
        box.Font = new Font("Segoe UI", 14, FontStyle.Bold);
        pilot.Location = new Point(14, 28);
        pilot.Size = new Size(width - 166, 46);
        pilot.Font = new Font("Segoe UI", 13.2F, FontStyle.Bold);
        box.Controls.Add(pilot);
        var numberLabel = LabelAt("No pilote", 14, 78, 82);
        numberLabel.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        manualNumber.Location = new Point(102, 76);
        manualNumber.Size = new Size(86, 28);
        manualNumber.Font = new Font("Segoe UI", 12, FontStyle.Bold);
        // Enter loads the typed pilot number just as the OK button does. SuppressKeyPress stops
        // the key from reaching the TextBox afterwards.
        manualNumber.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                loadNumberClick(manualNumber.Text);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        };
        var loadButton = Button("OK", 196, 74, 48, 32);
        loadButton.Click += (_, _) => loadNumberClick(manualNumber.Text);
        var clearButton = Button("X", 252, 74, 34, 32);
        clearButton.AccessibleName = "Vider Lane " + laneSuffix;
        clearButton.Click += (_, _) => clearClick();
        box.Controls.AddRange([numberLabel, manualNumber, loadButton, clearButton]);
        var rowDefinitions = new[]
        {
            ("green", "Vert"),
            ("reaction", "Reaction"),
            ("sixty", "60 ft"),
            ("threeThirty", "330 ft"),
            ("eighth", "1/8"),
            ("thousand", "1000 ft"),
            ("speed", "Vitesse"),
            ("finish", "Finish")
        };
        // Rows start at y 136 and step by 28. With eight rows the last one sits at 332, inside the
        // 360-high box.
        var rowY = 136;
        // Boxes narrower than 500 use a compact layout. For width 400: labels are 94 wide, the raw
        // column starts at x 116 and is 132 wide, the calc column starts at x 276, and
        // calcFieldWidth is max(80, 400 - 276 - 18) = 106.
        var labelWidth = width < 500 ? 94 : 120;
        var calcWidth = width < 500 ? 116 : 160;
        var rawWidth = width < 500 ? 132 : 170;
        var calcX = width < 500 ? 276 : LedPanelReservedWidth;
        var calcFieldWidth = Math.Max(80, width - calcX - 18);
        // The raw time column uses calcWidth as its x position, so this header is placed relative
        // to it.
        box.Controls.Add(SmallHeaderLabel("Heure du jour", calcWidth + 26, rowY - 26, rawWidth + 32));
        box.Controls.Add(SmallHeaderLabel("Calcul", calcX, rowY - 26, calcFieldWidth));
        foreach (var (key, title) in rowDefinitions)
        {
            var rowName = key == "green" ? "green" : key + laneSuffix;
            var label = LabelAt(title, 14, rowY, labelWidth);
            box.Controls.Add(label);
            var rawTextBox = new TextBox { Location = new Point(calcWidth, rowY - 4), Size = new Size(rawWidth, 27), Font = new Font("Consolas", 11) };
            var calcTextBox = new TextBox { Location = new Point(calcX, rowY - 4), Size = new Size(calcFieldWidth, 27), Font = new Font("Consolas", 11) };
            raw[key] = rawTextBox;
            calc[key] = calcTextBox;
            box.Controls.Add(rawTextBox);
            box.Controls.Add(calcTextBox);
            // The list order is label, raw, calc. SetRowText relies on the label being at index 0.
            rows[rowName] = [label, rawTextBox, calcTextBox];
            rowY += 28;
        }
        var readyButton = Button("READY", width - 138, 74, 120, 32);
        readyButton.Click += (_, _) => readyClick();
        box.Controls.Add(readyButton);
        // Green has no calculated value, so its calc field shows a fixed "-" and cannot be edited.
        calc["green"].ReadOnly = true;
        calc["green"].Text = "-";
    }

    /// <summary>
    /// Creates one combo per key in the loaded defaults. Event handlers are attached only after the
    /// initial selection, so seeding neither saves the event nor changes the track mode.
    /// </summary>
    private void SeedChannelSelectors()
    {
        foreach (var row in LoadDefaultChannelAssignments())
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.Add("OFF");
            // Only the green light can use the software start entry. Every other selector offers
            // only OFF and the timer channels.
            if (row.Key.Equals("green", StringComparison.OrdinalIgnoreCase))
            {
                combo.Items.Add(SoftwareStartLabel);
            }
            // Range(0, 9) yields channels C0 to C8 for each of the two timers. A selector
            // therefore has 19 entries, or 20 for green.
            for (var timer = 1; timer <= 2; timer++)
            {
                combo.Items.AddRange(Enumerable.Range(0, 9).Select(i => $"T{timer} C{i}").Cast<object>().ToArray());
            }
            var assigned = NormalizeChannelSelection(row.Key, row.Value);
            // A stored value that matches no entry, such as a mistyped channel, falls back to OFF
            // instead of leaving the combo without a selection.
            combo.SelectedItem = combo.Items.Contains(assigned) ? assigned : "OFF";
            combo.SelectedIndexChanged += (_, _) =>
            {
                RefreshTimingPointVisibility();
                SaveChannelSettingsToEvent();
            };
            _channelSelectors[row.Key] = combo;
        }
        _speedDistanceUnit.Items.AddRange(["metres", "pieds"]);
        _speedDistanceUnit.SelectedIndex = 0;
        _speedUnit.Items.AddRange(["km/h", "mph"]);
        _speedUnit.SelectedIndex = 0;
        _trackMode.DropDownStyle = ComboBoxStyle.DropDownList;
        _trackMode.Items.AddRange(["100 m", "200 m", "1/8 mile / 660 ft", "1000 ft", "1/4 mile / 400 m"]);
        _trackMode.SelectedItem = "1/8 mile / 660 ft";
        _trackMode.SelectedIndexChanged += (_, _) =>
        {
            // The event's track mode is updated first, so the display relabelling and the results
            // recalculation both see the new mode.
            _event.TrackMode = CurrentTrackMode();
            ApplyTrackModeDisplay();
            UpdateAllResults();
        };
        // RefreshTimingPointVisibility returns at once if the timing rows don't exist yet.
        RefreshTimingPointVisibility();
    }

    /// <summary>
    /// Restoring the selections fires each changed combo's handler, which copies the selections
    /// into the event. SaveCurrentEvent then persists the result, whether or not the defaults file
    /// is also rewritten.
    /// </summary>
    internal void ApplySimpleStartFinishChannels(bool saveAsDefault)
    {
        var assignments = SimpleStartFinishChannelAssignments();
        RestoreChannelAssignments(assignments);
        if (saveAsDefault)
        {
            SaveDefaultChannelAssignments(assignments);
        }
        SaveCurrentEvent();
        AddLog(saveAsDefault ? "Canaux Start/Finish appliques et sauvegardes par defaut" : "Canaux Start/Finish appliques");
    }

    internal void SaveCurrentChannelsAsDefault()
    {
        // The event is refreshed from the combos first, so the defaults file receives the current
        // selections and not older event data.
        SaveChannelSettingsToEvent();
        SaveDefaultChannelAssignments(_event.ChannelAssignments);
        SaveCurrentEvent();
        AddLog("Configuration des canaux sauvegardee par defaut");
    }

    /// <summary>
    /// Software start on green, finish on channel 1 of each timer (T1 for lane 1, T2 for lane 2),
    /// and every other point OFF. Keys compare case-insensitively, so lookups in the restore and
    /// merge code ignore case.
    /// </summary>
    private static Dictionary<string, string> SimpleStartFinishChannelAssignments()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["green"] = SoftwareStartLabel,
            ["reaction1"] = "OFF", ["reaction2"] = "OFF",
            ["sixty1"] = "OFF", ["sixty2"] = "OFF",
            ["threeThirty1"] = "OFF", ["threeThirty2"] = "OFF",
            ["eighth1"] = "OFF", ["eighth2"] = "OFF",
            ["thousand1"] = "OFF", ["thousand2"] = "OFF",
            ["speed1"] = "OFF", ["speed2"] = "OFF",
            ["finish1"] = "T1 C1", ["finish2"] = "T2 C1",
            ["stage1"] = "OFF", ["stage2"] = "OFF"
        };
    }

    /// <summary>
    /// Each read creates the folder if it is missing, so the path can be used for writing straight
    /// away.
    /// </summary>
    private static string DefaultChannelsPath
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldevik", "DragRacingLocal");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "channel_defaults.json");
        }
    }

    /// <summary>
    /// Starts from the simple start/finish set and overwrites only keys it already knows. Keys from
    /// the file that are unknown are dropped, and keys the file lacks keep their defaults. A
    /// missing file, a null result or any read or parse error all give the unmodified simple set.
    /// Values are not checked here; SeedChannelSelectors replaces unknown ones with OFF.
    /// </summary>
    private static Dictionary<string, string> LoadDefaultChannelAssignments()
    {
        var defaults = SimpleStartFinishChannelAssignments();
        try
        {
            if (!File.Exists(DefaultChannelsPath)) return defaults;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(DefaultChannelsPath));
            if (loaded is null) return defaults;
            foreach (var (key, value) in loaded)
            {
                if (defaults.ContainsKey(key)) defaults[key] = value;
            }
        }
        catch
        {
            return defaults;
        }
        return defaults;
    }

    private static void SaveDefaultChannelAssignments(Dictionary<string, string> assignments)
    {
        File.WriteAllText(DefaultChannelsPath, JsonSerializer.Serialize(assignments, new JsonSerializerOptions { WriteIndented = true }));
    }

    private void RestoreChannelAssignments(Dictionary<string, string> assignments)
    {
        // Null or empty input leaves both the selections and the row visibility untouched.
        if (assignments is null || assignments.Count == 0) return;
        foreach (var (key, value) in assignments)
        {
            // Keys with no selector, for example from an older assignment set, are skipped.
            if (!_channelSelectors.TryGetValue(key, out var combo)) continue;
            var normalized = NormalizeChannelSelection(key, value);
            // Each change fires that combo's handler, which saves the selections into the event
            // again.
            combo.SelectedItem = combo.Items.Contains(normalized) ? normalized : "OFF";
        }
        RefreshTimingPointVisibility();
    }

    private void SaveChannelSettingsToEvent()
    {
        // Without this guard, a call before the selectors exist would replace the event's
        // assignments with an empty dictionary.
        if (_channelSelectors.Count == 0) return;
        _event.ChannelAssignments = _channelSelectors.ToDictionary(pair => pair.Key, pair => NormalizeChannelSelection(pair.Key, pair.Value.SelectedItem?.ToString() ?? "OFF"), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank becomes OFF and other values are trimmed. For green only, either software start label
    /// (current or legacy, in any case) becomes the current label. On other keys a legacy label is
    /// passed through unchanged and then ends up as OFF, because no such entry exists.
    /// </summary>
    private static string NormalizeChannelSelection(string key, string? value)
    {
        var selection = string.IsNullOrWhiteSpace(value) ? "OFF" : value.Trim();
        return key.Equals("green", StringComparison.OrdinalIgnoreCase) && IsSoftwareStart(selection)
            ? SoftwareStartLabel
            : selection;
    }

    private static bool IsSoftwareStart(string? value)
    {
        return string.Equals(value, SoftwareStartLabel, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, LegacyPcStartLabel, StringComparison.OrdinalIgnoreCase);
    }

    private void SeedThemeControls()
    {
        _themeMode.Items.AddRange(["Sombre", "Clair", "Personnalise"]);
        _themeMode.DropDownStyle = ComboBoxStyle.DropDownList;
        // A stored mode that is not in the list leaves the index at -1, so the first entry,
        // "Sombre", is used instead.
        _themeMode.SelectedItem = _event.ThemeMode;
        if (_themeMode.SelectedIndex < 0) _themeMode.SelectedIndex = 0;
        // The handler is attached after the initial selection, so seeding neither re-applies the
        // theme nor saves.
        _themeMode.SelectedIndexChanged += (_, _) => ApplySelectedTheme(save: true);
        _themeBackButton.Click += (_, _) => ChooseThemeColor(backColor: true);
        _themeTextButton.Click += (_, _) => ChooseThemeColor(backColor: false);
        UpdateThemeButtonColors();
    }

    private void ChooseThemeColor(bool backColor)
    {
        using var dialog = new ColorDialog
        {
            Color = Color.FromArgb(backColor ? _event.ThemeBackColorArgb : _event.ThemeTextColorArgb),
            FullOpen = true
        };
        // A cancelled dialog changes nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (backColor) _event.ThemeBackColorArgb = dialog.Color.ToArgb();
        else _event.ThemeTextColorArgb = dialog.Color.ToArgb();
        // Switching to "Personnalise" fires the handler only when the mode actually changes. The
        // direct call below makes sure the new colour is applied and saved even when that mode was
        // already selected.
        _themeMode.SelectedItem = "Personnalise";
        ApplySelectedTheme(save: true);
    }

    private void ApplySelectedTheme(bool save)
    {
        // The order matters. AppTheme is configured from the event before it is applied, the
        // generic button style is applied over the theme, and the guidance highlight is applied
        // last so it is not overwritten.
        _event.ThemeMode = _themeMode.SelectedItem?.ToString() ?? "Sombre";
        ApplyThemeFromEvent();
        AppTheme.Apply(this);
        // The settings form is restyled only while it exists and has not been disposed.
        if (_settingsForm is not null && !_settingsForm.IsDisposed) AppTheme.Apply(_settingsForm);
        StyleActionButtons(this);
        if (_settingsForm is not null && !_settingsForm.IsDisposed) StyleActionButtons(_settingsForm);
        UpdateActionGuidance();
        UpdateThemeButtonColors();
        if (save) SaveCurrentEvent();
    }

    private void ApplyThemeFromEvent()
    {
        AppTheme.Configure(_event.ThemeMode, Color.FromArgb(_event.ThemeBackColorArgb), Color.FromArgb(_event.ThemeTextColorArgb));
    }

    private void UpdateThemeButtonColors()
    {
        _themeBackButton.BackColor = Color.FromArgb(_event.ThemeBackColorArgb);
        _themeBackButton.ForeColor = ReadableOn(_themeBackButton.BackColor);
        _themeTextButton.BackColor = Color.FromArgb(_event.ThemeTextColorArgb);
        _themeTextButton.ForeColor = ReadableOn(_themeTextButton.BackColor);
    }

    /// <summary>
    /// Integer weighted brightness from 0 to 255, with weights summing to 1000. Pure red (255, 0,
    /// 0) gives 76, so its text is white. The highlight yellow (255, 214, 64) gives 209, so its
    /// text is black.
    /// </summary>
    private static Color ReadableOn(Color color)
    {
        var luminance = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
        return luminance > 150 ? Color.Black : Color.White;
    }

    /// <summary>
    /// Gives every button under root, nested ones included, the action style in the theme colours.
    /// </summary>
    private static void StyleActionButtons(Control root)
    {
        foreach (Control control in root.Controls)
        {
            if (control is Button button)
            {
                button.BackColor = AppTheme.Panel2;
                button.ForeColor = AppTheme.ReadableOn(button.BackColor);
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = AppTheme.Border;
                button.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            }
            // Recursion reaches buttons inside nested panels and group boxes.
            StyleActionButtons(control);
        }
    }

    /// <summary>
    /// Highlights the operator's next step: the qualification list to print while runs wait and no
    /// pair is loaded, the call to the start for a loaded pair, START once the start is locked,
    /// then RUN VALID when every loaded lane of the started run has its finish.
    /// </summary>
    private void UpdateActionGuidance()
    {
        var loaded = _lane1.Competitor is not null || _lane2.Competitor is not null;
        // A run counts as finished only after it has started and a pair is loaded, and only when
        // every lane that holds a competitor has a finish time. An empty lane does not block
        // validation.
        var finished = _runStartUtc.HasValue && loaded
            && (_lane1.Competitor is null || _lane1.FinishTime.HasValue)
            && (_lane2.Competitor is null || _lane2.FinishTime.HasValue);
        // The checks run in priority order. For example, with lane 1 loaded, lane 2 empty, the run
        // started and lane 1 finished, RUN VALID is highlighted even while the start is still
        // locked.
        var next = finished ? _validateButton
            : _startLocked ? _startButton
            : loaded && !_runStartUtc.HasValue ? _callStartButton
            : !loaded && _results.Count == 0 && _runs.Count > 0 ? _printRunsButton
            : null;
        // _ticketButton is never picked as next, so this loop only resets it to the normal style.
        foreach (var button in new[] { _callStartButton, _startButton, _validateButton, _printRunsButton, _ticketButton })
        {
            // Buttons that have not been created yet are skipped.
            if (button is null) continue;
            var highlight = button == next;
            button.BackColor = highlight ? Color.FromArgb(255, 214, 64) : AppTheme.Panel2;
            button.ForeColor = highlight ? Color.Black : AppTheme.ReadableOn(button.BackColor);
            button.FlatAppearance.BorderColor = highlight ? Color.White : AppTheme.Border;
            button.FlatAppearance.BorderSize = highlight ? 2 : 1;
        }
    }

    private void RefreshTimingPointVisibility()
    {
        // Nothing happens until both the timing rows and the selectors exist, so the call order
        // during setup does not matter.
        if (_timingRows.Count == 0 || _channelSelectors.Count == 0) return;
        // Each row key maps to the selector with the same name. Green and the stage selectors are
        // not listed, so this never hides their rows.
        var pointChannels = new Dictionary<string, string>
        {
            ["reaction1"] = "reaction1", ["reaction2"] = "reaction2",
            ["sixty1"] = "sixty1", ["sixty2"] = "sixty2",
            ["threeThirty1"] = "threeThirty1", ["threeThirty2"] = "threeThirty2",
            ["eighth1"] = "eighth1", ["eighth2"] = "eighth2",
            ["thousand1"] = "thousand1", ["thousand2"] = "thousand2",
            ["speed1"] = "speed1", ["speed2"] = "speed2",
            ["finish1"] = "finish1", ["finish2"] = "finish2"
        };
        foreach (var item in pointChannels)
        {
            if (!_timingRows.TryGetValue(item.Key, out var controls) ||
                !_channelSelectors.TryGetValue(item.Value, out var combo)) continue;
            // A point is shown whenever its channel is anything other than OFF, including a
            // channel with no selection.
            var visible = !string.Equals(combo.SelectedItem?.ToString(), "OFF", StringComparison.OrdinalIgnoreCase);
            foreach (var control in controls) control.Visible = visible;
        }
        // Rows are relabelled after every visibility change so their titles follow the selected
        // track mode.
        ApplyTrackModeDisplay();
    }

    private void ApplyTrackModeDisplay()
    {
        if (_timingRows.Count == 0) return;
        // With no selection, the 1/8 mile default is assumed. For example, "200 m" gives eighth
        // labels of "1/8" and finish labels of "Finish 200 m".
        var mode = _trackMode.SelectedItem?.ToString() ?? "1/8 mile / 660 ft";
        SetRowText("eighth1", mode == "1/8 mile / 660 ft" ? "660 ft / 1/8" : "1/8");
        SetRowText("eighth2", mode == "1/8 mile / 660 ft" ? "660 ft / 1/8" : "1/8");
        SetRowText("thousand1", "1000 ft");
        SetRowText("thousand2", "1000 ft");
        var finishText = mode switch
        {
            "100 m" => "Finish 100 m",
            "200 m" => "Finish 200 m",
            "1000 ft" => "Finish 1000 ft",
            "1/4 mile / 400 m" => "1/4 mile / 400 m",
            _ => "Finish"
        };
        SetRowText("finish1", finishText);
        SetRowText("finish2", finishText);
    }

    /// <summary>
    /// Rows that are missing or empty are ignored.
    /// </summary>
    private void SetRowText(string rowKey, string text)
    {
        if (_timingRows.TryGetValue(rowKey, out var rowControls) && rowControls.Count > 0)
        {
            rowControls[0].Text = text;
        }
    }

    private void SeedDisplayLines()
    {
        // Clearing first keeps repeated seeding from duplicating lines.
        _displayLines.Clear();
        foreach (var line in DefaultDisplayLines())
            _displayLines.Add(line);
    }

    private static IEnumerable<DisplayLineConfig> DefaultDisplayLines()
    {
        string[] defaults =
        [
            "Running clock Lane 1",
            "Running clock Lane 2",
            "Vide", "Vide", "Vide", "Vide", "Vide", "Vide", "Vide", "Vide"
        ];
        for (var i = 0; i < defaults.Length; i++)
            yield return new DisplayLineConfig { Line = i + 1, Source = defaults[i], Alignment = "Gauche" };
    }


    /// <summary>
    /// These properties hand out the live controls and lists, so another form that edits them
    /// changes this form's state directly.
    /// </summary>
    internal ComboBox TimyPort => _timyPort;
    internal ComboBox Timy2Port => _timy2Port;
    internal ComboBox Mt1Port => _mt1Port;
    internal ComboBox DisplayPort => _displayPort;
    internal TextBox TicketPrinterLane1Ip => _ticketPrinterLane1Ip;
    internal TextBox TicketPrinterLane1Port => _ticketPrinterLane1Port;
    internal TextBox TicketPrinterLane2Ip => _ticketPrinterLane2Ip;
    internal TextBox TicketPrinterLane2Port => _ticketPrinterLane2Port;
    internal CheckBox CombineLaneTickets => _combineLaneTickets;
    internal NumericUpDown CombinedTicketCopies => _combinedTicketCopies;
    internal CheckBox LivePublishingEnabled => _livePublishingEnabled;
    internal TextBox LiveSlug => _liveSlug;
    internal TextBox LiveToken => _liveToken;
    internal CheckBox TimyEnabled => _timyEnabled;
    internal CheckBox Timy2Enabled => _timy2Enabled;
    internal CheckBox Mt1TcpEnabled => _mt1TcpEnabled;
    internal CheckBox Mt1ComEnabled => _mt1ComEnabled;
    internal CheckBox DisplayEnabled => _displayEnabled;
    internal CheckBox SendResultsToTimy => _sendResultsToTimy;
    internal NumericUpDown SpeedDistance => _speedDistance;
    internal ComboBox SpeedDistanceUnit => _speedDistanceUnit;
    internal ComboBox SpeedUnit => _speedUnit;
    internal ComboBox TrackMode => _trackMode;
    internal ComboBox ThemeMode => _themeMode;
    internal Button ThemeBackButton => _themeBackButton;
    internal Button ThemeTextButton => _themeTextButton;
    internal BindingList<DisplayLineConfig> DisplayLines => _displayLines;
    internal IReadOnlyDictionary<string, ComboBox> ChannelSelectors => _channelSelectors;
    internal BindingList<Competitor> Competitors => _competitors;
    internal BindingList<ClassRule> ClassRules => _classRules;
    internal BindingList<RunPair> Runs => _runs;
    internal BindingList<RunResult> Results => _results;
    internal BindingList<AuditEntry> AuditLog => _auditLog;
    internal EventDocument CurrentEvent => _event;
    /// <summary>
    /// True once there are at least two competitors and no runs have been generated.
    /// </summary>
    internal bool ShouldHighlightGenerateRuns => _competitors.Count >= 2 && _runs.Count == 0;

    internal void RefreshPorts()
    {
        // The current selections are captured before the lists are cleared, because clearing the
        // items also drops the selection.
        var previousTimy = _timyPort.SelectedItem?.ToString();
        var previousTimy2 = _timy2Port.SelectedItem?.ToString();
        var previousMt1 = _mt1Port.SelectedItem?.ToString();
        var previousDisplay = _displayPort.SelectedItem?.ToString();
        var ports = SerialPort.GetPortNames().OrderBy(p => p).Cast<object>().ToArray();
        _timyPort.Items.Clear();
        _timy2Port.Items.Clear();
        _mt1Port.Items.Clear();
        _displayPort.Items.Clear();
        _timyPort.Items.AddRange(ports);
        _timy2Port.Items.AddRange(ports);
        _mt1Port.Items.AddRange(ports);
        _displayPort.Items.AddRange(ports);
        RestorePortSelection(_timyPort, previousTimy, 0);
        // Slot 2 defaults to the second port when two or more exist, and to index 0 when only one
        // exists. With no ports the value is -1, but RestorePortSelection selects nothing on an
        // empty list.
        RestorePortSelection(_timy2Port, previousTimy2, Math.Min(1, _timy2Port.Items.Count - 1));
        RestorePortSelection(_mt1Port, previousMt1, 0);
        RestorePortSelection(_displayPort, previousDisplay, 0);
    }

    private static void RestorePortSelection(ComboBox combo, string? previous, int fallbackIndex)
    {
        // A previous selection that is no longer among the detected ports, such as an unplugged
        // port or a "USB #n Timy3" entry, is added back so it stays selected.
        if (!string.IsNullOrWhiteSpace(previous) && combo.Items.Cast<object?>().All(item => !string.Equals(item?.ToString(), previous, StringComparison.OrdinalIgnoreCase)))
            combo.Items.Add(previous);
        // Once the add above has run, this test always succeeds for a non-blank previous value.
        // Only a blank previous value uses the clamped fallback index.
        if (!string.IsNullOrWhiteSpace(previous) && combo.Items.Cast<object?>().Any(item => string.Equals(item?.ToString(), previous, StringComparison.OrdinalIgnoreCase)))
            combo.SelectedItem = previous;
        else if (combo.Items.Count > 0)
            combo.SelectedIndex = Math.Clamp(fallbackIndex, 0, combo.Items.Count - 1);
    }
    internal void OpenTimySearch(IWin32Window owner)
    {
        // Shown modally, and disposed when the dialog closes.
        using var form = new TimySearchForm(this);
        form.ShowDialog(owner);
    }

    internal async void OpenTimingTrace(IWin32Window owner, string title, Func<string, int, bool> filter)
    {
        // The trace window is modeless and is shown before any connection is attempted, so it is
        // already open when the enabled devices start connecting. An owner that is not a Form
        // falls back to this window.
        var window = new TimingTraceForm(this, title, filter);
        window.Show(owner as Form ?? this);
        await ConnectEnabledAsync();
    }

    internal void InstallAlgeUsbDriver()
    {
        // The installer is expected next to the executable. If it is missing, the user gets a
        // warning and nothing is launched.
        var installer = Path.Combine(AppContext.BaseDirectory, "AlgeInstallManager.exe");
        if (!File.Exists(installer))
        {
            MessageBox.Show(this, "L'installateur ALGE n'est pas present dans le dossier de l'application.", "Driver ALGE USB", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // UseShellExecute lets the shell start the executable.
        Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
    }

    internal void AssignTimyPort(int slot, string portName)
    {
        // Ports are refreshed first so that the previous selection is preserved and the list is
        // current before the new port is added.
        RefreshPorts();
        // Slot 2 targets the second Timy. Any other slot value targets the first.
        var target = slot == 2 ? _timy2Port : _timyPort;
        var enabled = slot == 2 ? _timy2Enabled : _timyEnabled;
        if (target.Items.Cast<object?>().All(item => !string.Equals(item?.ToString(), portName, StringComparison.OrdinalIgnoreCase)))
            target.Items.Add(portName);
        target.SelectedItem = portName;
        // Checking the enable box means the assigned slot is used without a further step.
        enabled.Checked = true;
        AddLog($"Timy {slot}: {portName} attribue");
    }

    internal void AssignTimyNative(int slot, int deviceId, string displayName)
    {
        var target = slot == 2 ? _timy2Port : _timyPort;
        var enabled = slot == 2 ? _timy2Enabled : _timyEnabled;
        // A native USB device is recorded as a "USB #id Timy3" entry in the same port list, not as
        // a serial port name. displayName appears only in the log.
        var selection = $"USB #{deviceId} Timy3";
        if (target.Items.Cast<object?>().All(item => !string.Equals(item?.ToString(), selection, StringComparison.OrdinalIgnoreCase)))
            target.Items.Add(selection);
        target.SelectedItem = selection;
        enabled.Checked = true;
        AddLog($"Timy {slot}: {displayName} attribue");
    }
}
