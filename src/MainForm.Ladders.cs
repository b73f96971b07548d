/*
 * Manages the race programme held in the form's shared lists: _competitors, _results, _runs and
 * _classRules. Practice and qualification passes in _results are reduced to one best result per
 * driver. TryReviewScratchClassification shows those best results in a dialog, and only when the
 * dialog is confirmed does it write the chosen categories and indexes back to competitors and
 * results. Index series or elimination ladders are then built as RunPair entries, numbered after
 * the highest existing RunNo and appended to _runs. The event is saved after each step. The file
 * also contains a quiet update check and a three-line status log.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using DocumentFormat.OpenXml;

namespace Peldevik.DragRacing.Local;

internal sealed partial class MainForm : Form
{
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // A five-second timeout keeps a slow or unreachable server from holding the check for
            // long. Any failure ends in the empty catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // The Unix-seconds query value changes the URL every second, so HTTP caches cannot
            // return an old manifest.
            var json = await http.GetStringAsync(System.Configuration.ConfigurationManager.AppSettings["UpdateServerUrl"] + "downloads/app-update.json?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            // Case-insensitive matching lets JSON keys such as latestVersion fill LatestVersion.
            var info = JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (info == null || string.IsNullOrWhiteSpace(info.LatestVersion) || string.IsNullOrWhiteSpace(info.MsiUrl))
            {
                return;
            }

            // Comparing Version objects is numeric, so 1.10.0 counts as newer than 1.9.0 where a
            // string comparison would not. An unparsable version on either side skips the prompt.
            if (!Version.TryParse(AppVersionNumber, out var current) || !Version.TryParse(info.LatestVersion, out var latest))
            {
                return;
            }

            if (latest <= current)
            {
                return;
            }

            // BeginInvoke queues the message box on the form's UI thread.
            BeginInvoke(new Action(() =>
            {
                var result = MessageBox.Show(
                    this,
                    $"Une nouvelle version PELDEVIK DRAG RACING est disponible.\n\nVersion installee: {AppVersionNumber}\nVersion en ligne: {info.LatestVersion}\n\nVoulez-vous ouvrir la page de telechargement ?",
                    "Mise a jour disponible",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                if (result == DialogResult.Yes)
                {
                    // UseShellExecute makes the OS open the URL with its default handler instead
                    // of trying to run it as an executable.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = string.IsNullOrWhiteSpace(info.MsiUrl) ? OnlineHelpUrl : info.MsiUrl,
                        UseShellExecute = true
                    });
                }
            }));
        }
        catch
        {
            // Pas d'alerte intrusive si le PC est deconnecte.
        }
    }

    private void AddLog(string text)
    {
        // The status bar shows only the newest message, while the list keeps a short timestamped
        // history with the newest entry at index 0.
        _status.Text = text;
        _log.Items.Insert(0, $"{DateTime.Now:HH:mm:ss} {text}");
        // Protection demandee: on garde uniquement les 3 derniers logs affiches en bas.
        while (_log.Items.Count > 3)
        {
            // Entries are removed from the bottom, so the oldest go first.
            _log.Items.RemoveAt(_log.Items.Count - 1);
        }
    }

    internal static void ComputeHandicap(RunPair run)
    {
        // A missing lane counts as dial-in 0, and that zeroes both handicaps.
        var dial1 = run.Lane1?.DialIn ?? 0;
        var dial2 = run.Lane2?.DialIn ?? 0;
        // The lane with the lower dial-in receives the difference and the other lane receives 0.
        // Example: dial1 10.5 and dial2 11.0 give HandicapLane1 0.5 and HandicapLane2 0.
        run.HandicapLane1 = dial1 > 0 && dial2 > 0 ? Math.Max(dial2 - dial1, 0) : 0;
        run.HandicapLane2 = dial1 > 0 && dial2 > 0 ? Math.Max(dial1 - dial2, 0) : 0;
    }

    internal void EnsureClassRules()
    {
        // Distinct here is case-sensitive, but the Any check below is not. "Pro" and "PRO"
        // therefore yield a single rule, named after whichever spelling comes first.
        foreach (var category in _competitors.Select(c => c.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct())
        {
            if (!_classRules.Any(r => r.Category.Equals(category, StringComparison.OrdinalIgnoreCase)))
            {
                // New rules get only their category. Their other settings keep the ClassRule
                // defaults.
                _classRules.Add(new ClassRule { Category = category });
            }
        }
    }

    internal ClassRule? GetClassRule(string category)
    {
        if (string.IsNullOrWhiteSpace(category))
        {
            return null;
        }

        // Called first so that any category used by a competitor has a rule. A category that no
        // competitor uses still returns null.
        EnsureClassRules();
        return _classRules.FirstOrDefault(r => r.Category.Equals(category, StringComparison.OrdinalIgnoreCase));
    }

    internal void SaveEventNow() => SaveCurrentEvent();

    internal List<RunResult> GetQualificationRanking(string category)
    {
        // "Toutes" or a blank category means all categories. A result with no elapsed time at any
        // marker is excluded.
        return _results
            .Where(r => IsQualificationResult(r))
            .Where(r => BestElapsed(r) != null)
            .Where(r => string.IsNullOrWhiteSpace(category) || category == "Toutes" || r.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .GroupBy(r => r.Number)
            .Select(g => g.OrderBy(r => r.Package ?? double.MaxValue).ThenBy(r => r.Finish ?? double.MaxValue).ThenBy(r => r.Reaction ?? double.MaxValue).First())
            .OrderBy(r => r.Category)
            .ThenBy(r => r.Package ?? double.MaxValue)
            .ThenBy(r => r.Finish ?? double.MaxValue)
            .ThenBy(r => r.Reaction ?? double.MaxValue)
            .ToList();
    }

    internal List<PracticeSummary> GetPracticeSummaries(string category = "Toutes")
    {
        return _results
            .Where(r => r.SessionMode.Equals("Essais libres", StringComparison.OrdinalIgnoreCase) || r.AttemptNo > 0)
            .Where(r => category == "Toutes" || string.IsNullOrWhiteSpace(category) || r.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .ToList()
            .GroupBy(r => r.Number, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // The best pass is the one with the lowest BestElapsed, with reaction time
                // breaking ties. A driver whose passes have no times still gets a summary with
                // BestEt null.
                var best = group.OrderBy(r => BestElapsed(r) ?? double.MaxValue).ThenBy(r => r.Reaction ?? double.MaxValue).First();
                // The competitor's current data takes precedence over the values recorded on the
                // result, so a reclassification shows up here even on older passes.
                var competitor = _competitors.FirstOrDefault(c => c.Number.Equals(group.Key, StringComparison.OrdinalIgnoreCase));
                return new PracticeSummary
                {
                    Number = group.Key,
                    Name = competitor?.Name ?? best.Name,
                    Vehicle = competitor?.Vehicle ?? best.Vehicle,
                    Category = competitor?.Category ?? best.Category,
                    DialIn = competitor?.DialIn ?? best.DialIn,
                    Attempts = group.Count(),
                    BestEt = BestElapsed(best),
                    BestReaction = best.Reaction,
                    BestSpeed = best.Speed,
                    LastPass = group.Max(r => r.CreatedAt),
                    BestResult = best
                };
            })
            .OrderBy(s => s.Category)
            .ThenBy(s => s.DialIn <= 0 ? double.MaxValue : s.DialIn)
            .ThenBy(s => s.BestEt ?? double.MaxValue)
            .ThenBy(s => s.Number)
            .ToList();
    }

    internal void GenerateIndexSeriesFromPractice(string category = "Toutes")
    {
        // The dialog has already applied its selection when this returns true. A cancel leaves
        // everything unchanged.
        if (!TryReviewScratchClassification(category, out var proposals))
        {
            return;
        }

        if (proposals.Count == 0)
        {
            MessageBox.Show(this, "Aucun essai libre valide. Faites rouler les pilotes puis cliquez sur RUN VALID.", "Series par index", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Without a recorded best ET a driver gets double.MaxValue, so untimed drivers come last
        // within their index group.
        var bestEtByNumber = proposals.ToDictionary(item => item.Number, item => item.BestEt ?? double.MaxValue, StringComparer.OrdinalIgnoreCase);
        var competitors = proposals
            .Select(item => _competitors.First(c => c.Number.Equals(item.Number, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(c => c.Number, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(c => c.Category)
            .ThenBy(c => c.DialIn <= 0 ? double.MaxValue : c.DialIn)
            .ThenBy(c => bestEtByNumber[c.Number])
            .ToList();

        // Numbering continues after the highest existing RunNo, not after the count, so it still
        // works when runs have been removed.
        var nextRunNo = _runs.Count == 0 ? 1 : _runs.Max(r => r.RunNo) + 1;
        var created = 0;
        // The index is formatted to three decimals for the key, so 10.5 and 10.5004 share the
        // series "10.500". Anonymous-type keys compare by value, and Category is compared
        // case-sensitively.
        foreach (var group in competitors.GroupBy(c => new { c.Category, Index = c.DialIn > 0 ? c.DialIn.ToString("0.000", CultureInfo.InvariantCulture) : "Sans index" }))
        {
            var ordered = group.ToList();
            // Neighbours are paired two by two. Example: five drivers give (1,2), (3,4) and (5,
            // BYE) with Lane2 null.
            for (var i = 0; i < ordered.Count; i += 2)
            {
                var run = new RunPair
                {
                    RunNo = nextRunNo++,
                    Round = $"Serie index {group.Key.Index} - {group.Key.Category}",
                    Category = group.Key.Category,
                    Lane1 = ordered[i],
                    Lane2 = i + 1 < ordered.Count ? ordered[i + 1] : null,
                    Status = i + 1 < ordered.Count ? "READY" : "BYE"
                };
                ComputeHandicap(run);
                _runs.Add(run);
                created++;
            }
        }

        SaveCurrentEvent();
        UpdateRunQueueDisplay();
        // The next pending run is loaded only when both lanes are empty, so a pair already staged
        // is not replaced.
        if (_lane1.Competitor == null && _lane2.Competitor == null)
        {
            LoadNextPendingRun();
        }
        AddLog($"{created} series generees depuis les meilleurs essais libres");
    }

    internal void ReviewScratchClassification(string category = "Toutes")
    {
        // Same review dialog; the selection is applied on OK, but nothing is generated.
        TryReviewScratchClassification(category, out _);
    }

    private bool TryReviewScratchClassification(string category, out List<ScratchClassificationProposal> selected)
    {
        // Initialised first so callers get an empty list rather than null when this returns false.
        selected = new List<ScratchClassificationProposal>();

        // Summaries are taken across all categories, so a driver's best ET is found even when the
        // passes were logged under another category.
        var summaries = GetPracticeSummaries("Toutes")
            .GroupBy(summary => summary.Number, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var competitors = _competitors.Where(competitor =>
            (category == "Toutes" || string.IsNullOrWhiteSpace(category) || competitor.Category.Equals(category, StringComparison.OrdinalIgnoreCase) || competitor.RegistrationCategory.Equals(category, StringComparison.OrdinalIgnoreCase)) &&
            !string.IsNullOrWhiteSpace(competitor.Number)).ToList();

        if (competitors.Count == 0)
        {
            MessageBox.Show(this, "Aucun concurrent a controler dans cette categorie.", "Reclassement scratch", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        var proposals = competitors.Select(competitor =>
        {
            summaries.TryGetValue(competitor.Number, out var summary);
            // A competitor without a registration category uses its current category as the
            // registration.
            var registration = string.IsNullOrWhiteSpace(competitor.RegistrationCategory) ? competitor.Category : competitor.RegistrationCategory;
            var isElectric = competitor.IsElectric || ScratchClassificationRules.LooksElectric(registration);
            var classification = ScratchClassificationRules.Classify(summary?.BestEt, competitor.LicenseType, isElectric);
            return new ScratchClassificationProposal
            {
                Include = classification.Eligible,
                Number = competitor.Number,
                Name = competitor.Name,
                Vehicle = competitor.Vehicle,
                RegistrationCategory = registration,
                LicenseType = competitor.LicenseType,
                IsElectric = isElectric,
                BestEt = summary?.BestEt,
                ProposedCategory = classification.Category,
                Index = classification.Index,
                Warning = classification.Warning,
                Eligible = classification.Eligible
            };
        }).OrderBy(item => item.BestEt ?? double.MaxValue).ThenBy(item => item.Number).ToList();

        using var dialog = new ScratchClassificationForm(proposals);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return false;
        }

        selected = dialog.SelectedProposals.ToList();
        ApplyScratchClassification(selected);
        return true;
    }

    private void ApplyScratchClassification(IEnumerable<ScratchClassificationProposal> proposals)
    {
        foreach (var proposal in proposals)
        {
            var competitor = _competitors.First(item => item.Number.Equals(proposal.Number, StringComparison.OrdinalIgnoreCase));
            // Only filled when blank, so repeated reclassification keeps the first registration
            // category.
            if (string.IsNullOrWhiteSpace(competitor.RegistrationCategory))
            {
                competitor.RegistrationCategory = proposal.RegistrationCategory;
            }

            competitor.IsElectric = proposal.IsElectric;
            competitor.Category = proposal.ProposedCategory.Trim();
            competitor.DialIn = proposal.Index;

            // Only qualification and practice results are rewritten, so GetQualificationRanking
            // groups them under the new category and index.
            foreach (var result in _results.Where(result => result.Number.Equals(competitor.Number, StringComparison.OrdinalIgnoreCase) && IsQualificationResult(result)))
            {
                result.Category = competitor.Category;
                result.DialIn = competitor.DialIn;
            }

            if (!_classRules.Any(rule => rule.Category.Equals(competitor.Category, StringComparison.OrdinalIgnoreCase)))
            {
                // A category created by reclassification gets an index rule with breakout enabled.
                _classRules.Add(new ClassRule { Category = competitor.Category, RaceMode = "Index", BreakoutEnabled = true });
            }
        }

        ResultsStore.Save(_results);
        RefreshCategoryFilter();
        RefreshParticipantGrid();
        SaveCurrentEvent();
        AddLog($"{proposals.Count()} pilote(s) reclasse(s) selon le meilleur ET");
    }

    /// <summary>
    /// Returns the first non-null time in this fixed order. Example: with Finish and Et1000 null
    /// and EtEighth 7.9, the result is 7.9.
    /// </summary>
    private static double? BestElapsed(RunResult result) => result.Finish ?? result.Et1000 ?? result.EtEighth ?? result.Et330 ?? result.Et60;

    private static bool IsQualificationResult(RunResult result) =>
        result.SessionMode.Equals("Essais libres", StringComparison.OrdinalIgnoreCase) ||
        result.SessionMode.Contains("Qualification", StringComparison.OrdinalIgnoreCase) ||
        result.AttemptNo > 0;

    internal void GenerateEliminationLadder(string category, int size)
    {
        var ranking = GetQualificationRanking(category);
        // Ranked numbers with no matching competitor are dropped. The list can hold at most size
        // drivers.
        var competitors = ranking.Take(size).Select(r => _competitors.FirstOrDefault(c => c.Number.Equals(r.Number, StringComparison.OrdinalIgnoreCase))).Where(c => c != null).Cast<Competitor>().ToList();
        if (competitors.Count == 0)
        {
            MessageBox.Show(this,
                "Aucun resultat de qualification disponible pour cette categorie. Lancez d'abord les qualifications avec Generer runs, puis validez les passages.",
                "Grille d'elimination",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Example: size 16 with 5 drivers gives min(16, 5) = 5, rounded to 8, and three BYE
        // placeholders are appended as the lowest seeds.
        var rounded = NextBracketSize(Math.Min(size, Math.Max(2, competitors.Count)));
        while (competitors.Count < rounded) competitors.Add(new Competitor { Number = "BYE", Name = "BYE", Category = category });

        // BYE placeholders sit at seeds above rounded/2, and the pairing puts those seeds in the
        // second slot of each pair, so they end up in Lane2.
        var paired = ApplyNhraPairing(competitors, rounded);
        AddEliminationRound(paired, rounded, round: 1, category);
        SaveCurrentEvent();
        AddLog($"Grille elimination {rounded} generee pour {category}");
    }

    internal void GenerateAllEliminationLaddersFromPractice(string category = "Toutes")
    {
        if (!TryReviewScratchClassification(category, out var proposals))
        {
            return;
        }

        // Only eligible drivers with a best ET take part, and a category needs at least two of
        // them to get a ladder.
        var groups = proposals.Where(item => item.Eligible && item.BestEt != null)
            .GroupBy(item => item.ProposedCategory)
            .Where(group => group.Count() >= 2)
            .ToList();
        if (groups.Count == 0)
        {
            MessageBox.Show(this, "Il faut au moins deux pilotes qualifies dans une categorie pour creer une grille.", "Grilles scratch", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var categories = groups.Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Existing runs count as earlier ladders when their round starts with "Elim " and their
        // category, read through RunCategory, is among the new ones.
        var existingRuns = _runs.Where(run => run.Round.StartsWith("Elim ", StringComparison.OrdinalIgnoreCase) && categories.Contains(RunCategory(run))).ToList();
        if (existingRuns.Count > 0)
        {
            var result = MessageBox.Show(this, "Des grilles existent deja pour une ou plusieurs categories selectionnees. Les remplacer ?", "Grilles scratch", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Declining stops generation, but the dialog's reclassification has already been
            // applied at this point.
            if (result != DialogResult.Yes)
            {
                return;
            }

            foreach (var run in existingRuns)
            {
                _runs.Remove(run);
            }
        }

        var created = 0;
        foreach (var group in groups)
        {
            // Seeds follow best ET, with number breaking ties, so the fastest driver is seed 1.
            var ordered = group.OrderBy(item => item.BestEt).ThenBy(item => item.Number)
                .Select(item => _competitors.First(competitor => competitor.Number.Equals(item.Number, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Example: 6 drivers give a ladder of 8 with two BYEs added.
            var size = NextBracketSize(Math.Max(2, ordered.Count));
            while (ordered.Count < size)
            {
                ordered.Add(new Competitor { Number = "BYE", Name = "BYE", Category = group.Key });
            }
            AddEliminationRound(ApplyNhraPairing(ordered, size), size, round: 1, group.Key);
            created++;
        }

        SaveCurrentEvent();
        UpdateRunQueueDisplay();
        if (_lane1.Competitor == null && _lane2.Competitor == null)
        {
            LoadNextPendingRun();
        }
        AddLog($"{created} grille(s) d'elimination generee(s) depuis le scratch");
    }

    private void AddEliminationRound(IReadOnlyList<Competitor> competitors, int size, int round, string category)
    {
        // Each call numbers its runs after the current maximum, so several ladders built in a row
        // get consecutive numbers.
        var nextRunNo = _runs.Count == 0 ? 1 : _runs.Max(r => r.RunNo) + 1;
        for (var i = 0; i < competitors.Count; i += 2)
        {
            // BYE placeholders become null lanes. With lane2 null the run is marked BYE instead of
            // READY.
            var lane1 = competitors[i].Number == "BYE" ? null : competitors[i];
            var lane2 = i + 1 < competitors.Count && competitors[i + 1].Number != "BYE" ? competitors[i + 1] : null;
            var run = new RunPair
            {
                RunNo = nextRunNo++,
                Round = $"Elim {size} - R{round}",
                Category = category,
                Lane1 = lane1,
                Lane2 = lane2,
                Status = lane2 == null ? "BYE" : "READY"
            };
            // Lanes with BYE placeholders have no dial-in, so ComputeHandicap sets both handicaps
            // to 0.
            ComputeHandicap(run);
            _runs.Add(run);
        }

        SaveCurrentEvent();
    }

    /// <summary>
    /// Reads back the round names AddEliminationRound writes, "Elim {size} - R{round}".
    /// </summary>
    private static bool TryParseElimRound(string round, out int size, out int roundNo)
    {
        // The out values are reset so a failed parse returns false with both set to 0.
        size = roundNo = 0;
        // A null round is treated as empty and does not match. The anchors require the exact form,
        // so "Elim 8 - R1" gives size 8 and round 1.
        var match = System.Text.RegularExpressions.Regex.Match(round ?? "", @"^Elim (\d+) - R(\d+)$");
        return match.Success
            && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out size)
            && int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out roundNo);
    }

    private static string RunCategory(RunPair run) =>
        !string.IsNullOrWhiteSpace(run.Category) ? run.Category : run.Lane1?.Category ?? run.Lane2?.Category ?? "";

    /// <summary>
    /// The smallest power-of-two ladder, at least 2, that holds count drivers: 5 gives 8.
    /// </summary>
    private static int NextBracketSize(int count)
    {
        // Starting at 2 means a count of 2 or less, including 0 or a negative value, returns 2.
        var size = 2;
        while (size < count) size *= 2;
        return size;
    }

    /// <summary>
    /// Puts the seeded drivers (best first, BYEs last) in ladder order, read two by two: seed s
    /// meets seed size + 1 - s, in the NHRA order (16 cars: 1-16, 8-9, 4-13, 5-12, 2-15, 7-10,
    /// 3-14, 6-11), so that winners paired in run order keep seeds 1 and 2 apart until the final.
    /// </summary>
    private static List<Competitor> ApplyNhraPairing(IReadOnlyList<Competitor> seeded, int size)
    {
        // Each doubling replaces seed s with the pair s, bracket + 1 - s. Example: [1,2] becomes
        // [1,4,2,3] and then [1,8,4,5,2,7,3,6].
        var order = new List<int> { 1, 2 };
        for (var bracket = 4; bracket <= size; bracket *= 2)
            order = order.SelectMany(seed => new[] { seed, bracket + 1 - seed }).ToList();
        // Seeds beyond the list length are skipped. Both callers pad the list to size first, so
        // every seed maps to an entry.
        return order.Where(seed => seed <= seeded.Count).Select(seed => seeded[seed - 1]).ToList();
    }
}

/// <summary>
/// The update manifest read by CheckForUpdatesAsync.
/// </summary>
internal sealed class UpdateInfo
{
    /// <summary>
    /// Keys missing from the manifest leave these empty, and CheckForUpdatesAsync then returns
    /// without prompting.
    /// </summary>
    public string LatestVersion { get; set; } = "";
    public string MsiUrl { get; set; } = "";
}
