/*
 * Shows scratch reclassification proposals in an editable grid and returns the included rows once
 * they pass validation. The constructor builds a header, a grid bound to a list of the proposals
 * and a footer with Apply and Cancel buttons. Grid edits write into the bound items, and
 * ApplySelection checks the included rows before storing them in SelectedProposals and closing
 * with OK. Callers read SelectedProposals only after an OK result.
 */
using System.ComponentModel;

namespace Peldevik.DragRacing.Local;

internal sealed class ScratchClassificationForm : Form
{
    /// <summary>
    /// Grid row indexes map straight onto this list, which is how CellFormatting looks up the
    /// proposal behind a cell.
    /// </summary>
    private readonly BindingList<ScratchClassificationProposal> _rows;
    private readonly DataGridView _grid = new();

    /// <summary>
    /// Stays an empty array unless ApplySelection succeeds, so a cancelled dialog yields no
    /// proposals.
    /// </summary>
    public IReadOnlyList<ScratchClassificationProposal> SelectedProposals { get; private set; } = Array.Empty<ScratchClassificationProposal>();

    public ScratchClassificationForm(IEnumerable<ScratchClassificationProposal> proposals)
    {
        // ToList reads the sequence once, so later changes to the source sequence add no rows to
        // the grid.
        _rows = new BindingList<ScratchClassificationProposal>(proposals.ToList());
        Text = "Reclassement selon le scratch";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1360, 760);
        MinimumSize = new Size(1120, 620);
        BackColor = AppTheme.Back;
        ForeColor = Color.White;

