/*
 * Holds the application's colour palette as static properties, which start on the dark palette,
 * and pushes that palette onto WinForms controls. Configure picks the palette for a mode, and
 * Apply then colours a form and walks its control tree, styling each control by its type. Styling
 * copies colours instead of binding them, so Configure must run before Apply, and controls already
 * styled keep their old colours until they are styled again. Label colours are worked out from the
 * nearest coloured ancestor, so labels need to be parented before they are styled.
 */
namespace Peldevik.DragRacing.Local;

internal static class AppTheme
{
    public static Color Back { get; private set; } = Color.Black;
    public static Color Panel { get; private set; } = Color.FromArgb(18, 18, 18);
    public static Color Panel2 { get; private set; } = Color.FromArgb(28, 28, 28);
    public static Color Border { get; private set; } = Color.FromArgb(70, 70, 70);
    public static Color Text { get; private set; } = Color.White;
    public static Color Muted { get; private set; } = Color.FromArgb(175, 175, 175);
    public static Color Accent { get; private set; } = Color.FromArgb(234, 197, 92);
    public static Color Danger { get; private set; } = Color.FromArgb(235, 44, 44);

    /// <summary>
    /// Mode names match case-insensitively. An unknown mode, or the custom mode without both
    /// colours, falls back to the dark palette. Accent and Danger are the same in every mode.
    /// </summary>
    public static void Configure(string mode, Color? customBack = null, Color? customText = null)
    {
        if (string.Equals(mode, "Clair", StringComparison.OrdinalIgnoreCase))
        {
            Back = Color.FromArgb(235, 235, 232);
            Panel = Color.FromArgb(218, 218, 214);
            Panel2 = Color.FromArgb(198, 198, 194);
            Border = Color.FromArgb(90, 90, 88);
            Text = Color.FromArgb(12, 12, 12);
            Muted = Color.FromArgb(70, 70, 70);
        }
        else if (string.Equals(mode, "Personnalise", StringComparison.OrdinalIgnoreCase)
            && customBack != null && customText != null)
        {
            Back = customBack.Value; Text = customText.Value;
            // The intermediate shades step from the background toward the text colour. With black
            // and white, 0.08 gives Panel (20, 20, 20) and 0.68 gives Muted (173, 173, 173).
            Panel = Blend(Back, Text, 0.08F); Panel2 = Blend(Back, Text, 0.14F);
            Border = Blend(Back, Text, 0.34F); Muted = Blend(Back, Text, 0.68F);
        }
        else
        {
            Back = Color.Black;
            Panel = Color.FromArgb(18, 18, 18);
            Panel2 = Color.FromArgb(28, 28, 28);
            Border = Color.FromArgb(70, 70, 70);
            Text = Color.White;
            Muted = Color.FromArgb(175, 175, 175);
        }
        Accent = Color.FromArgb(234, 197, 92);
        Danger = Color.FromArgb(235, 44, 44);
    }

    public static void Apply(Form form)
    {
        form.BackColor = Back;
        form.ForeColor = Text;
        form.Font = new Font("Segoe UI", 11F);
        StyleChildren(form);
    }

    public static void StyleChildren(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            // Each control is styled before its children, so a label further down sees its
            // ancestors' new colours when EffectiveBackColor reads them.
            Style(control);
            if (control.HasChildren) StyleChildren(control);
        }
    }

    public static void Style(Control control)
    {
        switch (control)
        {
            // The first matching case wins, so derived types come first: MenuStrip before
            // ToolStrip, and TabPage before Panel.
            case MenuStrip strip: strip.BackColor = Panel; strip.ForeColor = Text; strip.RenderMode = ToolStripRenderMode.System; break;
            case ToolStrip strip: strip.BackColor = Panel; strip.ForeColor = Text; break;
            case GroupBox group: group.BackColor = Panel; group.ForeColor = Accent; break;
            case Button button:
                button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Border;
                button.BackColor = Panel2; button.ForeColor = Text; button.Cursor = Cursors.Default; break;
            case ComboBox combo: combo.BackColor = Panel2; combo.ForeColor = Text; combo.FlatStyle = FlatStyle.Flat; break;
            case TextBox text: text.BackColor = Panel2; text.ForeColor = Text; text.BorderStyle = BorderStyle.FixedSingle; break;
            case ListBox listBox: listBox.BackColor = Panel2; listBox.ForeColor = Text; listBox.BorderStyle = BorderStyle.FixedSingle; break;
            case DataGridView grid: StyleGrid(grid); break;
            // Labels become transparent and take black or white text, whichever reads on the
            // colour behind them.
            case Label label: label.BackColor = Color.Transparent; label.ForeColor = ReadableOn(EffectiveBackColor(label)); break;
            case TabControl tabs: tabs.BackColor = Back; break;
            case TabPage page: page.BackColor = Back; page.ForeColor = Text; break;
            // Only panels still on the default system colour take the theme; panels given their
            // own colour keep it.
            case Panel panel: panel.BackColor = panel.BackColor == SystemColors.Control ? Panel : panel.BackColor; break;
            case CheckBox check: check.BackColor = Color.Transparent; check.ForeColor = Text; check.Cursor = Cursors.Default; break;
            case NumericUpDown num: num.BackColor = Panel2; num.ForeColor = Text; break;
        }
    }

    public static void StyleGrid(DataGridView grid)
    {
        grid.BackgroundColor = Back;
        grid.BorderStyle = BorderStyle.FixedSingle;
        grid.GridColor = Border;
        // Header visual styles are switched off because WinForms ignores custom header colours
        // while they are on.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Panel2;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Text;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Panel2;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Text;
        grid.DefaultCellStyle.BackColor = Panel;
        grid.DefaultCellStyle.ForeColor = Text;
        // The selection colour is fixed and does not change with the mode.
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 54, 20);
        grid.DefaultCellStyle.SelectionForeColor = Text;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Panel2;
        grid.RowHeadersDefaultCellStyle.BackColor = Panel2;
        grid.RowHeadersDefaultCellStyle.ForeColor = Text;
    }

    private static Color Blend(Color from, Color to, float amount)
    {
        // Mixes each channel linearly, truncates the result and clamps it to 0..255; the colour
        // returned is always opaque.
        int C(int a, int b) => Math.Clamp(a + (int)((b - a) * amount), 0, 255);
        return Color.FromArgb(C(from.R, to.R), C(from.G, to.G), C(from.B, to.B));
    }

    public static Color ReadableOn(Color color)
    {
        // Weighted brightness on a 0..255 scale. Accent (234, 197, 92) gives 196, so black text;
        // the dark Panel (18, 18, 18) gives 18, so white text. Any value up to and including 150
        // gets white.
        int luminance = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
        return luminance <= 150 ? Color.White : Color.Black;
    }

    private static Color EffectiveBackColor(Control control)
    {
        // Starts at the parent, not at the control itself, and skips transparent or unset colours.
        // With no coloured ancestor, the theme background is assumed.
        for (Control? parent = control.Parent; parent != null; parent = parent.Parent)
        {
            if (parent.BackColor != Color.Transparent && parent.BackColor != Color.Empty)
                return parent.BackColor;
        }
        return Back;
    }
}
