/*
 * Tests the PDF template editor and export: edits saved into the autosaved event, a header image
 * turned off without losing its path, refusal of an empty column choice, and the old default
 * column list being exported as the light preset. The last test compares whole PDF files, so the
 * exports must be byte-identical when their columns resolve to the same preset.
 */
namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class PdfTemplateTests
{
    [Fact]
    public void EditedTemplateIsSavedIntoTheEvent()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            var captions = Ui.Modal(form => form is PdfTemplateForm && Edit(form) && Ui.Press(form, "Sauvegarder"), form => Ui.Press(form, "OK"));
            Ui.Call(main, "OpenResultsPdfSettings");

            // The template form is expected first, then a confirmation captioned "Edition des
            // resultats" that is answered OK.
            Assert.Equal(["Edition des resultats PDF", "Edition des resultats"], captions);
            // Reading the autosave file, not the in-memory event, proves the edit was written to
            // disk.
            var saved = EventStore.Load(EventStore.AutoSavePath).PdfTemplate;
            Assert.Equal("/tmp/bandeau.png", saved.HeaderImage.Path);
            Assert.True(saved.HeaderImage.Enabled);
            Assert.True(saved.CustomTextEnabled);
            Assert.Equal("Merci aux commissaires", saved.CustomText);
            Assert.Equal("Droite", saved.CustomTextAlignment);
            // This is the light preset of the last test with Vehicle removed, because Edit unticks
            // Vehicle after selecting the essential columns.
            Assert.Equal(["Classement", "Number", "Name", "Category", "Best Run", "Run 1", "Run 2", "Run 3", "Run 4"], saved.ResultColumns);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void ImageTurnedOffKeepsItsPathAndStaysOff()
    {
        Ui.NewDataFolder();
        // Only the old banner property is set; the form is expected to derive HeaderImage from it,
        // enabled.
        var template = new PdfPrintTemplate { HeaderBannerPath = "/tmp/ancien.png" };
        CheckBox Enabled(Form form) => Ui.Get<CheckBox>(Ui.Get<GroupBox>(form, "_header"), "_enabled");
        using (var form = new PdfTemplateForm(template, ["Classement", "Number"]))
        {
            // An old banner path alone still shows the image.
            Assert.True(Enabled(form).Checked);
            Enabled(form).Checked = false;
            // All columns are ticked so the save is not refused for an empty column choice.
            Ui.Call(form, "SetAllColumns", true);
            Ui.Call(form, "SaveTemplate");
        }
        Assert.Equal("/tmp/ancien.png", template.HeaderImage.Path);
        using var reopened = new PdfTemplateForm(template, ["Classement", "Number"]);
        // The saved Enabled false must win over the kept path when the form reads the template
        // again.
        Assert.False(Enabled(reopened).Checked);
    }

    [Fact]
    public void EmptyColumnChoiceIsRefused()
    {
        Ui.NewDataFolder();
        var template = new PdfPrintTemplate();
        using var form = new PdfTemplateForm(template, ["Classement", "Number"]);
        var captions = Ui.Answer("OK");
        // The new template has nothing ticked, so the save shows a message and returns without
        // setting DialogResult.
        Ui.Call(form, "SaveTemplate");
        Assert.Equal(["Edition des resultats"], captions);
        Assert.Equal(DialogResult.None, form.DialogResult);
        // The template is left untouched, so its default column list, starting with "category", is
        // still there.
        Assert.Equal("category", template.ResultColumns[0]);
    }

    [Fact]
    public void OldDefaultColumnsExportTheLightPreset()
    {
        var folder = Ui.NewDataFolder();
        var results = new System.ComponentModel.BindingList<RunResult>
        {
            new() { RunNo = 1, Number = "7", Name = "Alice", Category = "Pro", Vehicle = "Dragster", Finish = 9.8, Reaction = 0.05 },
            new() { RunNo = 2, Number = "9", Name = "Bob", Category = "Pro", Vehicle = "Funny", Finish = 9.5, Reaction = 0.04 }
        };
        var document = new EventDocument { Name = "Coupe" };
        using var form = new ResultsForm(results, document);
        var scratch = Ui.Get<DataGridView>(form, "_scratch");
        string Export(List<string> columns, string name)
        {
            document.PdfTemplate.ResultColumns = columns;
            var path = Path.Combine(folder, name);
            Ui.Modal(dialog => Ui.ChooseFile(dialog, path), dialog => Ui.Press(dialog, "OK"));
            Ui.Call(form, "PrintGrid", "Scratch", scratch, form);
            return path;
        }

        // The old default list is expected to produce exactly the bytes of the light preset, while
        // a similar list without Category keeps its own columns and gives a different file.
        var upgraded = Export(["Classement", "RunNo", "Number", "Name", "Finish", "Vehicle", "Category"], "upgraded.pdf");
        var light = Export(["Classement", "Number", "Name", "Category", "Vehicle", "Best Run", "Run 1", "Run 2", "Run 3", "Run 4"], "light.pdf");
        var other = Export(["Classement", "RunNo", "Number", "Name", "Finish", "Vehicle"], "other.pdf");

        // Every PDF file begins with the "%PDF" header.
        Assert.StartsWith("%PDF", File.ReadAllText(upgraded));
        Assert.Equal(File.ReadAllBytes(light), File.ReadAllBytes(upgraded));
        Assert.NotEqual(File.ReadAllBytes(other), File.ReadAllBytes(upgraded));
    }

    private static bool Edit(Form form)
    {
        var header = Ui.Get<GroupBox>(form, "_header");
        Ui.Set(header, "_path", "/tmp/bandeau.png");
        Ui.Get<CheckBox>(header, "_enabled").Checked = true;
        Ui.Get<CheckBox>(form, "_customTextEnabled").Checked = true;
        Ui.Set(form, "_customText", "Merci aux commissaires");
        // Index 2 of the alignment list is expected to be saved as "Droite".
        Ui.Get<ComboBox>(form, "_customTextAlignment").SelectedIndex = 2;
        Ui.Call(form, "SelectEssentialColumns");
        var columns = Ui.Get<CheckedListBox>(form, "_columns");
        columns.SetItemChecked(columns.Items.IndexOf("Vehicle"), false);
        return true;
    }
}
