/*
 * Collects the details of a new event in a fixed-size modal dialog and turns them into an
 * EventDocument when the user confirms. The constructor lays out labelled panels at absolute pixel
 * positions. The Creer button runs Create, which validates the input and fills Event before
 * setting DialogResult to OK; Annuler sets Cancel and leaves Event untouched. Banner paths can
 * only be filled through the file picker, because their text boxes are read-only.
 */
namespace Peldevik.DragRacing.Local;

internal sealed class EventForm : Form
{
    private readonly TextBox _name = new();
    private readonly TextBox _location = new();
    private readonly DateTimePicker _start = new() { Format = DateTimePickerFormat.Short };
    private readonly DateTimePicker _end = new() { Format = DateTimePickerFormat.Short };
    private readonly TextBox _club = new();
    private readonly TextBox _headerBanner = new() { ReadOnly = true };
    private readonly TextBox _footerBanner = new() { ReadOnly = true };

    /// <summary>
    /// Stays null unless Create succeeded, so a caller should read it only after the dialog
    /// returned OK.
    /// </summary>
    public EventDocument? Event { get; private set; }

    public EventForm()
    {
        Text = "Creer un nouvel evenement";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(560, 470);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Controls.Add(Title("Nouvel evenement", 20, 18));
        Controls.Add(Field("NOM", _name, 24, 74, 492));
        Controls.Add(Field("Lieu", _location, 24, 126, 492));
        Controls.Add(Field("Date debut", _start, 24, 178, 220));
        Controls.Add(Field("Date fin", _end, 296, 178, 220));
        Controls.Add(Field("Club organisateur", _club, 24, 230, 492));
        Controls.Add(ImageField("Bandeau haut A4 21 x 3 cm", _headerBanner, 24, 282));
        Controls.Add(ImageField("Bandeau bas A4 21 x 3 cm", _footerBanner, 24, 334));
        var create = new Button { Text = "Creer", Location = new Point(332, 392), Size = new Size(88, 34) };
        var cancel = new Button { Text = "Annuler", Location = new Point(428, 392), Size = new Size(88, 34) };
        create.Click += (_, _) => Create();
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { create, cancel });
        // Both Apply calls come last, after every control has been added to the form.
        AppTheme.Apply(this);
        UiText.Apply(this);
    }

    private void Create()
    {
        // A blank or whitespace-only name stops here with a message and leaves the dialog open,
        // because DialogResult is not set.
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            MessageBox.Show(this, "Indiquez le nom de l'evenement.", "Evenement", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Text values are trimmed and only the date part of each picker is kept, so a start picked
        // at 14:30 is stored as midnight of that day.
        Event = new EventDocument
        {
            Name = _name.Text.Trim(),
            Location = _location.Text.Trim(),
            StartDate = _start.Value.Date,
            EndDate = _end.Value.Date,
            OrganizerClub = _club.Text.Trim(),
            HeaderBannerPath = _headerBanner.Text.Trim(),
            FooterBannerPath = _footerBanner.Text.Trim()
        };
        // Setting DialogResult on a modal form closes it, and ShowDialog returns OK to the caller.
        DialogResult = DialogResult.OK;
    }

    private static Label Title(string text, int x, int y) =>
        new() { Text = text, Location = new Point(x, y), Size = new Size(460, 34), Font = new Font("Segoe UI", 16, FontStyle.Bold) };

    /// <summary>
    /// Stacks an 18 px label above the control, which is placed at y 20 with height 26, so the pair
    /// exactly fills the 46 px panel. The control passed in is repositioned and resized.
    /// </summary>
    private static Panel Field(string label, Control control, int x, int y, int w)
    {
        var panel = new Panel { Location = new Point(x, y), Size = new Size(w, 46) };
        panel.Controls.Add(new Label { Text = label, Location = new Point(0, 0), Size = new Size(w, 18) });
        control.Location = new Point(0, 20);
        control.Size = new Size(w, 26);
        panel.Controls.Add(control);
        return panel;
    }

    /// <summary>
    /// The text box takes 398 px and the Choisir button starts at 406 with width 86, ending at 492,
    /// which is the panel's width. Each button's handler captures its own text box, so the two
    /// banner rows update independently.
    /// </summary>
    private Panel ImageField(string label, TextBox textBox, int x, int y)
    {
        var panel = new Panel { Location = new Point(x, y), Size = new Size(492, 46) };
        panel.Controls.Add(new Label { Text = label, Location = new Point(0, 0), Size = new Size(492, 18) });
        textBox.Location = new Point(0, 20);
        textBox.Size = new Size(398, 26);
        var browse = new Button { Text = "Choisir", Location = new Point(406, 19), Size = new Size(86, 28) };
        browse.Click += (_, _) => ChooseImage(textBox);
        panel.Controls.Add(textBox);
        panel.Controls.Add(browse);
        return panel;
    }

    private void ChooseImage(TextBox target)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choisir un bandeau",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif"
        };
        // Only an OK choice replaces the path, and cancelling keeps whatever was there. The using
        // declaration disposes the dialog when the method ends.
        if (dialog.ShowDialog(this) == DialogResult.OK) target.Text = dialog.FileName;
    }
}
