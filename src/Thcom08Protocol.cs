namespace Peldevik.DragRacing.Local;

internal static class Thcom08Protocol
{
    public static string BuildFrame(int line, int brightness, string text)
    {
        // Lines 1–9 map to '1'–'9' and 10–35 to 'A'–'Z', which is why one character can encode the
        // whole line range.
        if (line is < 1 or > 35) throw new ArgumentOutOfRangeException(nameof(line));
        if (brightness is < 1 or > 3) throw new ArgumentOutOfRangeException(nameof(brightness));
        var lineChar = (char)(line <= 9 ? '0' + line : 'A' + line - 10);
        // Text is fixed at 8 characters, padded or truncated; null is sent as blanks.
        var value = (text ?? "").PadRight(8);
        if (value.Length > 8) value = value[..8];
        return $"\u0002{lineChar}{brightness}{value}\n";
    }
}
