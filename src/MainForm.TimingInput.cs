/*
 * Turns timing hardware input into lane timings for a two-lane race form. Serial bytes and ALGE
 * Timy USB bridge events arrive off the UI thread, are split into lines and posted with
 * BeginInvoke to HandleRawLine. HandleRawLine drops Timy running-clock frames, parses impulses and
 * drops repeats, then ApplyImpulse routes each impulse by the channel selectors to a lane field
 * and recalculates. Timy times of day also keep a PC-to-Timy clock offset, which is set on the
 * first frame or when armed and then watched for drift. The same code runs the auto-start
 * countdown and keeps the participant grid in step with the lanes and results.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace Peldevik.DragRacing.Local;

internal sealed partial class MainForm : Form
{
    private async Task AutoStartIfReadyAsync()
    {
        // A non-null _autoStartCts marks a wait already in progress, so repeated calls do not
        // stack; the finally block below clears it only after the tree sequence has also finished.
        if (!_autoStartToggle.Checked || !_startLocked || _autoStartCts is not null) return;
        // Only lanes that hold a competitor must be staged; with both lanes empty there is nothing
        // to start.
        bool needsLane1 = _lane1.Competitor is not null, needsLane2 = _lane2.Competitor is not null;
        if (!needsLane1 && !needsLane2) return;
        // Cancelling this source makes either Task.Delay throw TaskCanceledException, which the
        // catch swallows; the finally then disposes and nulls it so a later call can start again.
        _autoStartCts = new CancellationTokenSource();
        var token = _autoStartCts.Token;
        var startedAt = DateTime.UtcNow;
        try
        {
            while (!token.IsCancellationRequested)
            {
                bool lane1Ready = !needsLane1 || _lane1.IsStaged;
                bool lane2Ready = !needsLane2 || _lane2.IsStaged;
                if (lane1Ready && lane2Ready) break;
                // The timeout counts total waiting time from startedAt, not time since the last
                // staging change, and returns without starting the tree.
                if ((DateTime.UtcNow - startedAt).TotalSeconds >= (double)_autoStartTimeout.Value)
                {
                    AddLog("AutoStart timeout: une lane n'est pas staged");
                    return;
                }
                // The lanes are polled every 100 ms rather than notified.
                await Task.Delay(100, token);
            }
            // maxDelay is clamped so a maximum below the minimum gives a fixed delay; with min 1.0
            // and max 3.0, NextDouble 0.25 gives 1.0 + 0.25 × 2.0 = 1.5 s.
            double minDelay = (double)_autoStartMinDelay.Value, maxDelay = Math.Max(minDelay, (double)_autoStartMaxDelay.Value);
            double delay = minDelay + Random.Shared.NextDouble() * (maxDelay - minDelay);
            AddLog($"AutoStart: depart dans {delay:0.0}s");
            await Task.Delay(TimeSpan.FromSeconds(delay), token);
            await RunTreeSequenceAsync(forceLocalGreen:false);
        }
        catch (TaskCanceledException) { }
        finally { _autoStartCts?.Dispose(); _autoStartCts = null; }
    }

    /// <summary>
    /// Fills the lane's display fields from the competitor; the dial-in prints with up to three
    /// decimals, so 10.5 shows as "10.5". The fallback is empty because a competitor is always set
    /// here.
    /// </summary>
    private static void SetLane(LaneState lane, Label label, Competitor c)
    {
        lane.Competitor = c; lane.Driver = c.Number + " - " + c.Name;
        lane.Vehicle = $"{c.Category}  {c.Vehicle}  Dial-in {c.DialIn:0.###}"; lane.Status = "A DEPART"; UpdateLaneLabel(lane, label, "");
    }

    private static void UpdateLaneLabel(LaneState lane, Label label, string fallback)
    {
        // The fallback text appears only while the lane has no competitor.
        if (lane.Competitor is null) { label.Text = "A depart: " + fallback; return; }
        var c = lane.Competitor; label.Text = $"A depart: {c.Number} - {c.Name}\n{c.Category} / {c.Vehicle}";
    }

    /// <summary>
    /// Rebuilds the list as "Toutes" plus each distinct non-blank category in sorted order, and
    /// keeps the previous choice only if that category still exists.
    /// </summary>
    private void RefreshCategoryFilter()
    {
        var current = _categoryFilter.SelectedItem?.ToString();
        _categoryFilter.Items.Clear(); _categoryFilter.Items.Add("Toutes");
        foreach (var cat in _competitors.Select(c => c.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c)) _categoryFilter.Items.Add(cat);
        _categoryFilter.SelectedItem = current is not null && _categoryFilter.Items.Contains(current) ? current : "Toutes";
    }

    /// <summary>
    /// Lists competitors who can still be called to a lane. Outside free practice, numbers already
    /// on a lane or already in the results are hidden, compared case-insensitively. Competitors
    /// without a number are always listed. Sorting is by the number as text, so "10" comes before
    /// "9".
    /// </summary>
    private void RefreshParticipantGrid()
    {
        string cat = _categoryFilter.SelectedItem?.ToString() ?? "Toutes";
        var unavailable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!_freePracticeToggle.Checked)
        {
            if (!string.IsNullOrWhiteSpace(_lane1.Competitor?.Number)) unavailable.Add(_lane1.Competitor!.Number!);
            if (!string.IsNullOrWhiteSpace(_lane2.Competitor?.Number)) unavailable.Add(_lane2.Competitor!.Number!);
            foreach (var n in _results.Select(r => r.Number).Where(n => !string.IsNullOrWhiteSpace(n))) unavailable.Add(n!);
        }
        // The category test is an exact, case-sensitive match against the filter text.
        var all = _competitors.Where(c => cat == "Toutes" || c.Category == cat);
        var available = all.Where(c => string.IsNullOrWhiteSpace(c.Number) || !unavailable.Contains(c.Number)).OrderBy(c => c.Number).ToList();
        // A new BindingList on each refresh rebinds the grid, which is why the columns are hidden
        // and restyled every time.
        _participantGrid.DataSource = new BindingList<Competitor>(available);
        foreach (System.Windows.Forms.DataGridViewColumn column in _participantGrid.Columns)
            column.Visible = column.DataPropertyName is "Number" or "Name" or "Category";
        StyleParticipantColumns();
        // The end-of-run message appears only when nothing is left to call and both lanes are
        // empty.
        if (available.Count == 0 && _lane1.Competitor is null && _lane2.Competitor is null)
            _status.Text = "Run termine: plus de pilote disponible dans la liste";
    }

    /// <summary>
    /// The participant grid's fonts, made once: every refresh restyles the grid.
    /// </summary>
    private static readonly Font ParticipantNumberFont = new("Segoe UI", 11.5f, FontStyle.Bold), ParticipantFont = new("Segoe UI", 11f, FontStyle.Bold), ParticipantHeaderFont = new("Segoe UI", 10.5f, FontStyle.Bold);

    /// <summary>
    /// Each column lookup by name returns null when no such column exists, so any block whose
    /// column is missing is skipped.
    /// </summary>
    private void StyleParticipantColumns()
    {
        var number = _participantGrid.Columns["Number"];
        if (number is not null)
        {
            number.HeaderText = "Number"; number.Width = 68;
            number.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            number.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            number.DefaultCellStyle.Font = ParticipantNumberFont;
        }
        var name = _participantGrid.Columns["Name"];
        if (name is not null)
        {
            // Name takes the width left after the fixed Number and Category columns.
            name.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            name.DefaultCellStyle.Font = ParticipantFont;
        }
        var category = _participantGrid.Columns["Category"];
        if (category is not null)
        {
            category.Width = 110; category.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            category.DefaultCellStyle.Font = ParticipantFont;
        }
        _participantGrid.ColumnHeadersDefaultCellStyle.Font = ParticipantHeaderFont;
        _participantGrid.RowTemplate.Height = 32;
    }

    /// <summary>
    /// Opens the port at 9600 baud, 8 data bits, no parity, one stop bit, with ASCII text. The
    /// handler is attached before Open, so no data is missed. Open can throw, and that escapes to
    /// the caller, which owns the returned port.
    /// </summary>
    private SerialPort OpenSerial(string portName, string label)
    {
        var serial = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One)
        { Encoding = Encoding.ASCII, ReadTimeout = 1000 };
        // The buffer keeps a partial line from one DataReceived event until its terminator arrives
        // in a later one.
        var buffer = new StringBuilder();
        var bufferLock = new object();

        // SerialPort raises DataReceived on a secondary thread, so the buffer is guarded by the
        // lock, and all UI work is posted with BeginInvoke.
        serial.DataReceived += (_, _) =>
        {
            try
            {
                var chunk = serial.ReadExisting();
                if (string.IsNullOrEmpty(chunk)) return;
                lock (bufferLock)
                {
                    buffer.Append(chunk);
                    // Takes every complete line now in the buffer; any unterminated tail stays for
                    // the next chunk.
                    while (TryTakeSerialLine(buffer, out var line))
                    {
                        // Blank lines, such as a leading terminator, are dropped here.
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        BeginInvoke(() => HandleRawLine(line, label));
                    }
                }
            }
            catch (Exception ex) { BeginInvoke(() => AddLog($"{label}: {ex.Message}")); }
        };

        serial.Open();
        AddLog($"{label}: connecte {portName}");
        return serial;
    }

    /// <summary>
    /// Cuts the first line ending at CR or LF, then also consumes any run of CR/LF after it, so
    /// CRLF and blank lines count as one break. For example, "A1\r\n\r\nB" yields "A1" and leaves
    /// "B". With no terminator it returns false and leaves the buffer untouched.
    /// </summary>
    private static bool TryTakeSerialLine(StringBuilder buffer, out string line)
    {
        line = "";
        for (int i = 0; i < buffer.Length; i++)
        {
            if (buffer[i] is not ('\n' or '\r')) continue;
            line = buffer.ToString(0, i);
            int consume = i + 1;
            while (consume < buffer.Length && buffer[consume] is '\n' or '\r') consume++;
            buffer.Remove(0, consume);
            return true;
        }
        return false;
    }

    private void OpenNativeTimyUsb()
    {
        // Without the bridge DLL the method logs, shows an error box and returns before creating
        // anything.
        if (!AlgeTimyUsbBridge.IsAvailable) { AddLog("ALGE Timy USB: DLL absente"); MessageBox.Show(this, "La DLL officielle ALGE Timy USB est introuvable dans le dossier de l'application.", "Timy USB natif", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        try
        {
            // Handlers are attached before Start so early frames are not lost.
            _timyUsbBridge = new AlgeTimyUsbBridge(this);
            _timyUsbBridge.LineReceived += (deviceId, line) =>
            {
                // Frames from a device with no assigned timer number are dropped. Assigned frames
                // go to the UI thread with that number; the label keeps "Timy", so clock handling
                // applies.
                if (!_nativeTimyAssignments.TryGetValue(deviceId, out int timerNo)) return;
                BeginInvoke(() => HandleRawLine(line, $"Timy USB #{deviceId}", timerNo));
            };
            _timyUsbBridge.RawReceived += (deviceId, line) =>
            {
                if (!_nativeTimyAssignments.TryGetValue(deviceId, out int timerNo)) return;
                BeginInvoke(() => HandleRawLine(line, $"Timy USB #{deviceId} RAW", timerNo));
            };
            _timyUsbBridge.StatusChanged += message => BeginInvoke(() => AddLog(message));
            _timyUsbBridge.Start();
            // Lists the assignments sorted by timer number.
            string assignments = string.Join(", ", _nativeTimyAssignments.OrderBy(pair => pair.Value).Select(pair => $"Timy {pair.Value}=USB #{pair.Key}"));
            AddLog($"ALGE Timy USB connecte: {assignments}");
        }
        catch (Exception ex)
        {
            // On failure the bridge reference is cleared, and the error is reported from its
            // innermost exception.
            _timyUsbBridge = null;
            AddLog("ALGE Timy USB: " + ex.GetBaseException().Message);
            MessageBox.Show(this, "Impossible d'ouvrir l'interface USB native ALGE.\n\n" + ex.GetBaseException().Message, "Timy USB natif", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Reads the device id after "USB #" up to the first space. For example, "USB #3 (x)" gives 3.
    /// Text that is non-numeric or empty, or an id of zero or less, gives false.
    /// </summary>
    private static bool TryParseNativeTimySelection(string selection, out int deviceId)
    {
        deviceId = 0;
        if (!selection.StartsWith("USB #", StringComparison.OrdinalIgnoreCase)) return false;
        int start = "USB #".Length;
        int end = selection.IndexOf(' ', start);
        string number = end > start ? selection[start..end] : selection[start..];
        return int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out deviceId) && deviceId > 0;
    }

    private void HandleRawLine(string line, string source)
    {
        // The timer number comes from the label: 2 only if it contains "Timy 2", otherwise 1.
        HandleRawLine(line, source, source.Contains("Timy 2", StringComparison.OrdinalIgnoreCase) ? 2 : 1);
    }

    private void HandleRawLine(string line, string source, int timerNo)
    {
        // Order matters here. A Timy presence frame updates the clock offset before the
        // running-clock check, so a digits-only "TIMY:" frame still feeds the clock but goes no
        // further.
        bool isTimy = source.Contains("Timy", StringComparison.OrdinalIgnoreCase);
        if (isTimy && TryParseTimyPresenceClock(line, out var timyClock)) ObserveTimyClock(timyClock, source, line);
        if (IsTimyRunningClockFrame(line)) return;
        TimingFrameReceived?.Invoke(source, timerNo, line);
        // Unparsed lines are logged and re-raised with an IGNORE suffix, so frame listeners see
        // both the raw and ignored forms.
        if (!TimyParser.TryParse(line, out var impulse)) { AddLog($"{source}: ignore {line.Trim()}"); TimingFrameReceived?.Invoke($"{source} IGNORE", timerNo, line); return; }
        // Repeats are dropped before the clock is observed and before any lane changes.
        if (IsDuplicateTimingFrame(timerNo, impulse, line)) return;
        if (isTimy) ObserveTimyClock(impulse.TimeOfDay, source, line);
        TimingFrameReceived?.Invoke($"{source} PARSE OK {NormalizeTimingChannel(impulse.Channel)}", timerNo, line);
        AddLog($"{source}: {impulse.Channel} -> {NormalizeTimingChannel(impulse.Channel)} {FormatTod(impulse.TimeOfDay)}");
        ApplyImpulse(impulse, timerNo);
    }

    /// <summary>
    /// Compares the Timy time with the PC's local time of day. The first offset, or any offset
    /// while armed, is adopted. After that, only a drift of at least TimySyncWarningSeconds,
    /// wrapped to ±12 h, raises a warning, and no more often than the cooldown allows. For example,
    /// a stored offset of +0.200 s and a new one of +2.700 s give a drift of +2.500 s.
    /// </summary>
    private void ObserveTimyClock(TimeSpan timyTime, string source, string rawLine)
    {
        TimeSpan pcTime = DateTime.Now.TimeOfDay;
        TimeSpan offset = ComputeClockOffset(timyTime, pcTime);
        if (_timySyncArmed || _timyClockOffset is null) { ApplyTimySynchronization(offset, source, rawLine); return; }
        TimeSpan drift = offset - _timyClockOffset.Value;
        if (drift > TimeSpan.FromHours(12)) drift -= TimeSpan.FromDays(1);
        if (drift < -TimeSpan.FromHours(12)) drift += TimeSpan.FromDays(1);
        if (Math.Abs(drift.TotalSeconds) < TimySyncWarningSeconds) return;
        if ((DateTime.UtcNow - _lastTimySyncWarningUtc).TotalMinutes < TimySyncWarningCooldownMinutes) return;
        _lastTimySyncWarningUtc = DateTime.UtcNow;
        AddLog("Alerte synchro Timy: ecart detecte " + FormatOffset(drift));
        // Answering Yes only arms resynchronisation; the offset changes on the next Timy frame
        // that carries a time.
        if (MessageBox.Show(this, $"L'ecart entre l'horloge PC et le Timy a change de {FormatOffset(drift)}.\n\nVoulez-vous resynchroniser le logiciel sur la prochaine trame Timy ?", "Synchronisation Timy", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) ArmTimySynchronization();
    }

    private void ApplyTimySynchronization(TimeSpan offset, string source, string rawLine)
    {
        _timyClockOffset = offset;
        _lastTimySyncUtc = DateTime.UtcNow;
        // Clearing the armed flag means only one frame is consumed by an armed sync.
        _timySyncArmed = false;
        AddLog($"Synchro Timy OK ({source}): offset {FormatOffset(offset)}");
        TimingFrameReceived?.Invoke("SYNCHRO TIMY", 1, $"Offset {FormatOffset(offset)} depuis {source}\r\n{rawLine.Trim()}");
    }

    private void PromptTimySynchronization()
    {
        // The flag is set before the dialog and never reset here, so the prompt appears at most
        // once and only while a Timy is connected.
        if (_timySyncPromptShown || !IsAnyTimyConnected()) return;
        _timySyncPromptShown = true;
        if (MessageBox.Show(this, "Timy connecte.\n\nIl est recommande de synchroniser le logiciel sur l'heure interne du Timy avant de chronometrer.\n\nCliquez Oui, puis envoyez une impulsion test ou attendez une trame Timy contenant l'heure.", "Synchronisation Timy", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            ArmTimySynchronization();
    }

    private void ArmTimySynchronization()
    {
        _timySyncArmed = true;
        AddLog("Synchro Timy armee: attente de la prochaine trame Timy avec heure");
        TimingFrameReceived?.Invoke("SYNCHRO TIMY", 1, "Attente de la prochaine trame Timy avec heure");
    }

    /// <summary>
    /// True for "TIMY:" followed only by six or more digits, such as "TIMY: 123456"; "TIMY:
    /// 12:34:56" is false because the colons are not digits.
    /// </summary>
    private static bool IsTimyRunningClockFrame(string line)
    {
        string clean = line.Trim();
        if (!clean.StartsWith("TIMY:", StringComparison.OrdinalIgnoreCase)) return false;
        string value = clean["TIMY:".Length..].Trim();
        return value.Length >= 6 && value.All(char.IsDigit);
    }

    /// <summary>
    /// First looks anywhere after "TIMY:" for h:mm:ss with an optional fraction of 1–4 digits after
    /// "." or ",". Otherwise it takes the digits alone, using the first six as hhmmss and digits
    /// 7–10 as the fraction. For example, "TIMY: 0930151234" gives 09:30:15 with fraction "1234".
    /// </summary>
    private static bool TryParseTimyPresenceClock(string line, out TimeSpan time)
    {
        time = TimeSpan.Zero;
        string clean = line.Trim();
        if (!clean.StartsWith("TIMY:", StringComparison.OrdinalIgnoreCase)) return false;
        string value = clean["TIMY:".Length..].Trim();
        var pattern = Regex.Match(value, @"(?<h>\d{1,2}):(?<m>\d{2}):(?<s>\d{2})(?:[\.,](?<f>\d{1,4}))?");
        if (pattern.Success) return TryBuildTime(pattern.Groups["h"].Value, pattern.Groups["m"].Value, pattern.Groups["s"].Value, pattern.Groups["f"].Value, out time);
        string digits = new(value.Where(char.IsDigit).ToArray());
        if (digits.Length < 6) return false;
        return TryBuildTime(digits[..2], digits[2..4], digits[4..6], digits.Length > 6 ? digits[6..Math.Min(digits.Length, 10)] : "", out time);
    }

    /// <summary>
    /// Rejects hours outside 0–23 and minutes or seconds outside 0–59. The fraction is read as
    /// decimal digits of a second, padded or cut to 7 digits, which equals ticks; "789" becomes
    /// 7890000 ticks, or 0.789 s.
    /// </summary>
    private static bool TryBuildTime(string hoursText, string minutesText, string secondsText, string fractionText, out TimeSpan time)
    {
        time = TimeSpan.Zero;
        if (!int.TryParse(hoursText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hours) ||
            !int.TryParse(minutesText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes) ||
            !int.TryParse(secondsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds) ||
            hours is < 0 or > 23 || minutes is < 0 or > 59 || seconds is < 0 or > 59) return false;
        long fraction = 0;
        if (!string.IsNullOrWhiteSpace(fractionText))
        {
            string padded = fractionText.PadRight(7, '0')[..7];
            if (!int.TryParse(padded, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)) return false;
            fraction = parsed;
        }
        time = new TimeSpan(0, hours, minutes, seconds).Add(TimeSpan.FromTicks(fraction));
        return true;
    }

    /// <summary>
    /// Wraps the difference into ±12 h across midnight. For example, Timy 00:00:01 against PC
    /// 23:59:59 gives −23:59:58, and adding one day yields +2 s.
    /// </summary>
    private static TimeSpan ComputeClockOffset(TimeSpan referenceTime, TimeSpan pcTime)
    {
        TimeSpan offset = referenceTime - pcTime;
        if (offset > TimeSpan.FromHours(12)) offset -= TimeSpan.FromDays(1);
        if (offset < -TimeSpan.FromHours(12)) offset += TimeSpan.FromDays(1);
        return offset;
    }

    /// <summary>
    /// Writes a sign, then the absolute seconds to three decimals; −1.5 s becomes "-1.500s", and
    /// zero gets "+".
    /// </summary>
    private static string FormatOffset(TimeSpan offset) => $"{(offset < TimeSpan.Zero ? "-" : "+")}{Math.Abs(offset.TotalSeconds):0.000}s";

    private bool IsDuplicateTimingFrame(int timerNo, TimingImpulse impulse, string line)
    {
        DateTime now = DateTime.UtcNow;
        // Entries older than 3 s are purged first, which keeps the map small.
        foreach (var oldFrame in _recentTimingFrames.Where(pair => (now - pair.Value).TotalSeconds > 3).Select(pair => pair.Key).ToList())
            _recentTimingFrames.Remove(oldFrame);
        // A frame counts as a repeat only if the timer, normalised channel, exact ticks and
        // trimmed text all match.
        string key = $"{timerNo}|{NormalizeTimingChannel(impulse.Channel)}|{impulse.TimeOfDay.Ticks}|{line.Trim()}";
        if (_recentTimingFrames.TryGetValue(key, out var previous))
        {
            // A match within 750 ms is dropped without refreshing its time. A match seen 1 s later
            // is accepted and its stored time renewed.
            if ((now - previous).TotalMilliseconds < 750)
                return true;
        }
        _recentTimingFrames[key] = now;
        return false;
    }

    private void ApplyImpulse(TimingImpulse impulse, int timerNo = 1)
    {
        string channel = NormalizeTimingChannel(impulse.Channel);
        // The selectors are tested in a fixed order and the first match wins, so a channel mapped
        // to two keys only feeds the earlier one.
        if (IsSelected("green", timerNo, channel))
        {
            // A green impulse outside PC-time green mode and while no external green is awaited
            // returns early, so no recalculation happens.
            if (!GreenUsesPcTime() && !_awaitingExternalGreen) { AddLog($"Depart vert ignore hors START: T{timerNo} {channel} {FormatTod(impulse.TimeOfDay)}"); TimingFrameReceived?.Invoke("GREEN IGNORED " + channel, timerNo, impulse.Raw); return; }
            // The awaiting flag is cleared before applying, so a second green frame is then
            // refused in the same mode.
            _awaitingExternalGreen = false;
            ApplyGreenImpulse(impulse, timerNo);
        }
        else if (IsSelected("stage1", timerNo, channel)) SetStage(_lane1, LaneId.Lane1, impulse.TimeOfDay);
        else if (IsSelected("stage2", timerNo, channel)) SetStage(_lane2, LaneId.Lane2, impulse.TimeOfDay);
        else if (IsSelected("reaction1", timerNo, channel)) TrySetImpulse(_lane1, _lane1Raw, LaneId.Lane1, "reaction", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("reaction2", timerNo, channel)) TrySetImpulse(_lane2, _lane2Raw, LaneId.Lane2, "reaction", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("sixty1", timerNo, channel)) TrySetImpulse(_lane1, _lane1Raw, LaneId.Lane1, "sixty", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("sixty2", timerNo, channel)) TrySetImpulse(_lane2, _lane2Raw, LaneId.Lane2, "sixty", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("threeThirty1", timerNo, channel)) TrySetImpulse(_lane1, _lane1Raw, LaneId.Lane1, "threeThirty", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("threeThirty2", timerNo, channel)) TrySetImpulse(_lane2, _lane2Raw, LaneId.Lane2, "threeThirty", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("eighth1", timerNo, channel)) TrySetImpulse(_lane1, _lane1Raw, LaneId.Lane1, "eighth", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("eighth2", timerNo, channel)) TrySetImpulse(_lane2, _lane2Raw, LaneId.Lane2, "eighth", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("thousand1", timerNo, channel)) TrySetImpulse(_lane1, _lane1Raw, LaneId.Lane1, "thousand", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("thousand2", timerNo, channel)) TrySetImpulse(_lane2, _lane2Raw, LaneId.Lane2, "thousand", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("speed1", timerNo, channel)) TrySetImpulse(_lane1, _lane1Raw, LaneId.Lane1, "speed", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("speed2", timerNo, channel)) TrySetImpulse(_lane2, _lane2Raw, LaneId.Lane2, "speed", impulse.TimeOfDay, timerNo, channel);
        else if (IsSelected("finish1", timerNo, channel)) { if (TrySetImpulse(_lane1, _lane1Raw, LaneId.Lane1, "finish", impulse.TimeOfDay, timerNo, channel)) { _lane1FinishFreezeUntilUtc = DateTime.MaxValue; _lane1FinishReceivedUtc = DateTime.UtcNow; } }
        else if (IsSelected("finish2", timerNo, channel)) { if (TrySetImpulse(_lane2, _lane2Raw, LaneId.Lane2, "finish", impulse.TimeOfDay, timerNo, channel)) { _lane2FinishFreezeUntilUtc = DateTime.MaxValue; _lane2FinishReceivedUtc = DateTime.UtcNow; } }
        else AddLog($"Canal non mappe: T{timerNo} {channel} {FormatTod(impulse.TimeOfDay)}");
        // This runs after every other branch, the unmapped-channel log included.
        RecalculateFromRaw();
    }

    private void ApplyGreenImpulse(TimingImpulse impulse, int timerNo)
    {
        // Lancement simultane des deux lanes sur la trame timer verte reconnue.
        ApplyLaneGreen(_lane1, _lane1Raw, impulse.TimeOfDay);
        // Both lanes take the same green time. The finish freeze, finish receipt and winner flash
        // flags are then reset, so the previous run's finish state does not carry into the new
        // run.
        ApplyLaneGreen(_lane2, _lane2Raw, impulse.TimeOfDay);
        _runStartUtc = DateTime.UtcNow;
        _ledForm.ShowGreenBoth();
        _lane1FinishFreezeUntilUtc = null;
        _lane2FinishFreezeUntilUtc = null;
        _lane1FinishReceivedUtc = null;
        _lane2FinishReceivedUtc = null;
        _lane1WinnerFlashed = false;
        _lane2WinnerFlashed = false;
        NotifyGreenApplied(impulse, timerNo);
    }

    /// <summary>
    /// An empty lane gets no green time and a cleared box, so it is not timed in a single-lane run.
    /// The raw dictionary must hold a "green" entry.
    /// </summary>
    private static void ApplyLaneGreen(LaneState lane, Dictionary<string, TextBox> raw, TimeSpan greenTime)
    {
        if (lane.Competitor is null)
        {
            lane.GreenTime = null;
            raw["green"].Clear();
            return;
        }
        lane.GreenTime = greenTime;
        raw["green"].Text = FormatTod(greenTime);
    }

    /// <summary>
    /// The selector text is upper-cased. Blank, "OFF" and software-start entries never match. The
    /// rest must begin with "T{timerNo} ", and the text after the first space is normalised and
    /// compared with the impulse channel. For example, "t2 c3" with timerNo 2 compares "C3".
    /// </summary>
    private bool IsSelected(string key, int timerNo, string channel)
    {
        string selected = (_channelSelectors[key].SelectedItem?.ToString() ?? "").ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(selected) || selected == "OFF" || IsSoftwareStart(selected)) return false;
        if (!selected.StartsWith($"T{timerNo} ", StringComparison.OrdinalIgnoreCase)) return false;
        return string.Equals(NormalizeTimingChannel(selected[(selected.IndexOf(' ') + 1)..]), NormalizeTimingChannel(channel), StringComparison.OrdinalIgnoreCase);
    }
}
