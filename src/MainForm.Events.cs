/*
 * Keeps the form's race event and its settings in step with the screen, and sends results out to
 * devices. Loading, restoring and creating an event fill the in-memory collections and then push
 * each settings group into its controls through the Apply methods. Saving runs the other way: the
 * Save methods copy the controls back into `_event`, the collections are copied in as snapshots,
 * and the whole object is written. `_event`, `_eventPath` and the shared collections are the state
 * every path reads and writes. Results leave the program through Timy serial ports, an optional
 * USB bridge and a throttled HTTP post to the live server.
 */
using System.Globalization;
using System.Diagnostics;
using System.Text.Json;
using System.Net.Http;
using System.Text;
using System.IO.Ports;

namespace Peldevik.DragRacing.Local;

internal sealed partial class MainForm
{
    /// <summary>
    /// Clearing either lane also aborts the whole start sequence for both lanes. It cancels any
    /// pending auto start, disables Start, drops the run start time and the wait for an external
    /// green, and resets the LED board. It then redraws each lane's ready view if one is still
    /// loaded, so the other lane keeps its competitor.
    /// </summary>
    private void ClearSingleLane(LaneId laneId)
    {
        if (laneId == LaneId.Lane1) { ClearLane(_lane1, _lane1Pilot, _lane1Raw, _lane1Calc, "Lane 1"); _lane1ManualNumber.Text = ""; _lane1JumpFlashed = false; _lane1WinnerFlashed = false; _lane1FinishFreezeUntilUtc = null; }
        else { ClearLane(_lane2, _lane2Pilot, _lane2Raw, _lane2Calc, "Lane 2"); _lane2ManualNumber.Text = ""; _lane2JumpFlashed = false; _lane2WinnerFlashed = false; _lane2FinishFreezeUntilUtc = null; }
        // Cancelling here stops a queued auto start from firing against a lane that has just been
        // emptied.
        _startLocked = false; _autoStartCts?.Cancel();
        if (_startButton != null) _startButton.Enabled = false;
        _runStartUtc = null;
        _awaitingExternalGreen = false;
        _ledForm.Reset();
        ShowReadyLaneIfLoaded(LaneId.Lane1);
        ShowReadyLaneIfLoaded(LaneId.Lane2);
        // The display panel is only cleared when its serial port is open, so a closed display is
        // skipped without error.
        if (_displaySerial?.IsOpen == true) ClearDisplayPanel();
        UpdateAllResults(); RefreshParticipantGrid(); UpdateRunQueueDisplay(); UpdateActionGuidance(); AddLog((laneId == LaneId.Lane1 ? "Lane 1" : "Lane 2") + " videe");
    }

    /// <summary>
    /// Puts the lane back to status READY with no competitor and every timing mark set to null.
    /// FaultOrder goes to 0, and both the raw and the calculated text boxes are emptied. The pilot
    /// label shows a placeholder built from the lane name passed in.
    /// </summary>
    private static void ClearLane(LaneState lane, Label pilot, Dictionary<string,TextBox> raw, Dictionary<string,TextBox> calc, string name)
    {
        lane.Competitor=null; lane.Driver=""; lane.Vehicle=""; lane.Status="READY"; lane.IsWinner=false; lane.IsStaged=false; lane.DecisionNote=""; lane.ReactionBeamTime=lane.GreenTime=lane.SixtyFootTime=lane.ThreeThirtyFootTime=lane.EighthTime=lane.ThousandFootTime=lane.SpeedTrapTime=lane.FinishTime=null; lane.FaultOrder=0;
        pilot.Text="A depart: "+name; foreach (var t in raw.Values) t.Text=""; foreach (var t in calc.Values) t.Text="";
    }