        var header = new Panel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(18, 12, 18, 8), BackColor = AppTheme.Panel };
        header.Controls.Add(new Label { Dock = DockStyle.Top, Height = 30, Text = "APERCU DES CATEGORIES DE SERIES", Font = new Font("Segoe UI", 15, FontStyle.Bold), ForeColor = Color.FromArgb(255, 214, 64) });
        header.Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 40, Text = "Le meilleur ET qualifiant determine la categorie. ET PRO exige une licence ICCDR. Les cellules Categorie series et Index restent modifiables avant application.", Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.Gainsboro });
        Controls.Add(header);
        // Columns are built with AutoGenerateColumns turned off before DataSource is set, so
        // binding adds no extra columns for the remaining properties.
        ConfigureGrid();
        _grid.DataSource = _rows;
        Controls.Add(_grid);
        // Docking lays out the front control last, so the fill grid takes what the header and
        // footer leave.
        _grid.BringToFront();

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 66, Padding = new Padding(12), BackColor = AppTheme.Panel };
        var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, Size = new Size(120, 38), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var apply = new Button { Text = "Appliquer", Size = new Size(140, 38), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // Both buttons are placed from the right edge on every resize. For a client width of 1000,
        // Apply sits at x = 1000 - 140 - 14 = 846 and Cancel at 846 - 120 - 10 = 716.
        footer.Resize += (_, _) =>
        {
            apply.Location = new Point(footer.ClientSize.Width - apply.Width - 14, 14);
            cancel.Location = new Point(apply.Left - cancel.Width - 10, 14);
        };
        // Apply has no DialogResult of its own, so a click that fails validation leaves the dialog
        // open.
        apply.Click += (_, _) => ApplySelection();
        footer.Controls.Add(cancel);
        footer.Controls.Add(apply);
        Controls.Add(footer);
        // Enter runs the same validation as the Apply click, and Escape closes the dialog as
        // cancelled.
        AcceptButton = apply;
        CancelButton = cancel;

        AppTheme.Apply(this);
        UiText.Apply(this);
        // StyleGrid runs last, so its grid colours and fonts are the ones that remain if the calls
        // before it also touch the grid.
        StyleGrid();
    }

    private void ConfigureGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // A click into an editable cell starts editing at once, without a second click or a key
        // press.
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;

        // Include, Categorie series and Index are the only editable columns, and TextColumn's
        // readOnly flag marks the rest as read-only.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(ScratchClassificationProposal.Include), HeaderText = "Inclure", Width = 62 });
        _grid.Columns.Add(TextColumn(nameof(ScratchClassificationProposal.Number), "No", 70, true));
        _grid.Columns.Add(TextColumn(nameof(ScratchClassificationProposal.Name), "Pilote", 190, true));
        _grid.Columns.Add(TextColumn(nameof(ScratchClassificationProposal.LicenseType), "Licence", 95, true));
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = nameof(ScratchClassificationProposal.IsElectric), HeaderText = "Elec.", Width = 55, ReadOnly = true });
        _grid.Columns.Add(TextColumn(nameof(ScratchClassificationProposal.RegistrationCategory), "Categorie inscription", 145, true));
        _grid.Columns.Add(TextColumn(nameof(ScratchClassificationProposal.BestEtText), "Meilleur ET", 90, true));
        _grid.Columns.Add(TextColumn(nameof(ScratchClassificationProposal.ProposedCategory), "Categorie series", 155, false));
        _grid.Columns.Add(TextColumn(nameof(ScratchClassificationProposal.Index), "Index", 75, false));
        _grid.Columns.Add(TextColumn(nameof(ScratchClassificationProposal.Warning), "Controle / avertissement", 300, true, DataGridViewAutoSizeColumnMode.Fill));

        _grid.CellFormatting += (_, args) =>
        {
            // Header cells come through with a row index of -1 and are left with their default
            // style.
            if (args.RowIndex < 0 || args.RowIndex >= _rows.Count) return;
            var proposal = _rows[args.RowIndex];
            // An ineligible row gets silver text on dark red and returns early, so any warning it
            // carries does not turn it yellow.
            if (!proposal.Eligible) { args.CellStyle.ForeColor = Color.Silver; args.CellStyle.BackColor = Color.FromArgb(58, 32, 32); return; }
            if (!string.IsNullOrWhiteSpace(proposal.Warning)) args.CellStyle.ForeColor = Color.FromArgb(255, 214, 64);
        };
    }

    private void ApplySelection()
    {
        // Validate and EndEdit commit a cell that is still being edited, so a just-clicked
        // checkbox or a just-typed index is in _rows before filtering.
        Validate();
        _grid.EndEdit();
        var selected = _rows.Where(row => row.Include).ToList();
        // One bad included row blocks the whole apply: a row that is ineligible, has a blank
        // category or has an index of zero or below. Only the first such row is named in the
        // message.
        var invalid = selected.FirstOrDefault(row => !row.Eligible || string.IsNullOrWhiteSpace(row.ProposedCategory) || row.Index <= 0);
        if (invalid is not null)
        {
            MessageBox.Show(this, $"La ligne {invalid.Number} ne peut pas etre appliquee. Verifiez son ET, sa categorie et son index.", "Reclassement scratch", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // This check comes after the invalid-row check, so it fires only when no row is ticked.
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Selectionnez au moins un pilote eligible.", "Reclassement scratch", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SelectedProposals = selected;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void StyleGrid()
    {
        _grid.BackgroundColor = AppTheme.Panel;
        _grid.GridColor = AppTheme.Border;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = AppTheme.Panel2;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = AppTheme.ReadableOn(AppTheme.Panel2);
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        _grid.DefaultCellStyle.BackColor = AppTheme.Panel;
        _grid.DefaultCellStyle.ForeColor = AppTheme.ReadableOn(AppTheme.Panel);
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(255, 214, 64);
        _grid.DefaultCellStyle.SelectionForeColor = Color.Black;
        _grid.DefaultCellStyle.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        _grid.RowTemplate.Height = 32;
    }

    /// <summary>
    /// Builds a bound text column. Columns use a fixed width unless an autosize mode is passed.
    /// </summary>
    private static DataGridViewTextBoxColumn TextColumn(string property, string header, int width, bool readOnly, DataGridViewAutoSizeColumnMode autoSize = DataGridViewAutoSizeColumnMode.None)
        => new() { DataPropertyName = property, HeaderText = header, Width = width, ReadOnly = readOnly, AutoSizeMode = autoSize };
}
