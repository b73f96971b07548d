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

/// <summary>
/// What the .NET 6 SDK generates for Windows Forms projects, written out for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
