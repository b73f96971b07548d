/*
 * Tests the licence flow: a refusal from the server created in the first test, a missing key
 * caught in the dialog, and a heartbeat with no server listening. The refused case also checks
 * that the settings page and the timing connections stay locked.
 */
namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class LicenceTests
{
    [Fact]
    public void ActivationIsRefusedWithTheServersReasonAndSettingsAndConnectionsStayLocked()
    {
        Ui.NewDataFolder();
        using var server = new WebStandIn();
        var main = Ui.NewMainForm();
        try
        {
            var answer = "";
            Ui.Modal(
                form => form is LicenseForm && Fill(form) && Ui.Press(form, "Activer"),
                form => (answer = Ui.Get<Label>(form, "_answer").Text) != "" && Ui.Press(form, "Fermer"));
            Ui.Wait((Task)Ui.Call(main, "ShowLicenseFormAsync", false)!);

            Assert.Contains("aucune licence", answer);
            var license = Ui.Get<LicenseService>(main, "_license");
            Assert.False(license.IsUnlocked);
            // The refusal path in SendAsync rewrote State with the e-mail only, so the token is
            // empty.
            Assert.Equal("", license.State.SessionToken);

            // Opening the settings and connecting are each expected to be stopped by a "Licence
            // requise" prompt, and both prompts are answered No.
            var captions = Ui.Answer("No", "No");
            Ui.Call(main, "ShowSettings", SettingsPage.Chronometers);
            Assert.Null(Ui.Get<SettingsForm?>(main, "_settingsForm"));
            main.Mt1TcpEnabled.Checked = true;
            Ui.Wait(main.ConnectEnabledAsync());
            Assert.Null(Ui.Get<CancellationTokenSource?>(main, "_mt1TcpCts"));
            Assert.Equal(["Licence requise", "Licence requise"], captions);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void EmptyKeyIsNotSent()
    {
        Ui.NewDataFolder();
        using var form = new LicenseForm(new LicenseService());
        Ui.Set(form, "_email", "pilote@example.org");
        var captions = Ui.Answer("OK");
        // The key is empty, so ActivateAsync shows its warning captioned "Compte / licence" and
        // returns before any request, leaving _answer blank.
        Ui.Wait((Task)Ui.Call(form, "ActivateAsync")!);
        Assert.Equal(["Compte / licence"], captions);
        Assert.Equal("", Ui.Get<Label>(form, "_answer").Text);
    }

    [Fact]
    public void HeartbeatReportsAnUnreachableServer()
    {
        Ui.NewDataFolder();
        var license = new LicenseService();
        // No server is started here; with no saved session, HasUnexpiredSession is false, so the
        // failure leaves IsOfflineMode false as well.
        var result = Run(license.HeartbeatAsync());
        Assert.False(result.Ok);
        Assert.StartsWith("Serveur de licence injoignable", result.Error);
        Assert.False(license.IsUnlocked);
        Assert.False(license.IsOfflineMode);
    }

    private static bool Fill(Form form)
    {
        Ui.Set(form, "_email", "pilote@example.org");
        Ui.Set(form, "_key", "ABCD-1234-EFGH");
        return true;
    }

    private static T Run<T>(Task<T> task)
    {
        Ui.Wait(task);
        return task.Result;
    }
}
