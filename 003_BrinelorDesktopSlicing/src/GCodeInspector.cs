/*
 * Scans a sliced G-code file line by line, checks it and summarizes it. Inspect drives the loop.
 * Each non-comment line updates the start and end flags and is passed to TrackFilamentUsage, which
 * carries extrusion mode, current tool and per-tool state across calls through ref parameters and
 * a shared dictionary. Every line, comment or not, is also offered to the metadata parsers and the
 * FirmwareGCodeMetadataWriter capture helpers. After the loop the collected values become a
 * GCodeSummary, a list of SliceIssue entries and a FirmwareMetadataProbe, with fallbacks for layer
 * count and filament length.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.Slicing;

public sealed partial class GCodeInspector
{
    /// <summary>
    /// Per-tool extruder bookkeeping: Position is the last known E value, and RetractionDebt is
    /// filament pulled back but not yet pushed forward again.
    /// </summary>
    private sealed class ToolExtrusionState
    {
        internal double Position { get; set; }
        internal double RetractionDebt { get; set; }
    }

    /// <summary>
    /// Files shorter than this many bytes are reported as gcode_too_small, whatever their content.
    /// </summary>
    private const long MinimumUsefulBytes = 256;

    public GCodeInspection Inspect(string gcodePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(gcodePath))
        {
            throw new FileNotFoundException("G-code output was not found.", gcodePath);
        }

        var file = new FileInfo(gcodePath);
        var issues = new List<SliceIssue>();
        var hasStart = false;
        var hasEnd = false;
        int? declaredLayers = null;
        int? declaredLayerCount = null;
        var fallbackLayers = 0;
        double? estimatedSeconds = null;
        double? filamentMm = null;
        var extrudedFilamentMm = 0.0;
        var absoluteExtrusion = true;
        var absoluteXyz = true;
        var toolIndex = 0;
        // Tool 0 is seeded so that TrackFilamentUsage can look up the current tool before any T
        // command appears.
        var toolStates = new Dictionary<int, ToolExtrusionState> { [0] = new() };
        var movementCommands = 0;
        var normalizedValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var observedToolIndexes = new HashSet<int>();
        double? observedExtruderTemperature = null;
        double? observedBuildPlateTemperature = null;
        var nonFiniteValueReported = false;

        // An empty file gets no reader, so the loop iterates an empty collection and
        // SourceIdentity ends up null.
        using var input = file.Length > 0 ? new GCodePreviewInput(gcodePath, cancellationToken) : null;
        foreach (var rawLine in input?.ReadLines() ?? [])
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Any non-blank line not starting with ';' counts as a command, so movementCommands
            // also counts non-motion commands such as M104.
            if (!line.StartsWith(';'))
            {
                movementCommands++;
                // The first whitespace-separated token, upper-cased, is the command word; for
                // example, "g28 X" gives "G28".
                var command = line.Split([' ', '\t'], 2)[0].ToUpperInvariant();
                hasStart |= command is "G28" or "G29";
                // The end sequence is satisfied by a motor-release command or by an M104/M140 line
                // containing S0.
                hasEnd |= command is "M84" or "M18" || IsHeaterOff(line);
                TrackFilamentUsage(
                    line,
                    ref absoluteExtrusion,
                    ref absoluteXyz,
                    ref toolIndex,
                    toolStates,
                    ref extrudedFilamentMm);
                // Only the first offending line adds the error, so the issue list holds at most
                // one non_finite_gcode_value entry.
                if (!nonFiniteValueReported &&
                    (line.Contains("NaN", StringComparison.OrdinalIgnoreCase) ||
                        line.Contains("Infinity", StringComparison.OrdinalIgnoreCase)))
                {
                    nonFiniteValueReported = true;
                    issues.Add(new SliceIssue(
                        "non_finite_gcode_value",
                        SliceIssueSeverity.Error,
                        "G-code 包含 NaN 或 Infinity。"));
                }
            }

            // These captures run for comment lines as well as commands, so settings, tool changes
            // and temperatures are taken from either form.
            FirmwareGCodeMetadataWriter.CaptureSetting(line, normalizedValues);
            FirmwareGCodeMetadataWriter.CaptureLegacySetting(line, normalizedValues);
            if (FirmwareGCodeMetadataWriter.TryParseToolChange(line, out var changedTool))
            {
                observedToolIndexes.Add(changedTool);
            }

            observedExtruderTemperature = FirmwareGCodeMetadataWriter.CaptureCommandTemperature(
                line, "M109", observedExtruderTemperature);
            observedBuildPlateTemperature = FirmwareGCodeMetadataWriter.CaptureCommandTemperature(
                line, "M190", observedBuildPlateTemperature);

            // Layer markers are zero-based: ";LAYER:41" gives 42. The largest value seen wins, so
            // out-of-order markers never lower the count.
            var layer = LayerRegex().Match(line);
            if (layer.Success && int.TryParse(layer.Groups[1].Value, out var value))
            {
                declaredLayers = Math.Max(declaredLayers ?? 0, value + 1);
            }

            var count = LayerCountRegex().Match(line);
            // A zero or unparsable LAYER_COUNT is ignored, which leaves the later fallbacks in
            // force.
            if (count.Success &&
                int.TryParse(count.Groups[1].Value, out var totalLayers) &&
                totalLayers > 0)
            {
                declaredLayerCount = totalLayers;
            }

            if (line.Equals(";LAYER_CHANGE", StringComparison.OrdinalIgnoreCase))
            {
                fallbackLayers++;
            }

            // ??= keeps the first value found and ignores later matching lines. The ;TIME: form is
            // tried before the Orca-style duration line.
            estimatedSeconds ??= ParseMetadataNumber(line, ";TIME:")
                ?? ParseOrcaDurationSeconds(line);
            filamentMm ??= ParseCuraFilamentMillimeters(line)
                ?? ParseMetadataNumber(line, "; filament used [mm] =");
        }

        // Either condition alone adds the issue: 300 bytes with 4 commands fails, and so do 100
        // bytes with many commands.
        if (file.Length < MinimumUsefulBytes || movementCommands < 5)
        {
            issues.Add(new SliceIssue("gcode_too_small", SliceIssueSeverity.Error, "G-code 文件过小或没有足够的运动命令。"));
        }

        if (!hasStart)
        {
            issues.Add(new SliceIssue("missing_start_sequence", SliceIssueSeverity.Error, "未识别到回零或平台校准开始序列。"));
        }

        if (!hasEnd)
        {
            issues.Add(new SliceIssue("missing_end_sequence", SliceIssueSeverity.Error, "未识别到关加热或电机释放结束序列。"));
        }

        // Priority is an explicit LAYER_COUNT, then the highest layer index plus one, then the
        // number of ;LAYER_CHANGE markers; the result is null when none appeared.
        var resolvedLayers = declaredLayerCount ?? declaredLayers ?? (fallbackLayers > 0 ? fallbackLayers : null);
        // Slicer-reported filament is preferred. Extrusion traced from E moves replaces it only
        // when it is missing or not positive.
        if ((filamentMm is null or <= 0) && extrudedFilamentMm > 0)
        {
            filamentMm = extrudedFilamentMm;
        }
        var summary = new GCodeSummary(file.Length, resolvedLayers, estimatedSeconds, filamentMm, hasStart, hasEnd);
        // When no tool change was seen, the probe still reports tool 0 as used.
        if (observedToolIndexes.Count == 0)
        {
            observedToolIndexes.Add(0);
        }

        return new GCodeInspection(summary, issues)
        {
            SourceIdentity = input?.Complete(),
            FirmwareMetadataProbe = new FirmwareMetadataProbe(
                normalizedValues,
                observedExtruderTemperature,
                observedBuildPlateTemperature,
                observedToolIndexes)
        };
    }

    /// <summary>
    /// Matches a hotend (M104) or bed (M140) temperature command whose text contains S0 anywhere.
    /// </summary>
    private static bool IsHeaterOff(string line) =>
        (line.StartsWith("M104", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("M140", StringComparison.OrdinalIgnoreCase)) &&
        line.Contains("S0", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Finds the prefix anywhere in the line, ignoring case, and parses the first number after it
    /// with invariant culture; ";TIME:5123" gives 5123. Returns null when the prefix is absent or
    /// no number follows.
    /// </summary>
    private static double? ParseMetadataNumber(string line, string prefix)
    {
        var index = line.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }

        var value = line[(index + prefix.Length)..].Trim();
        var match = NumberRegex().Match(value);
        return match.Success &&
            double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Converts Cura's filament figure to millimetres. "mm" is checked before "m" because "mm" also
    /// starts with "m": "1.25m" gives 1250, while "mm", a missing unit or any other unit leaves the
    /// number unchanged.
    /// </summary>
    private static double? ParseCuraFilamentMillimeters(string line)
    {
        const string prefix = ";FilamentUsed:";
        var index = line.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }

        var value = line[(index + prefix.Length)..].Trim();
        var match = NumberRegex().Match(value);
        if (!match.Success ||
            !double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
            !double.IsFinite(number))
        {
            return null;
        }

        var unit = value[(match.Index + match.Length)..].TrimStart();
        return unit.StartsWith("mm", StringComparison.OrdinalIgnoreCase)
            ? number
            : unit.StartsWith("m", StringComparison.OrdinalIgnoreCase)
                ? number * 1000
                : number;
    }

    /// <summary>
    /// Sums the d/h/m/s parts after the prefix into seconds; "1d 2h 3m 4s" gives 86400 + 7200 + 180
    /// + 4 = 93784. Returns null when no part matches or the total is zero.
    /// </summary>
    private static double? ParseOrcaDurationSeconds(string line)
    {
        const string prefix = "; estimated printing time (normal mode) =";
        if (!line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var total = 0.0;
        var matches = DurationPartRegex().Matches(line[prefix.Length..]);
        foreach (Match match in matches)
        {
            if (!double.TryParse(
                match.Groups[1].Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var amount))
            {
                return null;
            }

            // The unit letter is lower-cased because the regex matches case-insensitively.
            total += Char.ToLowerInvariant(match.Groups[2].Value[0]) switch
            {
                'd' => amount * 86400,
                'h' => amount * 3600,
                'm' => amount * 60,
                's' => amount,
                _ => 0
            };
        }

        return matches.Count > 0 && total > 0 ? total : null;
    }

    /// <summary>
    /// Adds the net forward filament of one command to totalExtrusion. Retractions are not counted,
    /// and the re-push that follows them is absorbed by the debt, so it is not counted either.
    /// </summary>
    private static void TrackFilamentUsage(
        string line,
        ref bool absoluteExtrusion,
        ref bool absoluteXyz,
        ref int toolIndex,
        IDictionary<int, ToolExtrusionState> states,
        ref double totalExtrusion)
    {
        // Text after ';' is dropped so that parameters inside trailing comments are not read.
        var commentStart = line.IndexOf(';');
        var effectiveLine = (commentStart >= 0 ? line[..commentStart] : line).Trim();
        if (effectiveLine.Length == 0)
        {
            return;
        }

        var tokens = effectiveLine.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var command = tokens[0].ToUpperInvariant();
        // A tool change only switches which state later moves update; the line carries nothing
        // else to track.
        if (TryParseToolCommand(command, out var changedTool))
        {
            toolIndex = changedTool;
            if (!states.ContainsKey(toolIndex))
            {
                states.Add(toolIndex, new ToolExtrusionState());
            }

            return;
        }

        if (command == "M82")
        {
            absoluteExtrusion = true;
            return;
        }

        if (command == "M83")
        {
            absoluteExtrusion = false;
            return;
        }

        // G91 makes E relative as well, whatever M82 said; G90 hands E back to the M82/M83 mode.
        if (command is "G90" or "G91")
        {
            absoluteXyz = command == "G90";
            return;
        }

        // The entry exists because tool 0 is seeded and every accepted tool change adds its own
        // entry.
        var state = states[toolIndex];
        // G92 E redefines the current position without moving filament, so nothing is added to the
        // total.
        if (command == "G92")
        {
            if (TryGetParameter(tokens, 'E', out var resetValue))
            {
                state.Position = resetValue;
            }

            return;
        }

        if ((command != "G0" && command != "G1") || !TryGetParameter(tokens, 'E', out var readValue))
        {
            return;
        }

        // E is treated as absolute only when both modes are absolute. From position 10, "G1 E12"
        // gives delta 2; in relative mode the same line adds 12 to the position.
        var delta = absoluteExtrusion && absoluteXyz ? readValue - state.Position : readValue;
        state.Position = absoluteExtrusion && absoluteXyz ? readValue : state.Position + readValue;

        // Example: at E10, "G1 E9" adds 1 to the debt. A following "G1 E10.5" spends 1 of its 1.5
        // repaying the debt and counts only 0.5.
        if (delta < 0)
        {
            state.RetractionDebt += -delta;
            return;
        }

        var deretraction = Math.Min(state.RetractionDebt, delta);
        state.RetractionDebt -= deretraction;
        totalExtrusion += Math.Max(0, delta - deretraction);
    }

    /// <summary>
    /// Returns the first token after the command that starts with the letter (in either case) and
    /// parses as a finite number. A bare "E" or "ENaN" is skipped and the search continues.
    /// </summary>
    private static bool TryGetParameter(IReadOnlyList<string> tokens, char parameter, out double value)
    {
        foreach (var token in tokens.Skip(1))
        {
            if (token.Length <= 1 || char.ToUpperInvariant(token[0]) != parameter)
            {
                continue;
            }

            if (double.TryParse(
                token.AsSpan(1),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value) && double.IsFinite(value))
            {
                return true;
            }
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Accepts "T" followed by digits only, for tools 0 to 31. "T", "T-1" and "T32" are not tool
    /// commands and fall through to the other checks.
    /// </summary>
    private static bool TryParseToolCommand(string command, out int toolIndex)
    {
        toolIndex = 0;
        return command.Length > 1 &&
            command[0] == 'T' &&
            int.TryParse(command.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out toolIndex) &&
            toolIndex is >= 0 and <= 31;
    }

    /// <summary>
    /// Accepts forms such as ";LAYER:3" and "; layer 3". Other casings, such as "Layer", do not
    /// match.
    /// </summary>
    [GeneratedRegex(@"^;\s*(?:LAYER|layer)\s*:?\s*(\d+)", RegexOptions.CultureInvariant)]
    private static partial Regex LayerRegex();

    [GeneratedRegex(@"^;\s*LAYER_COUNT\s*:\s*(\d+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LayerCountRegex();

    /// <summary>
    /// Matches a signed decimal such as "-1.5", "2." or ".75"; an exponent is not part of the
    /// match.
    /// </summary>
    [GeneratedRegex(@"[-+]?(?:\d+\.?\d*|\.\d+)", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRegex();

    /// <summary>
    /// Captures a number and its unit letter, such as "2h" or "1.5 m".
    /// </summary>
    [GeneratedRegex(@"(\d+(?:\.\d+)?)\s*([dhms])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex DurationPartRegex();
}
