/*
 * Shows a modal dialog that lets the user match each driver field to a spreadsheet column header,
 * pre-selecting a likely header for every field. The constructor builds one labelled drop-down
 * list per field through AddSelector, and each list holds a blank entry followed by every header
 * in file order. GuessIndex picks the initial selection by substring matching on lower-cased
 * headers. Only a click on the Importer button, or Enter through AcceptButton, copies the chosen
 * header names into Mapping, keyed by field.
 */
namespace Peldevik.DragRacing.Local;

internal sealed class ColumnMappingForm : Form
{
    /// <summary>
    /// One drop-down list per field, keyed by the same key string that later becomes the key in
    /// Mapping.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _selectors = [];

    /// <summary>
    /// Stays empty if the dialog is cancelled. After OK it holds the blank string for a field left
    /// on the blank entry, or null if a list has no selection.
    /// </summary>
    public Dictionary<string, string?> Mapping { get; } = [];

    public ColumnMappingForm(IReadOnlyList<string> headers)
    {
        Text = "Importer Excel - correspondance des colonnes";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(560, 540);
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        BackColor = Color.FromArgb(18, 18, 18);
        ForeColor = Color.White;
        var instructions = new Label
        {
            Text = "Choisissez quelles colonnes du fichier correspondent aux informations pilotes.",
            Location = new Point(18, 16),
            Size = new Size(460, 42),
            ForeColor = Color.White
        };
        Controls.Add(instructions);

        // Each row sits 50 pixels below the previous one. The first argument is the Mapping key
        // and the last is the list of lower-case substrings tried against the headers.
        AddSelector("number", "Numero / Bib", headers, 72, ["number", "numero", "num", "bib", "no"]);
        AddSelector("name", "Nom pilote", headers, 122, ["name", "nom", "pilote", "driver"]);
        AddSelector("vehicle", "Vehicule", headers, 172, ["vehicle", "vehicule", "marque", "marke", "type", "car"]);
        AddSelector("category", "Categorie inscription", headers, 222, ["categorie", "category", "classe", "class", "division"]);
        AddSelector("licenseType", "Type de licence", headers, 272, ["licence", "license", "rccr", "iccdr"]);
        AddSelector("electric", "Vehicule electrique", headers, 322, ["electrique", "electric", "energie", "energy"]);
        AddSelector("dialIn", "Dial-in / Index", headers, 372, ["dial", "index", "handicap", "tt"]);

        var ok = new Button { Text = "Importer", DialogResult = DialogResult.OK, Location = new Point(328, 450), Size = new Size(90, 34) };
        var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, Location = new Point(428, 450), Size = new Size(90, 34) };
        ok.Click += (_, _) =>
        {
            foreach (var (key, combo) in _selectors)
                Mapping[key] = combo.SelectedItem?.ToString();
        };
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
        AppTheme.Apply(this);
        UiText.Apply(this);
    }

    private void AddSelector(string key, string label, IReadOnlyList<string> headers, int y, string[] guesses)
    {
        Controls.Add(new Label { Text = label, Location = new Point(18, y + 4), Size = new Size(160, 24), ForeColor = Color.White });
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(190, y),
            Size = new Size(328, 28),
            BackColor = Color.FromArgb(28, 28, 28),
            ForeColor = Color.White
        };
        // A blank first entry lets a field stay unmapped, and it shifts every header to list index
        // i + 1.
        combo.Items.Add(string.Empty);
        foreach (var header in headers)
            combo.Items.Add(header);
        combo.SelectedIndex = GuessIndex(headers, guesses);
        _selectors[key] = combo;
        Controls.Add(combo);
    }

    /// <summary>
    /// Walks the headers in file order and returns the first one whose lower-cased text contains
    /// any guess, so the earliest matching header wins whatever the guess order. For example, with
    /// headers ["Pilote", "Bib"] and guesses ["bib"], "pilote" fails, "bib" matches at i = 1, and
    /// the method returns 2, which is "Bib" in the list.
    /// </summary>
    private static int GuessIndex(IReadOnlyList<string> headers, string[] guesses)
    {
        for (var i = 0; i < headers.Count; i++)
        {
            var normalized = headers[i].ToLowerInvariant();
            if (guesses.Any(g => normalized.Contains(g)))
                return i + 1;
        }
        // No header matched, so index 0 selects the blank entry.
        return 0;
    }
}
