/*
 * Turns free-form names into portable file names. Stem replaces reserved and control characters
 * with underscores, trims, falls back, composes to NFC, prefixes reserved device names and caps
 * the rune count. FileName then checks the suffix, gives the stem whatever is left of a 240-byte
 * UTF-8 budget after the suffix, and trims it with LimitUtf8. Unique adds collision handling on
 * top, using a caller-owned set that it mutates: it tries the plain name, then an identity tag,
 * then a counter. Whether case variants collide depends on the set's own comparer.
 */
using System.Text;

namespace Brinelor.Desktop.Shared;

/// <summary>把用户命令名、模板名和资料包条目转换为可跨设备保存的文件名。</summary>
internal static class PortableFileName
{
    /// <summary>
    /// Byte budget for stem plus suffix together; for example, the suffix ".json" uses 5 bytes and
    /// leaves 235 for the stem.
    /// </summary>
    internal const int MaximumFileNameBytes = 240;

    internal static string FileName(string name, string suffix, string fallback = "item")
    {
        ArgumentNullException.ThrowIfNull(suffix);
        // The suffix is rejected rather than sanitized, because it is treated as
        // caller-controlled.
        if (suffix.Any(c => "<>:\"/\\|?*".Contains(c) || char.IsControl(c)))
            throw new ArgumentException("文件后缀包含不可移植字符。", nameof(suffix));
        suffix = Normalize(suffix);
        int suffixBytes = Encoding.UTF8.GetByteCount(suffix);
        int maximumStemBytes = MaximumFileNameBytes - suffixBytes;
        if (maximumStemBytes < 1)
            throw new ArgumentOutOfRangeException(nameof(suffix), "完整后缀超过文件名预算。");
        // Stem caps the name at 80 runes, and LimitUtf8 then cuts by bytes; 80 CJK characters are
        // 240 bytes, so with ".json" only 78 survive (234 bytes, while a 79th would need 237).
        string stem = LimitUtf8(Stem(name, fallback), maximumStemBytes);
        // Truncation plus the trailing trim can leave nothing, for example when the first rune is
        // wider than the budget.
        if (stem.Length == 0) stem = LimitUtf8(Stem(fallback, "item"), maximumStemBytes);
        // Truncation can create a reserved name, such as "CONSOLE" cut to "CON", so the check runs
        // again; the added "_" can overflow the budget, hence the second cut.
        if (IsReserved(stem)) stem = LimitUtf8("_" + stem, maximumStemBytes);
        if (stem.Length == 0)
            throw new ArgumentOutOfRangeException(nameof(suffix), "后缀未留下可读主干预算。");
        return stem + suffix;
    }

    /// <summary>用稳定身份修正跨平台大小写碰撞，已经唯一的旧名称保持不变。</summary>
    internal static string Unique(ISet<string> used, string name, string suffix, Guid identity)
    {
        var result = FileName(name, suffix);
        // Add returns false when the name is already present, so a name that is already unique is
        // kept unchanged.
        if (used.Add(result)) return result;
        // The first 8 hex digits of the Guid; "Bolt" gives "Bolt-<tag>.json", then
        // "Bolt-<tag>-2.json", "-3" and so on.
        var tag = identity.ToString("N")[..8];
        result = FileName(name, "-" + tag + suffix);
        int duplicate = 2;
        // Each attempt is added to the set, so every name returned is recorded for later calls.
        while (!used.Add(result))
        {
            result = FileName(name, "-" + tag + "-" + duplicate + suffix);
            duplicate++;
        }
        return result;
    }

    /// <summary>
    /// Walks by Rune so surrogate pairs are never split, and stops at the first rune that would
    /// overflow; the trailing trim can leave the result below the budget, and a budget of zero or
    /// less yields "".
    /// </summary>
    internal static string LimitUtf8(string value, int maximumBytes)
    {
        var result = new StringBuilder();
        int bytes = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            if (bytes + rune.Utf8SequenceLength > maximumBytes) break;
            result.Append(rune.ToString());
            bytes += rune.Utf8SequenceLength;
        }
        return result.ToString().TrimEnd(' ', '.');
    }

    /// <summary>
    /// Same cut as LimitUtf8 but counted in UTF-16 units and with no trimming; an emoji needs 2
    /// units, so with a limit of 1 it is dropped.
    /// </summary>
    internal static string LimitUtf16(string value, int maximumUnits)
    {
        var result = new StringBuilder();
        foreach (var rune in value.EnumerateRunes())
        {
            if (result.Length + rune.Utf16SequenceLength > maximumUnits) break;
            result.Append(rune.ToString());
        }
        return result.ToString();
    }

    internal static string Stem(string name, string fallback = "item", int maximumRunes = 80)
    {
        // A null name is treated as empty.
        var sanitized = new string((name ?? string.Empty).Trim()
            .Select(c => "<>:\"/\\|?*".Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        // Underscores are trimmed too, so "???" becomes "___" and then "", which selects the
        // fallback; the fallback itself skips character replacement.
        sanitized = sanitized.Trim(' ', '.', '_');
        if (sanitized.Length == 0) sanitized = fallback;
        sanitized = Normalize(sanitized);
        if (IsReserved(sanitized)) sanitized = "_" + sanitized;
        // The rune cap is applied after the "_" prefix, so the prefix counts toward the 80.
        return string.Concat(sanitized.EnumerateRunes().Take(maximumRunes)
            .Select(rune => rune.ToString())).TrimEnd(' ', '.');
    }

    private static bool IsReserved(string value)
    {
        // Only the part before the first dot is tested, so "nul.tar.gz" is reserved; COM/LPT need
        // exactly one digit 1–9, so "COM0" and "COM10" pass.
        var root = value.Split('.', StringSplitOptions.None)[0];
        return root.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || root.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || root.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || root.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || root.Equals("CONIN$", StringComparison.OrdinalIgnoreCase)
            || root.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase)
            || ((root.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                || root.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && root.Length == 4
                && root[3] is >= '1' and <= '9');
    }

    /// <summary>
    /// EnumerateRunes turns lone surrogates into U+FFFD before NFC, which joins "e" plus a
    /// combining acute into "é".
    /// </summary>
    private static string Normalize(string value)
        => string.Concat(value.EnumerateRunes().Select(rune => rune.ToString()))
            .Normalize(NormalizationForm.FormC);
}
