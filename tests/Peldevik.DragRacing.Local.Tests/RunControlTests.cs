/*
 * Checks run control on the main form. A loaded run takes its start tree from its category's class
 * rule. Results typed into the runs window are audited with a reason, decided, and kept when the
 * run is validated. The demo impulses finish each lane on its own timer. Competitors are static
 * instances shared across the tests, and each test uses a new form and data folder.
 */
namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class RunControlTests
{
    private static readonly Competitor Alice = new() { Number = "7", Name = "Alice", Category = "Pro", DialIn = 9.7 };
    private static readonly Competitor Bob = new() { Number = "9", Name = "Bob", Category = "Pro", DialIn = 9.4 };

    [Fact]
    public void LoadedRunTakesTheTreeOfItsCategoryRule()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            var tree = Ui.Get<ComboBox>(main, "_treeMode");
            // With no class rule, the tree falls back to Full Tree.
            main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = new Competitor { Number = "1" } });
            Assert.Equal("Full Tree", tree.SelectedItem);

            main.ClassRules.Add(new ClassRule { Category = "Pro", TreeMode = "Pro Tree" });
            main.LoadRun(new RunPair { RunNo = 2, Round = "Qualification", Category = "Pro", Lane1 = Alice, Lane2 = Bob });
            Assert.Equal("Pro Tree", tree.SelectedItem);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void ManualResultsAreAuditedDecidedAndKeptByRunValid()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            main.Competitors.Add(Alice);
            main.Competitors.Add(Bob);
            main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Category = "Pro", Lane1 = Alice, Lane2 = Bob });
            var captions = Ui.Modal(Ui.AuditReason("Chrono corrige a la main"));
            using var runs = new RunsForm(main);
            var grid = Ui.Get<DataGridView>(runs, "_resultsGrid");
            // The grid columns after the first take status, a blank field, RT, the 1/8 ET and the
            // finish, in that order. A comma or a dot both work as the decimal mark.
            string[][] typed = [["OK", "", "0,05", "6.1", "9.800"], ["OK", "", "0.04", "6,0", "9.5"]];
            for (var row = 0; row < 2; row++)
                for (var cell = 0; cell < 5; cell++) grid.Rows[row].Cells[cell + 1].Value = typed[row][cell];
            Ui.Call(runs, "ApplyResults");

            // One audit dialog covers the whole apply, and its reason is stamped on every entry.
            Assert.Equal(["Journal audit - correction manuelle"], captions);
            var lane1 = Ui.Get<LaneState>(main, "_lane1");
            var lane2 = Ui.Get<LaneState>(main, "_lane2");
            Assert.Equal(0.05, lane1.Reaction!.Value, 6);
            Assert.Equal(6.1, lane1.EtEighth!.Value, 6);
            Assert.Equal(9.8, lane1.Finish!.Value, 6);
            Assert.Equal(9.5, lane2.Finish!.Value, 6);
            // Lane 2's 9.5 beats lane 1's 9.8, so the decision is rerun on the typed values.
            Assert.True(lane2.IsWinner);
            Assert.Equal("WIN", lane2.Status);
            // Lane 1 gets nine entries: each raw clock time it derives, then each computed figure.
            Assert.Equal(
                ["Status", "Heure depart vert", "Heure reaction", "Heure 1/8", "Heure finish", "RT calcule", "1/8 calcule", "Finish calcule", "Total vert-arrivee"],
                main.AuditLog.Where(e => e.Lane == 1).Select(e => e.Field));
            Assert.All(main.AuditLog, e => Assert.Equal("Chrono corrige a la main", e.Reason));

            // One "No" is set up for the prompt raised while the run is validated.
            Ui.Answer("No");
            Ui.Call(main, "ValidateRun");
            var kept = main.Results.Single(r => r.Lane == 1);
            Assert.Equal(0.05, kept.Reaction!.Value, 6);
            Assert.Equal(6.1, kept.EtEighth!.Value, 6);
            Assert.Equal(9.8, kept.Finish!.Value, 6);
            Assert.True(main.Results.Single(r => r.Lane == 2).Winner);
            // The count of 18 after validation shows that keeping the results adds no audit
            // entries.
            Assert.Equal(18, main.AuditLog.Count);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void DemoWithTheDefaultMappingFinishesBothLanesOnTheirOwnTimers()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = Alice, Lane2 = Bob });
            Ui.Call(main, "CallCurrentRunToStart");
            Ui.Wait((Task)Ui.Call(main, "DemoImpulsesAsync")!);

            // Lane 1 totals 9.01 and lane 2 totals 9.16, so each lane's finish came from its own
            // impulses.
            Assert.Equal(9.01, Ui.Get<LaneState>(main, "_lane1").Total!.Value, 6);
            Assert.Equal(9.16, Ui.Get<LaneState>(main, "_lane2").Total!.Value, 6);
        }
        finally
        {
            Ui.Close(main);
        }
    }
}
