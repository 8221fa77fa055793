/*
 * Converts durations between whole seconds and text. Format writes text with Chinese units. Parse
 * reads either a colon-separated TimeSpan string or unit-tagged days, hours, minutes and seconds,
 * and returns null for anything it cannot read.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PriraFen.Core.Printers;

/// <summary>Canonical, protocol-neutral formatting and parsing for persisted print durations.</summary>
public static class PrintDuration
{
    public static string Format(long? seconds)
    {
        // Null or negative input gives an empty string, not a zero duration.
        if (seconds is null or < 0) return string.Empty;
        var value = seconds.Value;
        // Days are never split out. For example, 125 gives 2 分 5 秒, 3725 gives 1 小时 2 分 5 秒, and
        // 90000 gives 25 小时 0 分 0 秒.
        if (value < 3600)
            return value < 60 ? $"{value} 秒" : $"{value / 60} 分 {value % 60} 秒";
        return $"{value / 3600} 小时 {(value / 60) % 60} 分 {value % 60} 秒";
    }

    public static long? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        // Colon forms are parsed with the invariant culture and fractional seconds are truncated;
        // text that fails this parse falls through to the unit pattern.
        if (text.Contains(':') && TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var time))
            return time.TotalSeconds < 0 ? null : (long)time.TotalSeconds;
        // Every unit is optional but must appear in day, hour, minute, second order, and "min" is
        // tried before "m".
        var match = Regex.Match(text,
            @"^\s*(?:(?<d>\d+)\s*(?:d|天))?\s*(?:(?<h>\d+)\s*(?:h|小时))?\s*(?:(?<m>\d+)\s*(?:min|m|分钟|分))?\s*(?:(?<s>\d+)\s*(?:s|秒))?\s*$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
            TimeSpan.FromMilliseconds(100));
        if (!match.Success || !new[] { "d", "h", "m", "s" }.Any(key => match.Groups[key].Success)) return null;
        try
        {
            long Number(string key) => match.Groups[key].Success
                ? long.Parse(match.Groups[key].Value, CultureInfo.InvariantCulture) : 0;
            // A digit run too large for long.Parse, or an overflowing checked sum, returns null.
            // For example, "1h 30min" gives 5400.
            checked { return Number("d") * 86400 + Number("h") * 3600 + Number("m") * 60 + Number("s"); }
        }
        catch (OverflowException) { return null; }
    }
}
