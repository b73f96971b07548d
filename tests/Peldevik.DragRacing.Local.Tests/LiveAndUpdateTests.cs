/*
 * Tests the web side against the server created in each test: live publishing of a validated run
 * under the event slug, the update check at start-up, and the help address. Publishing and the
 * update check finish asynchronously, so the tests wait on a condition or a deadline instead of
 * asserting at once.
 */
using System.Net;
using System.Text.Json;

namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class LiveAndUpdateTests
{
    [Fact]
    public void RunValidPublishesBothLanesUnderTheSlugOnlyWithAToken()
    {
        Ui.NewDataFolder();
        using var server = new WebStandIn();
        var main = Ui.NewMainForm();
        try
        {
            main.LivePublishingEnabled.Checked = true;
            // With an empty token nothing is published, and the page for that slug reports that
            // there is no live data.
            Validate(main, "Sans token", "");
            Assert.Contains("Aucune donnee live", server.Get("secretariat/?slug=sans-token"));

            Validate(main, "Coupe Test", "secret");
            var page = "";
            // The publish completes after ValidateRun returns, so the page is fetched again until
            // it contains "results".
            Ui.Pump(() => (page = server.Get("secretariat/?slug=coupe-test")).Contains("results"));
            // The JSON sits HTML-encoded inside the page's pre element; it is cut out and decoded
            // before parsing.
            var json = WebUtility.HtmlDecode(page.Substring(page.IndexOf("<pre>") + 5).Split(["</pre>"], StringSplitOptions.None)[0]);
            var results = JsonDocument.Parse(json).RootElement.GetProperty("results");
            Assert.Equal(2, results.GetArrayLength());
            Assert.Contains(results.EnumerateArray(), r => r.GetProperty("lane1").GetProperty("number").GetString() == "7");
            Assert.Contains(results.EnumerateArray(), r => r.GetProperty("lane2").GetProperty("number").GetString() == "9");
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void StartUpCheckOffersOnlyANewerVersion()
    {
        Ui.NewDataFolder();
        using var server = new WebStandIn();
        var main = Ui.NewMainForm();
        try
        {
            // Reading Handle creates the native window, which Control.Invoke and BeginInvoke need
            // to marshal to the UI thread.
            _ = main.Handle;
            List<string> Check(string? manifest)
            {
                if (manifest is null) File.Delete(server.ManifestPath);
                else File.WriteAllText(server.ManifestPath, manifest);
                var captions = Ui.Answer("No");
                Ui.Wait((Task)Ui.Call(main, "CheckForUpdatesAsync")!);
                // Negative cases end on the 500 ms deadline, because no prompt is expected to
                // arrive.
                var end = DateTime.UtcNow.AddMilliseconds(500);
                Ui.Pump(() => captions.Count > 0 || DateTime.UtcNow > end);
                return captions;
            }

            // The same address with version 0.2.0 must prompt once, 0.1.100 must not, and a
            // missing manifest must not prompt at all.
            Assert.Equal(["Mise a jour disponible"], Check("{\"LatestVersion\":\"0.2.0\",\"MsiUrl\":\"http://127.0.0.1:18765/setup.msi\"}"));
            Assert.Empty(Check("{\"LatestVersion\":\"0.1.100\",\"MsiUrl\":\"http://127.0.0.1:18765/setup.msi\"}"));
            Assert.Empty(Check(null));
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void HelpAddressAnswersWithTheHelpPageShippedBesideTheProgram()
    {
        using var server = new WebStandIn();
        // OnlineHelpUrl is static and non-public, so reflection reads it.
        var address = (string)typeof(MainForm).GetProperty("OnlineHelpUrl", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
        using var http = new System.Net.Http.HttpClient();
        var page = http.GetStringAsync(address).GetAwaiter().GetResult();
        // The served page must equal Help.html from the output directory exactly.
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Help.html")), page);
        Assert.Contains("RUN VALID", page);
    }

    private static void Validate(MainForm main, string slug, string token)
    {
        main.LiveSlug.Text = slug;
        main.LiveToken.Text = token;
        main.Results.Clear();
        main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = new Competitor { Number = "7", Name = "Alice" }, Lane2 = new Competitor { Number = "9", Name = "Bob" } });
        // A publish that has just ended keeps RUN VALID's own unforced publishes in the one-second
        // throttle, so its forced publish is the one sent.
        Ui.Call(main, "UpdateAllResults");
        // The counter must return to zero before ValidateRun runs, so that the run's own publish
        // is not skipped as overlapping one still in flight.
        Ui.Pump(() => Ui.Get<int>(main, "_livePublishRunning") == 0);
        Ui.Answer("No");
        Ui.Call(main, "ValidateRun");
        Ui.Pump(() => Ui.Get<int>(main, "_livePublishRunning") == 0);
    }
}
