/*
 * Encodes host G-code lines and classifies printer replies for a RepRap-style ASCII serial link,
 * and keeps a bounded history of sent lines for resend requests. Each command first passes through
 * NormalizeCommand. It is then sent plain, or prefixed with an N line number and followed by an
 * XOR checksum. ParseResponse sorts each reply line into one response kind and extracts any
 * temperatures in it. BelrarenRepRapResendWindow stores encoded numbered lines in send order, so a
 * Resend reply can be answered with the requested line and every line sent after it.
 */
using System.Globalization;
using System.Text;

namespace PriraFen.Core.Printers.Legacy.Belraren;

public static class BelrarenRepRapSerialProtocol
{
    public const int LegacyDefaultBaudRate = 250_000;
    /// <summary>
    /// Default resend window size. Once more lines than this have been sent, the oldest ones are
    /// evicted and resend requests for them fail.
    /// </summary>
    public const int ResendHistoryCapacity = 40;
    /// <summary>
    /// Serves both to detect a firmware-info reply and as the field boundaries in
    /// ExtractFirmwareField. The UUID value itself is never extracted; its marker only ends the
    /// preceding field.
    /// </summary>
    private static readonly string[] FirmwareMarkers =
    [
        "FIRMWARE_NAME:",
        "FIRMWARE_URL:",
        "SOURCE_CODE_URL:",
        "PROTOCOL_VERSION:",
        "MACHINE_TYPE:",
        "EXTRUDER_COUNT:",
        "UUID:"
    ];

    public static IReadOnlyList<BelrarenRepRapInitializationCommand> CreateInitializationCommands(int selectedExtruder)
    {
        // Limits the tool-select command to T0 through T15.
        if (selectedExtruder is < 0 or > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(selectedExtruder));
        }