    /// <summary>
    /// Returns early when the dialog is cancelled or gives no event. Otherwise it starts from empty
    /// competitors, class rules, runs, results and audit log, and sets the run number to 1. Display
    /// lines and channel assignments are left as they are.
    /// </summary>
    private void CreateEvent()
    {
        using var form = new EventForm();
        if (form.ShowDialog(this) != DialogResult.OK || form.Event is null) return;
        _event = form.Event;
        _event.TrackMode = CurrentTrackMode();
        // `_eventPath` is set to null before saving, so SaveCurrentEvent falls through to the
        // auto-save path for a new event.
        _eventPath = null; _competitors.Clear(); _classRules.Clear(); _runs.Clear(); _results.Clear(); _auditLog.Clear(); SetRunNumber(1); _loadedRun=null; ClearLanes(); RefreshCategoryFilter(); RefreshParticipantGrid(); SaveCurrentEvent(); AddLog("Evenement cree: "+_event.Name);
    }

    /// <summary>
    /// Does the same loading work as LoadEvent, but from the auto-save file, and only when that
    /// file exists. Any exception is caught and logged, so a damaged auto-save leaves the form
    /// running. Empty saved channel assignments are replaced by the defaults, and `_eventPath` and
    /// the lanes are not touched.
    /// </summary>
    private void RestoreAutoSavedEvent()
    {
        try
        {
            if (!File.Exists(EventStore.AutoSavePath)) return;
            _event=EventStore.Load(EventStore.AutoSavePath);
            EventStore.Replace(_competitors,_event.Competitors); EventStore.Replace(_classRules,_event.ClassRules); EventStore.Replace(_runs,_event.Runs); EventStore.Replace(_results,_event.Results); EventStore.Replace(_auditLog,_event.AuditLog);
            EventStore.Replace(_displayLines,_event.DisplayLines.Count==0?DefaultDisplayLines():_event.DisplayLines);
            RestoreChannelAssignments(_event.ChannelAssignments.Count == 0 ? LoadDefaultChannelAssignments() : _event.ChannelAssignments);
            RestoreTrackMode(_event.TrackMode);
            ApplyPrinterSettingsFromEvent();
            ApplyLiveSettingsFromEvent();
            ApplyHardwareSettingsFromEvent();
            RestoreTheme(_event.ThemeMode);
            // The next run number follows the highest recorded one, not the count of results: with
            // results for runs 3 and 7 the next run is 8.
            SetRunNumber(_results.Count==0?1:_results.Max(r=>r.RunNo)+1);
            AddLog("Evenement courant et parametres restaures");
        }
        catch (Exception ex) { AddLog("Restauration des parametres impossible: "+ex.Message); }
    }

    /// <summary>
    /// Checks the two Timy ports and then the MT1 port, matching the port name without regard to
    /// case. It returns the label of the first open port using that name, or null. The display port
    /// is not checked.
    /// </summary>
    private string? FindOpenSerialPortOwner(string portName)
    {
        if (_timySerial?.IsOpen == true && string.Equals(_timySerial.PortName, portName, StringComparison.OrdinalIgnoreCase)) return "Timy USB/COM #1";
        if (_timy2Serial?.IsOpen == true && string.Equals(_timy2Serial.PortName, portName, StringComparison.OrdinalIgnoreCase)) return "Timy USB/COM #2";
        if (_mt1Serial?.IsOpen == true && string.Equals(_mt1Serial.PortName, portName, StringComparison.OrdinalIgnoreCase)) return "MT1 COM";
        return null;
    }

    /// <summary>
    /// Unlike the auto-save restore, nothing here catches an exception from EventStore.Load.
    /// `_eventPath` is set so later saves go back to the chosen file, and saved channel assignments
    /// are applied even when the list is empty.
    /// </summary>
    private void LoadEvent()
    {
        using var dlg = new OpenFileDialog { Title="Charger evenement", Filter="Evenement Drag Racing|*.evt" };
        if (dlg.ShowDialog(this)!=DialogResult.OK) return;
        _event=EventStore.Load(dlg.FileName); _eventPath=dlg.FileName;
        EventStore.Replace(_competitors,_event.Competitors); EventStore.Replace(_classRules,_event.ClassRules); EventStore.Replace(_runs,_event.Runs); EventStore.Replace(_results,_event.Results); EventStore.Replace(_auditLog,_event.AuditLog);
        EventStore.Replace(_displayLines,_event.DisplayLines.Count==0?DefaultDisplayLines():_event.DisplayLines);
        RestoreChannelAssignments(_event.ChannelAssignments);
        RestoreTrackMode(_event.TrackMode);
        ApplyPrinterSettingsFromEvent();
        ApplyLiveSettingsFromEvent();
        ApplyHardwareSettingsFromEvent();
        RestoreTheme(_event.ThemeMode);
        SetRunNumber(_results.Count==0?1:_results.Max(r=>r.RunNo)+1); _loadedRun=null; ClearLanes(); RefreshCategoryFilter(); RefreshParticipantGrid(); UpdateRunQueueDisplay(); AddLog("Evenement charge: "+_event.Name);
    }

