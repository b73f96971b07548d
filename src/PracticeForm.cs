/*
 * Shows free-practice results for one category at a time: a per-driver summary grid filled from
 * MainForm.GetPracticeSummaries, and a grid of single attempts filtered from MainForm.Results. The
 * category combo, the refresh button and the three generation buttons each pass the chosen
 * category, or "Toutes" when nothing is selected, to the main form. They then reload both grids
 * through RefreshData. RefreshCategories rebuilds the combo from the competitors' categories and
 * keeps the previous choice when it still exists. The constructor builds and places the controls
 * first, then styles them and loads the data, while OnResize keeps the grids sized to the window.
 */
using System.ComponentModel;

namespace Peldevik.DragRacing.Local;

internal sealed class PracticeForm : Form
{
    /// <summary>
    /// Source of the competitors and results shown here and target of every action button; this
    /// form keeps no race data of its own.
    /// </summary>
    private readonly MainForm _main;
    private readonly ComboBox _category = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DataGridView _bestGrid = Grid();
    private readonly DataGridView _attemptsGrid = Grid();
    /// <summary>
    /// One font for both grids, made once: each reload restyles them.
    /// </summary>
    private static readonly Font GridFont = new("Segoe UI", 10.5f, FontStyle.Bold);

    public PracticeForm(MainForm main)
    {
        _main = main;
        Text = "Essais libres et grilles";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1260, 780);
        MinimumSize = new Size(1100, 680);
        BackColor = Color.FromArgb(18, 18, 18);
        ForeColor = Color.White;

        Controls.Add(new Label
        {
            Text = "ESSAIS LIBRES / PREPARATION DES GRILLES",
            Location = new Point(18, 18),
            Size = new Size(620, 34),
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            ForeColor = Color.FromArgb(255, 214, 64)
        });
        Controls.Add(Label("Categorie", 18, 68, 92));
        _category.Location = new Point(116, 64);
        _category.Size = new Size(260, 30);
        // Setting SelectedItem to a different entry in RefreshCategories also raises this event,
        // so rebuilding the categories can reload the grids before the explicit RefreshData call
        // that follows it.
        _category.SelectedIndexChanged += (_, _) => RefreshData();
        Controls.Add(_category);

        var refreshButton = Button("Actualiser", 392, 62, 120);
        var reviewButton = Button("Reclasser / apercu", 526, 62, 190);
        var seriesButton = Button("Generer series par index", 730, 62, 210);
        var ladderButton = Button("Generer grilles scratch", 954, 62, 250);
        var runsButton = Button("Ouvrir gestion des runs", 954, 106, 250);
        refreshButton.Click += (_, _) => RefreshData();
        reviewButton.Click += (_, _) =>
        {
            // Categories are rebuilt before the data, so the combo reflects any change the
            // reclassification made and the reload uses whichever selection survives it.
            _main.ReviewScratchClassification(_category.SelectedItem?.ToString() ?? "Toutes");
            RefreshCategories();
            RefreshData();
        };
        seriesButton.Click += (_, _) =>
        {
            _main.GenerateIndexSeriesFromPractice(_category.SelectedItem?.ToString() ?? "Toutes");
            RefreshData();
        };
        ladderButton.Click += (_, _) =>
        {
            _main.GenerateAllEliminationLaddersFromPractice(_category.SelectedItem?.ToString() ?? "Toutes");
            RefreshData();
        };
        // Each click opens a new, non-modal RunsForm owned by the main form, so several can be
        // open at once and they close along with it.
        runsButton.Click += (_, _) => new RunsForm(_main).Show(_main);
        Controls.AddRange(new Control[] { refreshButton, reviewButton, seriesButton, ladderButton, runsButton });

        Controls.Add(new Label
        {
            Text = "Matin: activez FREE PRACTICE, tapez les numeros dans Lane 1 / Lane 2, appelez au depart, START, puis RUN VALID. Chaque validation ajoute une tentative. Apres les essais, cette fenetre garde le meilleur temps par pilote et prepare les series par categorie/index.",
            Location = new Point(18, 106),
            Size = new Size(920, 54),
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            ForeColor = Color.Gainsboro
        });