        // Only the two M110 entries carry a line number, both 1. The others have a null
        // LineNumber.
        return
        [
            new BelrarenRepRapInitializationCommand(1, "M110"),
            new BelrarenRepRapInitializationCommand(1, "M110"),
            new BelrarenRepRapInitializationCommand(null, "M115"),
            new BelrarenRepRapInitializationCommand(null, $"T{selectedExtruder}"),
            new BelrarenRepRapInitializationCommand(null, "M105")
        ];
    }

    public static byte[] EncodeNumberedCommand(int lineNumber, string command)
    {
        if (lineNumber < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(lineNumber));
        }

        var normalized = NormalizeCommand(command);
        var body = $"N{lineNumber.ToString(CultureInfo.InvariantCulture)} {normalized}";
        var checksum = ComputeChecksum(body);
        // NormalizeCommand has already rejected non-ASCII characters, so ASCII encoding loses
        // nothing.
        return Encoding.ASCII.GetBytes($"{body} *{checksum.ToString(CultureInfo.InvariantCulture)}\r\n");
    }

    public static byte[] EncodePlainCommand(string command)
    {
        // A plain command gets no line number or checksum, only CRLF.
        return Encoding.ASCII.GetBytes(NormalizeCommand(command) + "\r\n");
    }

    public static int ComputeChecksum(string body)
    {
        if (string.IsNullOrEmpty(body))
        {
            throw new ArgumentException("Checksum body cannot be empty.", nameof(body));
        }

        var checksum = 0;
        foreach (var character in body)
        {
            // Characters above 0x7F throw instead of being folded into the checksum.
            if (character > 0x7F)
            {
                throw new ArgumentException("Checksum body must be ASCII.", nameof(body));
            }

            checksum ^= character;
        }

        // XOR with 0x20 has the same effect as including the space written before '*'. For "N7
        // G28", XORing the characters gives 0x14, and 0x14 ^ 0x20 = 0x34 = 52.
        return checksum ^ 0x20;
    }

    public static BelrarenRepRapResponse ParseResponse(string? line)
    {
        // Null becomes empty. Characters below space are stripped here because Trim leaves
        // non-whitespace controls such as '\0' in place, so "\0\0ok" becomes "ok".
        var raw = TrimLeadingControlCharacters(line ?? string.Empty);
        var normalized = raw.Trim();
        if (normalized.Length == 0)
        {
            return Result(BelrarenRepRapResponseKind.Empty, normalized);
        }

        // Temperatures are read before classification, so every kind after Empty carries any
        // T:/B:/C: values found on the line.
        var temperatures = ParseTemperatures(normalized);
        // The checks run in order and the first match wins. A line containing both "Resend:" and
        // "Error:" is reported as Resend, and "ok T:210.0 /210.0 B:60.0" is reported as Ok with
        // hotend 210 and bed 60, not as Temperature.
        if (normalized.Equals("start", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(" start", StringComparison.OrdinalIgnoreCase))
        {
            return Result(BelrarenRepRapResponseKind.Start, normalized, temperatures: temperatures);
        }

        // The marker may appear anywhere in the line, in any case.
        if (TryParseIntegerAfterMarker(normalized, "REPETIER_PROTOCOL:", out var protocolVersion))
        {
            return Result(BelrarenRepRapResponseKind.BinaryProtocol, normalized, binaryProtocolVersion: protocolVersion, temperatures: temperatures);
        }

        if (TryParseIntegerAfterMarker(normalized, "Resend:", out var resendLine))
        {
            return Result(BelrarenRepRapResponseKind.Resend, normalized, requestedLine: resendLine, temperatures: temperatures);
        }

        if (FirmwareMarkers.Any(marker => normalized.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            // SOURCE_CODE_URL: is used only when FIRMWARE_URL: is absent or empty. An extruder
            // count that is not an integer becomes null.
            var identity = new BelrarenFirmwareIdentity(
                ExtractFirmwareField(normalized, "FIRMWARE_NAME:"),
                ExtractFirmwareField(normalized, "FIRMWARE_URL:") ?? ExtractFirmwareField(normalized, "SOURCE_CODE_URL:"),
                ExtractFirmwareField(normalized, "PROTOCOL_VERSION:"),
                ExtractFirmwareField(normalized, "MACHINE_TYPE:"),
                ParseNullableInteger(ExtractFirmwareField(normalized, "EXTRUDER_COUNT:")));
            return Result(BelrarenRepRapResponseKind.FirmwareInfo, normalized, temperatures: temperatures, firmware: identity);
        }

        if (normalized.StartsWith("Error:", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("!!", StringComparison.Ordinal))
        {
            return Result(BelrarenRepRapResponseKind.Error, normalized, temperatures: temperatures);
        }

        if (normalized.StartsWith("ok", StringComparison.OrdinalIgnoreCase))
        {
            return Result(BelrarenRepRapResponseKind.Ok, normalized, temperatures: temperatures);
        }

        if (normalized.Equals("wait", StringComparison.OrdinalIgnoreCase))
        {
            return Result(BelrarenRepRapResponseKind.Wait, normalized, temperatures: temperatures);
        }

        // A line that matched nothing else is classed by the snapshot's HasValue.
        return temperatures.HasValue
            ? Result(BelrarenRepRapResponseKind.Temperature, normalized, temperatures: temperatures)
            : Result(BelrarenRepRapResponseKind.Other, normalized, temperatures: temperatures);
    }

    public static bool IsValidSettings(BelrarenSerialPortSettings? settings)
    {
        // Only the port name, baud rate and data bits are checked. Parity, stop bits and reset
        // mode are accepted as given.
        return settings is not null
            && !string.IsNullOrWhiteSpace(settings.PortName)
            && settings.BaudRate > 0
            && settings.DataBits is >= 5 and <= 8;
    }

    private static string NormalizeCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException("Command cannot be empty.", nameof(command));
        }

        var normalized = command.Trim();
        // Everything from the first ';' on is treated as a comment, so "G1 X10 ; move" becomes "G1
        // X10".
        var comment = normalized.IndexOf(';');
        if (comment >= 0)
        {
            normalized = normalized[..comment].TrimEnd();
        }

        // After stripping, a command that was only a comment is empty and is rejected. Embedded
        // CR/LF, '*' and non-ASCII are also rejected, so each call yields exactly one line and
        // only EncodeNumberedCommand appends a checksum.
        if (normalized.Length == 0 || normalized.IndexOfAny(['\r', '\n', '*']) >= 0 || normalized.Any(character => character > 0x7F))
        {
            throw new ArgumentException("Command must be one ASCII G-code line without checksum.", nameof(command));
        }

        return normalized;
    }

    private static string TrimLeadingControlCharacters(string value)
    {
        var index = 0;
        while (index < value.Length && value[index] < ' ')
        {
            index++;
        }

        return value[index..];
    }

    private static BelrarenTemperatureSnapshot ParseTemperatures(string text)
    {
        var hotend0 = ParseDoubleToken(text, "T:");
        // "T:", "T0:" and "T1:" are read as three separate values. "T:" never matches a "T0:"
        // token because the second character differs.
        var hotend1 = ParseDoubleToken(text, "T0:");
        var hotend2 = ParseDoubleToken(text, "T1:");
        var bed = ParseDoubleToken(text, "B:");
        var chamber = ParseDoubleToken(text, "C:");
        return new BelrarenTemperatureSnapshot(hotend0, hotend1, hotend2, bed, chamber);
    }

    private static double? ParseDoubleToken(string text, string prefix)
    {
        // Splits on whitespace. The first token with a matching prefix, compared
        // case-insensitively, that parses as a number wins; a token that does not parse is skipped
        // in favor of later ones.
        foreach (var token in text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || token.Length <= prefix.Length)
            {
                continue;
            }

            var raw = token[prefix.Length..];
            // Only the value before '/' is kept, so "T:210.0/215.0" yields 210.
            var separator = raw.IndexOf('/');
            if (separator >= 0)
            {
                raw = raw[..separator];
            }

            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return null;
    }

    private static bool TryParseIntegerAfterMarker(string text, string marker, out int value)
    {
        // Example: "Resend: 12" skips the space and reads 12. "Resend:" with no digits, or with
        // only a sign, returns false with value 0.
        var markerIndex = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            value = 0;
            return false;
        }

        var start = markerIndex + marker.Length;
        while (start < text.Length && char.IsWhiteSpace(text[start]))
        {
            start++;
        }
        var end = start;
        if (end < text.Length && text[end] is '+' or '-')
        {
            end++;
        }
        while (end < text.Length && char.IsDigit(text[end]))
        {
            end++;
        }

        value = 0;
        return end > start
            && int.TryParse(text[start..end], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static string? ExtractFirmwareField(string text, string marker)
    {
        var start = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        // The value runs from the end of this marker to the nearest later marker of any kind and
        // is then trimmed. "FIRMWARE_NAME:X 1.0 PROTOCOL_VERSION:1.0" gives "X 1.0", and an empty
        // value becomes null.
        start += marker.Length;
        var end = text.Length;
        foreach (var nextMarker in FirmwareMarkers)
        {
            var found = text.IndexOf(nextMarker, start, StringComparison.OrdinalIgnoreCase);
            if (found >= 0 && found < end)
            {
                end = found;
            }
        }

        var value = text[start..end].Trim();
        return value.Length == 0 ? null : value;
    }

    private static int? ParseNullableInteger(string? value)
    {
        // Null or non-integer text becomes null instead of throwing.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    private static BelrarenRepRapResponse Result(
        BelrarenRepRapResponseKind kind,
        string raw,
        int? requestedLine = null,
        int? binaryProtocolVersion = null,
        BelrarenTemperatureSnapshot? temperatures = null,
        BelrarenFirmwareIdentity? firmware = null)
    {
        return new BelrarenRepRapResponse(
            kind,
            raw,
            requestedLine,
            binaryProtocolVersion,
            temperatures ?? BelrarenTemperatureSnapshot.Empty,
            firmware);
    }
}

public sealed record BelrarenRepRapInitializationCommand(int? LineNumber, string Command);

/// <summary>
/// Holds encoded numbered lines in send order, oldest first, up to a fixed capacity. Every member
/// locks syncRoot, so sending and resend lookup can run on different threads.
/// </summary>
public sealed class BelrarenRepRapResendWindow
{
    private readonly int capacity;
    private readonly LinkedList<Entry> entries = [];
    private readonly object syncRoot = new();

    public BelrarenRepRapResendWindow(int capacity = BelrarenRepRapSerialProtocol.ResendHistoryCapacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        this.capacity = capacity;
    }

    public int Count
    {
        get
        {
            lock (syncRoot)
            {
                return entries.Count;
            }
        }
    }

    public void Add(int lineNumber, ReadOnlySpan<byte> encodedCommand)
    {
        if (lineNumber < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(lineNumber));
        }
        if (encodedCommand.IsEmpty)
        {
            throw new ArgumentException("Encoded command cannot be empty.", nameof(encodedCommand));
        }

        lock (syncRoot)
        {
            // Re-adding a line number drops the earlier copy, so each number appears once and the
            // newest copy sits at the end, for example after numbering restarts.
            for (var node = entries.First; node is not null; node = node.Next)
            {
                if (node.Value.LineNumber == lineNumber)
                {
                    entries.Remove(node);
                    break;
                }
            }

            // The span is copied, so the caller may reuse its buffer.
            entries.AddLast(new Entry(lineNumber, encodedCommand.ToArray()));
            // Evicts from the oldest end once the count exceeds capacity.
            while (entries.Count > capacity)
            {
                entries.RemoveFirst();
            }
        }
    }

    public bool TryGetFrom(int lineNumber, out IReadOnlyList<byte[]> commands)
    {
        lock (syncRoot)
        {
            var node = entries.First;
            while (node is not null && node.Value.LineNumber != lineNumber)
            {
                node = node.Next;
            }
            if (node is null)
            {
                // An unknown or already evicted line returns false with an empty list.
                commands = Array.Empty<byte[]>();
                return false;
            }

            var result = new List<byte[]>();
            while (node is not null)
            {
                // Copies are returned so callers cannot alter the stored bytes.
                result.Add((byte[])node.Value.EncodedCommand.Clone());
                node = node.Next;
            }
            commands = result;
            return true;
        }
    }

    public void Clear()
    {
        lock (syncRoot)
        {
            entries.Clear();
        }
    }

    private sealed record Entry(int LineNumber, byte[] EncodedCommand);
}