    private void ExportEvent()
    {
        // The suggested file name comes from the event name passed through MakeSafeFileName. A
        // blank name falls back to a generic one.
        using var dlg=new SaveFileDialog{Title="Exporter evenement",Filter="Evenement Drag Racing|*.evt",FileName=MakeSafeFileName(string.IsNullOrWhiteSpace(_event.Name)?"drag-racing-event":_event.Name)+".evt"};
        // After a successful export `_eventPath` points at the exported file, so every later
        // SaveCurrentEvent call writes there.
        if(dlg.ShowDialog(this)==DialogResult.OK){SaveCurrentEvent(dlg.FileName);_eventPath=dlg.FileName;AddLog("Evenement exporte: "+Path.GetFileName(dlg.FileName));}
    }

    /// <summary>
    /// Settings are copied from the controls into `_event` before the collections, so one save
    /// carries both. Each collection is copied with ToList into a new list. Edits made to the live
    /// collections after this call only reach `_event` at the next save. The target file is the
    /// explicit path, else `_eventPath`, else the auto-save path.
    /// </summary>
    private void SaveCurrentEvent(string? path = null)
    {
        SavePrinterSettingsToEvent();
        SaveLiveSettingsToEvent();
        SaveChannelSettingsToEvent();
        SaveHardwareSettingsToEvent();
        _event.Competitors=_competitors.ToList();
        _event.ClassRules=_classRules.ToList();
        _event.Runs=_runs.ToList();
        _event.Results=_results.ToList();
        _event.DisplayLines=_displayLines.ToList();
        _event.AuditLog=_auditLog.ToList();
        _event.TrackMode=CurrentTrackMode();
        // When no theme is selected, the value "Sombre" is stored.
        _event.ThemeMode=_themeMode.SelectedItem?.ToString()??"Sombre";
        EventStore.Save(path??_eventPath??EventStore.AutoSavePath,_event);
    }

    /// <summary>
    /// A blank mode is replaced by "Sombre". If no item is selected after the assignment, the first
    /// item is taken.
    /// </summary>
    private void RestoreTheme(string mode)
    {
        _themeMode.SelectedItem = string.IsNullOrWhiteSpace(mode) ? "Sombre" : mode;
        if (_themeMode.SelectedIndex < 0) _themeMode.SelectedIndex = 0;
        ApplySelectedTheme(false);
    }

    private void ApplyPrinterSettingsFromEvent()
    {
        _ticketPrinterLane1Ip.Text = _event.TicketPrinterLane1Ip;
        // A stored port of zero or below is shown as 9100. The same rule applies to lane 2 below.
        _ticketPrinterLane1Port.Text = (_event.TicketPrinterLane1Port <= 0 ? 9100 : _event.TicketPrinterLane1Port).ToString(CultureInfo.InvariantCulture);
        _ticketPrinterLane2Ip.Text = _event.TicketPrinterLane2Ip;
        _ticketPrinterLane2Port.Text = (_event.TicketPrinterLane2Port <= 0 ? 9100 : _event.TicketPrinterLane2Port).ToString(CultureInfo.InvariantCulture);
        _combineLaneTickets.Checked = _event.CombineLaneTickets;
        // A stored copy count of zero or below becomes 2, and the result is kept within the
        // control's range. For example, 5 with a maximum of 4 gives 4.
        _combinedTicketCopies.Value = Math.Clamp(_event.CombinedTicketCopies <= 0 ? 2 : _event.CombinedTicketCopies, (int)_combinedTicketCopies.Minimum, (int)_combinedTicketCopies.Maximum);
    }

