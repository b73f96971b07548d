/*
 * Shows a shared list of run results in three read-only grids: a scratch ranking by finish time, a
 * ranking for one category chosen from a combo box, and a qualifying list that keeps one best run
 * per competitor number. RefreshAll rebuilds every grid from the list, and ApplyDistanceColumns
 * then relabels and hides the split-time columns using the event's channel assignments and track
 * mode. Each tab can export its grid to PDF. PrintGrid picks the columns from the event's PDF
 * template, asks for them when none apply, and formats each row through FormatResultColumn, whose
 * "Best Run" and "Run n" columns gather all of a competitor's runs. Each tab can also send its
 * current row to the timeslip printer.
 */
using System.ComponentModel;

namespace Peldevik.DragRacing.Local;

internal sealed partial class ResultsForm : Form
{
    /// <summary>
    /// Every refresh reads this list, and so do the best-run and per-attempt columns. The grids
    /// show copies of it, so changes made elsewhere appear only after RefreshAll.
    /// </summary>
    private readonly BindingList<RunResult> _results;
    /// <summary>
    /// Supplies the track mode, the channel assignments and the PDF template, and PrintGrid writes
    /// the columns the user picks back into that template.
    /// </summary>
    private readonly EventDocument _event;
    private readonly DataGridView _scratch = Grid();
    private readonly DataGridView _category = Grid();
    private readonly DataGridView _qualifying = Grid();
    /// <summary>
    /// DropDownList style limits the choice to the listed items: "Toutes" or a category taken from
    /// the results.
    /// </summary>
    private readonly ComboBox _categoryFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// PrintGrid treats a template holding exactly this list as the old default and replaces it
    /// with the current light preset.
    /// </summary>
    private static readonly string[] LegacyDefaultColumns =
    [
        "Classement", "RunNo", "Number", "Name", "Finish", "Vehicle", "Category"
    ];

    public ResultsForm(BindingList<RunResult> results, EventDocument eventDocument)
    {
        _results = results;
        _event = eventDocument;
        Text = "Resultats - scratch et categories";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1180, 760);
        Cursor = Cursors.Default;

        var tabs = new TabControl { Dock = DockStyle.Fill };
        var scratchTab = new TabPage("Scratch");
        var categoryTab = new TabPage("Par categorie");
        var qualifyingTab = new TabPage("Qualifications / Seeding");
        tabs.TabPages.Add(scratchTab);
        tabs.TabPages.Add(categoryTab);
        tabs.TabPages.Add(qualifyingTab);
        Controls.Add(tabs);

        var print = new Button { Text = "Imprimer scratch", Location = new Point(12, 12), Size = new Size(140, 34) };
        var editTemplate = new Button { Text = "Editer les entetes", Location = new Point(162, 12), Size = new Size(140, 34) };
        var timeslip = new Button { Text = "Timeslip", Location = new Point(312, 12), Size = new Size(100, 34) };
        print.Click += (_, _) => PrintGrid("Scratch", _scratch, this);
        editTemplate.Click += (_, _) => EditPdfTemplate(_scratch);
        timeslip.Click += (_, _) => PrintSelectedTimeslip(_scratch);
        _scratch.Location = new Point(12, 58);
        _scratch.Size = new Size(1128, 610);
        scratchTab.Controls.Add(print);
        scratchTab.Controls.Add(editTemplate);
        scratchTab.Controls.Add(timeslip);
        scratchTab.Controls.Add(_scratch);

