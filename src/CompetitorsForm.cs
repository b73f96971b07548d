/*
 * Provides the window for editing the competitor list that is held by the main form. The grid is
 * bound directly to main.Competitors, and the toolbar buttons hand import, generation and saving
 * to the main form. The Generer runs button is restyled after each button action and whenever the
 * competitor or run list raises ListChanged. The event is saved both from the save button and when
 * the window closes.
 */
namespace Peldevik.DragRacing.Local;

/// <summary>
/// Fenetre de gestion des concurrents inscrits.
/// C'est la table qui alimente ensuite le grid de generation des passages.
/// </summary>
internal sealed class CompetitorsForm : Form
{
    public CompetitorsForm(MainForm main)
    {
        Text = "Gestion des concurrents";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1180, 760);
        BackColor = Color.FromArgb(18, 18, 18);
        ForeColor = Color.White;
        Cursor = Cursors.Default;
        // Calls the static Cursor.Show once the window is first displayed.
        Shown += (_, _) => Cursor.Show();

        var importButton = new Button { Text = "Importer Excel", Location = new Point(18, 18), Size = new Size(120, 36) };
        var addButton = new Button { Text = "Ajouter ligne", Location = new Point(148, 18), Size = new Size(110, 36) };
        var generate = new Button { Text = "Generer runs", Location = new Point(268, 18), Size = new Size(120, 36) };
        var saveButton = new Button { Text = "Enregistrer", Location = new Point(398, 18), Size = new Size(120, 36) };
        // Each toolbar action is followed by a highlight refresh, and the ListChanged handler
        // below also runs one.
        importButton.Click += (_, _) =>
        {
            main.ImportCompetitors();
            UpdateGenerateHighlight(generate, main);
        };
        addButton.Click += (_, _) =>
        {
            main.Competitors.Add(new Competitor());
            UpdateGenerateHighlight(generate, main);
        };
        generate.Click += (_, _) =>
        {
            main.GenerateRuns(null);
            UpdateGenerateHighlight(generate, main);
        };
        saveButton.Click += (_, _) => main.SaveEventNow();
        // Closing saves as well, so edits reach SaveEventNow even without a click on Enregistrer.
        FormClosing += (_, _) => main.SaveEventNow();
        // Also refresh on list events, so grid edits, deletions and changes to runs update the
        // highlight. The main form's lists outlive this window, so the handler leaves with it.
        System.ComponentModel.ListChangedEventHandler listChanged = (_, _) => UpdateGenerateHighlight(generate, main);
        main.Competitors.ListChanged += listChanged;
        main.Runs.ListChanged += listChanged;
        Disposed += (_, _) => { main.Competitors.ListChanged -= listChanged; main.Runs.ListChanged -= listChanged; };
        Controls.AddRange([importButton, addButton, generate, saveButton]);

        var grid = Grid();
        grid.Location = new Point(18, 70);
        grid.Size = new Size(1128, 630);
        // With automatic columns off, only the columns listed here appear, and each
        // DataPropertyName must match a property name of the bound items.
        grid.AutoGenerateColumns = false;
        grid.Columns.Add(Column("Number", "No", 70, DataGridViewAutoSizeColumnMode.None));
        grid.Columns.Add(Column("Name", "Nom pilote", 190, DataGridViewAutoSizeColumnMode.None));
        grid.Columns.Add(Column("Vehicle", "Vehicule", 150, DataGridViewAutoSizeColumnMode.None));
        grid.Columns.Add(Column("RegistrationCategory", "Categorie inscription", 150, DataGridViewAutoSizeColumnMode.None));
        grid.Columns.Add(Column("Category", "Categorie series", 145, DataGridViewAutoSizeColumnMode.None));
        grid.Columns.Add(Column("LicenseType", "Type de licence", 115, DataGridViewAutoSizeColumnMode.None));
        grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "IsElectric", HeaderText = "Electrique", Width = 75 });
        // The other columns are set to None, which overrides the grid's Fill mode, so only the
        // index column stretches to take the leftover width.
        grid.Columns.Add(Column("DialIn", "Index", 80, DataGridViewAutoSizeColumnMode.Fill));
        // Cell edits, new rows and deletions go straight into main.Competitors, which raises the
        // ListChanged events handled above.
        grid.DataSource = main.Competitors;
        Controls.Add(grid);
        AppTheme.Apply(this);
        // Runs after AppTheme.Apply, so the colours it sets are the last ones applied during
        // construction.
        UpdateGenerateHighlight(generate, main);
        UiText.Apply(this);
    }

    /// <summary>
    /// Shows a yellow fill, black text and a 2-pixel white border when the main form flags run
    /// generation as pending. Otherwise it restores the theme panel colour with readable text and a
    /// 1-pixel theme border.
    /// </summary>
    private static void UpdateGenerateHighlight(Button button, MainForm main)
    {
        if (main.ShouldHighlightGenerateRuns)
        {
            button.BackColor = Color.FromArgb(255, 214, 64);
            button.ForeColor = Color.Black;
            button.FlatAppearance.BorderColor = Color.White;
            button.FlatAppearance.BorderSize = 2;
        }
        else
        {
            button.BackColor = AppTheme.Panel2;
            button.ForeColor = AppTheme.ReadableOn(button.BackColor);
            button.FlatAppearance.BorderColor = AppTheme.Border;
            button.FlatAppearance.BorderSize = 1;
        }
    }

    /// <summary>
    /// Adding and deleting rows are both enabled, so the grid shows a new-row line that appends to
    /// the bound list.
    /// </summary>
    private static DataGridView Grid() => new()
    {
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        RowHeadersVisible = false,
        AllowUserToAddRows = true,
        AllowUserToDeleteRows = true,
        Cursor = Cursors.Default
    };

    private static DataGridViewTextBoxColumn Column(
        string property,
        string header,
        int width,
        DataGridViewAutoSizeColumnMode autoSize = DataGridViewAutoSizeColumnMode.None)
        => new() { DataPropertyName = property, HeaderText = header, Width = width, AutoSizeMode = autoSize };
}
