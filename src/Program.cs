namespace Peldevik.DragRacing.Local;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        UiText.ChooseLanguageIfNeeded();
        Application.Run(new MainForm());
    }
}
