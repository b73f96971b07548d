/*
 * Covers a first start with an event already auto-saved in a fresh data folder. The language
 * prompt is answered once and writes fr to language.txt. Showing a new main window then restores
 * the event name and both competitors into the participant grid, opens the LED window, and puts
 * the lane and run-queue boxes directly on the main window.
 */
using Peldevik.DragRacing.Local;

namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class StartTests
{
    [Fact]
    public void StartAsksTheLanguageOnceThenRestoresTheLastEventInTheMainAndLedWindows()
    {
        var folder = Ui.NewDataFolder();
        EventStore.Save(EventStore.AutoSavePath, new EventDocument
        {
            Name = "Coupe de printemps",
            Competitors = [new Competitor { Number = "7", Name = "Alice", Category = "Pro" }, new Competitor { Number = "9", Name = "Bob", Category = "Pro" }]
        });

        ApplicationConfiguration.Initialize();
        var captions = Ui.Answer("OK");
        UiText.ChooseLanguageIfNeeded();
        Assert.Equal(["Language / Langue"], captions);
        Assert.Equal("fr", File.ReadAllText(Path.Combine(folder, "language.txt")));

        var main = new MainForm();
        try
        {
            // Answers the modal window that appears while the main window first shows, so that the
            // test is not held by it.
            Ui.Answer("Fermer");
            main.Show();
            var led = Ui.Get<Form>(main, "_ledForm");
            Ui.Pump(() => led.Visible && main.Visible);

            Assert.Equal("Coupe de printemps", main.CurrentEvent.Name);
            Assert.Equal(2, main.Competitors.Count);
            Assert.Equal(2, Ui.Get<DataGridView>(main, "_participantGrid").Rows.Count);
            Assert.Contains(Ui.Get<GroupBox>(main, "_lane1Box"), main.Controls.Cast<Control>());
            Assert.Contains(Ui.Get<GroupBox>(main, "_lane2Box"), main.Controls.Cast<Control>());
            Assert.Contains(Ui.Get<GroupBox>(main, "_runQueueBox"), main.Controls.Cast<Control>());
        }
        finally
        {
            Ui.Close(main);
        }
    }
}