    private void ApplyLiveSettingsFromEvent()
    {
        _livePublishingEnabled.Checked = _event.LivePublishingEnabled;
        // A blank stored slug is shown as "demo".
        _liveSlug.Text = string.IsNullOrWhiteSpace(_event.LiveSlug) ? "demo" : _event.LiveSlug;
        _liveToken.Text = _event.LiveToken;
        _sendResultsToTimy.Checked = _event.SendResultsToTimy;
    }

    private void ApplyHardwareSettingsFromEvent()
    {
        _timyEnabled.Checked = _event.TimyEnabled;
        RestorePortSelection(_timyPort, _event.TimyPort, 0);

        _timy2Enabled.Checked = _event.Timy2Enabled;
        // The second Timy falls back to the second port in the list when there is one. With 3
        // items Math.Min gives 1, with 1 item 0, and with an empty list -1.
        RestorePortSelection(_timy2Port, _event.Timy2Port, Math.Min(1, _timy2Port.Items.Count - 1));

        _mt1TcpEnabled.Checked = _event.Mt1TcpEnabled;
        _mt1ComEnabled.Checked = _event.Mt1ComEnabled;
        RestorePortSelection(_mt1Port, _event.Mt1Port, 0);

        _displayEnabled.Checked = _event.DisplayEnabled;
        RestorePortSelection(_displayPort, _event.DisplayPort, 0);

        // Saved numeric values are clamped to each control's Minimum and Maximum. Without the
        // clamp, setting Value outside that range would throw.
        _speedDistance.Value = Math.Clamp(_event.SpeedDistance, _speedDistance.Minimum, _speedDistance.Maximum);
        SelectComboValue(_speedDistanceUnit, _event.SpeedDistanceUnit, "metres");
        SelectComboValue(_speedUnit, _event.SpeedUnit, "km/h");
        _autoStartToggle.Checked = _event.AutoStartEnabled;
        _autoStartTimeout.Value = Math.Clamp(_event.AutoStartTimeout, _autoStartTimeout.Minimum, _autoStartTimeout.Maximum);
        _autoStartMinDelay.Value = Math.Clamp(_event.AutoStartMinDelay, _autoStartMinDelay.Minimum, _autoStartMinDelay.Maximum);
        _autoStartMaxDelay.Value = Math.Clamp(_event.AutoStartMaxDelay, _autoStartMaxDelay.Minimum, _autoStartMaxDelay.Maximum);
    }

