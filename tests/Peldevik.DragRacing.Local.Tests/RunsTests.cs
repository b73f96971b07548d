/*
 * Checks the run queue. Five drivers are paired in entry order with a bye for the odd one. The
 * first run is loaded and the rest are listed. Validating a run keeps its results in the results
 * store and the autosave, then loads the next run. A bye run is recorded as a lane 1 win. Edits to
 * raw times are either audited with a reason or rolled back on cancel, and the audit window lists
 * the entries.
 */
namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class RunsTests
{
    [Fact]
    public void FiveDriversGiveThreeRunsQueuedLoadedAndCalledToTheStart()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            foreach (var n in new[] { "1", "2", "3", "4", "5" }) main.Competitors.Add(new Competitor { Number = n, Name = "Pilote " + n, Category = "Pro" });
            main.GenerateRuns("Toutes");

            // Drivers are paired in entry order, and the odd fifth one has no lane 2.
            Assert.Equal(["1-2", "3-4", "5-"], main.Runs.Select(r => $"{r.Lane1?.Number}-{r.Lane2?.Number}"));
            Assert.Equal(1, Ui.Get<RunPair?>(main, "_loadedRun")!.RunNo);
            // The queue lists only the runs after the loaded run 1, with a missing lane shown as
            // BYE.
            Assert.Equal(["Run 2 (Qualification): #3 Pilote 3 / #4 Pilote 4", "Run 3 (Qualification): #5 Pilote 5 / BYE"],
                Ui.Get<ListBox>(main, "_nextRuns").Items.Cast<object>().Select(i => i.ToString()));

            Ui.Call(main, "LoadNextPendingRun");
            Assert.Equal(2, Ui.Get<RunPair?>(main, "_loadedRun")!.RunNo);
            Assert.Equal("3", Ui.Get<LaneState>(main, "_lane1").Competitor!.Number);

            Ui.Call(main, "CallCurrentRunToStart");
            // Calling to the start locks the start but leaves the start button enabled.
            Assert.True(Ui.Get<bool>(main, "_startLocked"));
            Assert.True(Ui.Get<Button>(main, "_startButton").Enabled);
            Assert.Equal("GET READY", Ui.Get<LaneState>(main, "_lane2").Status);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void RunValidKeepsTheResultsLoadsTheNextRunAndRecordsAByeRun()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            foreach (var n in new[] { "1", "2", "3" }) main.Competitors.Add(new Competitor { Number = n, Name = "Pilote " + n, Category = "Pro" });
            main.GenerateRuns("Toutes");
            // Each validation raises a "Tickets thermiques" prompt, which is answered No both
            // times.
            var captions = Ui.Answer("No", "No");
            Ui.Call(main, "ValidateRun");

            // After the first validation both the results store and the autosave already hold
            // drivers 1 and 2.
            Assert.Equal(["1", "2"], ResultsStore.Load().Select(r => r.Number));
            Assert.Equal(["1", "2"], EventStore.Load(EventStore.AutoSavePath).Results.Select(r => r.Number));
            Assert.Equal(2, Ui.Get<RunPair?>(main, "_loadedRun")!.RunNo);
            Assert.Equal("3", Ui.Get<LaneState>(main, "_lane1").Competitor!.Number);

            // Run 2 has only driver 3, so validating it records a BYE RUN won by lane 1.
            Ui.Call(main, "ValidateRun");
            var bye = main.Results.Last();
            Assert.Equal("BYE RUN", bye.Status);
            Assert.True(bye.Winner);
            Assert.Equal("LANE1_WIN", main.Runs[1].Status);
            Assert.Equal(["Tickets thermiques", "Tickets thermiques"], captions);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void EditedRawTimesAreAuditedOrRestoredAndListed()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = new Competitor { Number = "7", Name = "Alice" }, Lane2 = new Competitor { Number = "9", Name = "Bob" } });
            Ui.Call(main, "CallCurrentRunToStart");
            // The tree sequence is awaited to its end so that lane 1 has a green time for the raw
            // lines to count from.
            Ui.Wait((Task)Ui.Call(main, "RunTreeSequenceAsync", false)!);
            var lane1 = Ui.Get<LaneState>(main, "_lane1");
            var finish = Ui.Get<Dictionary<string, TextBox>>(main, "_lane1Raw")["finish"];
            var green = lane1.GreenTime!.Value;
            // Raw lines carry four decimal places; C1 at green plus 9.2 s is taken as lane 1's
            // finish.
            Ui.Call(main, "HandleRawLine", $"C1 {green.Add(TimeSpan.FromSeconds(9.2)):hh\\:mm\\:ss\\.ffff}", "MT1");
            Assert.Equal(9.2, lane1.Total!.Value, 3);

            // Moving the finish to green plus 9.5 s and giving a reason records two entries: the
            // finish time and the total it changes.
            finish.Text = $"{green.Add(TimeSpan.FromSeconds(9.5)):hh\\:mm\\:ss\\.ffff}";
            Ui.Modal(Ui.AuditReason("Cellule decalee"));
            Ui.Call(main, "RecalculateFromRaw");
            Assert.Equal(9.5, lane1.Total!.Value, 3);
            Assert.Equal(["Heure finish", "Total vert-arrivee"], main.AuditLog.Select(e => e.Field));
            Assert.All(main.AuditLog, e => Assert.Equal("Cellule decalee", e.Reason));

            var kept = finish.Text;
            finish.Text = $"{green.Add(TimeSpan.FromSeconds(8)):hh\\:mm\\:ss\\.ffff}";
            // Cancelling the reason dialog puts the finish text back and adds no audit entry.
            Ui.Answer("Annuler");
            Ui.Call(main, "RecalculateFromRaw");
            Assert.Equal(9.5, lane1.Total!.Value, 3);
            Assert.Equal(kept, finish.Text);
            Assert.Equal(2, main.AuditLog.Count);

            using var audit = new AuditForm(main.AuditLog);
            audit.Show();
            Assert.Equal(2, Ui.Controls(audit).OfType<DataGridView>().Single().Rows.Count);
        }
        finally
        {
            Ui.Close(main);
        }
    }
}
