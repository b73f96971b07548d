/*
 * Decides whether a winning lane's winner display is shown at a given moment, so that it blinks
 * each second after the finish arrived.
 */
namespace Peldevik.DragRacing.Local;

internal static class DisplayRotationRules
{
    public static bool ShowWinner(bool isWinner, DateTime? finishReceivedUtc, DateTime nowUtc)
    {
        if (!isWinner || finishReceivedUtc is null) return false;
        var elapsed = nowUtc - finishReceivedUtc.Value;
        if (elapsed < TimeSpan.Zero) return false;
        // The display shows on odd whole seconds: 1.7 s floors to 1 and is shown, while 2.2 s
        // floors to 2 and is hidden.
        return ((int)Math.Floor(elapsed.TotalSeconds) % 2) == 1;
    }
}
