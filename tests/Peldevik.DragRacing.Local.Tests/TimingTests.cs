/*
 * Checks how timer impulses become lane results. Map wires the green signal to T1 C0 and each
 * lane's seven points to C1 to C7 on timers 1 and 2. Start loads and starts the run, and Impulse
 * sends a raw MT1 line timed at Green plus an offset. One test covers elapsed times, speed, a
 * holeshot win and a refused second finish. The other covers an early beam that becomes a jump
 * start.
 */
namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class TimingTests
{
    /// <summary>
    /// The impulse on C0 at offset 0 is the green signal itself, so every other offset counts from
    /// it.
    /// </summary>
    private static readonly TimeSpan Green = new(0, 14, 0, 0);

    [Fact]
    public void MappedImpulsesGiveTheLaneTimesSpeedAndAHoleshot()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            Map(main);
            var lane1 = Ui.Get<LaneState>(main, "_lane1");
            var lane2 = Ui.Get<LaneState>(main, "_lane2");
            Start(main, new Competitor { Number = "7", Name = "Alice" }, new Competitor { Number = "9", Name = "Bob" });
            Impulse(main, 1, "C0", 0);
            Impulse(main, 1, "C1", 0.010);
            Impulse(main, 2, "C1", 0.050);
            // Lane 1 reacts at 0.010, so its 60 ft impulse at 1.010 gives 1.000, and its finish at
            // 10.060 gives 10.050. Lane 2 finishes at 10.070 minus 0.050, which is 10.020.
            Impulse(main, 1, "C2", 1.010);
            Impulse(main, 1, "C3", 3.810);
            Impulse(main, 1, "C4", 5.910);
            Impulse(main, 1, "C5", 7.810);
            Impulse(main, 1, "C6", 9.860);
            Impulse(main, 1, "C7", 10.060);
            Impulse(main, 2, "C6", 9.870);
            Impulse(main, 2, "C7", 10.070);

            Assert.Equal(0.010, lane1.Reaction!.Value, 4);
            Assert.Equal(1.0, lane1.Et60!.Value, 4);
            Assert.Equal(3.8, lane1.Et330!.Value, 4);
            Assert.Equal(5.9, lane1.EtEighth!.Value, 4);
            Assert.Equal(7.8, lane1.Et1000!.Value, 4);
            Assert.Equal(10.05, lane1.Finish!.Value, 4);
            Assert.Equal(10.02, lane2.Finish!.Value, 4);
            var calc = Ui.Get<Dictionary<string, TextBox>>(main, "_lane1Calc");
            Assert.Equal("0.010", calc["reaction"].Text);
            Assert.Equal("10.050", calc["finish"].Text);
            // The 0.200 s between C6 and C7 gives 360.00 km/h, which is 100 m/s over that gap.
            Assert.Equal("360.00", calc["speed"].Text);
            // Lane 2 has the quicker time, but lane 1 crossed the line first, so lane 1 wins on
            // the holeshot.
            Assert.Equal("WIN HOLESHOT", lane1.Status);
            Assert.True(lane1.IsWinner);
            Assert.Equal("LOSE", lane2.Status);

            main.SpeedUnit.SelectedItem = "mph";
            Ui.Call(main, "UpdateAllResults");
            // 360 km/h divided by 1.609344 gives 223.69 mph.
            Assert.Equal("223.69", calc["speed"].Text);

            var frames = new List<string>();
            main.TimingFrameReceived += (source, _, _) => frames.Add(source);
            // A second finish impulse for lane 1 is refused: the finish stays 10.05 and a LOCKED
            // C7 frame is reported.
            Impulse(main, 1, "C7", 10.5);
            Assert.Equal(10.05, lane1.Finish!.Value, 4);
            Assert.Contains("LOCKED C7", frames);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void EarlyBeamWaitsForTruStartThenGivesTheRedLight()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            Map(main);
            var lane1 = Ui.Get<LaneState>(main, "_lane1");
            var lane2 = Ui.Get<LaneState>(main, "_lane2");
            Start(main, new Competitor { Number = "7", Name = "Alice", Category = "Bracket", DialIn = 10 }, new Competitor { Number = "9", Name = "Bob", Category = "Bracket", DialIn = 11 });
            Impulse(main, 1, "C0", 0);
            // The beam breaks 0.020 s before green, so lane 1 waits for lane 2 instead of being
            // judged at once.
            Impulse(main, 1, "C1", -0.020);
            Assert.Equal("TRUSTART WAIT", lane1.Status);
            Assert.Equal("WAIT RT", lane2.Status);

            // Once lane 2 reacts, lane 1 is declared a jump start, lane 2 wins and lane 1 shows
            // red.
            Impulse(main, 2, "C1", 0.030);
            Assert.Equal("JUMP START", lane1.Status);
            Assert.True(lane2.IsWinner);
            Assert.Equal("red", RaceControlTests.Light(main, 1));
        }
        finally
        {
            Ui.Close(main);
        }
    }

    private static void Map(MainForm main)
    {
        string[] points = ["reaction", "sixty", "threeThirty", "eighth", "thousand", "speed", "finish"];
        main.ChannelSelectors["green"].SelectedItem = "T1 C0";
        for (var i = 0; i < points.Length; i++)
        {
            // Point i goes to channel C(i+1), so reaction is C1, speed C6 and finish C7 on each
            // lane's timer.
            main.ChannelSelectors[points[i] + "1"].SelectedItem = $"T1 C{i + 1}";
            main.ChannelSelectors[points[i] + "2"].SelectedItem = $"T2 C{i + 1}";
        }
    }

    private static void Start(MainForm main, Competitor lane1, Competitor lane2)
    {
        main.Competitors.Add(lane1);
        main.Competitors.Add(lane2);
        main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = lane1, Lane2 = lane2 });
        Ui.Call(main, "CallCurrentRunToStart");
        Ui.Wait((Task)Ui.Call(main, "RunTreeSequenceAsync", false)!);
    }

    /// <summary>
    /// The offset is rounded to ticks and formatted to ten-thousandths: 1.010 becomes "C2
    /// 14:00:01.0100". The timer number is passed as the handler's third argument.
    /// </summary>
    private static void Impulse(MainForm main, int timer, string channel, double afterGreen) =>
        Ui.Call(main, "HandleRawLine", $"{channel} {Green.Add(TimeSpan.FromTicks((long)Math.Round(afterGreen * TimeSpan.TicksPerSecond))):hh\\:mm\\:ss\\.ffff}", "MT1", timer);
}
