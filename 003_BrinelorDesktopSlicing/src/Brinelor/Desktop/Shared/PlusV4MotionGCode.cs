/*
 * Checks G-code text against a five-command motion block: M400, M569, M201, M203, M204. Parse
 * turns a line into a normalized code, and only M569, M201, M203 and M204 also get a
 * letter-to-value map; RequiresFileModeCapability and Validate both build on it. Validate first
 * checks the expected block against fixed limits that depend on its M569 S value. It then scans
 * the file to find that block before the first move, match it command by command, and check later
 * lines against it. Errors are raised as InvalidDataException, and Validate returns the message as
 * a string.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.Shared;

internal static class PlusV4MotionGCode {
    internal const string FirmwareFeature = "file_m569_control";

    private static readonly Regex CommandPattern = new(
        @"^(?:N\d+\s*)?([GMTW]\d+(?:\.\d+)?)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex WordPattern = new(
        @"([A-Z])\s*([-+]?(?:\d+(?:\.\d*)?|\.\d+))?",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Semicolon comments, parenthesized comments and any "*" checksum are removed before matching.
    /// The code number is rewritten without leading zeros or its decimal part, so "N10 g01 X5"
    /// yields "G1", and a number too large for int throws. Parameters are collected only for M569,
    /// M201, M203 and M204; other commands get an empty map. With strictMotionCommands set, a
    /// dotted form of those four, such as "M204.1", is rejected.
    /// </summary>
    internal static Command? Parse(string line, bool strictMotionCommands = true) {
        string text = line.Split(';')[0];
        text = Regex.Replace(text, @"\([^)]*\)", "").Trim();
        int checksum = text.IndexOf('*');
        if (checksum >= 0) text = text[..checksum].TrimEnd();
        Match match = CommandPattern.Match(text);
        if (!match.Success) return null;
        string code = match.Groups[1].Value.ToUpperInvariant();
        if (!int.TryParse(code[1..].Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out int number)) {
            throw new InvalidDataException("G-code命令号超出范围。");
        }
        string normalized = $"{code[0]}{number.ToString(CultureInfo.InvariantCulture)}";
        if (strictMotionCommands && code.Contains('.') && normalized is "M569" or "M201" or "M203" or "M204") {
            throw new InvalidDataException("受控运动命令不支持子命令：" + code);
        }
        var words = new Dictionary<char, double?>();
        if (normalized is "M569" or "M201" or "M203" or "M204") {
            string suffix = text[match.Length..];
            int position = 0;
            // Only whitespace may separate one word from the next, and the trailing text is
            // checked after the loop, so stray characters fail the line. A letter without a
            // number, as in a bare "X", is kept with a null value, and a repeated letter throws.
            foreach (Match word in WordPattern.Matches(suffix)) {
                if (!string.IsNullOrWhiteSpace(suffix[position..word.Index])) throw new InvalidDataException("无效控制指令：" + text);
                char key = char.ToUpperInvariant(word.Groups[1].Value[0]);
                double? value = null;
                if (word.Groups[2].Success) {
                    if (!double.TryParse(word.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) || !double.IsFinite(parsed)) throw new InvalidDataException("无效控制参数：" + text);
                    value = parsed;
                }
                if (!words.TryAdd(key, value)) throw new InvalidDataException("重复控制参数：" + text);
                position = word.Index + word.Length;
            }
            if (!string.IsNullOrWhiteSpace(suffix[position..])) throw new InvalidDataException("无效控制指令：" + text);
        }
        return new Command(normalized, words);
    }

    internal static bool IsMotion(Command command) => command.Code is "G0" or "G1" or "G2" or "G3" or "G5" or "G00" or "G30" or "G01" or "G02" or "G12" or "G03" or "G53" or "G28" or "G29" or "G38.2" or "G38.3" or "G38.4" or "G38.5";

    /// <summary>
    /// Parsing is non-strict here, but malformed M569 words or an oversized code number still throw
    /// to the caller. The result is true if any M569 carries S.
    /// </summary>
    internal static bool RequiresFileModeCapability(IEnumerable<string> lines) {
        bool result = false;
        foreach (string source in lines) {
            Command? command = Parse(source, false);
            if (command?.Code != "M569") continue;
            if (command.Words.Keys.Any(key => !"SXYZIJKUVWET".Contains(key))) throw new InvalidDataException("M569包含不支持的参数：" + command.Canonical);
            result |= command.Words.ContainsKey('S');
        }
        return result;
    }

    internal static string? Validate(IEnumerable<string> lines, string expectedBlock) {
        Command[] expected;
        try {
            expected = [.. expectedBlock.Split('\n')
                .Select(line => Parse(line))
                .Where(c => c != null)
                .Cast<Command>()];
            ValidateBlock(expected);
            int index = 0;
            // Lines other than M400 are skipped until an M400 starts the match. A move, an
            // M201/M203/M204 or an M569 with S seen before that means the block came too late.
            // Once started, the next four parsed commands must equal the expected ones exactly,
            // with nothing between them.
            foreach (Command? parsed in lines.Select(line => Parse(line))) {
                if (parsed == null) continue;
                if (index < expected.Length) {
                    if (index == 0 && parsed.Code != "M400") {
                        bool firstOrdinaryMove = IsMotion(parsed) || parsed.Code is "M201" or "M203" or "M204";
                        if (!firstOrdinaryMove && !(parsed.Code == "M569" && parsed.Words.ContainsKey('S'))) continue;
                        return "首个运动或运动参数命令之前缺少完整的PlusV4模式块。";
                    }
                    if (parsed.Canonical != expected[index].Canonical) return "PlusV4模式块顺序或参数不一致：" + parsed.Canonical;
                    index++;
                    continue;
                }
                // After the block, mode changes are refused: an M569 with S, or an M201 or M203
                // that sets X or Y.
                bool changesMode = parsed.Code == "M569" && parsed.Words.ContainsKey('S') ||
                    parsed.Code is "M201" or "M203" && parsed.Words.Keys.Any(key => key is 'X' or 'Y');
                if (changesMode) return "模式块之后存在冲突指令：" + parsed.Canonical;
                if (parsed.Code == "M204") {
                    // S and P are capped by the block's M204 P, and T by its T. For a block "M204
                    // P600 T600", "M204 S500" passes, while "M204 T700" or a bare "M204 P" fails.
                    foreach (KeyValuePair<char, double?> word in parsed.Words.Where(p => p.Key is 'P' or 'S' or 'T')) {
                        double baseline = expected[4].Words[word.Key == 'T' ? 'T' : 'P']!.Value;
                        if (word.Value is > 0 && word.Value <= baseline) continue;
                        return "工艺加速度超过任务上限：" + parsed.Canonical;
                    }
                }
            }
            return index == expected.Length ? null : "最终文件缺少完整的PlusV4模式块。";
        } catch (InvalidDataException exception) { return exception.Message; }
    }

    private static void ValidateBlock(Command[] commands) {
        if (commands.Length != 5 || string.Join(',', commands.Select(c => c.Code)) != "M400,M569,M201,M203,M204") {
            throw new InvalidDataException("PlusV4模式块顺序必须为M400、M569、M201、M203、M204。");
        }
        // M569 must be exactly S0 or S1 with bare X and Y; a null or other mode fails the pattern.
        IReadOnlyDictionary<char, double?> select = commands[1].Words;
        double? mode = null;
        if (select.Count != 3 || !select.TryGetValue('S', out mode) || mode is not 0 and not 1
            || !select.ContainsKey('X') || !select.ContainsKey('Y') || select['X'] != null || select['Y'] != null) {
            throw new InvalidDataException("PlusV4模式必须为M569 S0/S1 X Y，不能改变其它轴或驱动索引。");
        }
        (Command Command, char Left, char Right, double FastLimit, double SlowLimit)[] axes = [
            (commands[2], 'X', 'Y', mode == 1 ? 600 : 5000, 600),
            (commands[3], 'X', 'Y', mode == 1 ? 150 : 250, mode == 1 ? 150 : 250),
            (commands[4], 'P', 'T', mode == 1 ? 600 : 1200, mode == 1 ? 600 : 1200)];
        // With S1, M201 X and Y may be at most 600, M203 at most 150, and M204 P and T at most
        // 600. S0 allows M201 X up to 5000, M203 up to 250 and M204 up to 1200. Each command needs
        // exactly its two letters, both positive, and a null value fails "is not > 0".
        foreach (var (command, left, right, fastLimit, slowLimit) in axes) {
            if (command.Words.Count != 2 || !command.Words.TryGetValue(left, out var x) || !command.Words.TryGetValue(right, out var y)
                || x is not > 0 || y is not > 0 || x > fastLimit || y > slowLimit) {
                throw new InvalidDataException("PlusV4模式块轴、参数或上限错误：" + command.Canonical);
            }
        }
    }

    /// <summary>
    /// Canonical sorts words by letter and prints values in invariant "G" format. So "M201 Y600
    /// X600.0" and "M201 X600 Y600" both become "M201 X600 Y600", and Validate compares commands by
    /// this string.
    /// </summary>
    internal sealed record Command(string Code, IReadOnlyDictionary<char, double?> Words) {
        internal string Canonical => Code + string.Concat(Words.OrderBy(p => p.Key).Select(p => $" {p.Key}{p.Value?.ToString("G", CultureInfo.InvariantCulture)}"));
    }
}
