/*
 * Builds file names that stay valid across platforms. Stem turns a raw name into a readable stem:
 * it replaces path-forbidden and control characters with underscores, trims it, falls back to a
 * default when nothing is left, applies NFC normalization, prefixes reserved device names and
 * keeps at most 80 runes. FileName checks the suffix, subtracts its UTF-8 size from the 240-byte
 * budget and cuts the stem to fit. Unique records each name in a set the caller owns, retrying
 * with a fragment of the identity and then a counter when a name is already taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brinelor.Desktop.Shared;

/// <summary>
/// UTF-8 byte budget + NFC + Windows reserved-name defense.
/// </summary>
internal static class PortableFileName
{
    internal const int MaximumFileNameBytes = 240;

    internal static string FileName(string name, string suffix, string fallback = "item")
    {
        ArgumentNullException.ThrowIfNull(suffix);
        // Bad suffix characters are rejected rather than replaced, because the suffix is appended
        // verbatim after the stem is cut.
        if (suffix.Any(c => "<>:\"/\\|?*".Contains(c) || char.IsControl(c))) throw new ArgumentException("文件后缀包含不可移植字符。", nameof(suffix));
        suffix = Normalize(suffix);
        var suffixBytes = Encoding.UTF8.GetByteCount(suffix);
        // Example: ".json" is 5 bytes, which leaves 235 bytes for the stem; a suffix of 240 bytes
        // or more throws.
        var stemBudget = MaximumFileNameBytes - suffixBytes;
        if (stemBudget < 1) throw new ArgumentOutOfRangeException(nameof(suffix), "完整后缀超过文件名预算。");
        var stem = LimitUtf8(Stem(name, fallback), stemBudget);
        // The stem can come back empty when the budget is smaller than its first rune, for example
        // a 3-byte character with a 2-byte budget.
        if (stem.Length == 0) stem = LimitUtf8(Stem(fallback, "item"), stemBudget);
        // Truncation can expose a reserved name even after Stem's check: "CONFIG" cut to 3 bytes
        // becomes "CON".
        if (IsReserved(stem)) stem = LimitUtf8("_" + stem, stemBudget);
        if (stem.Length == 0) throw new ArgumentOutOfRangeException(nameof(suffix), "后缀未留下可读主干预算。");
        return stem + suffix;
    }

    internal static string Unique(ISet<string> used, string name, string suffix, Guid identity)
    {
        var file = FileName(name, suffix);
        if (used.Add(file)) return file;
        // The first 8 hex digits of the identity.
        var shortIdentity = identity.ToString("N")[..8];
        // Disambiguators go into the suffix, so FileName cuts the stem and never the
        // disambiguator.
        file = FileName(name, "-" + shortIdentity + suffix);
        // Numbering starts at 2 because the identity-only name counts as the first variant.
        var ordinal = 2;
        while (!used.Add(file))
        {
            file = FileName(name, "-" + shortIdentity + "-" + ordinal + suffix);
            ordinal++;
        }
        return file;
    }

    internal static string LimitUtf8(string value, int maximumBytes)
    {
        var result = new StringBuilder();
        var bytes = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            // Whole runes are kept or dropped, so no multi-byte sequence is split, and the loop
            // stops at the first rune that does not fit.
            if (bytes + rune.Utf8SequenceLength > maximumBytes) break;
            result.Append(rune.ToString());
            bytes += rune.Utf8SequenceLength;
        }
        // Trimming after the cut can leave the result shorter than the budget, or empty.
        return result.ToString().TrimEnd(' ', '.');
    }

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
        var safe = new string((name ?? string.Empty).Trim().Select(c => "<>:\"/\\|?*".Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        safe = safe.Trim(' ', '.', '_');
        if (safe.Length == 0) safe = fallback;
        safe = Normalize(safe);
        if (IsReserved(safe)) safe = "_" + safe;
        // Trailing spaces and dots exposed by the 80-rune cap are trimmed again.
        return string.Concat(safe.EnumerateRunes().Take(maximumRunes).Select(rune => rune.ToString())).TrimEnd(' ', '.');
    }

    private static bool IsReserved(string value)
    {
        // Only the text before the first dot is compared, so "nul.txt" counts as reserved.
        var first = value.Split('.')[0];
        return first.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || first.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || first.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || first.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || first.Equals("CONIN$", StringComparison.OrdinalIgnoreCase)
            || first.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase)
            || (first.Length == 4
                && (first.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || first.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && first[3] is >= '1' and <= '9');
    }

    private static string Normalize(string value)
    {
        // Enumerating runes turns unpaired surrogates into U+FFFD before normalization.
        return string.Concat(value.EnumerateRunes().Select(rune => rune.ToString())).Normalize(NormalizationForm.FormC);
    }
}
