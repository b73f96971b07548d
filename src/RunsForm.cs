/*
 * A window for working with MainForm's runs. It can generate runs or an elimination ladder for the
 * selected category, load a selected run, mark a lane winner, push manually typed lane results,
 * and export the elimination runs to a PDF. The upper grid is bound directly to MainForm's Runs
 * list, so it is refreshed after each MainForm call that changes runs. The lower grid is unbound
 * and has two fixed lane rows. The generate button's highlight follows MainForm's suggestion flag
 * and is re-evaluated whenever the competitor or run lists change.
 */
namespace Peldevik.DragRacing.Local;

internal sealed class RunsForm : Form
{
    /// <summary>
    /// Owns the runs, competitors and current event; every action in this window delegates to it.
    /// </summary>
    private readonly MainForm _main;
    private readonly DataGridView _runsGrid;
    private readonly DataGridView _resultsGrid;
    /// <summary>
    /// DropDownList limits the choice to the categories that RefreshCategories fills in.
    /// </summary>
    private readonly ComboBox _category = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _ladderSize = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    public RunsForm(MainForm main)
    {
        _main = main;
        Text = "Gestion des runs et eliminations";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1180, 760);
        BackColor = Color.FromArgb(18, 18, 18);
        ForeColor = Color.White;
        Cursor = Cursors.Default;
        // Makes the mouse pointer visible once the window appears.
        Shown += (_, _) => Cursor.Show();
        var generate = Button("Generer runs", 18, 18, 120);
        var load = Button("Charger run", 148, 18, 110);
        var winner1 = Button("Winner L1", 268, 18, 100);
        var winner2 = Button("Winner L2", 378, 18, 100);
        var apply = Button("Appliquer resultats", 488, 18, 140);
        _category.Location = new Point(646, 22);
        _category.Size = new Size(150, 28);
        _ladderSize.Location = new Point(804, 22);
        _ladderSize.Size = new Size(76, 28);
        _ladderSize.Items.AddRange(new object[] { 8, 16, 32, 64 });
        // Ladder size defaults to 8; GenerateLadder also falls back to 8 if nothing is selected.
        _ladderSize.SelectedItem = 8;
        var ladder = Button("Generer grille", 890, 18, 130);
        var exportPdf = Button("PDF grille", 1030, 18, 116);
        // This lambda reads _runsGrid, which is assigned further down; that works because it only
        // runs on a click after the constructor has finished. With no selected category, "Toutes"
        // is passed.
        generate.Click += (_, _) => { main.GenerateRuns(_category.SelectedItem?.ToString() ?? "Toutes"); _runsGrid.Refresh(); UpdateGenerateHighlight(generate); };
        load.Click += (_, _) => LoadSelected();
        winner1.Click += (_, _) => MarkWinner("LANE1_WIN");
        winner2.Click += (_, _) => MarkWinner("LANE2_WIN");
        apply.Click += (_, _) => ApplyResults();
        ladder.Click += (_, _) => GenerateLadder();
        exportPdf.Click += (_, _) => ExportBracketPdf();
        Controls.AddRange(new Control[] { generate, load, winner1, winner2, apply, _category, _ladderSize, ladder, exportPdf });

