/*
 * Checks the settings window and competitor import against a real main window, using the Ui
 * helpers to answer modal windows and reach private fields. The settings test switches through
 * each page and confirms that the main window's own controls are shown inside the settings form.
 * It then edits those controls, saves, and reads the auto-save file back. The import test feeds a
 * CSV file and then an XLSX file through the file dialog and the column-mapping window, and checks
 * that the second import adds to the first.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Peldevik.DragRacing.Local.Tests;

/// <summary>
/// The UI collection turns off parallel runs, so these tests never share the message pump or the
/// XDG_CONFIG_HOME variable with another UI test.
/// </summary>
[Collection("UI")]
public sealed class SettingsAndCompetitorsTests
{
    [Fact]
    public void SettingsPagesHoldTheMainWindowsControlsAndSaveIntoTheEvent()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            // Past the licence check, as ShowSettings builds the window.
            var settings = new SettingsForm(main);
            // Storing the form in the main window's private field lets Ui.Close dispose it at the
            // end of the test.
            Ui.Put(main, "_settingsForm", settings);
            settings.Show(main);
            // Each page is paired with a control that belongs to the main window. Once that page
            // is selected, FindForm returns the settings form, which shows that the main window's
            // instance itself now sits on the settings window.
            var pages = new Dictionary<SettingsPage, System.Windows.Forms.Control>
            {
                [SettingsPage.Chronometers] = main.TimyPort,
                [SettingsPage.Printers] = main.TicketPrinterLane1Ip,
                [SettingsPage.ChannelMapping] = main.ChannelSelectors["finish2"],
                [SettingsPage.LiveSecretariat] = main.LiveToken,
                [SettingsPage.DisplayPanels] = main.ThemeMode
            };
            foreach (var page in pages)
            {
                settings.SetPage(page.Key);
                Assert.Same(settings, page.Value.FindForm());
            }
            var grid = Ui.Controls(settings).OfType<DataGridView>().Single();
            // The grid is bound to the main window's own list, so the DisplayLines edits below are
            // exactly what gets saved.
            Assert.Same(main.DisplayLines, grid.DataSource);

            main.TicketPrinterLane1Ip.Text = "127.0.0.1";
            main.ChannelSelectors["sixty1"].SelectedItem = "T1 C2";
            main.ThemeMode.SelectedItem = "Clair";
            main.DisplayLines[2].Source = "Vainqueur";
            main.DisplayLines[2].Alignment = "Centre";
            // The answer timer is armed before the click so that the confirmation box opened by
            // Sauvegarder gets OK. Pumping until one caption is recorded waits until that box has
            // been answered.
            var captions = Ui.Answer("OK");
            Assert.True(Ui.Press(settings, "Sauvegarder"));
            Ui.Pump(() => captions.Count == 1);

            // Reading the auto-save file back proves the values reached disk and not only the
            // controls.
            var saved = EventStore.Load(EventStore.AutoSavePath);
            Assert.Equal("127.0.0.1", saved.TicketPrinterLane1Ip);
            Assert.Equal("T1 C2", saved.ChannelAssignments["sixty1"]);
            Assert.Equal("Clair", saved.ThemeMode);
            Assert.Equal("Vainqueur", saved.DisplayLines[2].Source);
            Assert.Equal("Centre", saved.DisplayLines[2].Alignment);
        }
        finally
        {
            // Runs even when an assertion fails, so no window or answer timer is left for the next
            // test.
            Ui.Close(main);
        }
    }

    [Fact]
    public void CsvAndXlsxImportThroughTheColumnMapping()
    {
        var folder = Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            var csv = Path.Combine(folder, "pilotes.csv");
            // The quoted name keeps its inner comma, and the quoted "9,5" uses a decimal comma. A
            // blank line and a row holding only a comment follow.
            File.WriteAllText(csv, "Numero,Nom pilote,Commentaire,Categorie,Electrique,Index\n12,\"Hélène Brûlé, fille\",rien,Super Pro,oui,\"9,5\"\n\n,,seulement un commentaire,,,\n", System.Text.Encoding.UTF8);
            Import(main, csv);
            // Single shows that the blank line and the comment-only row produced no competitor.
            var helene = main.Competitors.Single();
            Assert.Equal("12", helene.Number);
            Assert.Equal("Hélène Brûlé, fille", helene.Name);
            Assert.Equal("Super Pro", helene.Category);
            Assert.Equal("Super Pro", helene.RegistrationCategory);
            Assert.True(helene.IsElectric);
            // "9,5" is read as 9.5, and the category is also copied into RegistrationCategory.
            Assert.Equal(9.5, helene.DialIn);

            var xlsx = Path.Combine(folder, "pilotes.xlsx");
            // Row 3 is all empty strings, so WriteXlsx writes it as a row with no cells. There is
            // no Electrique column, so IsElectric stays false.
            WriteXlsx(xlsx, ["Numero", "Nom", "Remarque", "Categorie"], ["21", "Zoé Lefèvre", "x", "Pro Stock"], ["", "", "", ""], ["22", "Noël", "", "Pro Stock"]);
            Import(main, xlsx);
            // The XLSX rows are appended after Hélène in file order, and the empty row is skipped.
            Assert.Equal(["12", "21", "22"], main.Competitors.Select(c => c.Number));
            Assert.Equal("Zoé Lefèvre", main.Competitors[1].Name);
            Assert.False(main.Competitors[1].IsElectric);
            Assert.Equal("Pro Stock", main.Competitors[2].Category);
            Assert.Equal(3, EventStore.Load(EventStore.AutoSavePath).Competitors.Count);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    private static void Import(MainForm main, string path)
    {
        // The first step types the path into the file dialog; the second waits for the mapping
        // window and presses Importer. Any other modal window makes a step return false and is
        // left alone.
        var captions = Ui.Modal(form => Ui.ChooseFile(form, path), form => form is ColumnMappingForm && Ui.Press(form, "Importer"));
        main.ImportCompetitors();
        // Two captions show that both the file dialog and the mapping window were reached and
        // answered.
        Assert.Equal(2, captions.Count);
    }

    private static void WriteXlsx(string path, params string[][] rows)
    {
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new Workbook();
        var strings = workbook.AddNewPart<SharedStringTablePart>();
        // Every distinct value is stored once, so the header strings and the empty string are in
        // the table even though no cell refers to them.
        strings.SharedStringTable = new SharedStringTable(rows.SelectMany(r => r).Distinct().Select(v => new SharedStringItem(new Text(v))));
        // Each value maps to its position in the table: for the rows passed here, "21" is 4, "Zoé
        // Lefèvre" is 5 and "22" is 9, so cell B2 stores "5".
        var index = rows.SelectMany(r => r).Distinct().Select((v, i) => (v, i)).ToDictionary(p => p.v, p => p.i);
        var sheetPart = workbook.AddNewPart<WorksheetPart>();
        var data = new SheetData();
        // As Excel writes it: cells carry their reference and a blank cell is left out. The header
        // row is written as inline strings, as other writers do.
        foreach (var (values, row) in rows.Select((values, row) => (values, row + 1)))
            data.Append(new Row(values.Select((v, column) => (v, column)).Where(c => c.v != "").Select(c => row == 1
                ? new Cell { CellReference = $"{(char)('A' + c.column)}{row}", DataType = CellValues.InlineString, InlineString = new InlineString(new Text(c.v)) }
                : new Cell { CellReference = $"{(char)('A' + c.column)}{row}", DataType = CellValues.SharedString, CellValue = new CellValue(index[c.v].ToString()) })));
        // Cell references come from 'A' plus the column index and the row position plus one, so
        // the third value of row 4 becomes C4.
        sheetPart.Worksheet = new Worksheet(data);
        // The sheet entry links to the worksheet part through its relationship id, and this makes
        // Pilotes the workbook's only sheet.
        workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(sheetPart), SheetId = 1, Name = "Pilotes" }));
    }
}
