/*
 * Builds and reads frames for the WiFi-box control channel, always through BelrarenPacketProtocol,
 * as a command byte plus a data payload. Outgoing G-code is first reduced to one trimmed ASCII
 * line, and a jog becomes two frames that must be sent in order. TryParseResponse decodes a frame
 * and accepts only command bytes defined in BelrarenEspCommand. It then fills only the field that
 * fits that command: state for Status, temperatures for Temperature, version for Version. The raw
 * ASCII text is always kept.
 */
using System.Globalization;
using System.Text;

namespace PriraFen.Core.Printers.Legacy.Belraren;

/// <summary>
/// State stays Unknown unless Command is Status, Temperatures stays Empty unless it is Temperature,
/// and Version is null unless it is Version.
/// </summary>
public sealed record BelrarenEspResponse(
    BelrarenEspCommand Command,
    BelrarenPrinterState State,
    BelrarenTemperatureSnapshot Temperatures,
    string? Version,
    string RawText);

public sealed record BelrarenEspTransferReply(
    BelrarenEspTransferReplyKind Kind,
    BelrarenEspCommand? Command,
    BelrarenPacketError PacketError);

public sealed record BelrarenEspFileTransfer(
    string ShortFileName,
    IReadOnlyList<byte[]> Frames,
    int DataFrameCount);

/// <summary>
/// Pure ESP/WiFi-Box protocol encoder and parser. Passwords are intentionally outside this API.
/// </summary>
public static class BelrarenEspProtocol
{
    public const int ControlPort = 5060;
    public const int FilePort = 5050;
    /// <summary>
    /// The timing values are only exposed here; no code in this class reads them.
    /// </summary>
    public static TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(2);
    public static TimeSpan ConnectionTimeout { get; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Commands without a payload are encoded with an empty data array.
    /// </summary>
    public static byte[] CreateCommand(BelrarenEspCommand command) =>
        BelrarenPacketProtocol.Encode((byte)command, []);

    public static byte[] CreateCancelCommand() => CreateCommand(BelrarenEspCommand.Cancel);

    public static byte[] CreateHomeCommand() => CreateRawGCodeCommand("G28");

    public static byte[] CreateRawGCodeCommand(string gcode)
    {
        // Throws before anything is encoded if the text is blank, has more than one line, or is
        // not ASCII.
        string line = NormalizeAsciiLine(gcode, nameof(gcode));
        return BelrarenPacketProtocol.Encode((byte)BelrarenEspCommand.GCode, Encoding.ASCII.GetBytes(line));
    }

    /// <summary>
    /// Returns two frames: G92 sets the axis's current position to zero, so the following G1 target
    /// becomes an offset from where the axis stood.
    /// </summary>
    public static IReadOnlyList<byte[]> CreateJogCommands(char axis, double distanceMillimeters, int direction = 1)
    {
        char normalizedAxis = char.ToUpperInvariant(axis);
        if (normalizedAxis is not ('X' or 'Y' or 'Z'))
        {
            throw new ArgumentOutOfRangeException(nameof(axis), "Only X, Y and Z axes are supported.");
        }

        if (!double.IsFinite(distanceMillimeters))
        {
            throw new ArgumentOutOfRangeException(nameof(distanceMillimeters));
        }

        if (direction is not (-1 or 1))
        {
            throw new ArgumentOutOfRangeException(nameof(direction), "Direction must be -1 or 1.");
        }

        // Example: axis 'x', 1.5 mm, direction -1 gives "-1.5", and the frames "G92 X0" and "G1
        // X-1.5 F1000". The format keeps up to five decimals with a dot in every culture, so
        // 0.123456 becomes "0.12346".
        string targetDistance = (distanceMillimeters * direction).ToString("0.#####", CultureInfo.InvariantCulture);
        return
        [
            CreateRawGCodeCommand($"G92 {normalizedAxis}0"),
            CreateRawGCodeCommand($"G1 {normalizedAxis}{targetDistance} F1000")
        ];
    }

    public static bool TryParseResponse(
        ReadOnlySpan<byte> frame,
        out BelrarenEspResponse? response,
        out BelrarenPacketError error)
    {
        response = null;
        // Fails with a null response when decoding fails or the command byte is not a defined enum
        // value.
        if (!BelrarenPacketProtocol.TryDecode(frame, out var packet, out error) || packet is null ||
            !Enum.IsDefined(typeof(BelrarenEspCommand), packet.Command))
        {
            return false;
        }

        var command = (BelrarenEspCommand)packet.Command;
        // ASCII decoding turns any byte above 127 into '?'.
        string text = Encoding.ASCII.GetString(packet.Data);
        // Status reads only the first data byte; an empty payload leaves the state Unknown.
        var state = command == BelrarenEspCommand.Status && packet.Data.Length > 0
            ? ParseStatus(packet.Data[0])
            : BelrarenPrinterState.Unknown;
        var temperatures = command == BelrarenEspCommand.Temperature
            ? ParseTemperatures(text)
            : BelrarenTemperatureSnapshot.Empty;
        string? version = command == BelrarenEspCommand.Version ? ExtractToken(text, "N:") : null;

        response = new BelrarenEspResponse(command, state, temperatures, version, text);
        return true;
    }

    /// <summary>
    /// Only the ASCII digits '0' to '5' are mapped. A raw byte 0, as opposed to the character '0',
    /// gives Unknown.
    /// </summary>
    public static BelrarenPrinterState ParseStatus(byte value) => value switch
    {
        (byte)'0' => BelrarenPrinterState.Idle,
        (byte)'1' => BelrarenPrinterState.Printing,
        (byte)'2' => BelrarenPrinterState.Paused,
        (byte)'3' => BelrarenPrinterState.Cancelling,
        (byte)'4' => BelrarenPrinterState.Finished,
        (byte)'5' => BelrarenPrinterState.Offline,
        _ => BelrarenPrinterState.Unknown
    };

    private static BelrarenTemperatureSnapshot ParseTemperatures(string text) => new(
        Tool: ParseDoubleToken(text, "T:"),
        Tool0: ParseDoubleToken(text, "T0:"),
        Tool1: ParseDoubleToken(text, "T1:"),
        Bed: ParseDoubleToken(text, "B:"),
        Cavity: ParseDoubleToken(text, "C:"));

    /// <summary>
    /// For example, "T:200.5 B:60" gives Tool 200.5 and Bed 60; T0, T1 and Cavity stay null. An
    /// unparsable number also gives null.
    /// </summary>
    private static double? ParseDoubleToken(string text, string prefix)
    {
        string? value = ExtractToken(text, prefix);
        return value is not null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed
            : null;
    }

    private static string? ExtractToken(string text, string prefix)
    {
        foreach (string token in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // The first matching token wins, and the match ignores case. A token that is only the
            // prefix, such as "T:", is skipped.
            if (token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && token.Length > prefix.Length)
            {
                return token[prefix.Length..];
            }
        }

        return null;
    }

    private static string NormalizeAsciiLine(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Command cannot be empty.", parameterName);
        }

        string normalized = value.Trim();
        // Rejects embedded CR or LF and any character above 127; tabs and other low control
        // characters pass.
        if (normalized.IndexOfAny(['\r', '\n']) >= 0 || normalized.Any(character => character > 127))
        {
            throw new ArgumentException("Command must be a single ASCII line.", parameterName);
        }

        return normalized;
    }
}
