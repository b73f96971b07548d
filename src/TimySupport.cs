/*
 * Finds timing hardware and serial ports, and parses text frames from the timer into a channel and
 * time of day. Detection walks three registry Enum trees depth-first, adds devices reported by the
 * native USB bridge, then adds any remaining COM ports. Two shared sets carry state through the
 * whole call: seenDevices rejects duplicate device entries, and seenPorts stops a COM port already
 * tied to a registry device from reappearing as a generic port. The result is sorted with vendor
 * matches and assignable entries first. Parsing tries a channel-then-time pattern, then a
 * time-then-channel pattern.
 */
using System.IO.Ports;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace Peldevik.DragRacing.Local;

/// <summary>
/// NativeUsbId is set only for entries that come from the native USB bridge; registry and COM
/// entries leave it null.
/// </summary>
internal sealed record TimyDeviceCandidate(
    string Device,
    string Port,
    string Source,
    string Status,
    string InstanceId,
    bool CanAssign,
    bool IsTimy,
    int? NativeUsbId = null);

internal static class TimyDeviceDetector
{
    /// <summary>
    /// Registry roots under HKLM\SYSTEM\CurrentControlSet\Enum; a root that is absent or unreadable
    /// is skipped.
    /// </summary>
    private static readonly string[] EnumRoots = ["USB", "FTDIBUS", "SERENUM"];

