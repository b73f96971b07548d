/*
 * Dialog that lists the given column names, all checked at the start. On Imprimer it stores the
 * checked ones in SelectedColumns and closes with OK; with none checked, it shows a notice and
 * stays open.
 */
namespace Peldevik.DragRacing.Local;

internal sealed class PrintColumnsForm : Form
{
    private readonly CheckedListBox _columns = new();
    /// <summary>
    /// Stays empty unless Imprimer succeeds, so after Annuler it holds no columns.
    /// </summary>
    public List<string> SelectedColumns { get; private set; } = new();

    public PrintColumnsForm(IEnumerable<string> columns)
    {
        Text = "Colonnes a imprimer";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(360, 440);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        Controls.Add(new Label
        {
            Text = "Choisissez les colonnes a imprimer sur une page.",
            Location = new Point(18, 16),
            Size = new Size(310, 34)
        });

        _columns.Location = new Point(18, 58);
        _columns.Size = new Size(310, 280);
        // One click toggles a box instead of first selecting the item.
        _columns.CheckOnClick = true;
        foreach (var column in columns)
        {
            _columns.Items.Add(column, true);
        }
        Controls.Add(_columns);

        var printButton = new Button { Text = "Imprimer", Location = new Point(150, 354), Size = new Size(86, 34) };
        var cancelButton = new Button { Text = "Annuler", Location = new Point(244, 354), Size = new Size(84, 34) };
        printButton.Click += (_, _) =>
        {
            // CheckedItems keeps the list order, and the cast holds because only strings are
            // added.
            SelectedColumns = _columns.CheckedItems.Cast<string>().ToList();
            if (SelectedColumns.Count == 0)
            {
                MessageBox.Show(this, "Selectionnez au moins une colonne.", "Impression", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Setting DialogResult closes the dialog when it is shown modally.
            DialogResult = DialogResult.OK;
        };
        cancelButton.Click += (_, _) => DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { printButton, cancelButton });
        AppTheme.Apply(this);
        UiText.Apply(this);
    }
}
