/*
 * Keeps run results as an indented JSON array in results.json under the user's application data
 * folder. Load wraps the stored items in a BindingList for data binding, and Save writes the whole
 * collection back in one go.
 */
using System.ComponentModel;
using System.Text.Json;

namespace Peldevik.DragRacing.Local;

internal static class ResultsStore
{
    public static string DataPath
    {
        get
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldevik", "DragRacingLocal");
            // Creating the folder on each access means both Load and Save can assume the directory
            // exists.
            Directory.CreateDirectory(root);
            return Path.Combine(root, "results.json");
        }
    }

    public static BindingList<RunResult> Load()
    {
        if (!File.Exists(DataPath)) return new BindingList<RunResult>();

        try
        {
            var items = JsonSerializer.Deserialize<List<RunResult>>(File.ReadAllText(DataPath)) ?? new List<RunResult>();
            return new BindingList<RunResult>(items);
        }
        catch
        {
            return new BindingList<RunResult>();
        }
    }

    public static void Save(IEnumerable<RunResult> results)
    {
        File.WriteAllText(DataPath, JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
    }
}
