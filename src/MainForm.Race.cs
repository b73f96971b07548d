/*
 * Runs a two-lane drag race run on the main form. A START sequence needs LOCK START first; it
 * lights the tree, then either stamps a software green time or waits for an external green
 * impulse. Timing impulses are stored per lane, both as time-of-day text boxes and as LaneState
 * fields. RecalculateFromRaw re-reads the boxes and keeps or rolls back the change through an
 * audit. UpdateAllResults then recomputes speeds, the race decision, the LED display and the live
 * state. ValidateRun turns the lanes into RunResult records, saves them, advances elimination
 * ladders outside free practice and clears the lanes.
 */
using System.Globalization;

namespace Peldevik.DragRacing.Local;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Logs the green and raises TimingFrameReceived only for lanes that have a competitor. The
    /// channel label is the software start label when green uses PC time; otherwise it is the timer
    /// number plus the normalized channel, e.g. timer 1 with channel " c0m " gives "T1 C0".
    /// </summary>
    private void NotifyGreenApplied(TimingImpulse impulse, int timerNo)
    {
        var tod = FormatTod(impulse.TimeOfDay);
        var greenChannel = GreenUsesPcTime() ? SoftwareStartLabel : $"T{timerNo} {NormalizeTimingChannel(impulse.Channel)}";
        // Falls back to the channel label when the impulse has no raw frame text; otherwise
        // trailing CR/LF are stripped so the frame stays on one line in the payload.
        var raw = string.IsNullOrWhiteSpace(impulse.Raw) ? greenChannel : impulse.Raw.TrimEnd('\r', '\n');
        if (_lane1.Competitor != null)
        {
            AddLog($"{greenChannel}: depart Lane 1 {tod}");
            TimingFrameReceived?.Invoke($"{greenChannel} LANE 1 START", timerNo, $"Lane 1 START {tod} | {raw}");
        }
        if (_lane2.Competitor != null)
        {
            AddLog($"{greenChannel}: depart Lane 2 {tod}");
            TimingFrameReceived?.Invoke($"{greenChannel} LANE 2 START", timerNo, $"Lane 2 START {tod} | {raw}");
        }
    }

    /// <summary>
    /// Uppercases the channel and removes all spaces, then shortens a three-character C-digit-M
    /// form to its first two characters. So "c1 m" and "C1M" both become "C1", while "C10" passes
    /// unchanged because its third character is not M.
    /// </summary>
    private static string NormalizeTimingChannel(string channel)
    {
        var normalized = channel.Trim().ToUpperInvariant().Replace(" ", "");
        return normalized.Length == 3 && normalized[0] == 'C' && char.IsDigit(normalized[1]) && normalized[2] == 'M'
            ? normalized[..2]
            : normalized;
    }

    /// <summary>
    /// Empty lanes are ignored. For an occupied lane the staged flag is set before the ready
    /// display and the auto-start check run, so both see the lane as staged; AutoStartIfReadyAsync
    /// is not awaited here.
    /// </summary>
    private void SetStage(LaneState lane, LaneId laneId, TimeSpan time)
    {
        if (lane.Competitor == null) return;
        lane.IsStaged = true;
        AddLog($"STAGE Lane {(int)laneId} {FormatTod(time)}");
        ShowReadyLaneIfLoaded(laneId);
        AutoStartIfReadyAsync();
    }

    /// <summary>
    /// Returns whether the time was stored. An empty lane is a BYE run and is refused. A point that
    /// TimingCaptureRules.CanAccept rejects is refused with a log line and a LOCKED frame showing
    /// the text already captured. The key must exist in raw, or the dictionary lookup throws.
    /// </summary>
    private bool TrySetImpulse(LaneState lane, Dictionary<string, TextBox> raw, LaneId laneId, string key, TimeSpan time, int timerNo, string channel)
    {
        if (lane.Competitor == null)
        {
            AddLog($"Impulsion ignoree: T{timerNo} {channel}, Lane {(int)laneId} vide (BYE run)");
            return false;
        }
        // Reads the value already stored for this point so CanAccept can weigh it against the box
        // text; a key outside the seven timing points gives null.
        var current = key switch
        {
            "reaction" => lane.ReactionBeamTime,
            "sixty" => lane.SixtyFootTime,
            "threeThirty" => lane.ThreeThirtyFootTime,
            "eighth" => lane.EighthTime,
            "thousand" => lane.ThousandFootTime,
            "speed" => lane.SpeedTrapTime,
            "finish" => lane.FinishTime,
            _ => null,
        };
        if (!TimingCaptureRules.CanAccept(raw[key].Text, current))
        {
            var pointLabel = TimingPointLabel(key);
            AddLog($"Impulsion ignoree: T{timerNo} {channel}, Lane {(int)laneId}, {pointLabel} deja capture");
            TimingFrameReceived?.Invoke($"LOCKED {channel}", timerNo, $"Lane {(int)laneId} {pointLabel} deja capture: {raw[key].Text}");
            return false;
        }

        // Box and field receive the same time, so a later RecalculateFromRaw re-reads an equal
        // value instead of changing the lane.
        raw[key].Text = FormatTod(time);
        if (key == "reaction") lane.ReactionBeamTime = time;
        if (key == "sixty") lane.SixtyFootTime = time;
        if (key == "threeThirty") lane.ThreeThirtyFootTime = time;
        if (key == "eighth") lane.EighthTime = time;
        if (key == "thousand") lane.ThousandFootTime = time;
        if (key == "speed") lane.SpeedTrapTime = time;
        if (key == "finish") lane.FinishTime = time;
        return true;
    }

    /// <summary>
    /// Maps a timing-point key to the label used in log and frame messages; an unknown key is
    /// returned as it is.
    /// </summary>
    private static string TimingPointLabel(string key) => key switch
    {
        "reaction" => "reaction",
        "sixty" => "60 ft",
        "threeThirty" => "330 ft",
        "eighth" => "1/8",
        "thousand" => "1000 ft",
        "speed" => "vitesse",
        "finish" => "arrivee",
        _ => key,
    };

    /// <summary>
    /// Snapshots both lanes before copying the boxes into them. If AuditLaneChanges returns false,
    /// both lanes are restored and their boxes rewritten from the restored state. Screen and state
    /// then agree again, and results are not recomputed.
    /// </summary>
    private void RecalculateFromRaw()
    {
        var before1 = LaneAuditSnapshot.From(_lane1);
        var before2 = LaneAuditSnapshot.From(_lane2);
        ApplyRaw(_lane1, _lane1Raw);
        ApplyRaw(_lane2, _lane2Raw);
        if (!AuditLaneChanges("Recalcul depuis heures du jour", before1, before2))
        {
            RestoreLane(_lane1, before1);
            RestoreLane(_lane2, before2);
            UpdateRawFromLane(_lane1, _lane1Raw);
            UpdateRawFromLane(_lane2, _lane2Raw);
            return;
        }
        UpdateAllResults();
    }

    /// <summary>
    /// Only boxes that TryTod accepts overwrite their field; a rejected box leaves the earlier
    /// value rather than clearing it. The sixty, threeThirty and thousand boxes may be missing from
    /// the dictionary, but green, reaction, eighth, speed and finish must exist.
    /// </summary>
    private static void ApplyRaw(LaneState lane, Dictionary<string, TextBox> raw)
    {
        if (TryTod(raw["green"].Text, out var green)) lane.GreenTime = green;
        if (TryTod(raw["reaction"].Text, out var react)) lane.ReactionBeamTime = react;
        if (raw.ContainsKey("sixty") && TryTod(raw["sixty"].Text, out var sixty)) lane.SixtyFootTime = sixty;
        if (raw.ContainsKey("threeThirty") && TryTod(raw["threeThirty"].Text, out var threeThirty)) lane.ThreeThirtyFootTime = threeThirty;
        if (TryTod(raw["eighth"].Text, out var eighth)) lane.EighthTime = eighth;
        if (raw.ContainsKey("thousand") && TryTod(raw["thousand"].Text, out var thousand)) lane.ThousandFootTime = thousand;
        if (TryTod(raw["speed"].Text, out var speed)) lane.SpeedTrapTime = speed;
        if (TryTod(raw["finish"].Text, out var finish)) lane.FinishTime = finish;
    }

    /// <summary>
    /// Order matters: speeds first, then the calculated boxes, then ApplyRaceDecision sets status
    /// and winner before the LED form and the live state get the lanes. The speed unit falls back
    /// to km/h when none is selected.
    /// </summary>
    private void UpdateAllResults()
    {
        var speed1 = CalculateSpeed(_lane1);
        var speed2 = CalculateSpeed(_lane2);
        FillCalc(_lane1, _lane1Calc, speed1);
        FillCalc(_lane2, _lane2Calc, speed2);
        ApplyRaceDecision();
        _ledForm.UpdateResults(_lane1, _lane2, speed1, speed2, _speedUnit.SelectedItem?.ToString() ?? "km/h", LedFinishLabel(), _timyClockOffset);
        PublishLiveStateAsync();
    }

    /// <summary>
    /// The flashed flags are passed by ref so each lane's red or winner animation fires at most
    /// once until ClearLanes resets them.
    /// </summary>
    private void ApplyRaceDecision()
    {
        var decision = RaceDecisionEngine.Evaluate(_lane1, _lane2, IsBracketMode(), IsBreakoutEnabled());
        ApplyLaneDecision(_lane1, LaneId.Lane1, decision.Lane1Status, decision.Lane1Winner, decision.Lane1Note, ref _lane1JumpFlashed, ref _lane1WinnerFlashed);
        ApplyLaneDecision(_lane2, LaneId.Lane2, decision.Lane2Status, decision.Lane2Winner, decision.Lane2Note, ref _lane2JumpFlashed, ref _lane2WinnerFlashed);
    }

    /// <summary>
    /// Only occupied lanes are touched. A non-empty status other than OK replaces the lane status.
    /// Otherwise a winner gets WIN and a non-winner keeps its earlier status. IsWinner and
    /// DecisionNote are overwritten every time.
    /// </summary>
    private void ApplyLaneDecision(LaneState lane, LaneId laneId, string status, bool winner, string note, ref bool jumpAlreadyFlashed, ref bool winnerAlreadyFlashed)
    {
        if (lane.Competitor == null) return;
        if (!string.IsNullOrWhiteSpace(status) && status != "OK")
        {
            lane.Status = status;
        }
        else if (winner)
        {
            lane.Status = "WIN";
        }
        lane.IsWinner = winner;
        lane.DecisionNote = note;

        // A jump start is a negative reaction or a JUMP START or RED status; e.g. a reaction of
        // -0.012 flashes red even when the status is OK.
        var jumpStart = (lane.Reaction.HasValue && lane.Reaction.Value < 0) || lane.Status is "JUMP START" or "RED";
        if (jumpStart && !jumpAlreadyFlashed)
        {
            _ledForm.ShowRed(laneId);
            jumpAlreadyFlashed = true;
            AddLog($"JUMP START Lane {(int)laneId}: RT {lane.Reaction:0.000}s");
        }
        // The winner animation also needs a finish time, so a winner decided before the lane
        // finishes is flashed on a later recalculation instead.
        if (winner && lane.FinishTime.HasValue && !winnerAlreadyFlashed)
        {
            _ledForm.ShowWinner(laneId);
            winnerAlreadyFlashed = true;
            AddLog($"WINNER Lane {(int)laneId}: animation feu 8 secondes");
        }
    }

    /// <summary>
    /// Null values give empty boxes. Speed shows two decimals in the invariant culture, e.g. 241.5
    /// becomes "241.50". Optional boxes missing from the layout are skipped.
    /// </summary>
    private static void FillCalc(LaneState lane, Dictionary<string, TextBox> calc, double? speed)
    {
        calc["reaction"].Text = FormatSecondsOrEmpty(lane.Reaction);
        if (calc.ContainsKey("sixty")) calc["sixty"].Text = FormatSecondsOrEmpty(lane.Et60);
        if (calc.ContainsKey("threeThirty")) calc["threeThirty"].Text = FormatSecondsOrEmpty(lane.Et330);
        calc["eighth"].Text = FormatSecondsOrEmpty(lane.EtEighth);
        if (calc.ContainsKey("thousand")) calc["thousand"].Text = FormatSecondsOrEmpty(lane.Et1000);
        calc["speed"].Text = speed.HasValue ? speed.Value.ToString("0.00", CultureInfo.InvariantCulture) : "";
        calc["finish"].Text = FormatSecondsOrEmpty(lane.Finish);
    }

    /// <summary>
    /// Wider than IsAnyTimyConnected: it also counts an open MT1 serial port and an MT1 TCP
    /// session, marked by a non-null cancellation source.
    /// </summary>
    private bool HasTimingInputConnected()
    {
        return (_timySerial?.IsOpen ?? false)
            || (_timy2Serial?.IsOpen ?? false)
            || (_mt1Serial?.IsOpen ?? false)
            || _mt1TcpCts != null
            || _nativeTimyAssignments.Count > 0;
    }

    private bool IsAnyTimyConnected()
    {
        return (_timySerial?.IsOpen ?? false)
            || (_timy2Serial?.IsOpen ?? false)
            || _nativeTimyAssignments.Count > 0;
    }

    /// <summary>
    /// The lock is consumed, so each START needs a new LOCK START. Pro Tree shows amber 1, then
    /// amber 3 after 500 ms, then green 400 ms later. Other modes step through ambers 1, 2 and 3 at
    /// 500 ms each, so green comes about 1.5 s after START. Green also sets the run start and
    /// clears both finish freezes.
    /// </summary>
    private async Task RunTreeSequenceAsync(bool forceLocalGreen = false)
    {
        if (!_startLocked)
        {
            AddLog("Appuyez sur LOCK START avant START");
            return;
        }
        // The lock is released and the button disabled before the first await, so a click during
        // the delays is refused.
        _startLocked = false;
        if (_startButton != null) _startButton.Enabled = false;
        UpdateActionGuidance();
        _ledForm.Reset();
        _ledForm.ShowAmber1();
        await Task.Delay(500);
        if ((_treeMode.SelectedItem?.ToString() ?? "") == "Pro Tree")
        {
            _ledForm.ShowAmber3();
            await Task.Delay(400);
        }
        else
        {
            _ledForm.ShowAmber2();
            await Task.Delay(500);
            _ledForm.ShowAmber3();
            await Task.Delay(500);
        }
        _ledForm.ShowGreenBoth();
        _runStartUtc = DateTime.UtcNow;
        _lane1FinishFreezeUntilUtc = null;
        _lane2FinishFreezeUntilUtc = null;
        if (forceLocalGreen || GreenUsesPcTime())
        {
            // The software green goes through ApplyGreenImpulse on timer 1, like a hardware green;
            // RecalculateFromRaw then derives results from it.
            ApplyGreenImpulse(new TimingImpulse("", CurrentSoftwareStartTime(), SoftwareStartLabel), 1);
            RecalculateFromRaw();
        }
        else
        {
            // Without a software green, the form only flags that it is waiting; the green time
            // comes later from the chronometer.
            _awaitingExternalGreen = true;
            AddLog("START termine: attente impulsion depart C0/C0M du chronometre");
        }
        UpdateActionGuidance();
    }

    private bool GreenUsesPcTime()
    {
        return IsSoftwareStart(_channelSelectors["green"].SelectedItem?.ToString());
    }

    private TimeSpan CurrentTimingClock()
    {
        return TimingMath.ApplyClockOffset(DateTime.Now.TimeOfDay, _timyClockOffset);
    }

    /// <summary>
    /// The Timy-corrected clock is used only when an offset exists and the last sync is at most
    /// TimySyncFreshMinutes old. Otherwise plain PC time is returned, and the fallback is logged
    /// only when a Timy is connected.
    /// </summary>
    private TimeSpan CurrentSoftwareStartTime()
    {
        if (_timyClockOffset.HasValue && _lastTimySyncUtc.HasValue && (DateTime.UtcNow - _lastTimySyncUtc.Value).TotalMinutes <= TimySyncFreshMinutes)
        {
            return CurrentTimingClock();
        }
        if (IsAnyTimyConnected())
        {
            AddLog("Depart logiciel sans synchro Timy recente: utilisation heure PC");
        }
        return DateTime.Now.TimeOfDay;
    }

    /// <summary>
    /// Forces a local green, then feeds fixed offsets from lane 1's green through ApplyImpulse on
    /// each point's selected channel and timer. For example, lane 1 finishes at green + 9.01 s and
    /// lane 2 at green + 9.16 s. Lane 2 is also timed from lane 1's green. Current PC time is the
    /// base when lane 1 has no green.
    /// </summary>
    private async Task DemoImpulsesAsync()
    {
        await RunTreeSequenceAsync(forceLocalGreen: true);
        var green = _lane1.GreenTime ?? DateTime.Now.TimeOfDay;
        ApplyImpulse(new TimingImpulse(Selected("reaction1"), green.Add(TimeSpan.FromSeconds(0.084)), "DEMO"), SelectedTimer("reaction1"));
        ApplyImpulse(new TimingImpulse(Selected("reaction2"), green.Add(TimeSpan.FromSeconds(0.121)), "DEMO"), SelectedTimer("reaction2"));
        ApplyImpulse(new TimingImpulse(Selected("sixty1"), green.Add(TimeSpan.FromSeconds(1.41)), "DEMO"), SelectedTimer("sixty1"));
        ApplyImpulse(new TimingImpulse(Selected("sixty2"), green.Add(TimeSpan.FromSeconds(1.48)), "DEMO"), SelectedTimer("sixty2"));
        ApplyImpulse(new TimingImpulse(Selected("threeThirty1"), green.Add(TimeSpan.FromSeconds(3.92)), "DEMO"), SelectedTimer("threeThirty1"));
        ApplyImpulse(new TimingImpulse(Selected("threeThirty2"), green.Add(TimeSpan.FromSeconds(4.02)), "DEMO"), SelectedTimer("threeThirty2"));
        ApplyImpulse(new TimingImpulse(Selected("eighth1"), green.Add(TimeSpan.FromSeconds(5.9)), "DEMO"), SelectedTimer("eighth1"));
        ApplyImpulse(new TimingImpulse(Selected("eighth2"), green.Add(TimeSpan.FromSeconds(6.0)), "DEMO"), SelectedTimer("eighth2"));
        ApplyImpulse(new TimingImpulse(Selected("thousand1"), green.Add(TimeSpan.FromSeconds(7.4)), "DEMO"), SelectedTimer("thousand1"));
        ApplyImpulse(new TimingImpulse(Selected("thousand2"), green.Add(TimeSpan.FromSeconds(7.6)), "DEMO"), SelectedTimer("thousand2"));
        ApplyImpulse(new TimingImpulse(Selected("speed1"), green.Add(TimeSpan.FromSeconds(6.2)), "DEMO"), SelectedTimer("speed1"));
        ApplyImpulse(new TimingImpulse(Selected("speed2"), green.Add(TimeSpan.FromSeconds(6.4)), "DEMO"), SelectedTimer("speed2"));
        ApplyImpulse(new TimingImpulse(Selected("finish1"), green.Add(TimeSpan.FromSeconds(9.01)), "DEMO"), SelectedTimer("finish1"));
        ApplyImpulse(new TimingImpulse(Selected("finish2"), green.Add(TimeSpan.FromSeconds(9.16)), "DEMO"), SelectedTimer("finish2"));
    }

    /// <summary>
    /// The timer of a selector: "T2 C1" gives 2; OFF and the software start give 1.
    /// </summary>
    private int SelectedTimer(string key) =>
        (_channelSelectors[key].SelectedItem?.ToString() ?? "").StartsWith("T2 ", StringComparison.OrdinalIgnoreCase) ? 2 : 1;

    /// <summary>
    /// Returns the last space-separated word of the selector, e.g. "T2 C1" gives "C1". OFF stays
    /// OFF, and no selection counts as "T1 C0", giving "C0".
    /// </summary>
    private string Selected(string key)
    {
        var text = _channelSelectors[key].SelectedItem?.ToString() ?? "T1 C0";
        return text == "OFF" ? "OFF" : text.Split(' ').Last();
    }

    private void ValidateRun()
    {
        // In free practice, checks each occupied lane's competitor against PracticeRunRules for
        // this run number and lists each number once. Any match stops validation before anything
        // is stored.
        if (_freePracticeToggle.Checked)
        {
            var repeated = new[] { _lane1.Competitor, _lane2.Competitor }
                .Where(competitor => competitor != null)
                .Select(competitor => competitor!.Number)
                .Where(number => PracticeRunRules.HasPassed(_results, number, _runNo))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (repeated.Count > 0)
            {
                MessageBox.Show(this, $"Run {_runNo}: le ou les pilotes suivants ont deja participe: {string.Join(", ", repeated)}.\n\nCliquez sur Nouveau run avant de les faire repartir.", "Essai libre deja enregistre", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        // Recalculating first makes the results match the boxes; if the audit refuses, the
        // restored lane values are the ones saved.
        RecalculateFromRaw();
        // One decision feeds both results and the ladder progression, so they cannot disagree.
        var decision = RaceDecisionEngine.Evaluate(_lane1, _lane2, IsBracketMode(), IsBreakoutEnabled());
        var results = new List<RunResult>();
        var result1 = AddResult(_lane1, 1, CalculateSpeed(_lane1), decision);
        var result2 = AddResult(_lane2, 2, CalculateSpeed(_lane2), decision);
        results.AddRange(new[] { result1, result2 }.Where(r => r != null).Cast<RunResult>());
        if (results.Count > 0 && MessageBox.Show(this, "Voulez-vous imprimer les tickets ?", "Tickets thermiques", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            PrintTickets(results);
        }
        if (results.Count > 0 && _sendResultsToTimy.Checked)
        {
            SendResultsToTimyDevices(results);
        }
        if (!_freePracticeToggle.Checked) ApplyLoadedRunProgression(decision);
        ResultsStore.Save(_results);
        SaveCurrentEvent();
        PublishLiveStateAsync(force: true);
        // The loaded run is dropped after progression and saving but before ClearLanes, so
        // LoadNextPendingRun starts with no run loaded.
        _loadedRun = null;
        ClearLanes();
        RefreshParticipantGrid();
        if (!_freePracticeToggle.Checked) LoadNextPendingRun();
        AddLog(_freePracticeToggle.Checked ? "Essai libre valide et enregistre" : "Run valide et enregistre");
        UpdateActionGuidance();
    }

    /// <summary>
    /// Stores and returns the result for an occupied lane; an empty lane gives null and stores
    /// nothing.
    /// </summary>
    private RunResult? AddResult(LaneState lane, int laneNo, double? speed, RaceDecision decision)
    {
        var result = BuildRunResult(lane, laneNo, speed, decision);
        if (result != null) _results.Add(result);
        return result;
    }

    /// <summary>
    /// Builds without storing; null for an empty lane. Any laneNo other than 1 reads the lane 2
    /// side of the decision. Free practice gets a per-competitor attempt number and the Essais
    /// libres session. Otherwise the session is the loaded run's round, or Qualification when no
    /// run is loaded. FaultReason repeats the status only when it is an official fault.
    /// </summary>
    private RunResult? BuildRunResult(LaneState lane, int laneNo, double? speed, RaceDecision decision)
    {
        if (lane.Competitor == null) return null;
        var isLane1 = laneNo == 1;
        var status = isLane1 ? decision.Lane1Status : decision.Lane2Status;
        var freePractice = _freePracticeToggle.Checked;
        return new RunResult
        {
            RunNo = _runNo,
            AttemptNo = freePractice ? NextPracticeAttemptNo(lane.Competitor.Number) : 0,
            SessionMode = freePractice ? "Essais libres" : _loadedRun?.Round ?? "Qualification",
            Lane = laneNo,
            Number = lane.Competitor.Number,
            Name = lane.Competitor.Name,
            Category = lane.Competitor.Category,
            Vehicle = lane.Competitor.Vehicle,
            DialIn = lane.Competitor.DialIn,
            Status = status,
            Winner = isLane1 ? decision.Lane1Winner : decision.Lane2Winner,
            Breakout = isLane1 ? decision.Lane1Breakout : decision.Lane2Breakout,
            Package = isLane1 ? decision.Lane1Package : decision.Lane2Package,
            Margin = decision.Margin,
            StartTime = lane.GreenTime.HasValue ? FormatTod(lane.GreenTime.Value) : "",
            DecisionNote = isLane1 ? decision.Lane1Note : decision.Lane2Note,
            FaultReason = IsOfficialFault(status) ? status : "",
            FaultOrder = lane.FaultOrder,
            Reaction = lane.Reaction,
            Et60 = lane.Et60,
            Et330 = lane.Et330,
            EtEighth = lane.EtEighth,
            Et1000 = lane.Et1000,
            Speed = speed,
            Finish = lane.Finish,
            Total = lane.Total
        };
    }

    /// <summary>
    /// One more than the highest stored practice attempt for this number, ignoring case, or 1 when
    /// none exists; e.g. stored attempts 1 and 2 give 3.
    /// </summary>
    private int NextPracticeAttemptNo(string number)
    {
        return _results
            .Where(r => r.SessionMode.Equals("Essais libres", StringComparison.OrdinalIgnoreCase))
            .Where(r => r.Number.Equals(number, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.AttemptNo)
            .DefaultIfEmpty(0)
            .Max() + 1;
    }

    /// <summary>
    /// Recalculates and prints the current lanes without adding to _results; with no competitor in
    /// either lane it only shows a notice.
    /// </summary>
    private void PrintCurrentTickets()
    {
        RecalculateFromRaw();
        var decision = RaceDecisionEngine.Evaluate(_lane1, _lane2, IsBracketMode(), IsBreakoutEnabled());
        var tickets = new[] { BuildRunResult(_lane1, 1, CalculateSpeed(_lane1), decision), BuildRunResult(_lane2, 2, CalculateSpeed(_lane2), decision) }
            .Where(r => r != null)
            .Cast<RunResult>()
            .ToList();
        if (tickets.Count == 0)
        {
            MessageBox.Show(this, "Aucun pilote en lane a imprimer.", "Tickets thermiques", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        PrintTickets(tickets);
    }

    /// <summary>
    /// Printer settings are written into _event first, so the event passed to the printer carries
    /// the current choices.
    /// </summary>
    private void PrintTickets(IReadOnlyList<RunResult> tickets)
    {
        SavePrinterSettingsToEvent();
        EscPosTicketPrinter.Print(tickets, _event, this);
    }

    internal void TestTicketPrinter(int lane)
    {
        SavePrinterSettingsToEvent();
        EscPosTicketPrinter.PrintTest(lane, _event, this);
    }

    /// <summary>
    /// Lane 1's win takes precedence; a run with no winner becomes VALIDATED, which keeps
    /// TryAutoAdvanceLadder from advancing that round.
    /// </summary>
    private void ApplyLoadedRunProgression(RaceDecision decision)
    {
        if (_loadedRun == null) return;
        _loadedRun.Status = decision.Lane1Winner ? "LANE1_WIN" : decision.Lane2Winner ? "LANE2_WIN" : "VALIDATED";
        TryAutoAdvanceLadder(_loadedRun);
    }

    /// <summary>
    /// Acts only on rounds that parse as elimination rounds. It needs every run of the round and
    /// category to be LANE1_WIN, LANE2_WIN or BYE. It stops if the next round already exists for
    /// the category, so repeated calls create that round once. One winner or none ends the ladder.
    /// Otherwise the winners, in run-number order, seed the next round; e.g. four decided runs of
    /// Elim 8 - R1 give up to four entrants for Elim 8 - R2.
    /// </summary>
    private void TryAutoAdvanceLadder(RunPair source)
    {
        if (!TryParseElimRound(source.Round, out var size, out var round)) return;
        var roundName = $"Elim {size} - R{round}";
        var category = RunCategory(source);
        var current = _runs.Where(r => r.Round == roundName && RunCategory(r).Equals(category, StringComparison.OrdinalIgnoreCase)).OrderBy(r => r.RunNo).ToList();
        if (current.Count == 0 || current.Any(r => r.Status is not "LANE1_WIN" and not "LANE2_WIN" and not "BYE")) return;
        var nextName = $"Elim {size} - R{round + 1}";
        if (_runs.Any(r => r.Round == nextName && RunCategory(r).Equals(category, StringComparison.OrdinalIgnoreCase))) return;

        var winners = current.Select(GetWinner).Where(c => c != null).Cast<Competitor>().ToList();
        if (winners.Count <= 1)
        {
            AddLog($"Ladder termine: gagnant {winners.FirstOrDefault()?.Number}");
            return;
        }
        AddEliminationRound(winners, size, round + 1, category);
    }

    /// <summary>
    /// A BYE goes to whichever lane is filled, lane 1 first; other runs follow their win status,
    /// and any other status gives null.
    /// </summary>
    private static Competitor? GetWinner(RunPair run)
    {
        if (run.Status == "BYE") return run.Lane1 ?? run.Lane2;
        return run.Status == "LANE1_WIN" ? run.Lane1 : run.Status == "LANE2_WIN" ? run.Lane2 : null;
    }

    /// <summary>
    /// The category comes from lane 1, or from lane 2 when lane 1 is empty. A class rule decides
    /// when one exists: Bracket and Index modes count as bracket. Without a rule, a tree mode
    /// containing Handicap counts.
    /// </summary>
    private bool IsBracketMode()
    {
        var category = _lane1.Competitor?.Category ?? _lane2.Competitor?.Category ?? "";
        var rule = GetClassRule(category);
        if (rule != null)
        {
            return rule.RaceMode.Equals("Bracket", StringComparison.OrdinalIgnoreCase)
                || rule.RaceMode.Equals("Index", StringComparison.OrdinalIgnoreCase);
        }
        return (_treeMode.SelectedItem?.ToString() ?? "").Contains("Handicap", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A class rule's breakout flag decides; without a rule, breakout follows bracket mode.
    /// </summary>
    private bool IsBreakoutEnabled()
    {
        var category = _lane1.Competitor?.Category ?? _lane2.Competitor?.Category ?? "";
        return GetClassRule(category)?.BreakoutEnabled ?? IsBracketMode();
    }

    /// <summary>
    /// Uses a substring match ignoring case, so a longer status that contains any official status
    /// other than OK counts as a fault.
    /// </summary>
    private static bool IsOfficialFault(string status)
        => RaceStatuses.Official.Any(s => s != "OK" && status.Contains(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Resets everything tied to the current run: lane content, flash flags, the start lock, any
    /// pending auto start, the run start, finish freezes and the external-green wait. The display
    /// panel is cleared only when its serial port is open. UpdateAllResults then pushes the emptied
    /// lanes to the boxes and LED form.
    /// </summary>
    private void ClearLanes()
    {
        ClearLane(_lane1, _lane1Pilot, _lane1Raw, _lane1Calc, "Lane 1");
        ClearLane(_lane2, _lane2Pilot, _lane2Raw, _lane2Calc, "Lane 2");
        _lane1ManualNumber.Text = "";
        _lane2ManualNumber.Text = "";
        _lane1JumpFlashed = false; _lane2JumpFlashed = false; _lane1WinnerFlashed = false; _lane2WinnerFlashed = false;
        _startLocked = false;
        _autoStartCts?.Cancel();
        if (_startButton != null) _startButton.Enabled = false;
        UpdateActionGuidance();
        _runStartUtc = null;
        _lane1FinishFreezeUntilUtc = null;
        _lane2FinishFreezeUntilUtc = null;
        _awaitingExternalGreen = false;
        _ledForm.Reset();
        if (_displaySerial?.IsOpen == true) ClearDisplayPanel();
        UpdateAllResults();
        RefreshParticipantGrid();
        UpdateRunQueueDisplay();
    }

    /// <summary>
    /// Wording differs for an empty or occupied lane. A driver still in the other lane adds a
    /// warning, because validating with that lane alone records a BYE run. Anything but Yes leaves
    /// the lane as it is.
    /// </summary>
    private void ConfirmClearLane(LaneId laneId)
    {
        var label = laneId == LaneId.Lane1 ? "Lane 1" : "Lane 2";
        var lane = laneId == LaneId.Lane1 ? _lane1 : _lane2;
        var other = laneId == LaneId.Lane1 ? _lane2 : _lane1;
        var message = lane.Competitor == null
            ? $"{label} est deja vide.\n\nConfirmer le nettoyage des temps affiches ?"
            : $"Vider {label} ?\n\nLe pilote et les temps affiches pour cette lane seront effaces.";
        if (other.Competitor != null)
        {
            message += "\n\nAttention: si vous validez ensuite le run avec l'autre lane seule, le logiciel enregistrera un BYE RUN.";
        }
        if (MessageBox.Show(this, message, $"Vider {label}", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }
        ClearSingleLane(laneId);
    }
}
