/*
 * Reports whether a competitor number already has a result for the given run in the "Essais
 * libres" session mode, comparing mode and number case-insensitively.
 */
namespace Peldevik.DragRacing.Local;

internal static class PracticeRunRules
{
    public static bool HasPassed(IEnumerable<RunResult> results, string number, int runNo)
    {
        return results.Any(result => result.RunNo == runNo
            && result.SessionMode.Equals("Essais libres", StringComparison.OrdinalIgnoreCase)
            && result.Number.Equals(number, StringComparison.OrdinalIgnoreCase));
    }
}
