/*
 * Dialog for editing per-category race rules in a grid bound to the main form's ClassRules list.
 * Each row is one category, with tree type, race type, Pro Tree delay, breakout and third-place
 * options. Synchronising asks the main form to bring the rules in line with the categories and
 * then repaints the grid. Saving asks the main form to persist the event and closes the dialog;
 * other ways of closing do not call SaveEventNow.
 */
namespace Peldevik.DragRacing.Local;
internal sealed class ClassRulesForm : Form {
    private readonly MainForm _main;
    /// <summary>
    /// Column generation is off, so only the six columns added in the constructor appear; rows can
    /// only come from the bound list, not from the grid.
    /// </summary>
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, AutoGenerateColumns = false, ColumnHeadersVisible = true, ColumnHeadersHeight = 34, RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
    public ClassRulesForm(MainForm main) {
        _main = main; Text = "Mode classes"; StartPosition = FormStartPosition.CenterParent; Size = new System.Drawing.Size(920, 520); BackColor = AppTheme.Back; ForeColor = System.Drawing.Color.White;
        var top = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = AppTheme.Panel };
        var sync = Button("Synchroniser categories", 12, 10, 170); var save = Button("Enregistrer", 194, 10, 110);
        // Anchoring to the right keeps the help button at the right edge when the dialog is
        // resized.
        var help = Button("?", 860, 10, 38); help.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Refresh repaints the grid so the rows reflect the rules after EnsureClassRules.
        sync.Click += (_, _) => { _main.EnsureClassRules(); _grid.Refresh(); };
        save.Click += (_, _) => { _main.SaveEventNow(); Close(); };
        help.Click += (_, _) => ShowModeHelp();
        top.Controls.Add(sync); top.Controls.Add(save); top.Controls.Add(help); Controls.Add(top);
        // Each column binds to a row property by DataPropertyName, so the names must match the
        // ClassRules item properties.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Category", HeaderText = "Categorie", Width = 170 });
        // The combo offers only these strings; a bound value outside the list is not one of its
        // items.
        _grid.Columns.Add(Combo("TreeMode", "Arbre feux", new[] { "Full Tree", "Pro Tree" }, 130));
        _grid.Columns.Add(Combo("RaceMode", "Type course", new[] { "Bracket", "Index", "Heads-up" }, 130));
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "ProTreeSeconds", HeaderText = "Pro Tree (s)", Width = 100 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "BreakoutEnabled", HeaderText = "Breakout actif", Width = 110 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "ThirdPlaceRun", HeaderText = "Petite finale", Width = 110 });
        _grid.DataSource = main.ClassRules; Controls.Add(_grid); _main.EnsureClassRules();
        // Header styling runs after the theme and text passes, so its colours and font are the
        // last ones set.
        AppTheme.Apply(this); UiText.Apply(this); StyleHeader();
    }
    private void ShowModeHelp() => MessageBox.Show(this,
        "Mode classes permet de definir les regles par categorie.\n\n" +
        "Categorie: nom de la categorie importee avec les pilotes.\n" +
        "Arbre feux: Full Tree ou Pro Tree.\n" +
        "Type course:\n" +
        "- Bracket: utilise le dial-in, handicap, TruSTART et breakout.\n" +
        "- Index: utilise un index fixe/dial-in, avec breakout si actif.\n" +
        "- Heads-up: depart sans handicap, le premier au finish gagne sauf faute.\n\n" +
        "Pro Tree (s): valeur du Pro Tree, par exemple 0,400 ou 0,500.\n" +
        "Breakout actif: penalise un pilote qui roule plus vite que son dial-in/index.\n" +
        "Petite finale: option pour prevoir un run de classement 3e place.",
        "Aide - Mode classes", MessageBoxButtons.OK, MessageBoxIcon.Information);
    private void StyleHeader() {
        // Visual styles must be off for the custom header colours to be used.
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(36, 36, 36);
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.Color.White;
        _grid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
        _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
    }
    /// <summary>
    /// Builds a combo column bound to the given property with a fixed list of choices.
    /// </summary>
    private static DataGridViewComboBoxColumn Combo(string property, string header, string[] values, int width) { var c = new DataGridViewComboBoxColumn { DataPropertyName = property, HeaderText = header, Width = width }; c.Items.AddRange(values); return c; }
    /// <summary>
    /// Buttons are placed at fixed positions with a uniform height of 32 pixels.
    /// </summary>
    private static Button Button(string text, int x, int y, int w) => new() { Text = text, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(w, 32), Cursor = Cursors.Default };
}
