/*
 * Turns a sequence of G-code lines into the ordered frames of one ESP file transfer, and sorts the
 * device's replies into kinds. Build first asks CreateShortFileName for an 8.3 name on the device
 * and sends it in a start frame. It then packs the CRLF-terminated ASCII lines into data frames of
 * up to BlockSize bytes and ends with an end frame. All frames come from
 * BelrarenPacketProtocol.Encode, and ParseReply reads replies back through its TryDecode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PriraFen.Core.Printers.Legacy.Belraren;

/// <summary>
/// Builds ESP file-transfer frames and parses the printer's transfer replies.
/// </summary>
public static class BelrarenEspFileTransferProtocol
{
    /// <summary>
    /// 200 data bytes per frame keeps each data frame well under the 254-byte data limit that
    /// Encode enforces.
    /// </summary>
    public const int BlockSize = 200;

    public static BelrarenEspFileTransfer Build(
        string fileName,
        IEnumerable<string> gcodeLines,
        int collisionOrdinal = 1)
    {
        ArgumentNullException.ThrowIfNull(gcodeLines);
        var remoteName = CreateShortFileName(fileName, collisionOrdinal);
        var frames = new List<byte[]>
        {
            BelrarenPacketProtocol.Encode(
                (byte)BelrarenEspCommand.FileStart,
                Encoding.ASCII.GetBytes("/" + remoteName))
        };

        // Bytes carry over between lines, and a frame is flushed only when the block holds exactly
        // BlockSize bytes, so one G-code line may be split across two frames; 450 encoded bytes in
        // total give data frames of 200, 200 and 50.
        var block = new List<byte>(BlockSize);
        var lineCount = 0;
        foreach (var line in gcodeLines)
        {
            var normalized = NormalizeGCodeLine(line);
            var encoded = Encoding.ASCII.GetBytes(normalized + "\r\n");
            foreach (var value in encoded)
            {
                block.Add(value);
                if (block.Count != BlockSize) continue;
                frames.Add(BelrarenPacketProtocol.Encode(
                    (byte)BelrarenEspCommand.FileData,
                    block.ToArray()));
                block.Clear();
            }
            lineCount++;
        }
        // Only a sequence with no lines at all is rejected; a single empty string still counts and
        // produces one data frame holding just CRLF.
        if (lineCount == 0)
            throw new ArgumentException("At least one G-code line is required.", nameof(gcodeLines));
        if (block.Count > 0)
            frames.Add(BelrarenPacketProtocol.Encode(
                (byte)BelrarenEspCommand.FileData,
                block.ToArray()));

        // This is the index of the last data frame, the one just before the end frame; with one
        // start frame and three data frames it is 3.
        var startIndex = frames.Count - 1;
        // The end frame's only data byte is the same 0x0A used as the frame's end marker.
        frames.Add(BelrarenPacketProtocol.Encode((byte)BelrarenEspCommand.FileEnd, [BelrarenPacketProtocol.EndByte]));
        return new BelrarenEspFileTransfer(remoteName, frames, startIndex);
    }

    /// <summary>
    /// Creates the DOS 8.3 name used on the device. Names longer than eight characters get a
    /// six-character prefix, a tilde and one collision digit, followed by the .GCO extension.
    /// </summary>
    public static string CreateShortFileName(string fileName, int collisionOrdinal = 1)
    {
        // The suffix after the tilde is a single digit, so only ordinals 1 to 9 are accepted.
        if (collisionOrdinal is < 1 or > 9)
            throw new ArgumentOutOfRangeException(nameof(collisionOrdinal), "Collision ordinal must be between 1 and 9.");
        if (string.IsNullOrWhiteSpace(fileName)) return "WIIBUILD.GCO";
        var safeName = Path.GetFileName(fileName.Trim());
        var separator = safeName.LastIndexOf('.');
        // Requiring separator > 0 means a name with only a leading dot, such as ".gcode", keeps
        // its whole text as the name part; anything after the last dot is dropped and replaced
        // with .GCO.
        var namePart = separator > 0 ? safeName[..separator] : safeName;
        // A name with any non-ASCII character falls back to the default name as a whole, instead
        // of having those characters replaced.
        if (string.IsNullOrWhiteSpace(namePart) || namePart.Any(character => character > 127))
            return "WIIBUILD.GCO";
        var safeCharacters = namePart
            .Select(character => char.IsAsciiLetterOrDigit(character) ||
                                 character is '-' or '_'
                ? char.ToUpperInvariant(character)
                : '_')
            .ToArray();
        var dosName = new string(safeCharacters);
        if (dosName.Length == 0) return "WIIBUILD.GCO";
        // Example: "my model v2.gcode" gives the name part "my model v2", which becomes
        // "MY_MODEL_V2" (11 characters), which is then cut to "MY_MOD~1", so the result is
        // "MY_MOD~1.GCO".
        var baseName = dosName.Length > 8
            ? dosName[..6] + "~" + collisionOrdinal.ToString(CultureInfo.InvariantCulture)
            : dosName;
        return baseName + ".GCO";
    }

    public static BelrarenEspTransferReply ParseReply(ReadOnlySpan<byte> frame)
    {
        if (!BelrarenPacketProtocol.TryDecode(frame, out var packet, out var error) || packet is null)
            return new BelrarenEspTransferReply(BelrarenEspTransferReplyKind.Invalid, null, error);
        var command = (BelrarenEspCommand)packet!.Command;
        // A reply with any other command, or with no data byte, is Invalid but carries error None,
        // which tells it apart from a frame that failed to decode.
        if (command is not (BelrarenEspCommand.FileData or BelrarenEspCommand.FileEnd or
            BelrarenEspCommand.FileStart) || packet.Data.Length == 0)
        {
            return new BelrarenEspTransferReply(
                BelrarenEspTransferReplyKind.Invalid,
                null,
                BelrarenPacketError.None);
        }
        // Only the first data byte is read: '1' means error, '2' means retry, and any other value
        // counts as accepted.
        var kind = packet.Data[0] switch
        {
            (byte)'1' => BelrarenEspTransferReplyKind.Error,
            (byte)'2' => BelrarenEspTransferReplyKind.Retry,
            _ => BelrarenEspTransferReplyKind.Accepted
        };
        return new BelrarenEspTransferReply(kind, command, BelrarenPacketError.None);
    }

    private static string NormalizeGCodeLine(string line)
    {
        // A null line becomes an empty line, and trailing CR and LF are stripped so that Build
        // appends exactly one CRLF to each line.
        var normalized = (line ?? string.Empty).TrimEnd('\r', '\n');
        if (normalized.Any(character => character > 127))
            throw new ArgumentException("ESP file transfer accepts ASCII G-code only.", nameof(line));
        return normalized;
    }
}