        var categoryLabel = new Label { Text = "Categorie", Location = new Point(12, 18), Size = new Size(80, 24) };
        _categoryFilter.Location = new Point(96, 14);
        _categoryFilter.Size = new Size(180, 28);
        _categoryFilter.SelectedIndexChanged += (_, _) => RefreshCategory();
        var printCategory = new Button { Text = "Imprimer categorie", Location = new Point(292, 12), Size = new Size(150, 34) };
        var editCategoryTemplate = new Button { Text = "Editer les entetes", Location = new Point(452, 12), Size = new Size(140, 34) };
        var timeslipCategory = new Button { Text = "Timeslip", Location = new Point(602, 12), Size = new Size(100, 34) };
        printCategory.Click += (_, _) => PrintGrid("Classement categorie", _category, this);
        editCategoryTemplate.Click += (_, _) => EditPdfTemplate(_category);
        timeslipCategory.Click += (_, _) => PrintSelectedTimeslip(_category);
        _category.Location = new Point(12, 58);
        _category.Size = new Size(1128, 610);
        categoryTab.Controls.AddRange(new Control[] { categoryLabel, _categoryFilter, printCategory, editCategoryTemplate, timeslipCategory, _category });

        var printQualifying = new Button { Text = "Imprimer seeding", Location = new Point(12, 12), Size = new Size(140, 34) };
        var editQualifyingTemplate = new Button { Text = "Editer les entetes", Location = new Point(162, 12), Size = new Size(140, 34) };
        var timeslipQualifying = new Button { Text = "Timeslip", Location = new Point(312, 12), Size = new Size(100, 34) };
        printQualifying.Click += (_, _) => PrintGrid("Qualifications / Seeding", _qualifying, this);
        editQualifyingTemplate.Click += (_, _) => EditPdfTemplate(_qualifying);
        timeslipQualifying.Click += (_, _) => PrintSelectedTimeslip(_qualifying);
        _qualifying.Location = new Point(12, 58);
        _qualifying.Size = new Size(1128, 610);
        qualifyingTab.Controls.Add(printQualifying);
        qualifyingTab.Controls.Add(editQualifyingTemplate);
        qualifyingTab.Controls.Add(timeslipQualifying);
        qualifyingTab.Controls.Add(_qualifying);
        // The theme and text passes run once every control is in place, and RefreshAll runs last
        // to fill the grids.
        AppTheme.Apply(this);
        UiText.Apply(this);
        RefreshAll();
    }

    public void RefreshAll()
    {
        // Scratch order puts the fastest finish first. Runs with no finish go to the end through
        // double.MaxValue, and ties go to the higher speed, with a null speed counting as 0.
        // Copying into a new BindingList keeps the grid's order separate from the shared list.
        var scratch = _results.OrderBy(r => r.Finish ?? double.MaxValue).ThenByDescending(r => r.Speed ?? 0).ToList();
        _scratch.DataSource = new BindingList<RunResult>(scratch);
        ApplyDistanceColumns(_scratch);
        // Qualifying keeps one run per competitor number: the one with the lowest Package, then
        // Finish, then Reaction, with nulls last. Those picks are then grouped by category and
        // ranked the same way. Example: if number "12" has runs with Package 0.05 and 0.02, the
        // 0.02 run is kept.
        var qualifying = _results
            .GroupBy(r => r.Number)
            .Select(g => g.OrderBy(r => r.Package ?? double.MaxValue).ThenBy(r => r.Finish ?? double.MaxValue).ThenBy(r => r.Reaction ?? double.MaxValue).First())
            .OrderBy(r => r.Category)
            .ThenBy(r => r.Package ?? double.MaxValue)
            .ThenBy(r => r.Finish ?? double.MaxValue)
            .ThenBy(r => r.Reaction ?? double.MaxValue)
            .ToList();
        _qualifying.DataSource = new BindingList<RunResult>(qualifying);
        ApplyDistanceColumns(_qualifying);
        // The chosen category is remembered so the rebuilt list can restore it. If that category
        // no longer appears in the results, the selection falls back to "Toutes".
        var selected = _categoryFilter.SelectedItem?.ToString();
        _categoryFilter.Items.Clear();
        _categoryFilter.Items.Add("Toutes");
        // Blank categories are left out, and duplicates are removed by a case-sensitive Distinct
        // before sorting.
        foreach (var category in _results.Select(r => r.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c))
            _categoryFilter.Items.Add(category);
        _categoryFilter.SelectedItem = selected != null && _categoryFilter.Items.Contains(selected) ? selected : "Toutes";
        RefreshCategory();
    }

    private void RefreshCategory()
    {
        // With no selection the filter reads as "Toutes". The category match ignores case, and
        // rows sort by finish and then by reaction, with nulls last.
        var cat = _categoryFilter.SelectedItem?.ToString() ?? "Toutes";
        var rows = _results.Where(r => cat == "Toutes" || string.Equals(r.Category, cat, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.Finish ?? double.MaxValue).ThenBy(r => r.Reaction ?? double.MaxValue).ToList();
        _category.DataSource = new BindingList<RunResult>(rows);
        ApplyDistanceColumns(_category);
    }

    private void ApplyDistanceColumns(DataGridView grid)
    {
        // A grid without columns has nothing to relabel, and SetColumn also skips any single
        // column the grid lacks.
        if (grid.Columns.Count == 0)
            return;

        var mode = _event.TrackMode;
        // Each split column is shown only when ShowSplit allows it. Finish and Total always stay
        // visible, and the finish header comes from the track mode.
        SetColumn(grid, nameof(RunResult.Et60), "60 ft", ShowSplit(_event, nameof(RunResult.Et60)));
        SetColumn(grid, nameof(RunResult.Et330), "330 ft", ShowSplit(_event, nameof(RunResult.Et330)));
        // In "1/8 mile / 660 ft" mode the eighth split is labelled "660 ft / 1/8", the same text
        // that FormatResultColumn and AvailablePrintColumns use.
        SetColumn(grid, nameof(RunResult.EtEighth), mode == "1/8 mile / 660 ft" ? "660 ft / 1/8" : "1/8", ShowSplit(_event, nameof(RunResult.EtEighth)));
        SetColumn(grid, nameof(RunResult.Et1000), "1000 ft", ShowSplit(_event, nameof(RunResult.Et1000)));
        SetColumn(grid, nameof(RunResult.Finish), FinishHeader(mode), true);
        SetColumn(grid, nameof(RunResult.Total), "Total", true);
    }

    /// <summary>
    /// Default split visibility by track mode, used when no timing channel is assigned. "100 m"
    /// shows no split and "200 m" shows only 60 ft. The 1/8 mode shows three splits, 1000 ft and
    /// 1/4 mile show all four, and any other mode shows the first three. An unknown property name
    /// is hidden in every mode.
    /// </summary>
    private static bool ShowSplit(string mode, string propertyName) => mode switch
    {
        "100 m" => false,
        "200 m" => propertyName == nameof(RunResult.Et60),
        "1/8 mile / 660 ft" => propertyName == nameof(RunResult.Et60) || propertyName == nameof(RunResult.Et330) || propertyName == nameof(RunResult.EtEighth),
        "1000 ft" => propertyName == nameof(RunResult.Et60) || propertyName == nameof(RunResult.Et330) || propertyName == nameof(RunResult.EtEighth) || propertyName == nameof(RunResult.Et1000),
        "1/4 mile / 400 m" => propertyName == nameof(RunResult.Et60) || propertyName == nameof(RunResult.Et330) || propertyName == nameof(RunResult.EtEighth) || propertyName == nameof(RunResult.Et1000),
        _ => propertyName == nameof(RunResult.Et60) || propertyName == nameof(RunResult.Et330) || propertyName == nameof(RunResult.EtEighth)
    };

    private static bool ShowSplit(EventDocument eventDocument, string propertyName)
    {
        // Each split maps to two channel-assignment keys. An unknown property gets no keys and so
        // goes straight to the track-mode rule.
        var keys = propertyName switch
        {
            nameof(RunResult.Et60) => new[] { "sixty1", "sixty2" },
            nameof(RunResult.Et330) => new[] { "threeThirty1", "threeThirty2" },
            nameof(RunResult.EtEighth) => new[] { "eighth1", "eighth2" },
            nameof(RunResult.Et1000) => new[] { "thousand1", "thousand2" },
            _ => Array.Empty<string>()
        };

        // A split is shown as soon as either of its keys is assigned to a source other than "OFF"
        // (in any case), whatever the track mode; a missing key counts as unassigned. Example:
        // with "eighth1" set to a source in "100 m" mode, the 1/8 column still shows.
        if (keys.Any(key => eventDocument.ChannelAssignments.TryGetValue(key, out var source) &&
            !string.Equals(source, "OFF", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return ShowSplit(eventDocument.TrackMode, propertyName);
    }

    /// <summary>
    /// Sets the finish column title for each mode. "1/8 mile / 660 ft" and unknown modes get plain
    /// "Finish", which FormatResultColumn maps back to the Finish value just like the other titles.
    /// </summary>
    private static string FinishHeader(string mode) => mode switch
    {
        "100 m" => "100 m",
        "200 m" => "200 m",
        "1000 ft" => "Finish 1000 ft",
        "1/4 mile / 400 m" => "1/4 mile / 400 m",
        _ => "Finish"
    };

    private static void SetColumn(DataGridView grid, string propertyName, string headerText, bool visible)
    {
        // Columns are looked up by property name, so a grid whose columns do not carry these names
        // is left unchanged.
        if (!grid.Columns.Contains(propertyName))
            return;

        grid.Columns[propertyName].HeaderText = headerText;
        grid.Columns[propertyName].Visible = visible;
    }

    private void EditPdfTemplate(DataGridView grid)
    {
        // The dialog receives the event's template and this grid's print columns; on OK this
        // method only shows a confirmation message.
        using var dialog = new PdfTemplateForm(_event.PdfTemplate, AvailablePrintColumns(grid));
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            MessageBox.Show(this, "Modele PDF enregistre dans l'evenement.", "Modele PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void PrintGrid(string title, DataGridView grid, IWin32Window owner)
    {
        // The candidates are this grid's visible headers plus the full list built from the results
        // and the event, with duplicates removed and the grid's order first.
        var availableColumns = AvailablePrintColumns(grid).Union(AvailablePrintColumns(_results, _event)).Distinct().ToList();
        // Template columns that are not available are dropped, and the rest keep their template
        // order.
        var selectedColumns = _event.PdfTemplate.ResultColumns.Where(availableColumns.Contains).ToList();
        // A template equal to the old default list is swapped for the light preset plus every "Run
        // n" column.
        if (IsLegacyDefault(_event.PdfTemplate.ResultColumns))
            selectedColumns = UpgradeLegacyDefaultColumns(availableColumns);
        // When no column remains, the user picks the columns, and the choice is saved in the
        // template so later prints skip the dialog. Cancelling stops the export.
        if (selectedColumns.Count == 0)
        {
            using var columnDialog = new PrintColumnsForm(availableColumns);
            if (columnDialog.ShowDialog(owner) != DialogResult.OK)
                return;

            selectedColumns = columnDialog.SelectedColumns;
            _event.PdfTemplate.ResultColumns = [.. selectedColumns];
        }

        // Each row becomes a dictionary keyed by the selected column names, so those names must be
        // distinct for ToDictionary. The index counts only non-new rows in grid order, so
        // "Classement" is the row's rank as displayed.
        var rows = grid.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select((r, index) => selectedColumns.ToDictionary(column => column, column =>
            {
                var result = r.DataBoundItem as RunResult;
                // FormatResultColumn supplies the value. If that value is blank, the cell whose
                // header equals the column name is used instead, and a column with no such cell
                // gives "".
                var formatted = FormatResultColumn(result, column, index + 1);
                if (!string.IsNullOrWhiteSpace(formatted))
                    return formatted;

                var gridColumn = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.HeaderText == column);
                return gridColumn == null ? "" : FormatCell(r.Cells[gridColumn.Index].Value);
            }))
            .ToList();

        // The default name is the title plus the local yyyyMMdd-HHmm stamp, with invalid file-name
        // characters turned into '-'. For example, "Qualifications / Seeding" becomes
        // "Qualifications - Seeding-" followed by the stamp.
        using var dialog = new SaveFileDialog { Title = "Exporter les resultats en PDF", Filter = "PDF|*.pdf", FileName = MakeSafeFileName($"{title}-{DateTime.Now:yyyyMMdd-HHmm}") + ".pdf" };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
            return;
        ResultsPdfExporter.Export(dialog.FileName, _event, title, selectedColumns, rows);
        MessageBox.Show(owner, "PDF cree avec succes.", "Resultats PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Rank, "Best Run" and "Run n" are handled before the null check because they either need no
    /// row or check for one themselves.
    /// </summary>
    private string FormatResultColumn(RunResult? result, string column, int rank)
    {
        if (column == "Classement")
            return rank.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (column == "Best Run")
            return FormatBestRun(result);
        // "RunNo" is not caught here, because TryRunColumnIndex needs "Run " followed by a space.
        if (TryRunColumnIndex(column, out var runIndex))
            return FormatRunAttempt(result, runIndex);
        if (result == null)
            return "";

        // Names match either property names or the relabelled split and finish headers. Integers
        // of zero or less, a near-zero dial-in and null times print blank; times use three
        // decimals and speed uses two; the Winner and Breakout flags print "Oui" or blank. Unknown
        // names return "", which lets PrintGrid fall back to the grid cell.
        return column switch
        {
            "RunNo" => FormatPositiveInt(result.RunNo),
            "AttemptNo" => FormatPositiveInt(result.AttemptNo),
            "SessionMode" => result.SessionMode,
            "Lane" => FormatPositiveInt(result.Lane),
            "Number" => result.Number,
            "Name" => result.Name,
            "Vehicle" => result.Vehicle,
            "Category" => result.Category,
            "DialIn" => FormatOptionalZero(result.DialIn, "0.000"),
            "Reaction" => FormatNullable(result.Reaction, "0.000"),
            "60 ft" => FormatNullable(result.Et60, "0.000"),
            "330 ft" => FormatNullable(result.Et330, "0.000"),
            "1/8" or "660 ft / 1/8" => FormatNullable(result.EtEighth, "0.000"),
            "1000 ft" => FormatNullable(result.Et1000, "0.000"),
            "100 m" or "200 m" or "Finish" or "Finish 1000 ft" or "1/4 mile / 400 m" => FormatNullable(result.Finish, "0.000"),
            "Total" => FormatNullable(result.Total, "0.000"),
            "Speed" => FormatNullable(result.Speed, "0.00"),
            "Status" => result.Status,
            "Winner" => result.Winner ? "Oui" : "",
            "Breakout" => result.Breakout ? "Oui" : "",
            "Package" => FormatNullable(result.Package, "0.000"),
            "Margin" => FormatNullable(result.Margin, "0.000"),
            "StartTime" => result.StartTime,
            "DecisionNote" => result.DecisionNote,
            "FaultReason" => result.FaultReason,
            "OperatorComment" => result.OperatorComment,
            "CreatedAt" => result.CreatedAt == default ? "" : result.CreatedAt.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            _ => "",
        };
    }

    private List<string> AvailablePrintColumns(DataGridView grid)
    {
        // Lists the visible headers in display order, with "Classement" first and the
        // per-competitor columns last. Distinct keeps the first occurrence of any repeated name.
        var columns = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Select(c => c.HeaderText).ToList();
        columns.Insert(0, "Classement");
        columns.Add("Best Run");
        columns.AddRange(RunAttemptColumns());
        return columns.Distinct().ToList();
    }

    /// <summary>
    /// Builds the same kind of column list without a grid, driven by the event's channel
    /// assignments and track mode, so its split and finish names match ApplyDistanceColumns.
    /// </summary>
    internal static List<string> AvailablePrintColumns(IEnumerable<RunResult> results, EventDocument eventDocument)
    {
        var columns = new List<string> { "Classement", "RunNo", "AttemptNo", "SessionMode", "Lane", "Number", "Name", "Vehicle", "Category", "DialIn", "Reaction" };
        if (ShowSplit(eventDocument, nameof(RunResult.Et60))) columns.Add("60 ft");
        if (ShowSplit(eventDocument, nameof(RunResult.Et330))) columns.Add("330 ft");
        if (ShowSplit(eventDocument, nameof(RunResult.EtEighth))) columns.Add(eventDocument.TrackMode == "1/8 mile / 660 ft" ? "660 ft / 1/8" : "1/8");
        if (ShowSplit(eventDocument, nameof(RunResult.Et1000))) columns.Add("1000 ft");
        columns.Add(FinishHeader(eventDocument.TrackMode));
        columns.AddRange(["Total", "Speed", "Status", "Winner", "Breakout", "Package", "Margin", "StartTime", "DecisionNote", "FaultReason", "OperatorComment", "CreatedAt", "Best Run"]);
        columns.AddRange(RunAttemptColumns(results));
        return columns.Distinct().ToList();
    }

    private List<string> RunAttemptColumns() => RunAttemptColumns(_results);

    private static List<string> RunAttemptColumns(IEnumerable<RunResult> results)
    {
        // Makes one "Run n" column per run of the competitor with the most runs, never fewer than
        // four. Example: numbers with 2 and 6 runs give "Run 1" to "Run 6", and an empty list
        // gives "Run 1" to "Run 4".
        var attempts = results.GroupBy(r => r.Number).Select(g => g.Count()).DefaultIfEmpty(4).Max();
        attempts = Math.Max(4, attempts);
        return Enumerable.Range(1, attempts).Select(i => $"Run {i}").ToList();
    }

    private static bool IsLegacyDefault(IReadOnlyList<string> columns)
    {
        // Matches only the exact list: same length, same order and same case.
        return columns.Count == LegacyDefaultColumns.Length &&
            columns.Zip(LegacyDefaultColumns).All(pair => pair.First == pair.Second);
    }

    /// <summary>
    /// Today's light preset in place of the old default list: the "Version allegee" columns and
    /// every "Run n" column, among the available columns and in their order.
    /// </summary>
    private static List<string> UpgradeLegacyDefaultColumns(IReadOnlyList<string> availableColumns) =>
        availableColumns.Where(column => PdfTemplateForm.EssentialColumns.Contains(column) || TryRunColumnIndex(column, out _)).ToList();

    /// <summary>
    /// "Best Run" is the competitor's lowest primary elapsed time, with ties going to the lower
    /// reaction, printed as the time and run number, such as "8.123 (R3)". Runs without any time
    /// are skipped, and a competitor with no timed run gets "".
    /// </summary>
    private string FormatBestRun(RunResult? row)
    {
        if (row == null || string.IsNullOrWhiteSpace(row.Number)) return "";
        var attempts = ResultsForCompetitor(row.Number);
        var best = attempts.Select(r => new { Result = r, Time = PrimaryElapsed(r) })
            .Where(x => x.Time.HasValue)
            .OrderBy(x => x.Time!.Value).ThenBy(x => x.Result.Reaction ?? double.MaxValue)
            .FirstOrDefault();
        return best == null ? "" : FormattableString.Invariant($"{best.Time!.Value:0.000} (R{best.Result.RunNo})");
    }

    private string FormatRunAttempt(RunResult? row, int runIndex)
    {
        if (row == null || string.IsNullOrWhiteSpace(row.Number) || runIndex < 1) return "";
        // "Run n" takes the n-th run in ResultsForCompetitor order and shows its primary time or,
        // if it has none, its status. An n of zero or less, or one past the last run, gives "".
        var attempt = ResultsForCompetitor(row.Number).Skip(runIndex - 1).FirstOrDefault();
        if (attempt == null) return "";
        var elapsed = PrimaryElapsed(attempt);
        if (elapsed.HasValue) return elapsed.Value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(attempt.Status) ? "" : attempt.Status;
    }

    private List<RunResult> ResultsForCompetitor(string number)
    {
        // Numbers match while ignoring case. Runs with a positive AttemptNo come first in attempt
        // order and the others follow, then ties sort by RunNo and creation time, so "Run 1" is
        // the earliest attempt by this order.
        return _results
            .Where(r => r.Number.Equals(number, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.AttemptNo > 0 ? r.AttemptNo : int.MaxValue)
            .ThenBy(r => r.RunNo)
            .ThenBy(r => r.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Picks the elapsed time that ranks a run: Finish first, then the farthest split the mode
    /// allows as a fallback. "100 m" uses Finish only, and unknown modes fall back through every
    /// split down to 60 ft.
    /// </summary>
    private double? PrimaryElapsed(RunResult result)
    {
        return _event.TrackMode switch
        {
            "100 m" => result.Finish,
            "200 m" => result.Finish ?? result.Et60,
            "1/8 mile / 660 ft" => result.Finish ?? result.EtEighth,
            "1000 ft" => result.Finish ?? result.Et1000 ?? result.EtEighth,
            "1/4 mile / 400 m" => result.Finish ?? result.Et1000 ?? result.EtEighth,
            _ => result.Finish ?? result.Et1000 ?? result.EtEighth ?? result.Et330 ?? result.Et60
        };
    }

    private static bool TryRunColumnIndex(string column, out int index)
    {
        // The index must be set here because the parse is skipped when the prefix does not match.
        // "Run 3" gives 3, and "run 3" also matches, while "Run x" and "RunNo" return false.
        index = 0;
        return column.StartsWith("Run ", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(column[4..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out index);
    }

    private void PrintSelectedTimeslip(DataGridView grid)
    {
        // Uses the grid's current row. If there is none, or it is not bound to a RunResult, the
        // user is asked to select a result.
        if (grid.CurrentRow?.DataBoundItem is not RunResult selected)
        {
            MessageBox.Show(this, "Selectionnez un resultat a imprimer.", "Timeslip", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        TimeslipPrinter.Print(selected, _event, this);
    }

    /// <summary>
    /// Formats the grid fallback values. Doubles get up to three decimals with no trailing zeros
    /// (8.1 stays "8.1"), dates print as dd/MM/yyyy HH:mm, and anything else goes through invariant
    /// conversion, with null becoming "".
    /// </summary>
    private static string FormatCell(object? value) => value switch
    {
        double d => d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        DateTime d => d.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "",
    };

    private static string FormatNullable(double? value, string format)
    {
        return value == null ? "" : value.Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string FormatOptionalZero(double value, string format)
    {
        // Values within 0.000001 of zero count as unset, so a zero dial-in prints blank.
        return Math.Abs(value) < 0.000001 ? "" : value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string FormatPositiveInt(int value)
    {
        // Zero or a negative value counts as unset.
        return value <= 0 ? "" : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string MakeSafeFileName(string value)
    {
        // Every character from Path.GetInvalidFileNameChars becomes '-', and the result is also
        // trimmed.
        foreach (var c in Path.GetInvalidFileNameChars())
            value = value.Replace(c, '-');
        return value.Trim();
    }

    /// <summary>
    /// Shared grid setup: read-only, with full-row selection so CurrentRow is the highlighted
    /// result for the timeslip, no user-added rows, and columns filling the width.
    /// </summary>
    private static DataGridView Grid() => new()
    {
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        ReadOnly = true,
        RowHeadersVisible = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
    };
}