        _bestGrid.Location = new Point(18, 178);
        _bestGrid.Size = new Size(1188, 280);
        // Only the columns declared below are shown, each bound by property name to
        // PracticeSummary.
        _bestGrid.AutoGenerateColumns = false;
        _bestGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PracticeSummary.Number), HeaderText = "No", Width = 70 });
        _bestGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PracticeSummary.Name), HeaderText = "Nom", Width = 240 });
        _bestGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PracticeSummary.Vehicle), HeaderText = "Vehicule", Width = 190 });
        _bestGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PracticeSummary.Category), HeaderText = "Categorie", Width = 150 });
        _bestGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PracticeSummary.DialIn), HeaderText = "Index", Width = 80 });
        _bestGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PracticeSummary.Attempts), HeaderText = "Essais", Width = 70 });
        _bestGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PracticeSummary.BestEtText), HeaderText = "Meilleur ET", Width = 110 });
        _bestGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PracticeSummary.BestReactionText), HeaderText = "RT", Width = 90 });
        _bestGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PracticeSummary.BestSpeedText), HeaderText = "Vitesse", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        Controls.Add(_bestGrid);

        var attemptsLabel = Label("Toutes les tentatives d'essais libres", 18, 474, 360);
        attemptsLabel.ForeColor = Color.FromArgb(255, 214, 64);
        Controls.Add(attemptsLabel);
        _attemptsGrid.Location = new Point(18, 510);
        _attemptsGrid.Size = new Size(1188, 200);
        // This grid keeps automatic columns, so its headers come from the property names of the
        // anonymous rows built in RefreshData.
        Controls.Add(_attemptsGrid);

        // StyleActionButtons runs after AppTheme.Apply, so its button settings are applied last.
        // RefreshCategories precedes RefreshData, so the combo holds a selection before the first
        // load.
        AppTheme.Apply(this);
        StyleActionButtons();
        RefreshCategories();
        RefreshData();
    }

    /// <summary>
    /// Setting Size and MinimumSize in the constructor can already call this before the constructor
    /// places the grids; those explicit placements then hold until the next resize.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        var pad = 18;
        // For a 1244 x 741 client area: width = max(800, 1244 - 36) = 1208, summary height =
        // max(220, (741 - 250) / 2) = 245, attempts top = 178 + 245 + 52 = 475, attempts height =
        // max(130, 741 - 475 - 28) = 238. The summary grid's top stays at 178 from the
        // constructor.
        var width = Math.Max(800, ClientSize.Width - pad * 2);
        _bestGrid.Size = new Size(width, Math.Max(220, (ClientSize.Height - 250) / 2));
        _attemptsGrid.Location = new Point(pad, _bestGrid.Bottom + 52);
        _attemptsGrid.Size = new Size(width, Math.Max(130, ClientSize.Height - _attemptsGrid.Top - 28));
    }

    private void RefreshCategories()
    {
        // Read before Clear so the same category can be reselected once the list is rebuilt.
        var old = _category.SelectedItem?.ToString();
        _category.Items.Clear();
        _category.Items.Add("Toutes");
        // "Toutes" always comes first and blank categories are skipped. Distinct uses the default
        // case-sensitive comparison, so "Pro" and "pro" would become two entries.
        foreach (var category in _main.Competitors.Select(c => c.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c))
        {
            _category.Items.Add(category);
        }
        // Falls back to "Toutes" when nothing was selected or the previous category no longer
        // exists.
        _category.SelectedItem = old != null && _category.Items.Contains(old) ? old : "Toutes";
    }

    private void RefreshData()
    {
        var category = _category.SelectedItem?.ToString() ?? "Toutes";
        // A new BindingList each time replaces the previous binding instead of updating it.
        _bestGrid.DataSource = new BindingList<PracticeSummary>(_main.GetPracticeSummaries(category));
        // A result counts as an attempt when its session mode is "Essais libres" in any casing, or
        // when it carries a positive attempt number. The category match here ignores case, unlike
        // the combo list. Rows come newest first.
        var attempts = _main.Results
            .Where(r => (r.SessionMode.Equals("Essais libres", StringComparison.OrdinalIgnoreCase) || r.AttemptNo > 0)
                && (category == "Toutes" || r.Category.Equals(category, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(r => r.CreatedAt)
            .Select(r => new
            {
                Heure = r.CreatedAt.ToString("HH:mm:ss"),
                Run = r.RunNo,
                Essai = r.AttemptNo,
                Lane = r.Lane,
                Dossard = r.Number,
                Nom = r.Name,
                Categorie = r.Category,
                Reaction = Format(r.Reaction),
                ET = Format(r.Finish ?? r.Et1000 ?? r.EtEighth),
                Vitesse = Format(r.Speed),
                Statut = r.Status
            })
            .ToList();
        // The ET column shows Finish when present, else Et1000, else EtEighth; styling is
        // reapplied after every rebinding.
        _attemptsGrid.DataSource = attempts;
        StyleGrids();
    }

    private void StyleGrids()
    {
        foreach (var grid in new[] { _bestGrid, _attemptsGrid })
        {
            grid.BackgroundColor = AppTheme.Panel;
            grid.GridColor = AppTheme.Border;
            // The header colours set below only take effect once header visual styles are turned
            // off.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = AppTheme.Panel2;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = AppTheme.ReadableOn(AppTheme.Panel2);
            grid.DefaultCellStyle.BackColor = AppTheme.Panel;
            grid.DefaultCellStyle.ForeColor = AppTheme.ReadableOn(AppTheme.Panel);
            // Selected cells use the title's yellow with black text.
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(255, 214, 64);
            grid.DefaultCellStyle.SelectionForeColor = Color.Black;
            grid.ColumnHeadersDefaultCellStyle.Font = GridFont;
            grid.DefaultCellStyle.Font = GridFont;
            grid.RowTemplate.Height = 30;
        }
    }

    private void StyleActionButtons()
    {
        // Matches only buttons placed directly on the form, which all five action buttons are;
        // each gets its own Font instance.
        foreach (var button in Controls.OfType<Button>())
        {
            button.BackColor = Color.FromArgb(48, 48, 48);
            button.ForeColor = Color.White;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 80);
            button.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        }
    }

    /// <summary>
    /// Three decimals in the invariant culture always give a point separator: 6.4 becomes "6.400",
    /// and null gives an empty cell.
    /// </summary>
    private static string Format(double? value) => value.HasValue ? value.Value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "";

    private static Label Label(string text, int x, int y, int w) => new()
    {
        Text = text,
        Location = new Point(x, y),
        Size = new Size(w, 28),
        Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
        ForeColor = Color.White
    };

    private static Button Button(string text, int x, int y, int w) => new()
    {
        Text = text,
        Location = new Point(x, y),
        Size = new Size(w, 36),
        Cursor = Cursors.Default
    };

    /// <summary>
    /// Both grids are display-only: no row headers, no user-added or deleted rows, and columns
    /// filling the width.
    /// </summary>
    private static DataGridView Grid() => new()
    {
        RowHeadersVisible = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        ReadOnly = true,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };
}
