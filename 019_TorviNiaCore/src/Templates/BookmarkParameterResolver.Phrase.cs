using System.Globalization;

namespace TorviNia.Core.Templates;

/// <summary>
/// Culture-sensitive numeric placeholders format via
/// <see cref="CultureInfo.InvariantCulture"/>, so templates carry
/// locale-free numeric strings.
/// </summary>
public static partial class BookmarkParameterResolver
{
    /// <summary>
    /// Compose a callout-bookmark phrase by key with positional placeholder
    /// substitution. Double arguments are rounded to 4 decimal digits and the
    /// result is formatted via <see cref="CultureInfo.InvariantCulture"/>.
    /// </summary>
    public static string Phrase(string key, params object?[] args)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The indexer throws KeyNotFoundException for an unknown key rather than returning null.
        var pattern = Phrases[key];
        // Without arguments the pattern is returned unformatted, so literal braces and slots stay
        // as written.
        if (args is null || args.Length == 0) return pattern;

        // Pre-format double args.
        var formatted = args.Select(a => a switch
        {
            double d => R(d, 4),
            _ => a,
        }).ToArray();

        // InvariantCulture makes the rounded doubles use '.' as decimal separator whatever the
        // thread culture, so 2.5 stays "2.5". Throws FormatException if the pattern has a slot
        // index at or beyond args.Length.
        return string.Format(CultureInfo.InvariantCulture, pattern, formatted);
    }

    /// <summary>
    /// Number of distinct <c>{N}</c> placeholder indices in a phrase
    /// pattern.
    /// </summary>
    public static int PlaceholderCount(string pattern) =>
        System.Text.RegularExpressions.Regex
            .Matches(pattern ?? "", @"\{(\d+)\}")
            .Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.Ordinal)
            .Count();
}