    /// <summary>
    /// Picks the item whose text matches the value without regard to case, using the fallback when
    /// the value is blank. When nothing matches, SelectedItem is set to null, and the first item is
    /// taken instead if the list has any.
    /// </summary>
    private static void SelectComboValue(ComboBox combo, string value, string fallback)
    {
        string selected = string.IsNullOrWhiteSpace(value) ? fallback : value;
        combo.SelectedItem = combo.Items.Cast<object>().FirstOrDefault(item => string.Equals(item?.ToString(), selected, StringComparison.OrdinalIgnoreCase));
        if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// IP addresses are stored trimmed. Ports go through ParsePort.
    /// </summary>
    private void SavePrinterSettingsToEvent()
    {
        _event.TicketPrinterLane1Ip = _ticketPrinterLane1Ip.Text.Trim();
        _event.TicketPrinterLane1Port = ParsePort(_ticketPrinterLane1Port.Text);
        _event.TicketPrinterLane2Ip = _ticketPrinterLane2Ip.Text.Trim();
        _event.TicketPrinterLane2Port = ParsePort(_ticketPrinterLane2Port.Text);
        _event.CombineLaneTickets = _combineLaneTickets.Checked;
        _event.CombinedTicketCopies = (int)_combinedTicketCopies.Value;
    }

    private void SaveLiveSettingsToEvent()
    {
        _event.LivePublishingEnabled = _livePublishingEnabled.Checked;
        // The slug is stored after CleanSlug, so the saved form is the normalised one, for example
        // "demo" when the box is blank.
        _event.LiveSlug = CleanSlug(_liveSlug.Text);
        _event.LiveToken = _liveToken.Text.Trim();
        _event.SendResultsToTimy = _sendResultsToTimy.Checked;
    }

    private void SaveHardwareSettingsToEvent()
    {
        _event.TimyEnabled = _timyEnabled.Checked;
        // When no list item is selected, the text typed in the box is stored instead. The same
        // applies to the other port boxes below.
        _event.TimyPort = _timyPort.SelectedItem?.ToString() ?? _timyPort.Text.Trim();
        _event.Timy2Enabled = _timy2Enabled.Checked;
        _event.Timy2Port = _timy2Port.SelectedItem?.ToString() ?? _timy2Port.Text.Trim();
        _event.Mt1TcpEnabled = _mt1TcpEnabled.Checked;
        _event.Mt1ComEnabled = _mt1ComEnabled.Checked;
        _event.Mt1Port = _mt1Port.SelectedItem?.ToString() ?? _mt1Port.Text.Trim();
        _event.DisplayEnabled = _displayEnabled.Checked;
        _event.DisplayPort = _displayPort.SelectedItem?.ToString() ?? _displayPort.Text.Trim();
        _event.SpeedDistance = _speedDistance.Value;
        // These unit fallbacks match the defaults SelectComboValue uses when loading.
        _event.SpeedDistanceUnit = _speedDistanceUnit.SelectedItem?.ToString() ?? "metres";
        _event.SpeedUnit = _speedUnit.SelectedItem?.ToString() ?? "km/h";
        _event.AutoStartEnabled = _autoStartToggle.Checked;
        _event.AutoStartTimeout = _autoStartTimeout.Value;
        _event.AutoStartMinDelay = _autoStartMinDelay.Value;
        _event.AutoStartMaxDelay = _autoStartMaxDelay.Value;
    }

    /// <summary>
    /// Builds the text once and offers it to each Timy serial port and to the USB bridge when one
    /// exists. `sent` counts only successful writes, and closed ports are skipped without an error.
    /// Everything ends in a single log line. For example, one open port plus a failing bridge logs
    /// 1 send and one error.
    /// </summary>
    private void SendResultsToTimyDevices(IReadOnlyList<RunResult> results)
    {
        string text = BuildTimyResultText(results);
        int sent = 0;
        var errors = new List<string>();
        SendTimySerial(_timySerial, "Timy 1 COM", text, ref sent, errors);
        SendTimySerial(_timy2Serial, "Timy 2 COM", text, ref sent, errors);
        if (_timyUsbBridge != null)
        {
            // The error is reported from the innermost exception's message.
            try { _timyUsbBridge.Send(text); sent++; }
            catch (Exception ex) { errors.Add("Timy USB: " + ex.GetBaseException().Message); }
        }
        AddLog(errors.Count == 0 ? $"Resultats envoyes au Timy ({sent})" : $"Resultats Timy: {sent} envoi(s), erreurs: {string.Join(" | ", errors)}");
    }

    /// <summary>
    /// `sent` goes up only after Write returns. A carriage return is appended, so the final line is
    /// ended like the others.
    /// </summary>
    private static void SendTimySerial(SerialPort? serial, string label, string text, ref int sent, List<string> errors)
    {
        if (serial?.IsOpen != true) return;
        try { serial.Write(text + "\r"); sent++; }
        catch (Exception ex) { errors.Add(label + ": " + ex.Message); }
    }

    /// <summary>
    /// Needs at least one result, because the run number is read with First, which throws on an
    /// empty list. Each lane gives four lines in lane order, for example "ET 6.123 RT 0.456". The
    /// last of the four is WIN for a winner and the status otherwise. Lines are joined with
    /// carriage returns.
    /// </summary>
    private string BuildTimyResultText(IReadOnlyList<RunResult> results)
    {
        var lines = new List<string> { "PELDEVIK DRAG RACING", $"RUN {results.First().RunNo}" };
        foreach (var result in results.OrderBy(r => r.Lane))
        {
            lines.Add($"L{result.Lane} #{result.Number} {result.Name}");
            lines.Add("ET " + FormatResultSeconds(PrimaryEtForCurrentDistance(result)) + " RT " + FormatResultSeconds(result.Reaction));
            lines.Add("FIN " + FormatResultSeconds(result.Finish) + " TOTAL " + FormatResultSeconds(result.Total));
            lines.Add(result.Winner ? "WIN" : result.Status);
        }
        return string.Join("\r", lines);
    }

    /// <summary>
    /// Picks the time shown as ET from the track mode. 1000 ft uses Et1000, falling back to Finish.
    /// 100 m, 200 m and 1/4 mile use Finish. Any other mode uses EtEighth, falling back to Finish.
    /// </summary>
    private double? PrimaryEtForCurrentDistance(RunResult result) => CurrentTrackMode() switch
    {
        "100 m" => result.Finish,
        "200 m" => result.Finish,
        "1000 ft" => result.Et1000 ?? result.Finish,
        "1/4 mile / 400 m" => result.Finish,
        _ => result.EtEighth ?? result.Finish
    };

    /// <summary>
    /// Three decimals with a culture-invariant point, so 6.1 prints as "6.100". A missing value
    /// prints as "--".
    /// </summary>
    private static string FormatResultSeconds(double? value) => value.HasValue ? value.Value.ToString("0.000", CultureInfo.InvariantCulture) : "--";

    /// <summary>
    /// Trims and lowercases the text and turns every character other than a letter, digit, hyphen
    /// or underscore into a hyphen. Hyphens are then trimmed from both ends. " Drag Cup 2! "
    /// becomes "drag-cup-2". Inner runs are not merged, so "a  b" becomes "a--b". An empty result
    /// becomes "demo".
    /// </summary>
    private static string CleanSlug(string? value)
    {
        string slug = new string((value ?? "").Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(slug) ? "demo" : slug;
    }

    /// <summary>
    /// The slug is cleaned and then URL-escaped before it is added to the server base.
    /// </summary>
    internal string SecretariatUrlForSettings() =>
        LiveServerUrl + "secretariat/?slug=" + Uri.EscapeDataString(CleanSlug(_liveSlug.Text));

    /// <summary>
    /// The live server's base address, from the program's settings.
    /// </summary>
    private static string LiveServerUrl => System.Configuration.ConfigurationManager.AppSettings["LiveServerUrl"] ?? "";

    /// <summary>
    /// Checks the raw box text, before any cleaning. Both the slug and the token must be non-blank.
    /// </summary>
    internal bool HasSecretariatAccessFields() => !string.IsNullOrWhiteSpace(_liveSlug.Text) && !string.IsNullOrWhiteSpace(_liveToken.Text);

    private string SecretariatUrl() => SecretariatUrlForSettings();

    /// <summary>
    /// Copies the live settings into `_event` first, so the dialog and the event agree, though
    /// nothing is written to disk here. The modal dialog shows the URL and token as read-only. The
    /// token label turns into a yellow warning when no token is set.
    /// </summary>
    internal void ShowSecretariatAccess()
    {
        SaveLiveSettingsToEvent();
        using var form = new Form
        {
            Text = "Acces secretariat",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(760, 330),
            MinimizeBox = false,
            MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            BackColor = AppTheme.Back,
            ForeColor = AppTheme.Text
        };
        var title = new Label { Text = "Acces multiposte secretariat", Location = new Point(22, 20), Size = new Size(700, 32), Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = AppTheme.Text };
        var message = new Label { Text = "Le secretariat peut imprimer et corriger les fiches pilotes. Les temps, departs et validations restent verrouilles sur le poste chronometreur.", Location = new Point(22, 58), Size = new Size(700, 44), ForeColor = AppTheme.Muted };
        var url = new TextBox { Text = SecretariatUrl(), Location = new Point(22, 130), Size = new Size(700, 34), ReadOnly = true };
        var token = new TextBox { Text = _liveToken.Text.Trim(), Location = new Point(22, 196), Size = new Size(700, 34), ReadOnly = true };
        var urlLabel = new Label { Text = "URL", Location = new Point(22, 106), Size = new Size(160, 22), ForeColor = AppTheme.Text };
        var tokenLabel = new Label { Text = string.IsNullOrWhiteSpace(token.Text) ? "Token non configure dans Parametres" : "Token", Location = new Point(22, 172), Size = new Size(360, 22), ForeColor = string.IsNullOrWhiteSpace(token.Text) ? Color.FromArgb(255, 210, 70) : AppTheme.Text };
        var open = new Button { Text = "Ouvrir", Location = new Point(410, 248), Size = new Size(100, 36) };
        var copy = new Button { Text = "Copier", Location = new Point(518, 248), Size = new Size(100, 36) };
        var close = new Button { Text = "Fermer", Location = new Point(626, 248), Size = new Size(96, 36), DialogResult = DialogResult.Cancel };
        // UseShellExecute is needed for a URL to open in the default browser. Without it,
        // Process.Start would try to run the URL as a program.
        open.Click += (_, _) => Process.Start(new ProcessStartInfo { FileName = url.Text, UseShellExecute = true });
        // URL and token are copied together as two labelled lines.
        copy.Click += (_, _) => { Clipboard.SetText($"URL: {url.Text}{Environment.NewLine}Token: {token.Text}"); AddLog("Acces secretariat copie dans le presse-papiers"); };
        form.Controls.AddRange(new Control[] { title, message, urlLabel, url, tokenLabel, token, open, copy, close });
        AppTheme.Apply(form);
        StyleActionButtons(form);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Does nothing when publishing is off or the token is blank. Unless forced, it also skips any
    /// call within one second of the last one. Otherwise it posts the JSON payload to the server's
    /// update endpoint with the token in a header and a 4-second timeout. Failures are logged only
    /// for forced calls, so routine publishes fail silently.
    /// </summary>
    private async Task PublishLiveStateAsync(bool force = false)
    {
        if (!_livePublishingEnabled.Checked) return;
        string slug = CleanSlug(_liveSlug.Text);
        string token = _liveToken.Text.Trim();
        if (string.IsNullOrWhiteSpace(token)) return;
        // For example, a call 0.4 s after the last publish returns here.
        if (!force && (DateTime.UtcNow - _lastLivePublishUtc).TotalSeconds < 1.0) return;
        // Exchange sets the flag and returns its previous value. A 1 means another publish is
        // still in flight, so this one is dropped rather than queued.
        if (Interlocked.Exchange(ref _livePublishRunning, 1) == 1) return;
        // The time is recorded before sending, so a failed attempt also holds off the next
        // unforced publish for a second.
        _lastLivePublishUtc = DateTime.UtcNow;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            using var request = new HttpRequestMessage(HttpMethod.Post, LiveServerUrl + "api/update.php");
            request.Headers.Add("X-Drag-Token", token);
            // Serializing as object makes System.Text.Json use the payload's runtime type, so all
            // its properties are written.
            request.Content = new StringContent(JsonSerializer.Serialize<object>(BuildLivePayload(slug)), Encoding.UTF8, "application/json");
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode && force) AddLivePublishLog($"Publication live refusee: HTTP {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            if (force) AddLivePublishLog("Publication live impossible: " + ex.Message);
        }
        finally
        {
            // The flag is released in finally, so a failed or timed-out request does not block
            // every later publish.
            Interlocked.Exchange(ref _livePublishRunning, 0);
        }
    }

    /// <summary>
    /// BeginInvoke needs a live window handle, so the message is dropped once the form is disposed
    /// or before its handle exists. The log call is queued on the UI thread instead of running
    /// inline.
    /// </summary>
    private void AddLivePublishLog(string message)
    {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() => AddLog(message));
    }
}
