/*
 * Builds the live-view payload, drives an eight-character-per-line serial display panel, and
 * handles smaller form tasks: auditing manual lane edits, raw time boxes, text parsing, trap
 * speed, running clocks, logos and help. BuildLivePayload takes one RaceDecision and the lane,
 * competitor and result state, and assembles them into nested anonymous objects. LiveRunStatus and
 * LiveTreeState reduce lane state to short words. UpdateDisplayPanel sends each configured line's
 * source through GetDisplayValue and FormatDisplayText and writes only lines whose text changed.
 * Running clocks subtract beam times of day from CurrentTimingClock and add one day when the
 * result is negative, so they carry on past midnight.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Peldevik.DragRacing.Local;

internal sealed partial class MainForm : Form
{
    private object BuildLivePayload(string slug)
    {
        // Evaluated once, so both lanes report packages and the margin from the same decision.
        var decision = RaceDecisionEngine.Evaluate(_lane1, _lane2, IsBracketMode(), IsBreakoutEnabled());
        // Round falls back in order: free practice gives "Essais libres", otherwise the loaded
        // run's round, otherwise "Run N" from the run counter. timing_connected is true if either
        // serial port is open or any native assignment exists. mt1_connected is true while its
        // serial port is open or a TCP cancellation source exists.
        return new
        {
            type = "update",
            slug,
            race = new
            {
                Name = string.IsNullOrWhiteSpace(_event.Name) ? "PELDEVIK DRAG RACING" : _event.Name,
                _event.Location,
                Round = _freePracticeToggle.Checked ? "Essais libres" : _loadedRun?.Round ?? $"Run {_runNo}",
                TreeMode = _treeMode.SelectedItem?.ToString() ?? "Full Tree",
                Track = CurrentTrackMode(),
                Speed = _speedUnit.SelectedItem?.ToString() ?? "km/h"
            },
            status = new
            {
                timing_connected = _timySerial?.IsOpen == true || _timy2Serial?.IsOpen == true || _nativeTimyAssignments.Count > 0,
                mt1_connected = _mt1Serial?.IsOpen == true || _mt1TcpCts != null,
                updated = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            },
            tree = new
            {
                l1 = LiveTreeState(_lane1),
                l2 = LiveTreeState(_lane2)
            },
            run = new
            {
                run_no = _loadedRun?.RunNo ?? _runNo,
                status = LiveRunStatus(),
                started = _runStartUtc?.ToString("O", CultureInfo.InvariantCulture),
                lane1 = BuildLiveLane(_lane1, 1, CalculateSpeed(_lane1), decision),
                lane2 = BuildLiveLane(_lane2, 2, CalculateSpeed(_lane2), decision)
            },
            drivers = _competitors.Select(c => new
            {
                number = c.Number,
                name = c.Name,
                vehicle = c.Vehicle,
                category = c.Category,
                dial_in = Round3(c.DialIn)
            }).ToArray(),
            results = BuildLiveResultRuns()
        };
    }

    /// <summary>
    /// Newest first and capped at 100. Each stored result holds one lane, so the other side gets an
    /// empty lane of the same shape. A result whose Lane is neither 1 nor 2 produces two empty
    /// sides.
    /// </summary>
    private object[] BuildLiveResultRuns()
    {
        return _results
            .OrderByDescending(r => r.CreatedAt)
            .Take(100)
            .Select(r => new
            {
                run_no = r.RunNo,
                status = r.Status,
                created = r.CreatedAt.ToString("O", CultureInfo.InvariantCulture),
                lane1 = r.Lane == 1 ? BuildLiveLane(r) : EmptyLiveLane("Lane 1"),
                lane2 = r.Lane == 2 ? BuildLiveLane(r) : EmptyLiveLane("Lane 2")
            })
            .Cast<object>()
            .ToArray();
    }

    /// <summary>
    /// Competitor data wins. Name and vehicle fall back to the lane's own Driver and Vehicle, while
    /// number and category fall back to blanks. The 60, 330 and 1000 ft splits become null when
    /// that lane's channel selector is OFF. Eighth, finish and total are never suppressed. Both
    /// lanes carry the same margin.
    /// </summary>
    private object BuildLiveLane(LaneState lane, int laneNo, double? speed, RaceDecision decision)
    {
        var left = laneNo == 1;
        return new
        {
            lane = $"Lane {laneNo}",
            number = lane.Competitor?.Number ?? "",
            name = lane.Competitor?.Name ?? lane.Driver,
            vehicle = lane.Competitor?.Vehicle ?? lane.Vehicle,
            category = lane.Competitor?.Category ?? "",
            dial_in = Round3(lane.Competitor?.DialIn),
            reaction = Round3(lane.Reaction),
            et60 = IsSelectorOff(left ? "sixty1" : "sixty2") ? null : Round3(lane.Et60),
            et330 = IsSelectorOff(left ? "threeThirty1" : "threeThirty2") ? null : Round3(lane.Et330),
            et_eighth = Round3(lane.EtEighth),
            et1000 = IsSelectorOff(left ? "thousand1" : "thousand2") ? null : Round3(lane.Et1000),
            speed = Round2(speed),
            et_final = Round3(lane.Finish),
            total_time = Round3(lane.Total),
            package = Round3(left ? decision.Lane1Package : decision.Lane2Package),
            margin = Round3(decision.Margin),
            status = lane.Status,
            winner = lane.IsWinner
        };
    }

    /// <summary>
    /// Stored-result form of the live lane. It uses the same member names, copies the record's
    /// values and does not check channel selectors.
    /// </summary>
    private static object BuildLiveLane(RunResult result)
    {
        return new
        {
            lane = $"Lane {result.Lane}",
            number = result.Number,
            name = result.Name,
            vehicle = result.Vehicle,
            category = result.Category,
            dial_in = Round3(result.DialIn),
            reaction = Round3(result.Reaction),
            et60 = Round3(result.Et60),
            et330 = Round3(result.Et330),
            et_eighth = Round3(result.EtEighth),
            et1000 = Round3(result.Et1000),
            speed = Round2(result.Speed),
            et_final = Round3(result.Finish),
            total_time = Round3(result.Total),
            package = Round3(result.Package),
            margin = Round3(result.Margin),
            status = result.Status,
            winner = result.Winner
        };
    }

    /// <summary>
    /// Uses the same member names and nullable types as the filled lane forms, so a result row has
    /// one shape either way. It shows status READY and no winner.
    /// </summary>
    private static object EmptyLiveLane(string label)
    {
        return new
        {
            lane = label,
            number = "",
            name = "",
            vehicle = "",
            category = "",
            dial_in = (double?)null,
            reaction = (double?)null,
            et60 = (double?)null,
            et330 = (double?)null,
            et_eighth = (double?)null,
            et1000 = (double?)null,
            speed = (double?)null,
            et_final = (double?)null,
            total_time = (double?)null,
            package = (double?)null,
            margin = (double?)null,
            status = "READY",
            winner = false
        };
    }

    /// <summary>
    /// Order matters: a start time beats staging, and once running, a finish on either lane is
    /// enough for "finished". For example, lane 1 finished and lane 2 still going gives "finished".
    /// With no start and nobody staged, any assigned competitor gives "ready".
    /// </summary>
    private string LiveRunStatus()
    {
        if (_runStartUtc.HasValue)
        {
            return _lane1.FinishTime.HasValue || _lane2.FinishTime.HasValue ? "finished" : "running";
        }

        if (_lane1.IsStaged || _lane2.IsStaged)
        {
            return "staged";
        }

        return _lane1.Competitor != null || _lane2.Competitor != null ? "ready" : "idle";
    }

    /// <summary>
    /// Red is tested first, so a jump or red light stays red even after a green time exists. The
    /// match is a case-insensitive substring, so "Red light" and "JUMP START" both count.
    /// </summary>
    private static string LiveTreeState(LaneState lane)
    {
        if (lane.Status.Contains("JUMP", StringComparison.OrdinalIgnoreCase) || lane.Status.Contains("RED", StringComparison.OrdinalIgnoreCase))
        {
            return "red";
        }

        if (lane.GreenTime.HasValue)
        {
            return "green";
        }

        return lane.IsStaged ? "staged" : "idle";
    }

    /// <summary>
    /// Null passes through unchanged. Math.Round without a mode rounds midpoints to even.
    /// </summary>
    private static double? Round3(double? value) => value.HasValue ? Math.Round(value.Value, 3) : null;

    private static double? Round2(double? value) => value.HasValue ? Math.Round(value.Value, 2) : null;

    /// <summary>
    /// Anything non-numeric, zero, negative or above 65535 gives 9100. For example, "70000" and ""
    /// both return 9100.
    /// </summary>
    private static int ParsePort(string text)
    {
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)
               && port is > 0 and <= 65535
            ? port
            : 9100;
    }

    /// <summary>
    /// Compares the before snapshots with the lanes' current state. It returns true at once when
    /// nothing differs, so the reason dialog appears only for real changes. If the dialog is
    /// cancelled it returns false and records nothing.
    /// </summary>
    private bool AuditLaneChanges(string source, LaneAuditSnapshot before1, LaneAuditSnapshot before2)
    {
        var entries = new List<AuditEntry>();
        entries.AddRange(BuildAuditEntries(source, LaneId.Lane1, before1, LaneAuditSnapshot.From(_lane1)));
        entries.AddRange(BuildAuditEntries(source, LaneId.Lane2, before2, LaneAuditSnapshot.From(_lane2)));
        if (entries.Count == 0)
        {
            return true;
        }

        // Receives the current OS user name.
        using var dialog = new AuditReasonForm(Environment.UserName);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return false;
        }

        // Every entry gets the same operator and reason, then the event is saved once for the
        // whole batch.
        foreach (var entry in entries)
        {
            entry.Operator = dialog.OperatorName;
            entry.Reason = dialog.Reason;
            _auditLog.Add(entry);
        }

        SaveCurrentEvent();
        AddLog($"Audit: {entries.Count} modification(s) manuelle(s) enregistree(s)");
        return true;
    }

    /// <summary>
    /// An iterator, run when AddRange enumerates it. CreatedAt and the run number are read at that
    /// moment. Number and name come from the after snapshot.
    /// </summary>
    private IEnumerable<AuditEntry> BuildAuditEntries(string source, LaneId laneId, LaneAuditSnapshot before, LaneAuditSnapshot after)
    {
        foreach (var change in before.Diff(after))
        {
            yield return new AuditEntry
            {
                CreatedAt = DateTime.Now,
                RunNo = _runNo,
                Lane = (int)laneId,
                Number = after.Number,
                Name = after.Name,
                Field = change.Field,
                OldValue = change.Before,
                NewValue = change.After,
                Source = source
            };
        }
    }

    /// <summary>
    /// Copies back only the status, the fault order and the raw beam times. The competitor and any
    /// other lane fields are left as they are.
    /// </summary>
    private static void RestoreLane(LaneState lane, LaneAuditSnapshot snapshot)
    {
        lane.Status = snapshot.Status;
        lane.FaultOrder = snapshot.FaultOrder;
        lane.GreenTime = snapshot.GreenTime;
        lane.ReactionBeamTime = snapshot.ReactionBeamTime;
        lane.SixtyFootTime = snapshot.SixtyFootTime;
        lane.ThreeThirtyFootTime = snapshot.ThreeThirtyFootTime;
        lane.EighthTime = snapshot.EighthTime;
        lane.ThousandFootTime = snapshot.ThousandFootTime;
        lane.SpeedTrapTime = snapshot.SpeedTrapTime;
        lane.FinishTime = snapshot.FinishTime;
    }

    /// <summary>
    /// Writes only the keys the dictionary holds, so a grid without some channels is skipped rather
    /// than failing. A missing time shows as an empty box.
    /// </summary>
    private static void UpdateRawFromLane(LaneState lane, Dictionary<string, TextBox> raw)
    {
        if (raw.ContainsKey("green")) raw["green"].Text = FormatTodOrEmpty(lane.GreenTime);
        if (raw.ContainsKey("reaction")) raw["reaction"].Text = FormatTodOrEmpty(lane.ReactionBeamTime);
        if (raw.ContainsKey("sixty")) raw["sixty"].Text = FormatTodOrEmpty(lane.SixtyFootTime);
        if (raw.ContainsKey("threeThirty")) raw["threeThirty"].Text = FormatTodOrEmpty(lane.ThreeThirtyFootTime);
        if (raw.ContainsKey("eighth")) raw["eighth"].Text = FormatTodOrEmpty(lane.EighthTime);
        if (raw.ContainsKey("thousand")) raw["thousand"].Text = FormatTodOrEmpty(lane.ThousandFootTime);
        if (raw.ContainsKey("speed")) raw["speed"].Text = FormatTodOrEmpty(lane.SpeedTrapTime);
        if (raw.ContainsKey("finish")) raw["finish"].Text = FormatTodOrEmpty(lane.FinishTime);
    }

    private static string FormatTodOrEmpty(TimeSpan? value) => value.HasValue ? FormatTod(value.Value) : "";

    /// <summary>
    /// Time of day to 1/10000 s, the Timy's resolution, e.g. 13:05:07.1234.
    /// </summary>
    private static string FormatTod(TimeSpan value) => value.ToString(@"hh\:mm\:ss\.ffff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads back a time of day written by FormatTod (a comma is taken as the decimal point); a
    /// blank box or a value outside one day reads as nothing.
    /// </summary>
    private static bool TryTod(string text, out TimeSpan value)
    {
        // On failure the value stays zero. A comma is accepted, so "13:05:07,1234" reads as
        // 13:05:07.1234. "1.02:00:00" parses as 26 hours and is refused by the one-day bound, as
        // is any negative value.
        value = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(text)) return false;
        return TimeSpan.TryParse(text.Trim().Replace(',', '.'), CultureInfo.InvariantCulture, out value)
            && value >= TimeSpan.Zero && value < TimeSpan.FromDays(1);
    }

    /// <summary>
    /// Three decimals with an invariant dot; null gives an empty string.
    /// </summary>
    private static string FormatSecondsOrEmpty(double? value) => value.HasValue ? value.Value.ToString("0.000", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Comma or dot as decimal separator; blank or not a number gives 0.
    /// </summary>
    internal static double TryDouble(string text) =>
        double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Trimmed and lower-cased before matching, so " YES " and "X" are true. Null, blank or any
    /// other word is false.
    /// </summary>
    private static bool ParseBoolean(string text) =>
        (text ?? "").Trim().ToLowerInvariant() is "oui" or "yes" or "true" or "1" or "x";

    /// <summary>
    /// Default label when nothing is selected in the track mode box.
    /// </summary>
    private string CurrentTrackMode() => _trackMode.SelectedItem?.ToString() ?? "1/8 mile / 660 ft";

    /// <summary>
    /// A blank or unknown mode keeps the current selection, or picks the eighth-mile default if
    /// none exists. Either way the display is reapplied.
    /// </summary>
    private void RestoreTrackMode(string mode)
    {
        if (!string.IsNullOrWhiteSpace(mode) && _trackMode.Items.Contains(mode))
        {
            _trackMode.SelectedItem = mode;
        }
        else if (_trackMode.SelectedItem == null)
        {
            _trackMode.SelectedItem = "1/8 mile / 660 ft";
        }

        ApplyTrackModeDisplay();
    }

    /// <summary>
    /// Each character the platform rejects in file names becomes '-', then the ends are trimmed.
    /// For example, "Run 3/Final " becomes "Run 3-Final".
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '-');
        }

        return value.Trim();
    }

    /// <summary>
    /// The trap distance is converted to metres only when the unit reads "pieds": 20 ft becomes
    /// 6.096 m. Any other unit is passed through unchanged. Mph is used only when "mph" is
    /// selected.
    /// </summary>
    private double? CalculateSpeed(LaneState lane)
    {
        var distance = (double)_speedDistance.Value;
        if ((_speedDistanceUnit.SelectedItem?.ToString() ?? "") == "pieds")
        {
            distance *= 0.3048;
        }

        var useMph = (_speedUnit.SelectedItem?.ToString() ?? "km/h") == "mph";
        return TimingMath.CalculateTrapSpeed(distance, lane.SpeedTrapTime, lane.FinishTime, useMph);
    }

    /// <summary>
    /// Does nothing unless the panel is enabled and its port is open. Without force, a line whose
    /// text equals the last one sent is skipped.
    /// </summary>
    private void UpdateDisplayPanel(bool force = false)
    {
        if (!_displayEnabled.Checked || _displaySerial?.IsOpen != true)
        {
            return;
        }

        foreach (var line in _displayLines)
        {
            var text = FormatDisplayText(GetDisplayValue(line.Source), line.Alignment);
            if (!force && _lastDisplayText.TryGetValue(line.Line, out var lastText) && lastText == text)
            {
                continue;
            }

            try
            {
                SendThcom08DisplayLine(line.Line, text);
                // The cache is updated only after a successful write, so a failed line is not
                // marked as sent.
                _lastDisplayText[line.Line] = text;
            }
            catch (Exception ex)
            {
                AddLog("Panneau THCOM08: " + ex.Message);
                // The first write error logs, closes the panel and stops the loop; later lines are
                // not attempted.
                CloseDisplayPanel();
                return;
            }
        }
    }

    private void ClearDisplayPanel()
    {
        if (_displaySerial?.IsOpen != true)
        {
            return;
        }

        for (var line = 1; line <= 10; line++)
        {
            SendThcom08DisplayLine(line, "        ");
        }
    }

    /// <summary>
    /// Frames the text for the given line and writes it to the serial port. Does nothing when no
    /// port exists.
    /// </summary>
    private void SendThcom08DisplayLine(int line, string text8)
    {
        _displaySerial?.Write(Thcom08Protocol.BuildFrame(line, 3, text8));
    }

    /// <summary>
    /// Normalises, cuts to 8 characters and pads to exactly 8. Centre puts the odd spare space on
    /// the right: "RT" gets 3 leading spaces, giving "   RT   ", and "RUN 5" gets 1, giving " RUN 5
    /// ". An unknown alignment pads right, as Gauche does.
    /// </summary>
    private static string FormatDisplayText(string value, string alignment)
    {
        value = NormalizeDisplayText(value);
        if (value.Length > 8)
        {
            value = value[..8];
        }

        return alignment switch
        {
            "Droite" => value.PadLeft(8),
            "Centre" => value.PadLeft(value.Length + Math.Max(0, (8 - value.Length) / 2))
                .PadRight(8),
            _ => value.PadRight(8)
        };
    }

    /// <summary>
    /// Maps listed French accents to plain letters. Any character left outside printable ASCII
    /// (space to '~') becomes a space, so an unlisted accent such as 'Ô' turns into a space. The
    /// result is trimmed.
    /// </summary>
    private static string NormalizeDisplayText(string value)
    {
        var replaced = value
            .Replace('é', 'e').Replace('è', 'e').Replace('ê', 'e').Replace('ë', 'e')
            .Replace('à', 'a').Replace('â', 'a').Replace('î', 'i').Replace('ï', 'i')
            .Replace('ô', 'o').Replace('ù', 'u').Replace('û', 'u').Replace('ç', 'c')
            .Replace('É', 'E').Replace('È', 'E').Replace('Ê', 'E').Replace('À', 'A').Replace('Ç', 'C');

        var sb = new StringBuilder(replaced.Length);
        foreach (var ch in replaced)
        {
            sb.Append(ch is >= ' ' and <= '~' ? ch : ' ');
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// The choices of the display-line grid: "Vide" and every source GetDisplayValue knows.
    /// </summary>
    internal static readonly string[] DisplaySourceOptions =
    [
        "Vide", "Run actuel",
        "Pilote au depart Lane 1", "Pilote au depart Lane 2", "Nom Lane 1", "Nom Lane 2", "Categorie Lane 1", "Categorie Lane 2",
        "Running clock Lane 1", "Running clock Lane 2", "Reaction time Lane 1", "Reaction time Lane 2",
        "60 ft Lane 1", "60 ft Lane 2", "330 ft Lane 1", "330 ft Lane 2", "Temps 1/8 Lane 1", "Temps 1/8 Lane 2",
        "1000 ft Lane 1", "1000 ft Lane 2", "Arrivee Lane 1", "Arrivee Lane 2", "Vitesse Lane 1", "Vitesse Lane 2",
        "Statut Lane 1", "Statut Lane 2", "Vainqueur", "Prochain Run", "Prochain Lane 1", "Prochain Lane 2"
    ];

    internal static readonly string[] DisplayAlignmentOptions = ["Gauche", "Centre", "Droite"];

    /// <summary>
    /// "Vide" and any unlisted source give an empty string. The 60, 330 and 1000 ft sources go
    /// blank when their channel selector is OFF. The next-run sources call PendingRuns separately
    /// for each lookup.
    /// </summary>
    private string GetDisplayValue(string source)
    {
        return source switch
        {
            "Run actuel" => _freePracticeToggle.Checked ? "FP" : $"RUN {_runNo}",
            "Pilote au depart Lane 1" => NumberValue(_lane1),
            "Pilote au depart Lane 2" => NumberValue(_lane2),
            "Nom Lane 1" => _lane1.Competitor?.Name ?? "",
            "Nom Lane 2" => _lane2.Competitor?.Name ?? "",
            "Categorie Lane 1" => _lane1.Competitor?.Category ?? "",
            "Categorie Lane 2" => _lane2.Competitor?.Category ?? "",
            "Running clock Lane 1" => RunningDisplay(_lane1, _lane1FinishFreezeUntilUtc, _lane1FinishReceivedUtc),
            "Running clock Lane 2" => RunningDisplay(_lane2, _lane2FinishFreezeUntilUtc, _lane2FinishReceivedUtc),
            "Reaction time Lane 1" => PrefixValue("RT", _lane1.Reaction),
            "Reaction time Lane 2" => PrefixValue("RT", _lane2.Reaction),
            "60 ft Lane 1" => IsSelectorOff("sixty1") ? "" : PrefixValue("60", _lane1.Et60),
            "60 ft Lane 2" => IsSelectorOff("sixty2") ? "" : PrefixValue("60", _lane2.Et60),
            "330 ft Lane 1" => IsSelectorOff("threeThirty1") ? "" : PrefixValue("330", _lane1.Et330),
            "330 ft Lane 2" => IsSelectorOff("threeThirty2") ? "" : PrefixValue("330", _lane2.Et330),
            "Temps 1/8 Lane 1" => PrefixValue("1/8", _lane1.EtEighth),
            "Temps 1/8 Lane 2" => PrefixValue("1/8", _lane2.EtEighth),
            "1000 ft Lane 1" => IsSelectorOff("thousand1") ? "" : PrefixValue("1000", _lane1.Et1000),
            "1000 ft Lane 2" => IsSelectorOff("thousand2") ? "" : PrefixValue("1000", _lane2.Et1000),
            "Arrivee Lane 1" => PrefixValue("FIN", _lane1.Finish),
            "Arrivee Lane 2" => PrefixValue("FIN", _lane2.Finish),
            "Vitesse Lane 1" => SpeedDisplay(_lane1),
            "Vitesse Lane 2" => SpeedDisplay(_lane2),
            "Statut Lane 1" => _lane1.Status,
            "Statut Lane 2" => _lane2.Status,
            "Vainqueur" => WinnerDisplay(),
            "Prochain Run" => PendingRuns().FirstOrDefault() is { } nextRun ? $"NEXT {nextRun.RunNo}" : "",
            "Prochain Lane 1" => PendingRuns().FirstOrDefault()?.Lane1?.Number ?? "",
            "Prochain Lane 2" => PendingRuns().FirstOrDefault()?.Lane2?.Number ?? "",
            _ => ""
        };
    }

    /// <summary>
    /// The key must exist in the selectors. The comparison ignores case, and no selection counts as
    /// not off.
    /// </summary>
    private bool IsSelectorOff(string key) =>
        string.Equals(_channelSelectors[key].SelectedItem?.ToString(), "OFF", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Short finish label per track mode. The eighth-mile default and any unlisted mode give "FIN".
    /// </summary>
    private string LedFinishLabel()
    {
        return (_trackMode.SelectedItem?.ToString() ?? "") switch
        {
            "100 m" => "100m",
            "200 m" => "200m",
            "1000 ft" => "1000",
            "1/4 mile / 400 m" => "1/4",
            _ => "FIN"
        };
    }

    /// <summary>
    /// A blank or missing number gives empty; otherwise, for example, "Nr 12".
    /// </summary>
    private static string NumberValue(LaneState lane) => string.IsNullOrWhiteSpace(lane.Competitor?.Number) ? "" : "Nr " + lane.Competitor.Number;

    /// <summary>
    /// Blank until a competitor is set and the reaction beam is hit. After a finish, it shows only
    /// until the freeze time passes: either "WINNER" or the finish time, as DisplayRotationRules
    /// decides, then blank. Before a finish, it counts from the reaction beam.
    /// </summary>
    private string RunningDisplay(LaneState lane, DateTime? freezeUntilUtc, DateTime? finishReceivedUtc)
    {
        if (lane.Competitor == null || !lane.ReactionBeamTime.HasValue)
        {
            return "";
        }

        if (lane.Finish.HasValue)
        {
            if (!freezeUntilUtc.HasValue || DateTime.UtcNow > freezeUntilUtc.Value)
            {
                return "";
            }

            return DisplayRotationRules.ShowWinner(lane.IsWinner, finishReceivedUtc, DateTime.UtcNow)
                ? "WINNER"
                : ShortSeconds(lane.Finish.Value);
        }

        var now = CurrentTimingClock();
        var seconds = (now - lane.ReactionBeamTime.Value).TotalSeconds;
        // Crossing midnight: beam 23:59:58 and clock 00:00:03 give -86395 s, plus 86400 s, so 5 s,
        // shown as "5.000".
        if (seconds < 0)
        {
            seconds += TimeSpan.FromDays(1).TotalSeconds;
        }

        return ShortSeconds(seconds);
    }

    /// <summary>
    /// At 100 or more it drops decimals, otherwise keeps one: 245.6 shows "V 246" and 98.44 shows
    /// "V 98.4". No speed gives blank.
    /// </summary>
    private string SpeedDisplay(LaneState lane)
    {
        var speed = CalculateSpeed(lane);
        return speed.HasValue
            ? "V " + speed.Value.ToString(speed.Value >= 100 ? "0" : "0.0", CultureInfo.InvariantCulture)
            : "";
    }

    private static string PrefixValue(string prefix, double? value) => value.HasValue ? prefix + " " + ShortSeconds(value.Value) : "";

    /// <summary>
    /// Three decimals below 100 s and one at 100 s or more: 6.5 becomes "6.500", 12.3456 becomes
    /// "12.346" and 123.45 becomes "123.5".
    /// </summary>
    private static string ShortSeconds(double seconds)
    {
        if (seconds >= 100)
        {
            return seconds.ToString("0.0", CultureInfo.InvariantCulture);
        }

        return seconds >= 10 ? seconds.ToString("00.000", CultureInfo.InvariantCulture) : seconds.ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lane 1 is checked first, so if both lanes are flagged, "WIN L1" is shown.
    /// </summary>
    private string WinnerDisplay()
    {
        if (_lane1.IsWinner)
        {
            return "WIN L1";
        }

        return _lane2.IsWinner ? "WIN L2" : "";
    }

    /// <summary>
    /// The status bar uses the wall clock since the UTC start. The per-lane boxes use the timing
    /// clock's time of day.
    /// </summary>
    private void UpdateRunningClocks()
    {
        if (!_runStartUtc.HasValue)
        {
            return;
        }

        var elapsed = (DateTime.UtcNow - _runStartUtc.Value).TotalSeconds;
        _status.Text = "Running clock " + elapsed.ToString("00.000", CultureInfo.InvariantCulture);
        UpdateLiveCalcClocks(_lane1, _lane1Calc);
        UpdateLiveCalcClocks(_lane2, _lane2Calc);
    }

    /// <summary>
    /// Fills only the boxes still waiting for their beam. Reaction counts from green until the
    /// reaction beam. Every later box counts from the reaction beam until its own beam arrives.
    /// Reaction, eighth and finish keys are indexed directly; sixty, threeThirty and thousand are
    /// checked first.
    /// </summary>
    private void UpdateLiveCalcClocks(LaneState lane, Dictionary<string, TextBox> calc)
    {
        if (lane.Competitor == null)
        {
            return;
        }

        var now = CurrentTimingClock();
        if (lane.GreenTime.HasValue && !lane.ReactionBeamTime.HasValue)
        {
            calc["reaction"].Text = LiveDelta(now, lane.GreenTime.Value);
        }

        if (lane.ReactionBeamTime.HasValue && !lane.EighthTime.HasValue)
        {
            calc["eighth"].Text = LiveDelta(now, lane.ReactionBeamTime.Value);
        }

        if (calc.ContainsKey("sixty") && lane.ReactionBeamTime.HasValue && !lane.SixtyFootTime.HasValue)
        {
            calc["sixty"].Text = LiveDelta(now, lane.ReactionBeamTime.Value);
        }

        if (calc.ContainsKey("threeThirty") && lane.ReactionBeamTime.HasValue && !lane.ThreeThirtyFootTime.HasValue)
        {
            calc["threeThirty"].Text = LiveDelta(now, lane.ReactionBeamTime.Value);
        }

        if (calc.ContainsKey("thousand") && lane.ReactionBeamTime.HasValue && !lane.ThousandFootTime.HasValue)
        {
            calc["thousand"].Text = LiveDelta(now, lane.ReactionBeamTime.Value);
        }

        if (lane.ReactionBeamTime.HasValue && !lane.FinishTime.HasValue)
        {
            calc["finish"].Text = LiveDelta(now, lane.ReactionBeamTime.Value);
        }
    }

    /// <summary>
    /// Same midnight wrap as the running clock, shown with three decimals.
    /// </summary>
    private static string LiveDelta(TimeSpan now, TimeSpan start)
    {
        var seconds = (now - start).TotalSeconds;
        if (seconds < 0)
        {
            seconds += TimeSpan.FromDays(1).TotalSeconds;
        }

        return seconds.ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Copies the chosen image into the application data folder as display-logo plus its own
    /// extension, overwriting any file of that name. The full path is recorded in display-logo.path
    /// so later starts find it, then the logo is applied.
    /// </summary>
    internal void ChooseDisplayLogo()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choisir le logo de l'affichage resultats",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldevik", "DragRacingLocal");
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, "display-logo" + Path.GetExtension(dialog.FileName));
        File.Copy(dialog.FileName, target, true);
        File.WriteAllText(Path.Combine(folder, "display-logo.path"), target);
        SetDisplayLogoFromPath(target);
    }

    /// <summary>
    /// Removes only the path record, so GetDisplayLogoPath falls back to the default; the copied
    /// image file stays. The default is applied at once.
    /// </summary>
    internal void ResetDefaultDisplayLogo()
    {
        var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldevik", "DragRacingLocal", "display-logo.path");
        if (File.Exists(settingsPath))
        {
            File.Delete(settingsPath);
        }

        SetDisplayLogoFromPath(GetDefaultLogoPath());
    }

    /// <summary>
    /// The main logo is always the bundled default; only the display logo follows the saved choice.
    /// </summary>
    private void LoadLogos()
    {
        SetMainLogoFromPath(GetDefaultLogoPath());
        SetDisplayLogoFromPath(GetDisplayLogoPath());
    }

    private static string GetDefaultLogoPath() => Path.Combine(AppContext.BaseDirectory, "Assets", "DefaultLogo.png");

    /// <summary>
    /// Uses the saved path only if both the record file and the file it names exist; otherwise the
    /// bundled default.
    /// </summary>
    private string GetDisplayLogoPath()
    {
        var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldevik", "DragRacingLocal", "display-logo.path");
        if (File.Exists(settingsPath))
        {
            var path = File.ReadAllText(settingsPath).Trim();
            if (File.Exists(path))
            {
                return path;
            }
        }

        return GetDefaultLogoPath();
    }

    /// <summary>
    /// A missing file leaves the current logo in place. Copying into a new Bitmap and disposing the
    /// loaded image releases the file lock Image.FromFile holds, so the source file can later be
    /// overwritten.
    /// </summary>
    private void SetMainLogoFromPath(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        using var original = Image.FromFile(path);
        _mainLogoImage?.Dispose();
        _mainLogoImage = new Bitmap(original);
        _mainLogo.Image = _mainLogoImage;
    }

    /// <summary>
    /// Same loading as the main logo, but the copy goes to the LED form. The previous display image
    /// is disposed before the new one is created.
    /// </summary>
    private void SetDisplayLogoFromPath(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        using var original = Image.FromFile(path);
        _displayLogoImage?.Dispose();
        _displayLogoImage = new Bitmap(original);
        _ledForm.SetLogo(_displayLogoImage);
    }

    /// <summary>
    /// Any failure to open the online help falls back to Help.html beside the executable, if
    /// present. If it is absent, nothing happens.
    /// </summary>
    private void OpenHelp()
    {
        try
        {
            Process.Start(new ProcessStartInfo(OnlineHelpUrl)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            var localHelp = Path.Combine(AppContext.BaseDirectory, "Help.html");
            if (File.Exists(localHelp))
            {
                Process.Start(new ProcessStartInfo(localHelp) { UseShellExecute = true });
            }
        }
    }
}
