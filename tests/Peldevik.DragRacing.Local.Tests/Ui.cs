using System.Reflection;
using Peldevik.DragRacing.Local;

namespace Peldevik.DragRacing.Local.Tests;

[CollectionDefinition("UI", DisableParallelization = true)]
public sealed class UiCollection
{
}

/// <summary>
/// Drives the program's windows from a test: a fresh per-user folder, the message pump, answers
/// to the modal windows the program opens, and its private members.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Points the per-user data folder (Mono reads XDG_CONFIG_HOME) at a new empty folder.
    /// </summary>
    public static string NewDataFolder()
    {
        // Under Mono, GDI+ can abort the process when the finalizer thread frees a font while this
        // thread draws: what the last test left behind is finalized here, before this one draws.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        var folder = Path.Combine(Path.GetTempPath(), "drag-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        return Directory.CreateDirectory(Path.Combine(folder, "Peldevik", "DragRacingLocal")).FullName;
    }

    /// <summary>
    /// Answers the next modal windows in order, each by the text of the button to press; the
    /// captions of the windows answered are added to the list returned.
    /// </summary>
    public static List<string> Answer(params string[] buttons) =>
        Modal(buttons.Select<string, Func<Form, bool>>(text => form => Press(form, text)).ToArray());

    /// <summary>
    /// Hands the topmost modal window to each step in turn, until the step returns true; the
    /// captions of the windows done are added to the list returned.
    /// </summary>
    public static List<string> Modal(params Func<Form, bool>[] steps)
    {
        var captions = new List<string>();
        var next = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 60 };
        Pending.Add(timer);
        timer.Tick += (_, _) =>
        {
            if (next >= steps.Length) { timer.Dispose(); return; }
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (form is null) return;
            var caption = form.Text;
            if (!steps[next](form)) return;
            captions.Add(caption);
            next++;
        };
        timer.Start();
        return captions;
    }

    private static readonly List<System.Windows.Forms.Timer> Pending = [];

    /// <summary>
    /// The text of a message box (Mono draws it from this field).
    /// </summary>
    public static string MessageText(Form form) => Get<string>(form, "msgbox_text");

    /// <summary>
    /// Presses the button of that text (ignoring the access-key marker) on the form.
    /// </summary>
    public static bool Press(Form form, string text)
    {
        var button = Buttons(form).FirstOrDefault(b => b.Text.Replace("&", "") == text && b.Visible && b.Enabled);
        if (button is null) return false;
        // Clicked after the timer's tick returns, so a window that the click opens gets its own turn.
        form.BeginInvoke(new Action(button.PerformClick));
        return true;
    }

    /// <summary>
    /// Answers a file dialog (Save or Open) with that path.
    /// </summary>
    public static bool ChooseFile(Form form, string path)
    {
        var name = Controls(form).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
        if (name is null) return false;
        name.Text = path;
        return Press(form, "Save") || Press(form, "Open");
    }

    public static IEnumerable<Control> Controls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

    /// <summary>
    /// A step that gives the audit dialog its reason and records it.
    /// </summary>
    public static Func<Form, bool> AuditReason(string reason) => form =>
    {
        if (form is not AuditReasonForm) return false;
        Set(form, "_reason", reason);
        return Press(form, "Enregistrer");
    };

    public static void Set(object target, string field, string text) => Get<Control>(target, field).Text = text;

    public static IEnumerable<Button> Buttons(Control root) => Controls(root).OfType<Button>();

    /// <summary>
    /// Lets the program's events run until the condition holds.
    /// </summary>
    public static void Pump(Func<bool> until, int timeoutMs = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!until())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Wait(Task task, int timeoutMs = 15000)
    {
        Pump(() => task.IsCompleted, timeoutMs);
        task.GetAwaiter().GetResult();
    }

    public static object? Call(object target, string method, params object?[] args) =>
        Method(target.GetType(), method, args.Length).Invoke(target, args);

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static void Put(object target, string field, object? value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    private static MethodInfo Method(Type type, string name, int count) =>
        type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .First(m => m.Name == name && m.GetParameters().Length == count);

    /// <summary>
    /// A main window built as Program builds it, in a fresh data folder unless one is set up.
    /// </summary>
    public static MainForm NewMainForm()
    {
        UiText.Save("fr");
        return new MainForm();
    }

    /// <summary>
    /// Disposes the main window with the windows and timers it keeps outside its controls.
    /// </summary>
    public static void Close(MainForm form)
    {
        foreach (var field in typeof(MainForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            if (field.GetValue(form) is System.Windows.Forms.Timer timer) timer.Dispose();
        }
        form.DisconnectAll();
        Get<SettingsForm?>(form, "_settingsForm")?.Dispose();
        Get<Form>(form, "_ledForm").Dispose();
        form.Dispose();
        foreach (var open in Application.OpenForms.Cast<Form>().ToList()) open.Dispose();
        foreach (var timer in Pending) timer.Dispose();
        Pending.Clear();
    }
}
