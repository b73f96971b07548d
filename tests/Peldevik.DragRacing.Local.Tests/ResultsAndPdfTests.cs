/*
 * Checks the results window and the PDF and timeslip output. The results window sorts a fixed set
 * of four results into scratch, category and qualifying grids. Printing a grid goes through a
 * column chooser, a save dialog and a confirmation. The chosen columns are kept on the event
 * document's PDF template and the file must be a PDF. The qualification list and bracket exporters
 * are checked by counting PDF pages and by sampling pixels of the embedded JPEG page image.
 * Private layout and timeslip drawing methods are called by reflection so their output can be
 * compared directly.
 */
using System.ComponentModel;
using System.Drawing.Printing;
using System.Text;

namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class ResultsAndPdfTests
{
    /// <summary>
    /// Alice has two runs and ties Chloe at 9.6. Bob is the only Street entry, so the Pro filter
    /// leaves him out.
    /// </summary>
    private static BindingList<RunResult> Results() =>
    [
        new() { RunNo = 1, Number = "7", Name = "Alice", Category = "Pro", Finish = 9.8, Reaction = 0.05, Package = 0.2, Speed = 250 },
        new() { RunNo = 2, Number = "7", Name = "Alice", Category = "Pro", Finish = 9.6, Reaction = 0.04, Package = 0.3, Speed = 255 },
        new() { RunNo = 1, Number = "9", Name = "Bob", Category = "Street", Finish = 12.1, Reaction = 0.09, Package = 0.1, Speed = 180 },
        new() { RunNo = 1, Number = "11", Name = "Chloe", Category = "Pro", Finish = 9.6, Reaction = 0.02, Package = 0.4, Speed = 260 }
    ];

    [Fact]
    public void ResultsAreOrderedExportedWithTheChosenColumnsAndDrawnAsTimeslips()
    {
        var folder = Ui.NewDataFolder();
        var document = new EventDocument { Name = "Coupe" };
        using var form = new ResultsForm(Results(), document);
        var scratch = Ui.Get<DataGridView>(form, "_scratch");
        // Describes a grid's row order as "number/run" pairs taken from each row's bound result.
        string Order(string grid) => string.Join(" ", Ui.Get<DataGridView>(form, grid).Rows.Cast<DataGridViewRow>().Select(r => ((RunResult)r.DataBoundItem).Number + "/" + ((RunResult)r.DataBoundItem).RunNo));

        // The 9.6 tie between 11/1 and 7/2 is ordered with 11 first, and the 12.1 Street run comes
        // last.
        Assert.Equal("11/1 7/2 7/1 9/1", Order("_scratch"));
        Ui.Get<ComboBox>(form, "_categoryFilter").SelectedItem = "Pro";
        Assert.Equal("11/1 7/2 7/1", Order("_category"));
        Assert.Equal("7/1 11/1 9/1", Order("_qualifying"));

        var path = Path.Combine(folder, "scratch.pdf");
        // The three handlers answer, in order, the column chooser (Vehicle unticked, then
        // Imprimer), the save dialog, and the final OK box.
        var captions = Ui.Modal(
            dialog => dialog is PrintColumnsForm && Untick(dialog, "Vehicle") && Ui.Press(dialog, "Imprimer"),
            dialog => Ui.ChooseFile(dialog, path),
            dialog => Ui.Press(dialog, "OK"));
        Ui.Call(form, "PrintGrid", "Scratch", scratch, form);
        Assert.Equal(["Colonnes a imprimer", "Exporter les resultats en PDF", "Resultats PDF"], captions);
        // The unticked column is removed from the event's result columns, and the others, such as
        // Best Run, stay.
        Assert.DoesNotContain("Vehicle", document.PdfTemplate.ResultColumns);
        Assert.Contains("Best Run", document.PdfTemplate.ResultColumns);
        var pdf = Encoding.ASCII.GetString(File.ReadAllBytes(path));
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("%%EOF", pdf);
        // Rows per page come from the measured header, which must be the header as drawn.
        using (var surface = new Bitmap(1240, 1754))
        using (var graphics = Graphics.FromImage(surface))
        {
            // Calls a private static layout step with the same graphics, document and "Scratch"
            // title, so the two results can be compared.
            object Layout(string step) => typeof(ResultsPdfExporter).GetMethod(step, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [graphics, document, "Scratch"])!;
            Assert.Equal(Layout("MeasureLayout"), Layout("DrawHeader"));
        }

        // Rows 1 and 3 of the scratch grid hold different results. Their timeslips, and a timeslip
        // for an empty result, must all render differently.
        var alice = Draw(scratch.Rows[1].DataBoundItem, document);
        var bob = Draw(scratch.Rows[3].DataBoundItem, document);
        Assert.NotEqual(alice, bob);
        Assert.NotEqual(Draw(new RunResult(), document), alice);
    }

    [Fact]
    public void QualificationListAndBracketAreWrittenAsPdfPages()
    {
        var folder = Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            var path = Path.Combine(folder, "qualifications.pdf");
            // Forty qualification runs have only a lane 1 driver each, so the export has to handle
            // an empty second lane on every row.
            var runs = Enumerable.Range(1, 40).Select(i => new RunPair { RunNo = i, Round = "Qualification", Lane1 = new Competitor { Number = i.ToString(), Name = "Pilote " + i } }).ToList();
            foreach (var run in runs) main.Runs.Add(run);
            Ui.Modal(dialog => Ui.ChooseFile(dialog, path), dialog => Ui.Press(dialog, "OK"));
            Ui.Call(main, "ExportQualificationRunsPdf");
            Assert.StartsWith("%PDF", File.ReadAllText(path));
            Assert.True(Pages(path) >= 1);
            // Right of the VS text, the first row shows its light fill, not the dark Lane 2 box.
            using (var page = PageImage(path)) Assert.True(page.GetPixel(690, 390).R > 200);

            var bracket = Path.Combine(folder, "grille.pdf");
            main.Runs.Clear();
            // Three Elim 4 runs, two first-round and one second-round, fit on one bracket page.
            foreach (var (round, a, b) in new[] { ("Elim 4 - R1", "1", "4"), ("Elim 4 - R1", "2", "3"), ("Elim 4 - R2", "1", "2") })
                main.Runs.Add(new RunPair { RunNo = main.Runs.Count + 1, Round = round, Lane1 = new Competitor { Number = a }, Lane2 = new Competitor { Number = b } });
            using var runsForm = new RunsForm(main);
            var captions = Ui.Modal(dialog => Ui.ChooseFile(dialog, bracket), dialog => Ui.Press(dialog, "OK"));
            Ui.Call(runsForm, "ExportBracketPdf");
            // Index 1 is the caption of the dialog that follows the save dialog.
            Assert.Equal("PDF grille", captions[1]);
            Assert.Equal(1, Pages(bracket));

            // 64 entrants: the 32 first-round cards stay in their slots, so the last one ends
            // above the bottom of the grid.
            main.Runs.Clear();
            for (var i = 1; i <= 32; i++) main.Runs.Add(new RunPair { RunNo = i, Round = "Elim 64 - R1", Lane1 = new Competitor { Number = i.ToString() } });
            var bracket64 = Path.Combine(folder, "grille64.pdf");
            Ui.Modal(dialog => Ui.ChooseFile(dialog, bracket64), dialog => Ui.Press(dialog, "OK"));
            Ui.Call(runsForm, "ExportBracketPdf");
            using (var page = PageImage(bracket64)) Assert.True(page.GetPixel(280, 1195).R > 252);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    /// <summary>
    /// Counts page objects. "[^s]" skips "/Type /Pages", so the page tree node is not counted as a
    /// page.
    /// </summary>
    private static int Pages(string path) =>
        System.Text.RegularExpressions.Regex.Matches(Encoding.ASCII.GetString(File.ReadAllBytes(path)), @"/Type\s*/Page[^s]").Count;

    /// <summary>
    /// The first page's picture: the JPEG stream the exporters write into the PDF.
    /// </summary>
    private static Bitmap PageImage(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The match ends just after "stream\n", so its end offset is where the JPEG bytes begin,
        // and the captured number is their length.
        var stream = System.Text.RegularExpressions.Regex.Match(Encoding.ASCII.GetString(bytes), @"/DCTDecode /Length (\d+) >> stream\n");
        return new Bitmap(new MemoryStream(bytes, stream.Index + stream.Length, int.Parse(stream.Groups[1].Value)));
    }

    /// <summary>
    /// Returns true so the call can sit inside the &amp;&amp; chain of a dialog handler.
    /// </summary>
    private static bool Untick(Form form, string column)
    {
        var list = Ui.Controls(form).OfType<CheckedListBox>().Single();
        list.SetItemChecked(list.Items.IndexOf(column), false);
        return true;
    }

    /// <summary>
    /// Draws a timeslip as its print document's page event does, and returns the page's pixels.
    /// </summary>
    private static string Draw(object result, EventDocument document)
    {
        using var page = new Bitmap(400, 800);
        using (var graphics = Graphics.FromImage(page))
        {
            graphics.Clear(Color.White);
            // The margin rectangle is the page less 20 pixels on each side, on a 400 by 800 page.
            var args = new PrintPageEventArgs(graphics, new Rectangle(20, 20, 360, 760), new Rectangle(0, 0, 400, 800), new PageSettings());
            typeof(TimeslipPrinter).GetMethod("DrawTimeslip", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [args, result, document]);
        }
        using var stream = new MemoryStream();
        page.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
        // Base64 of the saved bitmap gives a string that equality assertions can compare pixel for
        // pixel.
        return Convert.ToBase64String(stream.ToArray());
    }
}
