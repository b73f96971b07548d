/*
 * Drives the main form through race control and checks the lane state it holds in private fields.
 * The five steps are loading drivers by number, the lane buttons, the start tree, and auto-start
 * after both lanes stage. Each test starts from a fresh data folder and a new main form and closes
 * the form in a finally block, so one test's state never reaches the next. Replies to confirmation
 * dialogs are set up before the call that raises them, and their captions are checked afterwards.
 */
namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class RaceControlTests
{
    /// <summary>
    /// Expression-bodied properties build a new competitor on each read, so a test that changes one
    /// cannot affect another lane or test.
    /// </summary>
    private static Competitor Alice => new() { Number = "7", Name = "Alice", Category = "Pro" };
    private static Competitor Bob => new() { Number = "9", Name = "Bob", Category = "Pro" };

    [Fact]
    public void DriversAreLoadedByNumberWithAProvisionalDriverForAnUnknownOne()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            main.Competitors.Add(Alice);
            var lane1 = Ui.Get<LaneState>(main, "_lane1");
            var lane2 = Ui.Get<LaneState>(main, "_lane2");
            // The padded " 7 " still finds competitor 7, so the typed number is matched after
            // trimming.
            Ui.Call(main, "LoadManualCompetitor", LaneId.Lane1, " 7 ");
            Assert.Equal("Alice", lane1.Competitor!.Name);

            // The two replies are set up before the calls that show the dialogs; the returned list
            // is later compared with their captions in order.
            var captions = Ui.Answer("Yes", "OK");
            // An unknown number, once the dialogs are answered, creates a driver named from the
            // number in the "Essais libres" category, appends it to the competitor list and loads
            // it.
            Ui.Call(main, "LoadManualCompetitor", LaneId.Lane2, "99");
            Assert.Equal("Pilote 99", lane2.Competitor!.Name);
            Assert.Equal("Essais libres", main.Competitors.Last().Category);

            // A blank number raises only the "Pilote introuvable" dialog and leaves lane 2 holding
            // the driver it had.
            Ui.Call(main, "LoadManualCompetitor", LaneId.Lane2, "  ");
            Assert.Equal(["Pilote introuvable", "Essais libres"], captions);
            Assert.Equal("Pilote 99", lane2.Competitor!.Name);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void ReadyClearSwapResetAndNewRunDoWhatTheySay()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            var lane1 = Ui.Get<LaneState>(main, "_lane1");
            var lane2 = Ui.Get<LaneState>(main, "_lane2");
            main.LoadRun(new RunPair { RunNo = 4, Round = "Qualification", Lane1 = Alice, Lane2 = Bob });
            Ui.Call(main, "ShowReadyLane", LaneId.Lane1);
            Assert.Equal("GET READY", lane1.Status);
            Assert.True(lane1.IsStaged);
            Assert.Equal("ready", Light(main, 1));

            // Lane 1 gets a raw finish text, split times and a fault order before the swap, so the
            // test can check that each one moves to lane 2.
            Ui.Get<Dictionary<string, TextBox>>(main, "_lane1Raw")["finish"].Text = "12:00:09.0000";
            (lane1.SixtyFootTime, lane1.ThreeThirtyFootTime, lane1.ThousandFootTime) = (TimeSpan.FromSeconds(1.3), TimeSpan.FromSeconds(3.4), TimeSpan.FromSeconds(6.1));
            lane1.FaultOrder = 1;
            Ui.Call(main, "InvertLanePositions");
            Assert.Equal("Bob", lane1.Competitor!.Name);
            Assert.Equal("Alice", lane2.Competitor!.Name);
            // Staging does not travel with the driver: lane 1 was staged, and after the swap lane
            // 2 is staged and lane 1 is not. The fault order moves with the driver.
            Assert.Equal((false, 0, true, 1), (lane1.IsStaged, lane1.FaultOrder, lane2.IsStaged, lane2.FaultOrder));
            Assert.Equal((TimeSpan.FromSeconds(1.3), TimeSpan.FromSeconds(3.4), TimeSpan.FromSeconds(6.1)), (lane2.SixtyFootTime, lane2.ThreeThirtyFootTime, lane2.ThousandFootTime));
            Assert.Null(lane1.SixtyFootTime);
            Assert.Equal("12:00:09.0000", Ui.Get<Dictionary<string, TextBox>>(main, "_lane2Raw")["finish"].Text);

            // Three Yes replies cover the confirmations for clearing a lane, resetting and
            // starting a new run, in that order.
            var captions = Ui.Answer("Yes", "Yes", "Yes");
            Ui.Call(main, "ConfirmClearLane", LaneId.Lane1);
            Assert.Null(lane1.Competitor);
            Assert.Equal("Alice", lane2.Competitor!.Name);

            // Reset empties lane 2 too, which clearing lane 1 had left alone.
            Ui.Call(main, "ResetFromButton");
            Assert.Null(lane2.Competitor);

            Ui.Call(main, "StartNewRun");
            // Starting a new run moves the run number from the loaded 4 to 5.
            Assert.Equal(5, Ui.Get<int>(main, "_runNo"));
            Assert.Equal(["Vider Lane 1", "Reset", "Nouveau run"], captions);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Theory]
    [InlineData("Full Tree", "ready amber1 amber2 amber3 green")]
    [InlineData("Pro Tree", "ready amber1 amber3 green")]
    public void StartRunsTheTreeOnTheLedWindowAndStampsGreen(string tree, string lights)
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = Alice, Lane2 = Bob });
            Ui.Get<ComboBox>(main, "_treeMode").SelectedItem = tree;
            Ui.Call(main, "CallCurrentRunToStart");
            // The sequence starts with the state lane 2 shows once the run is called to the start,
            // so "ready" is the first entry.
            var seen = new List<string> { Light(main, 2) };
            var start = (Task)Ui.Call(main, "RunTreeSequenceAsync", false)!;
            // Each pump pass records lane 2's light state only when it differs from the last one
            // seen. The result lists every distinct stage in order, however many passes each stage
            // lasts.
            Ui.Pump(() =>
            {
                if (Light(main, 2) != seen.Last()) seen.Add(Light(main, 2));
                return start.IsCompleted;
            });
            // A final check catches a state change that happened on the same pass that the task
            // finished.
            if (Light(main, 2) != seen.Last()) seen.Add(Light(main, 2));

            // The Pro Tree goes from amber1 straight to amber3, so it has one step fewer than the
            // Full Tree.
            Assert.Equal(lights, string.Join(" ", seen));
            var green = Ui.Get<LaneState>(main, "_lane1").GreenTime!.Value;
            // Green is stamped as the local time of day and must fall within two seconds before
            // the check. The second lane must hold the same value.
            Assert.InRange((DateTime.Now.TimeOfDay - green).TotalSeconds, 0, 2);
            Assert.Equal(green, Ui.Get<LaneState>(main, "_lane2").GreenTime);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void AutoStartWaitsForBothStagedLanes()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            // Stage beams for the two lanes are mapped to channels C7 and C8, which the raw lines
            // below fire.
            main.ChannelSelectors["stage1"].SelectedItem = "T1 C7";
            main.ChannelSelectors["stage2"].SelectedItem = "T1 C8";
            Ui.Get<CheckBox>(main, "_autoStartToggle").Checked = true;
            // Both delays are set to zero, so green can follow as soon as both lanes are staged.
            Ui.Get<NumericUpDown>(main, "_autoStartMinDelay").Value = 0;
            Ui.Get<NumericUpDown>(main, "_autoStartMaxDelay").Value = 0;
            main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = Alice, Lane2 = Bob });
            // The start is locked first; the last assertion checks that auto-start releases it.
            Ui.Put(main, "_startLocked", true);
            var lane1 = Ui.Get<LaneState>(main, "_lane1");
            var autoStart = (Task)Ui.Call(main, "AutoStartIfReadyAsync")!;

            Ui.Call(main, "HandleRawLine", "C7 12:00:00.0000", "MT1 TCP");
            var end = DateTime.UtcNow.AddMilliseconds(500);
            // Half a second after only C7, the tree must still not have gone green.
            Ui.Pump(() => DateTime.UtcNow > end);
            Assert.Null(lane1.GreenTime);

            // The C8 impulse stages the second lane, which lets the pending auto-start task
            // finish.
            Ui.Call(main, "HandleRawLine", "C8 12:00:00.5000", "MT1 TCP");
            Ui.Wait(autoStart);
            Ui.Pump(() => lane1.GreenTime is not null);
            Assert.False(Ui.Get<bool>(main, "_startLocked"));
        }
        finally
        {
            Ui.Close(main);
        }
    }

    /// <summary>
    /// Reads the private light state of one lane's control on the LED window. The lane number
    /// selects the "_lane1Lights" or "_lane2Lights" field.
    /// </summary>
    internal static string Light(MainForm main, int lane) =>
        Ui.Get<string>(Ui.Get<Control>(Ui.Get<Form>(main, "_ledForm"), $"_lane{lane}Lights"), "_state");
}
