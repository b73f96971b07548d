/*
 * Tests the main window end to end: switching the menu language, creating an event that comes back
 * after a restart and survives export and load, and the secretariat access dialog. Each test calls
 * Ui.NewDataFolder before building a MainForm and closes the form in finally, so a failing
 * assertion does not leave a window behind. xUnit does not run tests of the shared "UI" collection
 * in parallel.
 */
namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class EventTests
{
    [Fact]
    public void MenusAndControlsSwitchToEnglishAndBackToFrench()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            var menu = main.MainMenuStrip!;
            // The language menu is taken as the last top-level item; the cast throws if any
            // top-level item is not a ToolStripMenuItem.
            var language = menu.Items.Cast<ToolStripMenuItem>().Last();
            language.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "English").PerformClick();
            Assert.Equal("File", menu.Items[0].Text);
            Assert.Equal("Create event", ((ToolStripMenuItem)menu.Items[0]).DropDownItems[0].Text);
            Assert.Contains(main.Controls.Cast<Control>(), c => c.Text == "Tree mode");
            // Single fails unless exactly one button text starts with "Swap", so the translated
            // lane-swap caption must be unique.
            Assert.Equal("Swap lanes", main.Controls.OfType<Button>().Single(b => b.Text.StartsWith("Swap")).Text);

            language.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Français").PerformClick();
            Assert.Equal("Fichier", menu.Items[0].Text);
            Assert.Contains(main.Controls.Cast<Control>(), c => c.Text == "Mode feux");
            Assert.Equal("fr", UiText.Current.Code);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void CreatedEventIsAutosavedRestoredExportedAndLoaded()
    {
        var folder = Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            // The expected captions show that the first Creer, pressed before a name is set,
            // brings up a dialog captioned "Evenement" between two event-form captions; only the
            // second event form is named and created.
            var captions = Ui.Modal(
                form => form is EventForm && Ui.Press(form, "Creer"),
                form => Ui.Press(form, "OK"),
                form => form is EventForm && Name(form) && Ui.Press(form, "Creer"));
            Ui.Call(main, "CreateEvent");
            Assert.Equal(["Creer un nouvel evenement", "Evenement", "Creer un nouvel evenement"], captions);
            Assert.Equal("Coupe d'automne", main.CurrentEvent.Name);
        }
        finally
        {
            Ui.Close(main);
        }

        // A second MainForm is built with no new data folder, so the event name can only come from
        // what the first form saved.
        main = Ui.NewMainForm();
        try
        {
            Assert.Equal("Coupe d'automne", main.CurrentEvent.Name);
            var alice = new Competitor { Number = "7", Name = "Alice", Category = "Pro" };
            main.Competitors.Add(alice);
            main.Runs.Add(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = alice });
            main.Results.Add(new RunResult { RunNo = 1, Number = "7", Finish = 9.5 });
            main.ChannelSelectors["sixty1"].SelectedItem = "T1 C2";
            main.TrackMode.SelectedItem = "1000 ft";
            var path = Path.Combine(folder, "automne.evt");
            Ui.Modal(form => Ui.ChooseFile(form, path));
            Ui.Call(main, "ExportEvent");

            // Every exported value is set to something different before loading, so each assertion
            // below can pass only if LoadEvent restored it.
            main.Competitors.Clear();
            main.Runs.Clear();
            main.Results.Clear();
            main.ChannelSelectors["sixty1"].SelectedItem = "OFF";
            main.TrackMode.SelectedItem = "100 m";
            Ui.Modal(form => Ui.ChooseFile(form, path));
            Ui.Call(main, "LoadEvent");

            Assert.Equal("Alice", main.Competitors.Single().Name);
            Assert.Equal("7", main.Runs.Single().Lane1!.Number);
            Assert.Equal(9.5, main.Results.Single().Finish);
            Assert.Equal("T1 C2", main.ChannelSelectors["sixty1"].SelectedItem);
            Assert.Equal("1000 ft", main.TrackMode.SelectedItem);
            // The file holds one run, numbered 1, and the Nr box is expected to continue at 2.
            Assert.Equal(2m, Ui.Get<NumericUpDown>(main, "_runNumber").Value);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void SecretariatAccessShowsTheSlugAddressAndTheToken()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            // shown is assigned inside the handler, so it only holds values once
            // ShowSecretariatAccess has returned.
            string[] Show()
            {
                var shown = Array.Empty<string>();
                Ui.Modal(form =>
                {
                    shown = Ui.Controls(form).Where(c => c is TextBox || c.Text.StartsWith("Token")).Select(c => c.Text).ToArray();
                    return Ui.Press(form, "Fermer");
                });
                main.ShowSecretariatAccess();
                return shown;
            }

            // The expected slug shows the rules applied: surrounding spaces trimmed, letters
            // lower-cased, the inner space turned into a hyphen and the "!" dropped; the cleaned
            // slug is also written back to CurrentEvent.LiveSlug.
            main.LiveSlug.Text = " Spring Cup! ";
            main.LiveToken.Text = "jeton-42";
            // The filter keeps text boxes and controls whose text starts with "Token", in control
            // order: the address box, the "Token" label and the token box.
            Assert.Equal(["http://127.0.0.1:18765/secretariat/?slug=spring-cup", "Token", "jeton-42"], Show());
            Assert.Equal("spring-cup", main.CurrentEvent.LiveSlug);

            main.LiveToken.Text = "";
            // With an empty token the second collected text becomes the not-configured notice
            // instead of "Token".
            Assert.Equal("Token non configure dans Parametres", Show()[1]);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    /// <summary>
    /// Returns true so it can sit inside the &amp;&amp; chain of a dialog handler.
    /// </summary>
    private static bool Name(Form form)
    {
        Ui.Set(form, "_name", "Coupe d'automne");
        return true;
    }
}