        _runsGrid = Grid();
        _runsGrid.Location = new Point(18, 70);
        _runsGrid.Size = new Size(1128, 360);
        // Only the listed columns are shown, and each DataPropertyName must match a RunPair
        // property for its cell to fill.
        _runsGrid.AutoGenerateColumns = false;
        _runsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "RunNo", HeaderText = "Run", Width = 70 });
        _runsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Round", HeaderText = "Round", Width = 120 });
        _runsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Category", HeaderText = "Categorie", Width = 130 });
        _runsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Lane1Name", HeaderText = "Lane 1", Width = 280 });
        _runsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Lane2Name", HeaderText = "Lane 2", Width = 280 });
        _runsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "HandicapLane1", HeaderText = "Handicap L1", Width = 110 });
        _runsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "HandicapLane2", HeaderText = "Handicap L2", Width = 110 });
        _runsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Status", HeaderText = "Statut", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        // The grid displays the same list MainForm edits, so there is no copy to keep in sync.
        _runsGrid.DataSource = main.Runs;
        Controls.Add(_runsGrid);

        _resultsGrid = Grid();
        _resultsGrid.Location = new Point(18, 456);
        _resultsGrid.Size = new Size(1128, 220);
        _resultsGrid.AllowUserToAddRows = false;
        _resultsGrid.Columns.Add("Lane", "Lane");
        _resultsGrid.Columns.Add("Status", "Statut");
        _resultsGrid.Columns.Add("FaultOrder", "Ordre faute");
        _resultsGrid.Columns.Add("Reaction", "RT");
        _resultsGrid.Columns.Add("Et18", "1/8");
        _resultsGrid.Columns.Add("Finish", "Finish");
        // ApplyResults reads rows by index 0 and 1, so lane 1 must stay first and lane 2 second.
        _resultsGrid.Rows.Add("Lane 1", "READY", "", "", "", "");
        _resultsGrid.Rows.Add("Lane 2", "READY", "", "", "", "");
        Controls.Add(_resultsGrid);

        RefreshCategories();
        AppTheme.Apply(this);
        UpdateGenerateHighlight(generate);
        // Adding or removing competitors or runs can change whether generation is suggested, so
        // both lists drive the highlight. The lists are owned by MainForm, so the handler is
        // detached when this window is disposed.
        System.ComponentModel.ListChangedEventHandler listChanged = (_, _) => UpdateGenerateHighlight(generate);
        main.Competitors.ListChanged += listChanged;
        main.Runs.ListChanged += listChanged;
        Disposed += (_, _) => { main.Competitors.ListChanged -= listChanged; main.Runs.ListChanged -= listChanged; };
        UiText.Apply(this);
    }

    /// <summary>
    /// Suggested generation gets a yellow background with a two-pixel white border. Otherwise the
    /// themed panel colour, readable text colour and one-pixel border are restored, so the
    /// highlight clears once the suggestion goes away.
    /// </summary>
    private void UpdateGenerateHighlight(Button button)
    {
        if (_main.ShouldHighlightGenerateRuns)
        {
            button.BackColor = Color.FromArgb(255, 214, 64);
            button.ForeColor = Color.Black;
            button.FlatAppearance.BorderColor = Color.White;
            button.FlatAppearance.BorderSize = 2;
            return;
        }

        button.BackColor = AppTheme.Panel2;
        button.ForeColor = AppTheme.ReadableOn(button.BackColor);
        button.FlatAppearance.BorderColor = AppTheme.Border;
        button.FlatAppearance.BorderSize = 1;
    }

    private void LoadSelected()
    {
        // Nothing happens unless the current row is bound to a RunPair.
        if (_runsGrid.CurrentRow?.DataBoundItem is RunPair pair) _main.LoadRun(pair);
    }

    private void MarkWinner(string status)
    {
        if (_runsGrid.CurrentRow?.DataBoundItem is RunPair pair)
        {
            // The status is written straight onto the bound item; Refresh redraws the grid so the
            // new value shows.
            pair.Status = status;
            _runsGrid.Refresh();
        }
    }

    private void RefreshCategories()
    {
        // Builds a sorted, distinct list of non-blank competitor categories. For example,
        // categories "B", "A", "B" and blank give A, B. The previous choice is kept if it still
        // exists, otherwise the first item is selected.
        var previous = _category.SelectedItem?.ToString();
        _category.Items.Clear();
        foreach (var category in _main.Competitors.Select(c => c.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c))
            _category.Items.Add(category);
        // With no categorised competitors, the single "Toutes" entry keeps the box from being
        // empty and Items[0] valid.
        if (_category.Items.Count == 0) _category.Items.Add("Toutes");
        _category.SelectedItem = previous is not null && _category.Items.Contains(previous) ? previous : _category.Items[0];
    }

    private void GenerateLadder()
    {
        var category = _category.SelectedItem?.ToString() ?? "Toutes";
        var size = _ladderSize.SelectedItem is int n ? n : 8;
        _main.GenerateEliminationLadder(category, size);
        _runsGrid.Refresh();
    }

    private void ExportBracketPdf()
    {
        // Only runs whose round starts with "Elim " (any case) are exported, ordered by round text
        // and then run number.
        var pairs = _main.Runs
            .Where(r => r.Round.StartsWith("Elim ", StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.Round)
            .ThenBy(r => r.RunNo)
            .ToList();

        // With no elimination runs, the user is told to generate the ladder first and no file
        // dialog opens.
        if (pairs.Count == 0)
        {
            MessageBox.Show(this, "Aucune grille eliminatoire a exporter. Cliquez d'abord sur Generer grille.", "PDF grille", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Title = "Exporter la grille eliminatoire en PDF paysage",
            Filter = "PDF|*.pdf",
            FileName = "grille-eliminatoire.pdf"
        };
        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            BracketPdfExporter.Export(dialog.FileName, _main.CurrentEvent, pairs);
            MessageBox.Show(this, "PDF grille eliminatoire cree.", "PDF grille", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Impossible de creer le PDF.\n\n" + ex.Message, "PDF grille", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ApplyResults()
    {
        // Reads both lane rows by column name. A blank status becomes "OK", fault order goes
        // through TryInt, and the three times go through MainForm.TryDouble, so lane 1 values come
        // first and lane 2 values follow in the same order.
        var row1 = _resultsGrid.Rows[0];
        var row2 = _resultsGrid.Rows[1];
        // Example: an empty or null Status cell gives "OK", while "DQ" is passed through
        // unchanged.
        static string StatusOrOk(object? value) => Convert.ToString(value) is { } status && !string.IsNullOrWhiteSpace(status) ? status : "OK";
        _main.ApplyManualResults(
            StatusOrOk(row1.Cells["Status"].Value),
            TryInt(Convert.ToString(row1.Cells["FaultOrder"].Value)),
            MainForm.TryDouble(Convert.ToString(row1.Cells["Reaction"].Value) ?? ""),
            MainForm.TryDouble(Convert.ToString(row1.Cells["Et18"].Value) ?? ""),
            MainForm.TryDouble(Convert.ToString(row1.Cells["Finish"].Value) ?? ""),
            StatusOrOk(row2.Cells["Status"].Value),
            TryInt(Convert.ToString(row2.Cells["FaultOrder"].Value)),
            MainForm.TryDouble(Convert.ToString(row2.Cells["Reaction"].Value) ?? ""),
            MainForm.TryDouble(Convert.ToString(row2.Cells["Et18"].Value) ?? ""),
            MainForm.TryDouble(Convert.ToString(row2.Cells["Finish"].Value) ?? ""));
    }

    /// <summary>
    /// Only positive integers count; "2" gives 2, while "-1", "0" or "abc" give 0.
    /// </summary>
    private static int TryInt(string text) => int.TryParse(text, out var n) && n > 0 ? n : 0;

    /// <summary>
    /// Shared factory for the toolbar buttons, which are all 36 pixels high.
    /// </summary>
    private static Button Button(string text, int x, int y, int w) => new()
    {
        Text = text,
        Location = new Point(x, y),
        Size = new Size(w, 36),
        Cursor = Cursors.Default
    };

    /// <summary>
    /// Shared grid setup: fill-width columns, no row headers, and no user adding or deleting of
    /// rows.
    /// </summary>
    private static DataGridView Grid() => new()
    {
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        RowHeadersVisible = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        Cursor = Cursors.Default
    };
}
