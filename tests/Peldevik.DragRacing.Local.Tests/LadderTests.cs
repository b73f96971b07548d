/*
 * Tests the elimination ladder: seeding and byes from qualification results, automatic advancement
 * round by round through to the final, and a check that qualification rounds never advance.
 */
namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class LadderTests
{
    [Fact]
    public void FiveQualifiedDriversRunAnEightCarLadderToItsFinal()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            var seeds = Enumerable.Range(1, 5).Select(i => new Competitor { Number = i.ToString(), Name = "Seed " + i, Category = "Pro" }).ToList();
            foreach (var seed in seeds) main.Competitors.Add(seed);
            // Seed 1 has the best package; the results are added worst first.
            foreach (var i in Enumerable.Range(1, 5).Reverse())
                main.Results.Add(new RunResult { Number = i.ToString(), Category = "Pro", SessionMode = "Qualification", Finish = 9 + i * 0.1, Package = 0.1 + i * 0.01 });

            main.GenerateEliminationLadder("Pro", 8);

            var round1 = main.Runs.Where(r => r.Round == "Elim 8 - R1").OrderBy(r => r.RunNo).ToList();
            // An 8-car ladder pairs 1-8, 4-5, 2-7 and 3-6; with only five drivers, seeds 6 to 8
            // are missing, so three pairs are byes and only 4-5 is READY.
            Assert.Equal(["1-", "4-5", "2-", "3-"], round1.Select(r => $"{r.Lane1?.Number}-{r.Lane2?.Number}"));
            Assert.Equal(["BYE", "READY", "BYE", "BYE"], round1.Select(r => r.Status));

            Ui.Call(main, "LoadNextPendingRun");
            // Loads and validates runs until none is loaded; byes are validated with no times
            // entered.
            while (Ui.Get<RunPair?>(main, "_loadedRun") is { } run)
            {
                if (run.Lane2 is not null)
                {
                    Ui.Modal(Ui.AuditReason("Decision du directeur de course"));
                    // Lane 1 gets 9.0 against 9.2 in lane 2, so the better seed, which sits in
                    // lane 1, wins every raced pair.
                    main.ApplyManualResults("OK", 0, 0.05, 9.0, 9.0, "OK", 0, 0.06, 9.2, 9.2);
                }
                Ui.Answer("No");
                Ui.Call(main, "ValidateRun");
            }

            // 4 beat 5 in round 1, so round 2 is 1-4 and 2-3, and round 3 is 1-2; an 8-car ladder
            // has three rounds, so there is no round 4.
            Assert.Equal(["1-4", "2-3"], Pairs(main, "Elim 8 - R2"));
            Assert.Equal(["1-2"], Pairs(main, "Elim 8 - R3"));
            Assert.DoesNotContain(main.Runs, r => r.Round == "Elim 8 - R4");
            Assert.Contains(Ui.Get<ListBox>(main, "_log").Items.Cast<string>(), line => line.EndsWith("Ladder termine: gagnant 1"));
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void OnlyEliminationRoundsAdvance()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            var a = new Competitor { Number = "1", Category = "Pro" };
            var b = new Competitor { Number = "2", Category = "Pro" };
            main.Runs.Add(new RunPair { RunNo = 1, Round = "Qualification Pro", Category = "Pro", Lane1 = a, Status = "LANE1_WIN" });
            main.Runs.Add(new RunPair { RunNo = 2, Round = "Qualification Pro", Category = "Pro", Lane1 = b, Status = "LANE1_WIN" });
            // Both runs are finished, yet a round named "Qualification" must not create any new
            // run.
            Ui.Call(main, "TryAutoAdvanceLadder", main.Runs[1]);
            Assert.Equal(2, main.Runs.Count);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    /// <summary>
    /// Formats each pair of a round as "lane1-lane2" in run order, with an empty side for a bye.
    /// </summary>
    private static List<string> Pairs(MainForm main, string round) =>
        main.Runs.Where(r => r.Round == round).OrderBy(r => r.RunNo).Select(r => $"{r.Lane1?.Number}-{r.Lane2?.Number}").ToList();
}
