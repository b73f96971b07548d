/*
 * A timing value is accepted only while none is stored and the displayed text is blank.
 */
namespace Peldevik.DragRacing.Local;

internal static class TimingCaptureRules
{
    public static bool CanAccept(string displayedValue, TimeSpan? capturedTime) => capturedTime is null && string.IsNullOrWhiteSpace(displayedValue);
}
