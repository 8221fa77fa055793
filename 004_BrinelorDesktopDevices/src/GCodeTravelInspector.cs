/*
 * Replays G-code motion line by line to find the first move that leaves the printer's travel
 * envelope, without running the job. Both entry points create a fresh Tracker, feed it each line
 * in order and stop at the first hit, which Report turns into a violation with a trimmed line and
 * a rounded target. The Tracker carries machine position, G92 offsets, homed flags, relative mode
 * and unit scale from line to line. Command order therefore matters: an axis is only checked once
 * a G28 has homed it, and G20/G21, G90/G91 and G92 affect only later lines.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Brinelor.Desktop.Devices;

/// <summary>
/// Replays Marlin motion commands so a known-position moveto, relative move, home or arc cannot exceed configured travel.
/// </summary>
public static class GCodeTravelInspector
{
    /// <summary>
    /// Limits are widened by this margin so that rounding from unit scaling does not flag a move
    /// that lands exactly on a limit; it also serves as the smallest arc radius and sweep.
    /// </summary>
    private const double Tolerance = .000001d;
    private const int MaximumReportedLineLength = 120;
    /// <summary>
    /// Indexed by the axis numbers 0, 1 and 2 that the Tracker and the envelope indexer use.
    /// </summary>
    private static readonly char[] AxisNames = ['X', 'Y', 'Z'];

    /// <summary>
    /// Streams the file, checking only one bounded line at a time.  Loading a whole G-code job is unsuitable for a device process.
    /// </summary>
    public static async Task<GCodeTravelViolation?> FindFirstViolationAsync(string gcodePath, PrinterTravelEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gcodePath);
        ArgumentNullException.ThrowIfNull(envelope);
        // The 64 KiB buffer and SequentialScan suit a single forward pass, and FileShare.Read
        // still lets other readers open the file.
        await using var stream = new FileStream(gcodePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The true argument lets a byte order mark override the UTF-8 default.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 64 * 1024);
        var tracker = new Tracker(envelope);
        // The counter is incremented before Apply, so reported line numbers start at 1.
        var lineNumber = 0L;
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            lineNumber++;
            // Scanning stops at the first hit, and the rest of the file is never read.
            if (tracker.Apply(line) is { } hit)
            {
                return Report(lineNumber, line, hit);
            }
        }
        // Null also covers moves on axes that were never homed, because those are never checked.
        return null;
    }

    /// <summary>Synchronous overload for G-code held in memory.</summary>
    public static GCodeTravelViolation? FindFirstViolation(string gcode, PrinterTravelEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(gcode);
        ArgumentNullException.ThrowIfNull(envelope);
        var tracker = new Tracker(envelope);
        var lineNumber = 0L;
        // StringReader splits on the same line endings as StreamReader, so both overloads report
        // the same line numbers.
        using var reader = new StringReader(gcode);
        while (reader.ReadLine() is { } line)
        {
            lineNumber++;
            if (tracker.Apply(line) is { } hit)
            {
                return Report(lineNumber, line, hit);
            }
        }
        return null;
    }

    private static GCodeTravelViolation Report(long lineNumber, string line, (int Axis, double Target, PrinterAxisTravel Travel) hit)
    {
        // For example, a trimmed line of 130 characters is reported as its first 120 characters
        // plus an ellipsis.
        var redacted = line.Trim();
        if (redacted.Length > MaximumReportedLineLength)
        {
            redacted = redacted[..MaximumReportedLineLength] + "…";
        }
        return new GCodeTravelViolation(lineNumber, redacted, AxisNames[hit.Axis], Math.Round(hit.Target, 4), hit.Travel.Minimum, hit.Travel.Maximum);
    }

    private sealed class Tracker
    {
        PrinterTravelEnvelope envelope;
        /// <summary>
        /// Machine position in millimetres; it is updated by every move, even on unhomed axes.
        /// </summary>
        readonly double[] _position;
        /// <summary>
        /// Added to absolute words to get machine position; it is set by G92 and cleared by G28.
        /// </summary>
        readonly double[] _offset;
        readonly bool[] _homed;
        /// <summary>
        /// Scratch X/Y/Z values from the current line, refilled by each ReadWords call and read by
        /// the caller right afterwards.
        /// </summary>
        readonly double?[] _words;
        bool _relative;
        /// <summary>
        /// Millimetres per program unit; it scales incoming words only, so the stored position
        /// stays in millimetres.
        /// </summary>
        double _unit;

        public Tracker(PrinterTravelEnvelope envelope)
        {
            this.envelope = envelope;
            _position = new double[3];
            _offset = new double[3];
            _homed = new bool[3];
            _words = new double?[3];
            _unit = 1;
        }

        public (int Axis, double Target, PrinterAxisTravel Travel)? Apply(string line)
        {
            // Only G commands reach the switch; M codes, bare parameters and decimal codes such as
            // G29.1 return null.
            var text = StripComment(line);
            if (!TryReadCommand(ref text, out var letter, out var code) || letter != 'G')
            {
                return null;
            }
            switch (code)
            {
                case 0 or 1:
                    return Move(text);
                case 2:
                    // G2 is clockwise, G3 is counter-clockwise, and G0/G1 pass no arc direction.
                    return Move(text, true);
                case 3:
                    return Move(text, false);
                case 20:
                    _unit = 25.4;
                    return null;
                case 21:
                    _unit = 1;
                    return null;
                case 28:
                    Home(text);
                    return null;
                case 90:
                    _relative = false;
                    return null;
                case 91:
                    _relative = true;
                    return null;
                case 92:
                    SetOffset(text);
                    return null;
                default:
                    return null;
            }
        }

        private (int Axis, double Target, PrinterAxisTravel Travel)? Move(ReadOnlySpan<char> text, bool? arcClockwise = null)
        {
            double? i = null, j = null;
            ReadWords(text, ref i, ref j);
            // A copy of the starting point is needed because the arc check uses it after _position
            // has been overwritten.
            var start = _position.ToArray();
            for (var axis = 0; axis < 3; axis++)
            {
                if (_words[axis] is { } word)
                {
                    // For example, at X=100 in relative inch mode, X5 gives 100 + 5 × 25.4 = 227;
                    // in absolute millimetres with offset 5, X10 gives 15.
                    _position[axis] = _relative ? _position[axis] + word * _unit : word * _unit + _offset[axis];
                }
            }
            for (var axis = 0; axis < 3; axis++)
            {
                // Only axes named on this line and already homed are checked, and endpoints are
                // checked before any arc sweep.
                if (_words[axis] is not null && _homed[axis] && Outside(axis, _position[axis]) is { } exact)
                {
                    return exact;
                }
            }
            if (arcClockwise is { } clockwise && _homed[0] && _homed[1])
            {
                return ArcExtreme(start, clockwise, (i ?? 0) * _unit, (j ?? 0) * _unit);
            }
            return null;
        }

        /// <summary>
        /// A circular arc reaches its farthest X or Y only at its end points or where it passes 0,
        /// 90, 180 or 270 degrees, so each of these four angles that lies within the sweep is
        /// tested. For example, a counter-clockwise arc from (10,0) to (0,10) about the origin has
        /// a sweep of π/2 and tests X=10 and Y=10, but skips π.
        /// </summary>
        private (int Axis, double Target, PrinterAxisTravel Travel)? ArcExtreme(double[] start, bool clockwise, double i, double j)
        {
            var centerX = start[0] + i;
            var centerY = start[1] + j;
            var radius = Math.Sqrt(i * i + j * j);
            if (radius <= Tolerance)
            {
                return null;
            }
            var startAngle = Math.Atan2(start[1] - centerY, start[0] - centerX);
            var endAngle = Math.Atan2(_position[1] - centerY, _position[0] - centerX);
            var sweep = clockwise ? startAngle - endAngle : endAngle - startAngle;
            sweep = Normalize(sweep);
            // A start point equal to the end point is treated as a full circle.
            if (sweep <= Tolerance)
            {
                sweep = Math.PI * 2;
            }
            for (var candidate = 0; candidate < 4; candidate++)
            {
                var angle = candidate * Math.PI / 2;
                // Angular distance from the start to this candidate, measured in the direction of
                // travel.
                var delta = Normalize(clockwise ? startAngle - angle : angle - startAngle);
                if (delta > sweep)
                {
                    continue;
                }
                // Candidates 0 and 2 are X extremes; candidates 1 and 3 are Y extremes.
                var axis = candidate % 2;
                var value = axis == 0 ? centerX + radius * Math.Cos(angle) : centerY + radius * Math.Sin(angle);
                if (Outside(axis, value) is { } exact)
                {
                    return exact;
                }
            }
            return null;
        }

        private void Home(ReadOnlySpan<char> text)
        {
            double? unused1 = null, unused2 = null;
            // The presence-only mode makes a bare G28 X count as naming X. G28 with no X, Y or Z
            // homes all three axes.
            var explicitAxes = ReadWords(text, ref unused1, ref unused2, presenceOnly: true);
            for (var axis = 0; axis < 3; axis++)
            {
                if (!explicitAxes || _words[axis] is not null)
                {
                    _homed[axis] = true;
                    // Homing clears the offset, so later absolute moves map straight onto machine
                    // coordinates.
                    _position[axis] = envelope[axis].Home;
                    _offset[axis] = 0;
                }
            }
        }

        /// <summary>
        /// For example, G92 X10 at machine X=50 gives an offset of 40, so a later G90 X0 goes to
        /// machine 40. A bare G92 makes every current position read as 0.
        /// </summary>
        private void SetOffset(ReadOnlySpan<char> text)
        {
            double? unused1 = null, unused2 = null;
            var any = ReadWords(text, ref unused1, ref unused2);
            if (!any && text.IndexOfAny('E', 'e') >= 0)
            {
                // Configure/clear this virtual axis; it has no Cartesian coordinate to be clamped here.
                return;
            }
            for (var axis = 0; axis < 3; axis++)
            {
                if (!any || _words[axis] is not null)
                {
                    // The offset is built from the word times _unit, so under G20 the word counts
                    // as inches.
                    _offset[axis] = _position[axis] - (any ? _words[axis]!.Value : 0) * _unit;
                }
            }
        }

        private (int Axis, double Target, PrinterAxisTravel Travel)? Outside(int axis, double value)
        {
            var travel = envelope[axis];
            // The tuple carries the axis, the offending coordinate and the limits it broke.
            return value < travel.Minimum - Tolerance || value > travel.Maximum + Tolerance ? (axis, value, travel) : null;
        }

        /// <summary>
        /// Scans letter-and-number pairs anywhere in the parameters. It returns true when X, Y or Z
        /// is named, even if the value does not parse. An unparsable axis value stays null, so the
        /// move leaves that axis where it is.
        /// </summary>
        private bool ReadWords(ReadOnlySpan<char> text, ref double? i, ref double? j, bool presenceOnly = false)
        {
            Array.Clear(_words);
            var any = false;
            for (var index = 0; index < text.Length;)
            {
                var letter = char.ToUpperInvariant(text[index++]);
                if (!char.IsAsciiLetter(letter))
                {
                    continue;
                }
                var start = index;
                // Numbers are taken as runs of digits, signs and dots; exponents are not read.
                while (index < text.Length && (char.IsAsciiDigit(text[index]) || text[index] is '+' or '-' or '.'))
                {
                    index++;
                }
                var parsed = double.TryParse(text.Slice(start, index - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var value);
                var axis = letter switch { 'X' => 0, 'Y' => 1, 'Z' => 2, _ => -1 };
                if (axis >= 0)
                {
                    any = true;
                    if (parsed && double.IsFinite(value))
                    {
                        _words[axis] = value;
                    }
                    else if (presenceOnly)
                    {
                        // The axis is named even without a usable value, so it still counts as present.
                        _words[axis] = 0;
                    }
                }
                else if (letter == 'I' && parsed)
                {
                    i = value;
                }
                else if (letter == 'J' && parsed)
                {
                    j = value;
                }
            }
            return any;
        }

        private static ReadOnlySpan<char> StripComment(string line)
        {
            var text = line.AsSpan();
            var semicolon = text.IndexOf(';');
            // Text from a semicolon comment or from a checksum star onward is dropped before
            // parsing.
            if (semicolon >= 0) text = text[..semicolon];
            var star = text.IndexOf('*');
            if (star >= 0) text = text[..star];
            return text.Trim();
        }

        /// <summary>
        /// Reads an optional leading N line number, then the command letter and integer code. On
        /// success it advances text past the code, so the caller sees only the parameters.
        /// </summary>
        private static bool TryReadCommand(ref ReadOnlySpan<char> text, out char letter, out int code)
        {
            letter = '\0';
            code = 0;
            for (var i = 0; i < 2; i++)
            {
                if (text.IsEmpty || !char.IsAsciiLetter(text[0])) return false;
                var current = char.ToUpperInvariant(text[0]);
                var index = 1;
                while (index < text.Length && char.IsAsciiDigit(text[index])) index++;
                // The code is rejected if no digits follow the letter, as in a bare G, or if a dot
                // follows them, as in G29.1.
                if (index == 1 || (index < text.Length && text[index] == '.')) return false;
                if (!int.TryParse(text.Slice(1, index - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)) return false;
                ReadOnlySpan<char> afterNumber = text[index..];
                if (current == 'N' && i == 0)
                {
                    text = afterNumber.TrimStart(); // skip the line number and read the command after it.
                    continue;
                }
                // A code must be followed by whitespace, a letter or the end of the line, so G1X10
                // is accepted but G1- is not.
                if (!afterNumber.IsEmpty && !char.IsWhiteSpace(afterNumber[0]) && !char.IsAsciiLetter(afterNumber[0])) return false;
                letter = current;
                code = parsed;
                text = afterNumber;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps any angle into [0, 2π). The double remainder keeps the sign of the angle, so −π/2
        /// becomes 3π/2.
        /// </summary>
        private static double Normalize(double angle)
        {
            const double full = Math.PI * 2;
            angle %= full;
            return angle < 0 ? angle + full : angle;
        }
    }
}
