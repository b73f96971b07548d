/*
 * Connects the timing devices and the display panel, and manages the list of qualification runs
 * and how each run reaches the start line. ConnectEnabledAsync first releases every link through
 * DisconnectAll, then reopens each enabled one: serial ports, native USB timer assignments, the
 * display panel, and a background TCP reader that posts each line to the UI thread. GenerateRuns
 * pairs competitors into RunPair entries. PendingRuns orders the runs still waiting, and LoadRun
 * puts one on the lanes. The call-to-start and lock methods then mark loaded lanes ready, enable
 * START and try an auto-start. Free practice skips the run list: numbers are typed per lane, and a
 * driver who already has a result in the current run number is blocked.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Peldevik.DragRacing.Local;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Needs an active licence, then rebuilds every connection from nothing. DisconnectAll runs
    /// first, so reopening never asks for a port this form still holds, and timer clock
    /// synchronisation starts over.
    /// </summary>
    internal async Task ConnectEnabledAsync()
    {
        if (!EnsureLicensed("Connexion chronometres refusee: la licence annuelle PELDEVIK DRAG RACING n'est pas active.")) return;
        DisconnectAll();
        _nativeTimyAssignments.Clear();
        // A selection that TryParseNativeTimySelection recognises becomes a native USB assignment
        // for timer slot 1 instead of a serial port. If both selections name the same native
        // device, the second assignment overwrites the key with slot 2.
        if (_timyEnabled.Checked && _timyPort.SelectedItem is string timyPort)
        {
            if (TryParseNativeTimySelection(timyPort, out var index))
                _nativeTimyAssignments[index] = 1;
            else
                _timySerial = OpenSerial(timyPort, "Timy");
        }
        if (_timy2Enabled.Checked && _timy2Port.SelectedItem is string timy2Port)
        {
            if (TryParseNativeTimySelection(timy2Port, out var index))
                _nativeTimyAssignments[index] = 2;
            else
                _timy2Serial = OpenSerial(timy2Port, "Timy 2");
        }
        // The native USB bridge is opened once for all collected assignments, so this step must
        // come after both timer selections have been read.
        if (_nativeTimyAssignments.Count > 0) OpenNativeTimyUsb();
        if (_mt1ComEnabled.Checked && _mt1Port.SelectedItem is string mt1Port) _mt1Serial = OpenSerial(mt1Port, "MT1 COM");
        if (_displayEnabled.Checked) OpenDisplayPanel();
        if (_mt1TcpEnabled.Checked)
        {
            // The token source is kept in a field so DisconnectAll can cancel the reader. The
            // reader task is not awaited and reports only through the log.
            _mt1TcpCts = new CancellationTokenSource();
            _ = Task.Run(() => ReadMt1TcpAsync(_mt1TcpCts.Token));
            AddLog("MT1 TCP actif");
        }
        // Posted with BeginInvoke, so the synchronisation prompt appears after this method and the
        // current UI event have finished.
        if (IsAnyTimyConnected())
            BeginInvoke(new Action(PromptTimySynchronization));
        await Task.CompletedTask;
    }
    /// <summary>
    /// Reads the text lines of the MT1's Time.NET Connector on this machine, TCP port 4448, and
    /// hands each to HandleRawLine on the UI thread. A refused or lost connection is logged and
    /// tried again after a pause until the token is cancelled; no exception leaves the task.
    /// </summary>
    private async Task ReadMt1TcpAsync(CancellationToken token)
    {
        // A closing window refuses BeginInvoke; what the reader posts then is dropped.
        void Post(Action action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        while (!token.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                // Cancelling the token closes the client, which aborts a pending connect or read.
                // The exception that follows is caught and, because cancellation was requested,
                // ends the task quietly.
                using var registration = token.Register(client.Close);
                await client.ConnectAsync(IPAddress.Loopback, 4448);
                using var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                Post(() => AddLog("MT1 TCP: connecte au Time.NET Connector (port 4448)"));
                // ReadLineAsync returns null once the other end closes the stream. That ends the
                // inner loop, logs the loss and leads to a reconnect after the pause.
                while (await reader.ReadLineAsync() is { } received)
                {
                    // A local declared inside the loop body, so each posted lambda captures its
                    // own line and not a later one.
                    var line = received;
                    // Blank or whitespace-only lines are dropped before crossing to the UI thread.
                    if (!string.IsNullOrWhiteSpace(line)) Post(() => HandleRawLine(line, "MT1 TCP"));
                }
                Post(() => AddLog("MT1 TCP: connexion perdue"));
            }
            catch (Exception ex)
            {
                // After cancellation the exception comes from the client being closed on purpose,
                // so it is not logged.
                if (token.IsCancellationRequested) return;
                Post(() => AddLog("MT1 TCP: " + ex.Message));
            }
            // Paces reconnect attempts. While nothing listens on the port, each refused connect is
            // logged and retried every 2 s. Cancellation during the pause ends the task.
            try { await Task.Delay(2000, token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Closes each serial port and disposes the USB bridge, ignoring errors so one failing device
    /// does not stop the others from being released. It then drops the references, cancels the TCP
    /// reader and resets all timer synchronisation state, so the next connect prompts again.
    /// </summary>
    internal void DisconnectAll()
    {
        try { _timySerial?.Close(); } catch { }
        try { _timy2Serial?.Close(); } catch { }
        try { _mt1Serial?.Close(); } catch { }
        try { _displaySerial?.Close(); } catch { }
        try { _timyUsbBridge?.Dispose(); } catch { }
        _timySerial = _timy2Serial = _mt1Serial = _displaySerial = null;
        _timyUsbBridge = null;
        _nativeTimyAssignments.Clear();
        _mt1TcpCts?.Cancel();
        _mt1TcpCts = null;
        _timySyncPromptShown = false;
        _timySyncArmed = false;
        _timyClockOffset = null;
        _lastTimySyncUtc = null;
    }

    internal void OpenDisplayPanel()
    {
        if (_displayPort.SelectedItem is not string portName)
        {
            AddLog("Panneau THCOM08: selectionnez un port serie");
            return;
        }
        // Checks whether another of this form's ports already holds the name. That lets the
        // message name the owner instead of showing a generic open failure.
        var occupiedBy = FindOpenSerialPortOwner(portName);
        if (occupiedBy is not null)
        {
            var message = $"Le port {portName} est deja utilise par {occupiedBy}.\n\n" +
                          "Attribuez un port COM different au panneau, puis recommencez.";
            AddLog("Panneau THCOM08: " + message.Replace("\n", " "));
            MessageBox.Show(this, message, "Panneau d'affichage", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // Any previous panel port is blanked and closed first. The new port runs at 9600 baud,
            // 8 data bits, no parity, one stop bit, with ASCII text and CR LF line ends. The 500
            // ms write timeout limits how long a stalled panel can hold up a send.
            CloseDisplayPanel();
            _displaySerial = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One)
            {
                Encoding = Encoding.ASCII,
                NewLine = "\r\n",
                WriteTimeout = 500
            };
            _displaySerial.Open();
            // Ticking the box keeps the checkbox in step when the panel was opened by the test
            // button instead of by ConnectEnabledAsync.
            _displayEnabled.Checked = true;
            // The cache of last sent text is emptied whenever the port opens or closes or a test
            // starts or stops, so the following update starts from nothing.
            _lastDisplayText.Clear();
            AddLog("Panneau THCOM08 connecte " + portName);
            UpdateDisplayPanel(true);
        }
        catch (UnauthorizedAccessException exc)
        {
            // Resetting the field leaves the panel counted as not connected by every later IsOpen
            // check.
            _displaySerial = null;
            var message = "Impossible d'ouvrir " + portName + ": ce port est deja utilise ou reserve.\n\n" +
                          "Fermez le test Timy, tout terminal serie et tout autre logiciel utilisant ce port, " +
                          "puis verifiez que le Timy et le panneau n'utilisent pas le meme port COM.";
            AddLog("Panneau THCOM08: " + exc.Message);
            MessageBox.Show(this, message, "Panneau d'affichage", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        catch (Exception exc)
        {
            _displaySerial = null;
            AddLog("Panneau THCOM08: " + exc.Message);
            MessageBox.Show(this, "Impossible d'ouvrir le panneau THCOM08.\n\n" + exc.Message,
                "Panneau d'affichage", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    internal void CloseDisplayPanel()
    {
        // Clearing the test flag first stops UpdateDisplayPanelTest from writing to a port that is
        // about to close.
        _displayPanelTestActive = false;
        try
        {
            // Blanks the panel before closing so it does not keep showing old text. Errors from
            // clearing or closing are ignored because the port is discarded either way.
            if (_displaySerial?.IsOpen == true)
            {
                ClearDisplayPanel();
                _displaySerial.Close();
            }
        }
        catch
        {
        }
        _displaySerial = null;
        _lastDisplayText.Clear();
    }

    internal void StartDisplayPanelTest()
    {
        // Opens the panel on demand. The second check stops here if that failed; OpenDisplayPanel
        // has already told the user why.
        if (_displaySerial?.IsOpen != true) OpenDisplayPanel();
        if (_displaySerial?.IsOpen != true) return;
        _displayPanelTestActive = true;
        _displayPanelTestStep = 0;
        // Setting the next-step time to now lets the immediate UpdateDisplayPanelTest call send
        // step 0 without waiting.
        _displayPanelTestNextUtc = DateTime.UtcNow;
        _lastDisplayText.Clear();
        ClearDisplayPanel();
        AddLog("Panneau THCOM08: test d'adressage demarre");
        UpdateDisplayPanelTest();
    }

    internal void StopDisplayPanelTest()
    {
        // Does nothing unless a test is running, so calling it when no test runs leaves the normal
        // display alone.
        if (!_displayPanelTestActive) return;
        _displayPanelTestActive = false;
        _lastDisplayText.Clear();
        ClearDisplayPanel();
        UpdateDisplayPanel(true);
        AddLog("Panneau THCOM08: test d'adressage arrete, affichage normal restaure");
    }

    /// <summary>
    /// Sends at most one test line per call, and only while a test runs on an open port once
    /// _displayPanelTestNextUtc has passed.
    /// </summary>
    private void UpdateDisplayPanelTest()
    {
        if (!_displayPanelTestActive || _displaySerial?.IsOpen != true
            || DateTime.UtcNow < _displayPanelTestNextUtc)
        {
            return;
        }
        int line;
        string text;
        switch (_displayPanelTestStep)
        {
            case 0: (line, text) = (1, "LIGNE 1"); break;
            case 1: (line, text) = (2, "LIGNE 2"); break;
            case 2: (line, text) = (1, "11111111"); break;
            case 3: (line, text) = (2, "22222222"); break;
            default: (line, text) = (3, "33333333"); break;
        }
        try
        {
            // Text is padded to 8 characters so it overwrites whatever a longer earlier text left
            // on that line; for example "LIGNE 1" becomes "LIGNE 1 " with a trailing space.
            SendThcom08DisplayLine(line, text.PadRight(8));
            AddLog($"Panneau TEST: adresse {line}, texte {text}");
            // After step 4 the sequence returns to 2, so the labels show once and the three digit
            // rows then repeat one second apart: 0, 1, 2, 3, 4, 2, 3, 4, and so on.
            _displayPanelTestStep = _displayPanelTestStep >= 4 ? 2 : _displayPanelTestStep + 1;
            _displayPanelTestNextUtc = DateTime.UtcNow.AddSeconds(1);
        }
        catch (Exception exc)
        {
            // A failed send closes the panel, and because CloseDisplayPanel clears the active
            // flag, the test ends too.
            AddLog("Panneau THCOM08 TEST: " + exc.Message);
            CloseDisplayPanel();
        }
    }
    /// <summary>
    /// Loads a spreadsheet or delimited file, lets the user map its headers to competitor fields,
    /// and appends one Competitor per kept row to the existing list. Cancelling either dialog
    /// leaves the list unchanged.
    /// </summary>
    internal void ImportCompetitors()
    {
        using var dialog = new OpenFileDialog { Title = "Importer concurrents", Filter = "Excel ou CSV|*.xlsx;*.csv;*.tsv" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var table = TabularImport.Load(dialog.FileName);
        using var mapping = new ColumnMappingForm(table.Headers);
        if (mapping.ShowDialog(this) != DialogResult.OK) return;
        foreach (var row in table.Rows)
        {
            // Get returns "" when the field is unmapped, mapped to a blank header, or missing from
            // the row, so the parsing below never sees null.
            string Get(string key) => mapping.Mapping.TryGetValue(key, out var src) && !string.IsNullOrWhiteSpace(src) && row.TryGetValue(src, out var val) ? val : "";
            // A row with neither a number nor a name is skipped, for example an empty trailing row
            // of a spreadsheet.
            if (string.IsNullOrWhiteSpace(Get("number")) && string.IsNullOrWhiteSpace(Get("name"))) continue;
            // The same category text fills both RegistrationCategory and Category.
            var awardClass = Get("category");
            _competitors.Add(new Competitor
            {
                Number = Get("number"),
                Name = Get("name"),
                Vehicle = Get("vehicle"),
                RegistrationCategory = awardClass,
                Category = awardClass,
                LicenseType = Get("licenseType"),
                IsElectric = ParseBoolean(Get("electric")) || ScratchClassificationRules.LooksElectric(awardClass),
                DialIn = TryDouble(Get("dialIn"))
            });
        }
        RefreshCategoryFilter();
        RefreshParticipantGrid();
        SaveCurrentEvent(null);
    }

    /// <summary>
    /// Replaces the whole run list. Drivers are paired two per run in sorted order, and an odd
    /// count leaves the last one alone with Lane2 null. For example, 5 drivers give run 1 (d1, d2),
    /// run 2 (d3, d4) and run 3 (d5, bye). A null category falls back to the filter selection, then
    /// to "Toutes", which means all.
    /// </summary>
    internal void GenerateRuns(string? category = null)
    {
        _runs.Clear();
        category ??= _categoryFilter.SelectedItem?.ToString() ?? "Toutes";
        // Sorting by category, then number, keeps classes together. Number compares as text, so
        // "10" sorts before "9". Under "Toutes" a pair can span two categories, and the run then
        // takes the first driver's category.
        var drivers = _competitors.Where(c => category == "Toutes" || c.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.Category).ThenBy(c => c.Number).ToList();
        var runNo = 1;
        for (var i = 0; i < drivers.Count; i += 2)
        {
            var run = new RunPair
            {
                RunNo = runNo++,
                Round = category == "Toutes" ? "Qualification" : "Qualification " + category,
                Category = category == "Toutes" ? drivers[i].Category : category,
                Lane1 = drivers[i],
                Lane2 = i + 1 < drivers.Count ? drivers[i + 1] : null
            };
            ComputeHandicap(run);
            _runs.Add(run);
        }
        SaveCurrentEvent(null);
        UpdateRunQueueDisplay();
        // Loads the first pending run only when both lanes are empty, so generating does not
        // replace drivers already on the lanes.
        if (_lane1.Competitor is null && _lane2.Competitor is null) LoadNextPendingRun();
        AddLog($"{_runs.Count} runs generes pour {category}");
    }
    internal void RefreshRunSelector() { }
    /// <summary>
    /// Sets the run number and shows it in the Nr box.
    /// </summary>
    private void SetRunNumber(int runNo)
    {
        _runNo = runNo;
        // Clamped because setting NumericUpDown.Value outside its range throws, while _runNo keeps
        // the real number. With a maximum of 999, run 1200 shows 999 and _runNo stays 1200.
        _runNumber.Value = Math.Max(_runNumber.Minimum, Math.Min(_runNumber.Maximum, runNo));
    }

    internal void LoadRun(RunPair run)
    {
        // Clearing first means a bye lane stays empty instead of keeping the previous driver. The
        // class rule then sets the light mode for the run's category.
        ClearLanes();
        _loadedRun = run;
        SetRunNumber(run.RunNo);
        if (run.Lane1 is not null) SetLane(_lane1, _lane1Pilot, run.Lane1);
        if (run.Lane2 is not null) SetLane(_lane2, _lane2Pilot, run.Lane2);
        ApplyClassRuleForLoadedRun();
        UpdateRunQueueDisplay();
    }

    internal void ApplyManualResults(string lane1Status, int lane1FaultOrder, double lane1Rt, double lane1Et18, double lane1Finish,
        string lane2Status, int lane2FaultOrder, double lane2Rt, double lane2Et18, double lane2Finish)
    {
        // Both lanes are captured before the typed values are applied. If AuditLaneChanges returns
        // false, both lanes are restored from these snapshots and nothing is recalculated.
        var lane1Before = LaneAuditSnapshot.From(_lane1);
        var lane2Before = LaneAuditSnapshot.From(_lane2);
        _lane1.Status = lane1Status; _lane1.FaultOrder = lane1FaultOrder;
        _lane2.Status = lane2Status; _lane2.FaultOrder = lane2FaultOrder;
        SetManualCalc(_lane1, lane1Rt, lane1Et18, lane1Finish);
        SetManualCalc(_lane2, lane2Rt, lane2Et18, lane2Finish);
        if (!AuditLaneChanges("Application resultats manuels", lane1Before, lane2Before))
        {
            RestoreLane(_lane1, lane1Before);
            RestoreLane(_lane2, lane2Before);
            return;
        }
        UpdateAllResults();
    }

    /// <summary>
    /// The class rule of the loaded run's category chooses the light mode that START runs. A
    /// category without a rule changes nothing.
    /// </summary>
    private void ApplyClassRuleForLoadedRun()
    {
        if (_loadedRun is null) return;
        var rule = GetClassRule(RunCategory(_loadedRun));
        if (rule is null || !_treeMode.Items.Contains(rule.TreeMode)) return;
        _treeMode.SelectedItem = rule.TreeMode;
        AddLog($"Mode classe {rule.Category}: {rule.TreeMode}");
    }

    /// <summary>
    /// Typed results become the lane's times of day, so LaneState gives them back: reaction beam =
    /// green + RT, 1/8 and finish = reaction beam + their ET. A lane without green takes the timing
    /// clock as green, and a 0 leaves that time as it is. The raw boxes are rewritten, so a later
    /// Recalculer or RUN VALID keeps these times.
    /// </summary>
    private void SetManualCalc(LaneState lane, double rt, double et18, double finish)
    {
        // All three at zero means nothing was typed, so the method returns before any green time
        // is set.
        if (rt == 0 && et18 == 0 && finish == 0) return;
        // Seconds are rounded to the nearest 100 ns tick and added through
        // TimingMath.ApplyClockOffset.
        static TimeSpan After(TimeSpan start, double seconds) =>
            TimingMath.ApplyClockOffset(start, TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond)));
        // The ??= stores the clock into GreenTime, so a lane without a green keeps that value
        // after this call.
        var green = lane.GreenTime ??= CurrentTimingClock();
        if (rt != 0) lane.ReactionBeamTime = After(green, rt);
        // ETs are measured from the reaction beam, or from green when there is neither a typed RT
        // nor an earlier beam time. With RT 0.5 and finish 8.2, the finish lands 8.7 s after
        // green.
        var beam = lane.ReactionBeamTime ?? green;
        if (et18 != 0) lane.EighthTime = After(beam, et18);
        if (finish != 0) lane.FinishTime = After(beam, finish);
        UpdateRawFromLane(lane, lane == _lane1 ? _lane1Raw : _lane2Raw);
    }

    private void LoadNextPendingRun()
    {
        // PendingRuns leaves out the loaded run, so this picks the lowest-numbered run still
        // waiting after it.
        var next = PendingRuns().FirstOrDefault();
        if (next is null) { AddLog("Aucun run en attente"); UpdateRunQueueDisplay(); return; }
        LoadRun(next);
        AddLog($"Run {next.RunNo} charge au depart");
        UpdateActionGuidance();
    }

    private void LoadSelectedQueueRun()
    {
        if (_nextRuns.SelectedItem is not RunQueueItem item) return;
        LoadRun(item.Run);
    }

    private void CallCurrentRunToStart()
    {
        // In free practice the call uses the lanes as typed. Otherwise the next pending run is
        // loaded when none is, and nothing happens if the queue is empty.
        if (_freePracticeToggle.Checked)
        {
            CallFreePracticeToStart();
            return;
        }
        if (_loadedRun is null) LoadNextPendingRun();
        if (_loadedRun is null) return;
        AddLog($"APPEL PISTE Run {_loadedRun.RunNo}: {FormatCompetitor(_loadedRun.Lane1)} / {FormatCompetitor(_loadedRun.Lane2)}");
        ShowReadyLaneIfLoaded(LaneId.Lane1);
        ShowReadyLaneIfLoaded(LaneId.Lane2);
        // Locks the start and enables START. The auto-start attempt is not awaited.
        _startLocked = true;
        if (_startButton is not null) _startButton.Enabled = true;
        UpdateActionGuidance();
        _ = AutoStartIfReadyAsync();
    }

    private void ExportQualificationRunsPdf()
    {
        // Keeps only rounds whose name starts with "Qualification", which is how GenerateRuns
        // names every round it creates.
        var runs = _runs
            .Where(r => r.Round.StartsWith("Qualification", StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.RunNo)
            .ToList();
        if (runs.Count == 0)
        {
            MessageBox.Show(this, "Aucune liste de qualifications a imprimer. Cliquez d'abord sur Generer runs.",
                "Impression PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Title = "Exporter la liste des qualifications en PDF",
            Filter = "PDF|*.pdf",
            FileName = MakeSafeFileName(string.IsNullOrWhiteSpace(_event.Name)
                ? "qualifications-drag-racing"
                : _event.Name + "-qualifications") + ".pdf"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            QualificationPdfExporter.Export(dialog.FileName, _event, runs);
            AddLog("PDF qualifications exporte: " + Path.GetFileName(dialog.FileName));
            // Opens the written PDF with the shell's default handler for the file type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = dialog.FileName,
                UseShellExecute = true
            });
        }
        catch (Exception exc)
        {
            MessageBox.Show(this, "Impossible de creer le PDF.\n\n" + exc.Message,
                "Impression PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// A run is pending when it is not the loaded one and its status is empty, READY or BYE; any
    /// other status drops it from the queue. Results are ordered by run number.
    /// </summary>
    private IEnumerable<RunPair> PendingRuns() => _runs
        .Where(r => r != _loadedRun)
        .Where(r => string.IsNullOrWhiteSpace(r.Status) || r.Status is "READY" or "BYE")
        .OrderBy(r => r.RunNo);

    private void UpdateRunQueueDisplay()
    {
        // In free practice the labels show the lanes' current competitors and the next-runs list
        // stays empty.
        if (_freePracticeToggle.Checked)
        {
            _currentRunLabel.Text = "Run actuel: FREE PRACTICE";
            _queueLane1.Text = "Lane 1: " + FormatCompetitor(_lane1.Competitor);
            _queueLane2.Text = "Lane 2: " + FormatCompetitor(_lane2.Competitor);
            _nextRuns.Items.Clear();
            return;
        }
        if (_loadedRun is null)
        {
            _currentRunLabel.Text = "Run actuel: --";
            _queueLane1.Text = "Lane 1: --";
            _queueLane2.Text = "Lane 2: --";
        }
        else
        {
            _currentRunLabel.Text = $"Run actuel: {_loadedRun.RunNo}  ({_loadedRun.Round})";
            _queueLane1.Text = "Lane 1: " + FormatCompetitor(_loadedRun.Lane1);
            _queueLane2.Text = "Lane 2: " + FormatCompetitor(_loadedRun.Lane2);
        }
        _nextRuns.Items.Clear();
        // The list shows at most the next five pending runs.
        foreach (var run in PendingRuns().Take(5)) _nextRuns.Items.Add(new RunQueueItem(run));
    }

    private static string FormatCompetitor(Competitor? competitor) => competitor is null
        ? "BYE / --"
        : $"#{competitor.Number} - {competitor.Name} - {competitor.Category}";

    private void AssignSelectedParticipant()
    {
        if (_participantGrid.CurrentRow?.DataBoundItem is not Competitor c) return;
        // Fills lane 1 when it is empty, otherwise lane 2, which replaces lane 2's driver when
        // both lanes are taken.
        if (_lane1.Competitor is null) SetLane(_lane1, _lane1Pilot, c);
        else SetLane(_lane2, _lane2Pilot, c);
        RefreshParticipantGrid();
        UpdateAllResults();
    }

    private void LoadManualCompetitor(LaneId laneId, string number)
    {
        number = (number ?? "").Trim();
        if (string.IsNullOrWhiteSpace(number))
        {
            MessageBox.Show(this, "Saisissez le numero du pilote annonce au depart.", "Essais libres",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var c = _competitors.FirstOrDefault(competitor => competitor.Number.Equals(number, StringComparison.OrdinalIgnoreCase));
        if (c is null)
        {
            if (MessageBox.Show(this, $"Le pilote No {number} n'existe pas dans la liste.\n\nCreer une fiche provisoire pour les essais libres ?",
                    "Pilote introuvable", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // An unknown number, once confirmed, gets a provisional competitor in category "Essais
            // libres". It is added to the list and the category filter is refreshed.
            c = new Competitor { Number = number, Name = "Pilote " + number, Category = "Essais libres" };
            _competitors.Add(c);
            RefreshCategoryFilter();
        }
        // In free practice a driver with a result in the current run number is refused.
        // StartNewRun raises the run number, which lifts the block.
        if (_freePracticeToggle.Checked && PracticeRunRules.HasPassed(_results, c.Number, _runNo))
        {
            MessageBox.Show(this, $"Le pilote No {c.Number} a deja participe au Run {_runNo}.\n\nCliquez sur Nouveau run pour autoriser son prochain essai.",
                "Pilote deja passe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            AddLog($"Essais libres: pilote {c.Number} bloque, deja passe au Run {_runNo}");
            return;
        }
        // In free practice the same driver number cannot sit in both lanes.
        var otherLane = laneId == LaneId.Lane1 ? _lane2 : _lane1;
        if (_freePracticeToggle.Checked &&
            otherLane.Competitor?.Number.Equals(c.Number, StringComparison.OrdinalIgnoreCase) == true)
        {
            MessageBox.Show(this, "Le pilote No " + c.Number + " est deja charge dans l'autre lane.",
                "Pilote deja charge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (laneId == LaneId.Lane1) SetLane(_lane1, _lane1Pilot, c);
        else SetLane(_lane2, _lane2Pilot, c);
        RefreshParticipantGrid();
        UpdateAllResults();
        UpdateRunQueueDisplay();
        AddLog($"Lane {(int)laneId}: pilote {c.Number} charge manuellement");
    }

    private void StartNewRun()
    {
        if (MessageBox.Show(this, "Creer un nouveau run ? Les lanes en cours seront videes.", "Nouveau run", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Raised by one but capped at the box maximum, so at the maximum the number stays the
        // same.
        _runNumber.Value = Math.Min(_runNumber.Maximum, _runNumber.Value + 1);
        _runNo = (int)_runNumber.Value;
        // Detaching the loaded run means the next call to the start loads from the queue again.
        _loadedRun = null;
        ClearLanes();
        AddLog($"Nouveau run {_runNo}");
    }

    /// <summary>
    /// Same lock as a call to the start, but without loading a run. The log text depends on whether
    /// AutoStart is ticked.
    /// </summary>
    private void LockStart()
    {
        _startLocked = true;
        if (_startButton is not null) _startButton.Enabled = true;
        ShowReadyLaneIfLoaded(LaneId.Lane1);
        ShowReadyLaneIfLoaded(LaneId.Lane2);
        _ = AutoStartIfReadyAsync();
        AddLog(_autoStartToggle.Checked
            ? "Depart verrouille - AutoStart en attente stage"
            : "Depart verrouille - START actif");
        UpdateActionGuidance();
    }

    private void ShowReadyLaneIfLoaded(LaneId laneId)
    {
        if ((laneId == LaneId.Lane1 ? _lane1 : _lane2).Competitor is not null)
            ShowReadyLane(laneId);
    }

    private void SetFreePractice(bool enabled)
    {
        _freePracticeBlinkLabel.Visible = enabled;
        // The blink restarts in its bright state. Arming may enable START at once when every
        // loaded lane is already staged.
        _freePracticeBlinkOn = true;
        if (enabled) _freePracticeBlink.Start();
        else _freePracticeBlink.Stop();
        ArmFreePracticeStartIfReady();
        UpdateRunQueueDisplay();
        RefreshParticipantGrid();
        AddLog(enabled ? "Mode essais libres actif" : "Mode essais libres desactive");
    }

    private void ToggleFreePracticeBlink()
    {
        // Each tick of the blink timer flips the label between yellow and black.
        _freePracticeBlinkOn = !_freePracticeBlinkOn;
        _freePracticeBlinkLabel.ForeColor = _freePracticeBlinkOn
            ? Color.FromArgb(255, 230, 35)
            : Color.Black;
    }

    private void ResetFromButton()
    {
        if (MessageBox.Show(this, "Etes-vous certain ? Les donnees en cours sur les lanes seront perdues.", "Reset", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            ClearLanes();
    }

    private void InvertLanePositions()
    {
        // Swaps lane data and the raw and calculated boxes, then relabels. The jump and winner
        // flash flags are reset so those flashes can fire again for the new positions.
        SwapLaneStates(_lane1, _lane2);
        SwapTextBoxes(_lane1Raw, _lane2Raw);
        SwapTextBoxes(_lane1Calc, _lane2Calc);
        UpdateLaneLabel(_lane1, _lane1Pilot, "Lane 1");
        UpdateLaneLabel(_lane2, _lane2Pilot, "Lane 2");
        _lane1JumpFlashed = false;
        _lane2JumpFlashed = false;
        _lane1WinnerFlashed = false;
        _lane2WinnerFlashed = false;
        UpdateAllResults();
        // Ready is re-sent only when the start is locked, so the LED display shows each driver in
        // their new lane.
        if (_startLocked)
        {
            ShowReadyLaneIfLoaded(LaneId.Lane1);
            ShowReadyLaneIfLoaded(LaneId.Lane2);
        }
        AddLog("Positions Lane 1 / Lane 2 inversees");
    }

    /// <summary>
    /// Swaps field by field, so each LaneState object stays the one bound to its own lane controls.
    /// </summary>
    private static void SwapLaneStates(LaneState a, LaneState b)
    {
        (a.Competitor, b.Competitor) = (b.Competitor, a.Competitor);
        (a.Driver, b.Driver) = (b.Driver, a.Driver);
        (a.Vehicle, b.Vehicle) = (b.Vehicle, a.Vehicle);
        (a.GreenTime, b.GreenTime) = (b.GreenTime, a.GreenTime);
        (a.ReactionBeamTime, b.ReactionBeamTime) = (b.ReactionBeamTime, a.ReactionBeamTime);
        (a.SixtyFootTime, b.SixtyFootTime) = (b.SixtyFootTime, a.SixtyFootTime);
        (a.ThreeThirtyFootTime, b.ThreeThirtyFootTime) = (b.ThreeThirtyFootTime, a.ThreeThirtyFootTime);
        (a.EighthTime, b.EighthTime) = (b.EighthTime, a.EighthTime);
        (a.ThousandFootTime, b.ThousandFootTime) = (b.ThousandFootTime, a.ThousandFootTime);
        (a.SpeedTrapTime, b.SpeedTrapTime) = (b.SpeedTrapTime, a.SpeedTrapTime);
        (a.FinishTime, b.FinishTime) = (b.FinishTime, a.FinishTime);
        (a.Status, b.Status) = (b.Status, a.Status);
        (a.IsStaged, b.IsStaged) = (b.IsStaged, a.IsStaged);
        (a.FaultOrder, b.FaultOrder) = (b.FaultOrder, a.FaultOrder);
    }

    private static void SwapTextBoxes(Dictionary<string, TextBox> a, Dictionary<string, TextBox> b)
    {
        // Walks a's keys and expects b to have the same ones; a key missing from b throws
        // KeyNotFoundException.
        foreach (var key in a.Keys.ToList())
        {
            (a[key].Text, b[key].Text) = (b[key].Text, a[key].Text);
        }
    }

    /// <summary>
    /// Marks the lane as GET READY and staged, pushes it to the LED form, then tries to arm free
    /// practice and to auto-start. A lane with no driver number is only logged.
    /// </summary>
    private void ShowReadyLane(LaneId laneId)
    {
        var lane = laneId == LaneId.Lane1 ? _lane1 : _lane2;
        var laneNumber = lane.Competitor?.Number;
        if (string.IsNullOrWhiteSpace(laneNumber))
        {
            AddLog($"READY Lane {(int)laneId}: aucun pilote charge");
            return;
        }

        lane.Status = "GET READY";
        lane.IsStaged = true;
        _ledForm.ShowReady(laneId, _runNo, laneNumber, _freePracticeToggle.Checked);
        _ledForm.UpdateResults(_lane1, _lane2, CalculateSpeed(_lane1), CalculateSpeed(_lane2),
            _speedUnit.SelectedItem?.ToString() ?? "km/h", LedFinishLabel(), _timyClockOffset);
        AddLog($"READY Lane {(int)laneId}: pilote {laneNumber}");
        ArmFreePracticeStartIfReady();
        _ = AutoStartIfReadyAsync();
    }

    private void CallFreePracticeToStart()
    {
        if (_lane1.Competitor is null && _lane2.Competitor is null)
        {
            MessageBox.Show(this, "Saisissez au moins un numero pilote dans une lane avant d'appeler au depart.",
                "Essais libres", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        AddLog("APPEL PISTE essais libres: " + FormatCompetitor(_lane1.Competitor) + " / " + FormatCompetitor(_lane2.Competitor));
        ShowReadyLaneIfLoaded(LaneId.Lane1);
        ShowReadyLaneIfLoaded(LaneId.Lane2);
        _startLocked = true;
        if (_startButton is not null) _startButton.Enabled = true;
        UpdateRunQueueDisplay();
        UpdateActionGuidance();
        _ = AutoStartIfReadyAsync();
    }

    /// <summary>
    /// Arms START in free practice only before a run has started and only when every loaded lane is
    /// staged; an empty lane does not block. For example, lane 1 loaded and staged with lane 2
    /// empty arms START.
    /// </summary>
    private void ArmFreePracticeStartIfReady()
    {
        if (!_freePracticeToggle.Checked || _runStartUtc.HasValue) return;
        var hasLane1 = _lane1.Competitor is not null;
        var hasLane2 = _lane2.Competitor is not null;
        if (!hasLane1 && !hasLane2) return;
        if ((hasLane1 && !_lane1.IsStaged) || (hasLane2 && !_lane2.IsStaged)) return;
        // Logged only when the start goes from unlocked to locked, so repeated calls do not repeat
        // the message.
        if (!_startLocked) AddLog("Essais libres: START actif");
        _startLocked = true;
        if (_startButton is not null) _startButton.Enabled = true;
        UpdateActionGuidance();
    }

    /// <summary>
    /// An entry of the "Prochains" list: run number, round and both lanes.
    /// </summary>
    private sealed record RunQueueItem(RunPair Run)
    {
        /// <summary>
        /// The list box shows this text, with "BYE" for an empty lane.
        /// </summary>
        public override string ToString() => $"Run {Run.RunNo} ({Run.Round}): {Lane(Run.Lane1)} / {Lane(Run.Lane2)}";

        private static string Lane(Competitor? competitor) => competitor is null ? "BYE" : $"#{competitor.Number} {competitor.Name}";
    }
}
