/*
 * A fixed-size dialog collects an e-mail and a licence key and passes both, trimmed, to
 * LicenseService.ActivateAsync. The label under the fields shows either "Licence active" or the
 * error text the service returns. An accepted answer sets LicenseValidated and then DialogResult
 * OK, which closes the dialog when it is shown modally. A refusal leaves the dialog open so the
 * user can correct the fields and retry, and Fermer leaves with Cancel.
 */
namespace Peldevik.DragRacing.Local;

/// <summary>
/// Compte / licence: e-mail and licence key sent to the licence server. The dialog closes with OK
/// only when the server accepted them.
/// </summary>
internal sealed class LicenseForm : Form
{
    private readonly LicenseService _license;
    private readonly TextBox _email = new();
    private readonly TextBox _key = new();
    /// <summary>
    /// AutoSize is off so a long server message wraps inside the fixed 502 by 82 box instead of
    /// growing past the buttons.
    /// </summary>
    private readonly Label _answer = new() { AutoSize = false };
    private readonly Button _activate = new() { Text = "Activer" };

    public bool LicenseValidated { get; private set; }

    public LicenseForm(LicenseService license)
    {
        _license = license;
        Text = "Compte / licence";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(560, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        Controls.Add(new Label { Text = "E-mail", Location = new Point(18, 22), Size = new Size(120, 24) });
        _email.Location = new Point(150, 20);
        _email.Size = new Size(370, 26);
        // Only the e-mail is prefilled, because LicenseState stores no key.
        _email.Text = license.State.Email;
        Controls.Add(new Label { Text = "Cle de licence", Location = new Point(18, 64), Size = new Size(120, 24) });
        _key.Location = new Point(150, 62);
        _key.Size = new Size(370, 26);
        _answer.Location = new Point(18, 106);
        _answer.Size = new Size(502, 82);
        var close = new Button { Text = "Fermer", Location = new Point(420, 206), Size = new Size(100, 34), DialogResult = DialogResult.Cancel };
        _activate.Location = new Point(310, 206);
        _activate.Size = new Size(100, 34);
        _activate.Click += async (_, _) => await ActivateAsync();
        Controls.AddRange(new Control[] { _email, _key, _answer, _activate, close });
        // Enter in either text box triggers activation through the same handler as the button.
        AcceptButton = _activate;
        CancelButton = close;
        AppTheme.Apply(this);
        UiText.Apply(this);
    }

    private async Task ActivateAsync()
    {
        if (string.IsNullOrWhiteSpace(_email.Text) || string.IsNullOrWhiteSpace(_key.Text))
        {
            MessageBox.Show(this, "Saisissez l'e-mail et la cle de licence.", "Compte / licence", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The button is disabled while the request is pending so Enter or a second click cannot
        // start an overlapping activation; it is re-enabled before the result is shown so a
        // refusal can be retried.
        _activate.Enabled = false;
        var result = await _license.ActivateAsync(_email.Text.Trim(), _key.Text.Trim());
        _activate.Enabled = true;
        _answer.Text = result.Ok ? "Licence active" : result.Error;
        if (!result.Ok) return;
        // LicenseValidated is set before DialogResult because setting DialogResult closes the
        // modal dialog, and callers read the flag after it closes.
        LicenseValidated = true;
        DialogResult = DialogResult.OK;
    }
}
