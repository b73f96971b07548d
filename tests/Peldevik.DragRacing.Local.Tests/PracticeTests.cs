/*
 * Tests free practice: attempt numbering per run, refusal of a driver who already ran in the
 * current run, the best-ET summary and the run number after a restart. A second test runs the
 * scratch reclassification dialog and then generates index series and elimination grids from the
 * ticked rows. Pass simulates a full run by feeding timing lines relative to the lane-1 green
 * time.
 */
namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class PracticeTests
{
    [Fact]
    public void AttemptsAreNumberedOncePerRunAndSummarisedByTheBestEt()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            main.Competitors.Add(new Competitor { Number = "7", Name = "Alice", Category = "Open" });
            main.Competitors.Add(new Competitor { Number = "9", Name = "Bob", Category = "Open" });
            // Pass sends reaction lines on channel C2 from devices 1 and 2, so the reaction
            // selectors are set to match.
            main.ChannelSelectors["reaction1"].SelectedItem = "T1 C2";
            main.ChannelSelectors["reaction2"].SelectedItem = "T2 C2";
            Ui.Get<CheckBox>(main, "_freePracticeToggle").Checked = true;

            Pass(main, ("7", 10.0), ("9", 11.0));
            // Loading 7 again in the same run is refused with "Pilote deja passe" and the lane
            // stays empty; starting a new run asks "Nouveau run", answered Yes.
            var captions = Ui.Answer("OK", "Yes");
            Ui.Call(main, "LoadManualCompetitor", LaneId.Lane1, "7");
            Assert.Null(Ui.Get<LaneState>(main, "_lane1").Competitor);
            Ui.Call(main, "StartNewRun");
            Assert.Equal(["Pilote deja passe", "Nouveau run"], captions);
            Pass(main, ("7", 9.6));

            // Run 1 gives both drivers attempt 1; in run 2, driver 7 gets attempt 2, so RunNo and
            // AttemptNo are both 2.
            Assert.Equal([("7", 1, 1), ("9", 1, 1), ("7", 2, 2)], main.Results.Select(r => (r.Number, r.RunNo, r.AttemptNo)));
            Assert.All(main.Results, r => Assert.Equal("Essais libres", r.SessionMode));
            var alice = main.GetPracticeSummaries().Single(s => s.Number == "7");
            Assert.Equal(2, alice.Attempts);
            // The best ET is the smaller of 10.0 and 9.6, compared to 3 decimal places.
            Assert.Equal(9.6, alice.BestEt!.Value, 3);
            using var practice = new PracticeForm(main);
            Assert.Equal(2, Ui.Get<DataGridView>(practice, "_bestGrid").Rows.Count);

            // After a restart the Nr box continues after the stored runs.
            Ui.Close(main);
            main = Ui.NewMainForm();
            // Two runs are stored, so the Nr box is expected to continue at 3.
            Assert.Equal(3m, Ui.Get<NumericUpDown>(main, "_runNumber").Value);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void ScratchReclassificationSeriesAndGridsUseTheTickedValidRows()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            (string number, string license, double? et)[] drivers = [("5", "ICCDR", 9.8), ("7", "ICCDR", 9.6), ("9", "RCCR", 11.2), ("12", "RCCR", null)];
            foreach (var (number, license, et) in drivers)
            {
                main.Competitors.Add(new Competitor { Number = number, Name = "Pilote " + number, Category = "Open", LicenseType = license });
                if (et is not null) main.Results.Add(new RunResult { Number = number, Category = "Open", SessionMode = "Essais libres", AttemptNo = 1, Finish = et });
            }

            // Ticking the driver without a time is refused; then Bob's row is left out. The grid
            // sits below the header panel.
            var gridBelowHeader = false;
            bool Look(Form form)
            {
                gridBelowHeader = Ui.Get<DataGridView>(form, "_grid").Top >= form.Controls.OfType<Panel>().First().Bottom;
                return true;
            }
            // The first Appliquer, with 12 ticked, is refused with a "Reclassement scratch"
            // message; the second attempt unticks 12 and 9, so only 5 and 7 are reclassified.
            var captions = Ui.Modal(
                form => form is ScratchClassificationForm && Look(form) && Include(form, "12", true) && Ui.Press(form, "Appliquer"),
                form => Ui.Press(form, "OK"),
                form => form is ScratchClassificationForm && Include(form, "12", false) && Include(form, "9", false) && Ui.Press(form, "Appliquer"));
            main.ReviewScratchClassification();
            Assert.Equal(3, captions.Count);
            Assert.Equal("Reclassement scratch", captions[1]);
            Assert.True(gridBelowHeader);
            Assert.Equal(["ET PRO A", "ET PRO A", "Open", "Open"], main.Competitors.Select(c => c.Category));
            // Competitors[1] is driver 7, whose best of 9.6 is expected to give a dial-in of 9.0.
            Assert.Equal(9.0, main.Competitors[1].DialIn);
            Assert.Contains(main.ClassRules, r => r.Category == "ET PRO A" && r.RaceMode == "Index");

            Ui.Modal(form => form is ScratchClassificationForm && Ui.Press(form, "Appliquer"));
            main.GenerateIndexSeriesFromPractice();
            // Applying with the default ticks now places 9 as well; 7 and 5 share the 9.000 series
            // with the faster 7 in lane 1, and 9 runs alone in the 11.500 series.
            Assert.Equal(["Serie index 9.000 - ET PRO A: 7-5", "Serie index 11.500 - ET SPORTSMAN A: 9-"],
                main.Runs.Select(r => $"{r.Round}: {r.Lane1?.Number}-{r.Lane2?.Number}"));

            Ui.Modal(form => form is ScratchClassificationForm && Ui.Press(form, "Appliquer"));
            main.GenerateAllEliminationLaddersFromPractice();
            var grid = main.Runs.Where(r => r.Round.StartsWith("Elim")).ToList();
            // Only ET PRO A has two drivers, so it is the only class that gets a ladder, a 2-car
            // one.
            Assert.Equal(["Elim 2 - R1 ET PRO A: 7-5"], grid.Select(r => $"{r.Round} {r.Category}: {r.Lane1?.Number}-{r.Lane2?.Number}"));
        }
        finally
        {
            Ui.Close(main);
        }
    }

    private static bool Include(Form form, string number, bool include)
    {
        Ui.Get<System.ComponentModel.BindingList<ScratchClassificationProposal>>(form, "_rows").Single(r => r.Number == number).Include = include;
        return true;
    }

    private static void Pass(MainForm main, params (string Number, double Et)[] drivers)
    {
        for (var i = 0; i < drivers.Length; i++)
            Ui.Call(main, "LoadManualCompetitor", i == 0 ? LaneId.Lane1 : LaneId.Lane2, drivers[i].Number);
        Ui.Call(main, "CallCurrentRunToStart");
        Ui.Wait((Task)Ui.Call(main, "RunTreeSequenceAsync", false)!);
        var green = Ui.Get<LaneState>(main, "_lane1").GreenTime!.Value;
        for (var i = 0; i < drivers.Length; i++)
        {
            // Lane i's lines are stamped from device i+1: C2 at green plus 0.05 s and C1 at green
            // plus 0.05 s plus ET. For ET 9.6, C1 lands at green plus 9.65 s, and the expected
            // best ET of 9.6 shows ET is measured from C2.
            Ui.Call(main, "HandleRawLine", $"C2 {green.Add(TimeSpan.FromSeconds(0.05)):hh\\:mm\\:ss\\.ffff}", "MT1", i + 1);
            Ui.Call(main, "HandleRawLine", $"C1 {green.Add(TimeSpan.FromSeconds(0.05 + drivers[i].Et)):hh\\:mm\\:ss\\.ffff}", "MT1", i + 1);
        }
        Ui.Answer("No");
        Ui.Call(main, "ValidateRun");
    }
}
