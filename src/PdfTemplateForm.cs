/*
 * Edits a PDF print template in place: the constructor builds a scrolling dialog with a header
 * image section, a footer image section, a custom-text block and a checked list of result columns,
 * each filled from the template. Nothing is written back until Save succeeds, which copies every
 * control into the same template object and sets DialogResult to OK, so Cancel leaves the template
 * as it was. All alignment combos share one path: AlignmentCombo fills them with records holding a
 * fixed key and a translated label, SetAlignment normalizes a stored key, and GetAlignment reads
 * the key back.
 */
namespace Peldevik.DragRacing.Local;

internal sealed partial class PdfTemplateForm : Form
{
    private readonly CheckedListBox _columns = new();
    private readonly IReadOnlyList<string> _availableColumns;
    private readonly PdfPrintTemplate _template;
    private readonly PdfImageSection _header;
    private readonly PdfImageSection _footer;
    private readonly CheckBox _customTextEnabled = new()
    {
        Text = "Afficher le texte personnalise",
        AutoSize = true
    };
    private readonly TextBox _customText = new() { Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly ComboBox _customTextAlignment = AlignmentCombo();

    public PdfTemplateForm(PdfPrintTemplate template, IReadOnlyList<string> availableColumns)
    {
        _template = template;
        _availableColumns = availableColumns;
        _header = new PdfImageSection("Image d'en-tete de page", template.HeaderImage, template.HeaderBannerPath);
        // The footer has no separate older path, so passing an empty one means only the footer
        // template's own Enabled and Path count.
        _footer = new PdfImageSection("Image de pied de page", template.FooterImage, "");

        Text = "Edition des resultats PDF";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1040, 920);
        MinimumSize = new Size(980, 760);
        BackColor = AppTheme.Back;
        ForeColor = AppTheme.Text;

        // The 92-pixel bottom padding leaves scroll room below the last control, more than the
        // 64-pixel button bar is tall.
        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(22, 18, 22, 92) };
        Controls.Add(panel);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = AppTheme.Panel };
        var save = new Button { Text = "Sauvegarder", Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Size = new Size(142, 36) };
        // Cancel closes the dialog through its DialogResult alone, while Save has none, so a
        // refused save in SaveTemplate keeps the dialog open.
        var cancel = new Button { Text = "Annuler", Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Size = new Size(116, 36), DialogResult = DialogResult.Cancel };
        // Right-aligns the buttons: Save sits 28 px from the right edge and Cancel 14 px left of
        // it, e.g. a 1024-wide bar gives Save.Left 854 and Cancel.Left 724. Math.Max stops both at
        // 18 px on a very narrow bar.
        void LayoutActionButtons()
        {
            save.Location = new Point(Math.Max(18, bottom.ClientSize.Width - save.Width - 28), 14);
            cancel.Location = new Point(Math.Max(18, save.Left - cancel.Width - 14), 14);
        }
        bottom.Resize += (_, _) => LayoutActionButtons();
        save.Click += (_, _) => SaveTemplate();
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(save);
        Controls.Add(bottom);
        LayoutActionButtons();
        bottom.BringToFront();

        // y is a running vertical cursor; each block advances it by its height plus a gap, e.g.
        // the 132-high image sections advance 152, leaving 20 px between them.
        int y = 14;
        AddTitle(panel, "Modele PDF des resultats", y);
        y += 48;
        AddInfo(panel, "Les colonnes viennent des resultats Drag Racing disponibles: numero, concurrent, vehicule, categorie, reaction, intermediaires, vitesse, elapsed time, statut et runs.", y);
        y += 54;

        _header.Location = new Point(22, y);
        _header.Size = new Size(890, 132);
        panel.Controls.Add(_header);
        y += 152;
        _footer.Location = new Point(22, y);
        _footer.Size = new Size(890, 132);
        panel.Controls.Add(_footer);
        y += 152;

        AddSectionTitle(panel, "Texte personnalise", y);
        y += 32;
        _customTextEnabled.Location = new Point(22, y);
        _customTextEnabled.Checked = template.CustomTextEnabled;
        panel.Controls.Add(_customTextEnabled);
        panel.Controls.Add(new Label { Text = "Alignement", Location = new Point(650, y), Size = new Size(90, 24), ForeColor = AppTheme.Text });
        _customTextAlignment.Location = new Point(744, y - 2);
        _customTextAlignment.Size = new Size(150, 30);
        SetAlignment(_customTextAlignment, template.CustomTextAlignment);
        panel.Controls.Add(_customTextAlignment);
        y += 34;
        _customText.Location = new Point(22, y);
        _customText.Size = new Size(872, 92);
        _customText.Text = template.CustomText;
        panel.Controls.Add(_customText);
        y += 116;

        AddSectionTitle(panel, "Colonnes du tableau principal", y);
        var essentialButton = new Button { Text = "Version allegee", Location = new Point(584, y - 5), Size = new Size(142, 34) };
        var allButton = new Button { Text = "Tout selectionner", Location = new Point(738, y - 5), Size = new Size(156, 34) };
        essentialButton.Click += (_, _) => SelectEssentialColumns();
        allButton.Click += (_, _) => SetAllColumns(true);
        panel.Controls.Add(essentialButton);
        panel.Controls.Add(allButton);
        y += 38;
        _columns.Location = new Point(22, y);
        _columns.Size = new Size(872, 240);
        _columns.CheckOnClick = true;
        foreach (var column in availableColumns)
        {
            // A template with no saved columns starts with the essential set ticked; otherwise
            // exactly its saved names are ticked.
            var checkedByDefault = template.ResultColumns.Count == 0 ? EssentialColumns.Contains(column) : template.ResultColumns.Contains(column);
            _columns.Items.Add(column, checkedByDefault);
        }
        panel.Controls.Add(_columns);
        // This empty 1x30 panel ends below the list's bottom edge at y+240, so AutoScroll extends
        // the scroll range past the list.
        panel.Controls.Add(new Panel { Location = new Point(22, y + 260), Size = new Size(1, 30) });
        AppTheme.Apply(this);
        UiText.Apply(this);
        LayoutActionButtons();
        bottom.BringToFront();
    }

    /// <summary>
    /// DropDownList prevents typed values, so the selection is always one of the three records.
    /// Each record keeps the untranslated key for storage and a UiText label for display. Index 1
    /// makes Centre the default.
    /// </summary>
    private static ComboBox AlignmentCombo()
    {
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(AlignmentOption.Label),
            ValueMember = nameof(AlignmentOption.Key)
        };
        combo.Items.AddRange(new object[]
        {
            new AlignmentOption("Gauche", UiText.T("Gauche")),
            new AlignmentOption("Centre", UiText.T("Centre")),
            new AlignmentOption("Droite", UiText.T("Droite"))
        });
        combo.SelectedIndex = 1;
        return combo;
    }

    /// <summary>
    /// Selects the item whose key matches the normalized value. If none matches, it falls back to
    /// index 1 (Centre), or to index 0 when the combo has fewer than two items.
    /// </summary>
    private static void SetAlignment(ComboBox combo, string? key)
    {
        key = NormalizeAlignment(key);
        foreach (var item in combo.Items)
        {
            if (item is AlignmentOption option && option.Key == key)
            {
                combo.SelectedItem = item;
                return;
            }
        }
        combo.SelectedIndex = Math.Min(1, combo.Items.Count - 1);
    }

    /// <summary>
    /// With nothing selected this yields "Centre", matching the default from NormalizeAlignment.
    /// </summary>
    private static string GetAlignment(ComboBox combo)
    {
        return combo.SelectedItem is AlignmentOption option ? option.Key : "Centre";
    }

    /// <summary>
    /// Accepts the stored French keys and the English "Left"/"Right". Matching is case-sensitive,
    /// so "left", "Center", null or any other value all become "Centre".
    /// </summary>
    private static string NormalizeAlignment(string? value)
    {
        return value switch
        {
            "Gauche" or "Left" => "Gauche",
            "Droite" or "Right" => "Droite",
            _ => "Centre"
        };
    }

    private static void AddTitle(Control parent, string text, int y)
    {
        parent.Controls.Add(new Label { Text = text, Location = new Point(22, y), Size = new Size(840, 34), Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = AppTheme.Text });
    }

    private static void AddSectionTitle(Control parent, string text, int y)
    {
        parent.Controls.Add(new Label { Text = text, Location = new Point(22, y), Size = new Size(420, 26), Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = Color.FromArgb(255, 220, 40) });
    }

    private static void AddInfo(Control parent, string text, int y)
    {
        parent.Controls.Add(new Label { Text = text, Location = new Point(22, y), Size = new Size(872, 44), ForeColor = AppTheme.Muted });
    }

    /// <summary>
    /// Used both for the initial default when a template has no columns and by the light-version
    /// button.
    /// </summary>
    internal static readonly string[] EssentialColumns = ["Classement", "Number", "Name", "Best Run", "Vehicle", "Category"];

    /// <summary>
    /// Writes the form back into the template it was given, the ticked columns in list order. A
    /// choice with no column is refused and the dialog stays open.
    /// </summary>
    private void SaveTemplate()
    {
        // CheckedItems follows list order, so the saved columns keep the order of availableColumns
        // rather than the order they were ticked.
        var columns = _columns.CheckedItems.Cast<object>().Select(item => item.ToString() ?? "").ToList();
        if (columns.Count == 0)
        {
            MessageBox.Show(this, "Selectionnez au moins une colonne.", "Edition des resultats", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Everything is written only after the column check passes, so a refused save leaves the
        // template unchanged.
        _header.CopyTo(_template.HeaderImage);
        _footer.CopyTo(_template.FooterImage);
        _template.CustomTextEnabled = _customTextEnabled.Checked;
        _template.CustomText = _customText.Text;
        _template.CustomTextAlignment = GetAlignment(_customTextAlignment);
        // Replaces the whole list, so saved names that are absent from availableColumns are
        // dropped on save.
        _template.ResultColumns = columns;
        DialogResult = DialogResult.OK;
    }

    private void SelectEssentialColumns()
    {
        for (var index = 0; index < _columns.Items.Count; index++)
        {
            var column = _columns.Items[index]?.ToString() ?? "";
            // Unlike the initial default, this also ticks any column starting with "Run " in any
            // case, e.g. "Run 1" or "run 2". "Runs" has no space and is not ticked.
            var checkedByDefault = EssentialColumns.Contains(column) || column.StartsWith("Run ", StringComparison.OrdinalIgnoreCase);
            _columns.SetItemChecked(index, checkedByDefault);
        }
    }

    private void SetAllColumns(bool selected)
    {
        for (var index = 0; index < _columns.Items.Count; index++)
        {
            _columns.SetItemChecked(index, selected);
        }
    }

    private sealed record AlignmentOption(string Key, string Label);

    /// <summary>
    /// Edits one PdfImageTemplate: the constructor reads it into the controls and CopyTo writes
    /// them back into a target.
    /// </summary>
    private sealed class PdfImageSection : GroupBox
    {
        private readonly CheckBox _enabled = new()
        {
            Text = "Afficher l'image",
            AutoSize = true
        };
        private readonly TextBox _path = new();
        /// <summary>
        /// The height box allows 1 to 10 cm in 0.5 steps with one decimal shown.
        /// </summary>
        private readonly NumericUpDown _height = new() { Minimum = 1, Maximum = 10, DecimalPlaces = 1, Increment = 0.5m, Width = 72 };
        private readonly ComboBox _alignment = AlignmentCombo();

        public PdfImageSection(string title, PdfImageTemplate template, string legacyPath)
        {
            Text = title;
            ForeColor = Color.FromArgb(255, 220, 40);
            Font = new Font("Segoe UI", 10, FontStyle.Bold);
            // A blank template path falls back to the separate older path, so the older banner
            // appears in the box.
            var imagePath = string.IsNullOrWhiteSpace(template.Path) ? legacyPath : template.Path;
            // An old separate path turns the image on while the template has no path of its own, as
            // the export shows it; a template path keeps the template's own choice.
            _enabled.Checked = template.Enabled || (string.IsNullOrWhiteSpace(template.Path) && !string.IsNullOrWhiteSpace(legacyPath));
            _enabled.Location = new Point(18, 28);
            _path.Location = new Point(18, 62);
            _path.Size = new Size(520, 28);
            _path.Text = imagePath;
            var browse = new Button { Text = "Selectionner", Location = new Point(550, 60), Size = new Size(116, 32) };
            var clear = new Button { Text = "Supprimer", Location = new Point(674, 60), Size = new Size(100, 32) };
            browse.Click += (_, _) => BrowseImage();
            // Clearing only empties the path; the show-image box keeps its state.
            clear.Click += (_, _) => _path.Text = "";
            Controls.Add(_enabled);
            Controls.Add(_path);
            Controls.Add(browse);
            Controls.Add(clear);
            Controls.Add(new Label { Text = "Hauteur cm", Location = new Point(18, 98), Size = new Size(90, 24), ForeColor = AppTheme.Text, Font = new Font("Segoe UI", 9, FontStyle.Regular) });
            _height.Location = new Point(112, 96);
            // A missing or non-positive height becomes 3 cm, and the clamp keeps the value inside
            // the box's range, since setting Value outside Minimum..Maximum throws. For example, 0
            // becomes 3, 12.4 becomes 10 and 0.5 becomes 1.
            _height.Value = (decimal)Math.Clamp(template.HeightCm <= 0 ? 3 : template.HeightCm, 1, 10);
            Controls.Add(_height);
            Controls.Add(new Label { Text = "Alignement", Location = new Point(210, 98), Size = new Size(90, 24), ForeColor = AppTheme.Text, Font = new Font("Segoe UI", 9, FontStyle.Regular) });
            _alignment.Location = new Point(304, 96);
            _alignment.Size = new Size(142, 30);
            SetAlignment(_alignment, template.Alignment);
            Controls.Add(_alignment);
        }

        /// <summary>
        /// The path is trimmed. A path taken from the older field is saved into the template's own
        /// Path, so later loads use it directly.
        /// </summary>
        public void CopyTo(PdfImageTemplate target)
        {
            target.Enabled = _enabled.Checked;
            target.Path = _path.Text.Trim();
            target.HeightCm = (double)_height.Value;
            target.Alignment = GetAlignment(_alignment);
        }

        private void BrowseImage()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Choisir une image",
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp"
            };
            // Picking a file also ticks the show-image box; cancelling the picker changes nothing.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _path.Text = dialog.FileName;
                _enabled.Checked = true;
            }
        }
    }
}
