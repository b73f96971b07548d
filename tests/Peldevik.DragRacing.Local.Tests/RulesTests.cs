/*
 * Pure rule checks, plus a few that touch the data folder. The rules cover parsing timer lines,
 * clock arithmetic across midnight, race decisions, scratch classification, winner display timing,
 * delimited import, storage that survives missing or broken files, and UI language fallback.
 * Decision cases are built from tuples through the Lane helper, which places every lane's green at
 * 15:00. Reaction and ET are offsets from green and from the reaction beam.
 */
namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class RulesTests
{
    [Theory]
    [InlineData("0012 C1M 12:34:56.7891 00", "C1", "12:34:56.7891")]
    [InlineData("12:34:56,5 c4", "C4", "12:34:56.5")]
    [InlineData("C0 ; 9:05:07", "C0", "09:05:07")]
    public void TimyParserReadsBothOrdersCommaDecimalsAndMChannels(string line, string channel, string time)
    {
        Assert.True(TimyParser.TryParse(line, out var impulse));
        Assert.Equal(channel, impulse.Channel);
        Assert.Equal(TimeSpan.Parse(time, System.Globalization.CultureInfo.InvariantCulture), impulse.TimeOfDay);
    }

    [Theory]
    [InlineData("TIMY: 123456")]
    [InlineData("C9 12:00:00.0000")]
    [InlineData("XC1 12:00:00")]
    [InlineData("C1 no time")]
    public void TimyParserRejectsWhatIsNotAnImpulse(string line) => Assert.False(TimyParser.TryParse(line, out _));

    [Fact]
    public void TimesAcrossMidnightStayPositiveAndRedLightsNegative()
    {
        // Shifting 00:00:05 back 10 seconds wraps to 23:59:55 and does not go negative.
        Assert.Equal(new TimeSpan(23, 59, 55), TimingMath.ApplyClockOffset(new TimeSpan(0, 0, 5), TimeSpan.FromSeconds(-10)));
        // From 23:59:59.8 to 00:00:00.3 is 0.5 s across midnight; 20 m in 0.5 s is 40 m/s, which
        // is 144 km/h.
        Assert.Equal(144, TimingMath.CalculateTrapSpeed(20, new TimeSpan(0, 23, 59, 59, 800), new TimeSpan(0, 0, 0, 0, 300), false)!.Value, 6);
        // Equal trap times with the last flag set give no speed.
        Assert.Null(TimingMath.CalculateTrapSpeed(20, TimeSpan.FromHours(1), TimeSpan.FromHours(1), true));
        var lane = new LaneState
        {
            GreenTime = new TimeSpan(0, 0, 0, 0, 20),
            ReactionBeamTime = new TimeSpan(0, 23, 59, 59, 990),
            FinishTime = new TimeSpan(0, 0, 0, 9, 990)
        };
        // The beam at 23:59:59.990 comes 0.03 s before a green at 00:00:00.020, giving a reaction
        // of -0.03. From the same beam to a finish at 00:00:09.990 is 10.0. Green to finish is
        // 9.97.
        Assert.Equal(-0.03, lane.Reaction!.Value, 6);
        Assert.Equal(10.0, lane.Finish!.Value, 6);
        Assert.Equal(9.97, lane.Total!.Value, 6);
    }

    [Fact]
    public void DecisionFaultsGoByTheirOrder()
    {
        // Lane 1 did not finish, so lane 2 wins despite its -0.01 jump start, and its status
        // records both facts.
        var decision = Decide(("DNF", 0.05, 10.0, 0), ("OK", -0.01, 10.0, 0), bracket: false);
        Assert.True(decision.Lane2Winner);
        Assert.Equal("WIN - JUMP START", decision.Lane2Status);

        // Against a 10.0 dial-in, lane 2 at 9.8 breaks out further than lane 1 at 9.9, so lane 1
        // wins; the asserted margin is 0.1.
        decision = Decide(("OK", 0.05, 9.9, 10.0), ("OK", 0.05, 9.8, 10.0), bracket: true);
        Assert.True(decision.Lane1Winner);
        Assert.Equal("BREAKOUT", decision.Lane2Status);
        Assert.Equal(0.1, decision.Margin!.Value, 6);

        // Identical breakouts leave no winner and a note asking for a manual decision.
        decision = Decide(("OK", 0.05, 9.9, 10.0), ("OK", 0.05, 9.9, 10.0), bracket: true);
        Assert.False(decision.Lane1Winner || decision.Lane2Winner);
        Assert.StartsWith("DOUBLE BREAKOUT A EGALITE - DECISION MANUELLE", decision.Lane1Note);

        // Both lanes have the same fault; lane 2 has fault order 1 and so faulted first, and lane
        // 1 wins.
        decision = Decide(("BOUNDARY", 0.05, 9.9, 0, 2), ("BOUNDARY", 0.05, 9.9, 0, 1), bracket: false);
        Assert.True(decision.Lane1Winner);

        // Both left before green; lane 2's -0.05 is the larger jump, so lane 1 wins.
        decision = Decide(("OK", -0.02, null, 0), ("OK", -0.05, null, 0), bracket: true);
        Assert.True(decision.Lane1Winner);
        Assert.Equal("JUMP START", decision.Lane2Status);

        // A dead heat outside bracket racing goes to lane 1 with plain "WIN".
        decision = Decide(("OK", 0.05, 10.0, 0), ("OK", 0.05, 10.0, 0), bracket: false);
        Assert.True(decision.Lane1Winner);
        Assert.Equal("WIN", decision.Lane1Status);
    }

    [Theory]
    [InlineData(8.9, "ICCDR", false, "ET PRO A", 9.0, true)]
    [InlineData(10.0, "iccdr", false, "ET PRO B", 10.0, false)]
    [InlineData(11.499, "ICCDR", false, "ET PRO C", 11.0, false)]
    [InlineData(11.0, "RCCR", false, "ET SPORTSMAN A", 11.5, true)]
    [InlineData(13.8, "Licence jour", false, "ET SPORTSMAN D", 13.8, false)]
    [InlineData(15.0, "", false, "ET SPORTSMAN E", 14.6, true)]
    [InlineData(8.5, "ICCDR", true, "ET SPORTSMAN ELECTRIQUE", 9.0, true)]
    public void ScratchClassesFollowTheirBoundsAndLicences(double et, string licence, bool electric, string category, double index, bool warned)
    {
        var result = ScratchClassificationRules.Classify(et, licence, electric);
        Assert.Equal(category, result.Category);
        Assert.Equal(index, result.Index);
        Assert.Equal(warned, result.Warning != "");
        Assert.True(result.Eligible);
        // Each case is also run with no ET, which must always be ineligible.
        Assert.False(ScratchClassificationRules.Classify(null, licence, electric).Eligible);
    }

    [Fact]
    public void WinnerShowsOnOddSecondsAfterTheFinishOnly()
    {
        var finish = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // Half a second after the finish the winner is not shown yet, at 1.5 s it is, and before
        // the finish or with the flag off it never is.
        Assert.False(DisplayRotationRules.ShowWinner(true, finish, finish.AddSeconds(0.5)));
        Assert.True(DisplayRotationRules.ShowWinner(true, finish, finish.AddSeconds(1.5)));
        Assert.False(DisplayRotationRules.ShowWinner(true, finish, finish.AddSeconds(-1)));
        Assert.False(DisplayRotationRules.ShowWinner(false, finish, finish.AddSeconds(1.5)));
    }

    [Fact]
    public void DelimitedImportKeepsQuotedFieldsAndNamesBlankHeaders()
    {
        var path = Path.Combine(Ui.NewDataFolder(), "liste.tsv");
        // The second header is blank, "Nom" appears twice, and the data row has a fifth field with
        // no header.
        File.WriteAllText(path, "No\t\tNom\tNom\n1\t\"a\"\"b\"\tPremier\tSecond\textra\n");
        var table = TabularImport.Load(path);
        Assert.Equal(["No", "Colonne 2", "Nom", "Nom", "Colonne 5"], table.Headers);
        var row = table.Rows.Single();
        Assert.Equal("a\"b", row["Colonne 2"]);
        // With two "Nom" columns, the row keeps the later value, "Second".
        Assert.Equal("Second", row["Nom"]);
        Assert.Equal("extra", row["Colonne 5"]);
        // Loading the same path with a .txt extension throws.
        Assert.Throws<InvalidOperationException>(() => TabularImport.Load(Path.ChangeExtension(path, ".txt")));
    }

    [Fact]
    public void StoresSurviveAMissingOrBrokenFile()
    {
        Ui.NewDataFolder();
        Assert.Empty(ResultsStore.Load());
        File.WriteAllText(ResultsStore.DataPath, "{ broken");
        Assert.Empty(ResultsStore.Load());
        File.WriteAllText(EventStore.AutoSavePath, "null");
        // A file holding JSON null loads as an event with an empty name and not as null.
        Assert.Equal("", EventStore.Load(EventStore.AutoSavePath).Name);
        File.WriteAllText(EventStore.AutoSavePath, "{ broken");
        // A broken autosave makes EventStore.Load throw, but the main form still starts on an
        // empty event.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => EventStore.Load(EventStore.AutoSavePath));

        // A broken autosave leaves the start on an empty event.
        var main = Ui.NewMainForm();
        try { Assert.Equal("", main.CurrentEvent.Name); }
        finally { Ui.Close(main); }
    }

    [Fact]
    public void UiTextFallsBackToTheSourceAndToFrench()
    {
        var folder = Ui.NewDataFolder();
        // An unknown code "xx" is saved as "fr". French returns the source text, which is the key.
        UiText.Save("xx");
        Assert.Equal("fr", File.ReadAllText(Path.Combine(folder, "language.txt")));
        Assert.Equal("Fichier", UiText.T("Fichier"));
        UiText.Save("de");
        Assert.Equal("Datei", UiText.T("Fichier"));
        // A text with no German entry comes back unchanged.
        Assert.Equal("Texte libre", UiText.T("Texte libre"));
        File.WriteAllText(Path.Combine(folder, "language.txt"), "klingon");
        UiText.Save("fr");
        UiText.Load();
        Assert.Equal("fr", UiText.Current.Code);
    }

    /// <summary>
    /// Passes the bracket flag as both of the last two arguments to Evaluate.
    /// </summary>
    private static RaceDecision Decide((string Status, double? Rt, double? Et, double DialIn, int FaultOrder) lane1, (string Status, double? Rt, double? Et, double DialIn, int FaultOrder) lane2, bool bracket) =>
        RaceDecisionEngine.Evaluate(Lane(lane1), Lane(lane2), bracket, bracket);

    private static RaceDecision Decide((string Status, double? Rt, double? Et, double DialIn) lane1, (string Status, double? Rt, double? Et, double DialIn) lane2, bool bracket) =>
        Decide((lane1.Status, lane1.Rt, lane1.Et, lane1.DialIn, 0), (lane2.Status, lane2.Rt, lane2.Et, lane2.DialIn, 0), bracket);

    private static LaneState Lane((string Status, double? Rt, double? Et, double DialIn, int FaultOrder) lane)
    {
        var green = TimeSpan.FromHours(15);
        // The reaction beam is green plus RT, rounded to whole ticks; a null RT means no beam and
        // so no finish.
        var beam = lane.Rt is null ? (TimeSpan?)null : green + TimeSpan.FromTicks((long)Math.Round(lane.Rt.Value * TimeSpan.TicksPerSecond));
        return new LaneState
        {
            Competitor = new Competitor { Number = "1", DialIn = lane.DialIn },
            Status = lane.Status,
            FaultOrder = lane.FaultOrder,
            GreenTime = green,
            ReactionBeamTime = beam,
            FinishTime = beam is null || lane.Et is null ? null : beam + TimeSpan.FromTicks((long)Math.Round(lane.Et.Value * TimeSpan.TicksPerSecond))
        };
    }
}