    /// <summary>
    /// Order matters. Registry scanning runs first and fills seenPorts, so the later COM port pass
    /// only adds ports no detected device already claims.
    /// </summary>
    public static List<TimyDeviceCandidate> Find()
    {
        var candidates = new List<TimyDeviceCandidate>();
        var seenPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in EnumRoots)
        {
            try
            {
                using var rootKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + root);
                if (rootKey is null) continue;
                ScanEnumKey(rootKey, root, candidates, seenPorts, seenDevices);
            }
            catch { }
        }

        // Bridge entries get the instance id prefix plus the device id, so a second report of the
        // same id is dropped by seenDevices.
        var native = AlgeTimyUsbBridge.FindConnectedDevices(out var nativeError);
        foreach (var device in native)
        {
            var instanceId = $"ALGE_NATIVE_USB|{device.Id}";
            if (!seenDevices.Add(instanceId)) continue;
            candidates.Add(new TimyDeviceCandidate(
                device.Name,
                $"USB #{device.Id}",
                "USB natif",
                "Pret pour attribution",
                instanceId,
                CanAssign: true,
                IsTimy: true,
                NativeUsbId: device.Id));
        }
        // With no native devices but an error message, a single non-assignable placeholder is
        // added whose status carries that error, making the failure visible in the list.
        if (native.Count == 0 && !string.IsNullOrWhiteSpace(nativeError))
            candidates.Add(new TimyDeviceCandidate("ALGE Timy USB natif", "-", "USB natif", nativeError, "ALGE_NATIVE_USB", false, true));

        // Ports from the system list that no registry device claimed become assignable generic
        // entries, not flagged as vendor devices.
        foreach (var port in SerialPort.GetPortNames().OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            if (!seenPorts.Add(port)) continue;
            candidates.Add(new TimyDeviceCandidate("Port serie disponible", port, "COM", "Pret pour attribution", port, true, false));
        }

        // Sorts vendor matches first, then assignable entries, then by port, with "-" mapped to
        // "ZZZ" so portless entries sort after COM names, and finally by device label.
        return candidates
            .OrderByDescending(c => c.IsTimy)
            .ThenByDescending(c => c.CanAssign)
            .ThenBy(c => c.Port == "-" ? "ZZZ" : c.Port, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Device, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Depth-first walk: each subkey is checked as a device, then its own subkeys are scanned. A
    /// subkey that throws is skipped, and each opened child is disposed in finally.
    /// </summary>
    private static void ScanEnumKey(RegistryKey key, string path, List<TimyDeviceCandidate> candidates, HashSet<string> seenPorts, HashSet<string> seenDevices)
    {
        string[] names;
        try { names = key.GetSubKeyNames(); }
        catch { return; }

        foreach (var name in names)
        {
            RegistryKey? child = null;
            try
            {
                child = key.OpenSubKey(name);
                if (child is null) continue;
                var childPath = path + "\\" + name;
                AddCandidateIfDevice(child, childPath, candidates, seenPorts, seenDevices);
                ScanEnumKey(child, childPath, candidates, seenPorts, seenDevices);
            }
            catch { }
            finally { child?.Dispose(); }
        }
    }

    /// <summary>
    /// Builds the searchable text from the friendly name, description, manufacturer, hardware IDs
    /// and the key path. The entry is kept if that text matches a vendor term, or if it has a COM
    /// port and a serial-like term.
    /// </summary>
    private static void AddCandidateIfDevice(RegistryKey key, string instanceId, List<TimyDeviceCandidate> candidates, HashSet<string> seenPorts, HashSet<string> seenDevices)
    {
        var friendly = Clean(ValueAsString(key, "FriendlyName"));
        var desc = Clean(ValueAsString(key, "DeviceDesc"));
        var manufacturer = Clean(ValueAsString(key, "Mfg"));
        var hardware = ValueAsString(key, "HardwareID");
        var all = string.Join(" ", friendly, desc, manufacturer, hardware, instanceId);
        var isTimy = ContainsAny(all, "timy", "alge");
        var isSerial = ContainsAny(all, "serial", "com", "usb");

        using var parameters = key.OpenSubKey("Device Parameters");
        var port = Clean(parameters?.GetValue("PortName")?.ToString());
        // The port counts only when the PortName value under Device Parameters starts with "COM";
        // otherwise the entry shows "-" and cannot be assigned.
        var hasPort = !string.IsNullOrWhiteSpace(port) && port.StartsWith("COM", StringComparison.OrdinalIgnoreCase);
        if (!isTimy && !(hasPort && isSerial)) return;

        var label = FirstNonEmpty(friendly, desc, manufacturer, instanceId);
        var actualPort = hasPort ? port : "-";
        // The dedupe key combines the key path and port, so one instance id seen with two
        // different port values yields two entries.
        var deviceKey = instanceId + "|" + actualPort;
        if (!seenDevices.Add(deviceKey)) return;
        if (hasPort) seenPorts.Add(port);
        candidates.Add(new TimyDeviceCandidate(label, actualPort, hasPort ? "USB/COM" : "USB", hasPort ? "Pret pour attribution" : "Detecte USB, aucun port COM", instanceId, hasPort, isTimy));
    }

    private static bool ContainsAny(string value, params string[] terms) => terms.Any(t => value.Contains(t, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// REG_SZ values are returned as they are, and REG_MULTI_SZ values are joined with spaces; a
    /// missing value or any other type gives an empty string.
    /// </summary>
    private static string ValueAsString(RegistryKey key, string name)
    {
        var value = key.GetValue(name);
        return value switch
        {
            string s => s,
            string[] strings => string.Join(" ", strings),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Keeps only the text after the last semicolon: "a;b" gives "b". When the semicolon is the
    /// last character, the whole trimmed text is kept.
    /// </summary>
    private static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var text = value.Trim();
        var marker = text.LastIndexOf(';');
        if (marker >= 0 && marker < text.Length - 1) text = text[(marker + 1)..];
        return text.Trim();
    }

    /// <summary>
    /// Falls back to a fixed label when every candidate is blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "Peripherique USB";
}

internal static class TimyParser
{
    /// <summary>
    /// Returns false on any failed match or number parse. Even then, impulse holds an empty
    /// channel, zero time and the raw line. Example: "C1 12:34:56,7891" gives channel C1 and
    /// 12:34:56 plus 7,891,000 ticks (0.7891 s).
    /// </summary>
    public static bool TryParse(string line, out TimingImpulse impulse)
    {
        impulse = new TimingImpulse("", TimeSpan.Zero, line);
        var text = line.Trim();
        var match = ChannelBeforeTime.Match(text);
        if (!match.Success)
        {
            match = TimeBeforeChannel.Match(text);
            if (!match.Success) return false;
        }

        var channel = NormalizeChannel(match.Groups["channel"].Value);
        // A comma decimal separator is turned into a point, so the invariant-culture decimal parse
        // accepts both forms.
        var time = match.Groups["time"].Value.Replace(',', '.');
        var parts = time.Split(':');
        if (parts.Length != 3) return false;
        if (!int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var hour)) return false;
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var minute)) return false;
        if (!decimal.TryParse(parts[2], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var seconds)) return false;

        // Whole seconds and the fraction are split so the fraction becomes exact ticks; a value
        // past 59 seconds still adds through the TimeSpan constructor.
        var wholeSeconds = (int)Math.Truncate(seconds);
        var fractionTicks = (long)((seconds - wholeSeconds) * TimeSpan.TicksPerSecond);
        impulse = new TimingImpulse(channel, new TimeSpan(0, hour, minute, wholeSeconds).Add(TimeSpan.FromTicks(fractionTicks)), line);
        return true;
    }

    /// <summary>
    /// Upper-cases the channel and strips the trailing M from labels such as
    /// C0M or C4M, so they match the plain channel (C0, C4).
    /// </summary>
    private static string NormalizeChannel(string channel)
    {
        var value = channel.Trim().ToUpperInvariant();
        return value.Length == 3 && value[0] == 'C' && char.IsDigit(value[1]) && value[2] == 'M'
            ? value[..2]
            : value;
    }

    /// <summary>
    /// The lookbehind stops a match on a "c" inside a word or number, since IgnoreCase makes [A-Z]
    /// cover lowercase too. The lookahead requires whitespace, ';', ',' or end of text after the
    /// channel. Up to four fraction digits are accepted.
    /// </summary>
    private static readonly Regex ChannelBeforeTime = new(@"(?<![A-Z0-9])(?<channel>c[0-8]M?)(?=\s|;|,|$).*?(?<time>\d{1,2}:\d{2}:\d{2}(?:[\.,]\d{1,4})?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Fallback for frames where the time precedes the channel; "12:00:01.5 C0M" matches only here
    /// and normalizes to C0.
    /// </summary>
    private static readonly Regex TimeBeforeChannel = new(@"(?<time>\d{1,2}:\d{2}:\d{2}(?:[\.,]\d{1,4})?).*?(?<![A-Z0-9])(?<channel>c[0-8]M?)(?=\s|;|,|$)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
