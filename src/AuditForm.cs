/*
 * Two audit dialogs. One shows the shared audit log read-only in a grid; the other collects an
 * operator name and a reason before a manual correction is recorded. Both apply the theme and then
 * UiText only after all controls are added, so those passes reach every child.
 */
using System.ComponentModel;

namespace Peldevik.DragRacing.Local;

internal sealed class AuditForm : Form
{
    public AuditForm(BindingList<AuditEntry> auditLog)
    {
        Text = "Journal audit";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1180, 760);
        Cursor = Cursors.Default;
        // The grid binds to the BindingList itself, so entries added to the log elsewhere appear
        // in the open grid without a reload.
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            DataSource = auditLog,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        Controls.Add(grid);
        AppTheme.Apply(this);
        UiText.Apply(this);
    }
}

internal sealed class AuditReasonForm : Form
{
    private readonly TextBox _operator = new();
    private readonly TextBox _reason = new() { Multiline = true };

    /// <summary>
    /// Both values are trimmed, so callers get the text without surrounding spaces. They are
    /// meaningful only after the dialog returns OK.
    /// </summary>
    public string OperatorName => _operator.Text.Trim();
    public string Reason => _reason.Text.Trim();

    public AuditReasonForm(string defaultOperator)
    {
        Text = "Journal audit - correction manuelle";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(520, 270);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        Controls.Add(new Label { Text = "Operateur", Location = new Point(18, 20), Size = new Size(120, 24) });
        _operator.Location = new Point(150, 18);
        _operator.Size = new Size(320, 26);
        _operator.Text = defaultOperator;
        Controls.Add(_operator);

        Controls.Add(new Label { Text = "Raison", Location = new Point(18, 62), Size = new Size(120, 24) });
        _reason.Location = new Point(150, 60);
        _reason.Size = new Size(320, 100);
        Controls.Add(_reason);

        var ok = new Button { Text = "Enregistrer", Location = new Point(270, 178), Size = new Size(100, 34) };
        var cancel = new Button { Text = "Annuler", Location = new Point(380, 178), Size = new Size(90, 34), DialogResult = DialogResult.Cancel };
        // OK closes the dialog only when both trimmed fields are non-empty; otherwise a warning
        // appears and the dialog stays open. Enter runs the same check through AcceptButton, while
        // Cancel and Escape close the dialog with no check.
        ok.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(OperatorName) || string.IsNullOrWhiteSpace(Reason))
            {
                MessageBox.Show(this, "Operateur et raison sont obligatoires pour une correction manuelle.", "Audit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult = DialogResult.OK;
        };
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
        AppTheme.Apply(this);
        UiText.Apply(this);
    }
}
