namespace PriraFen.Core.Gallery.Search;

/// <summary>
/// Only pure-Latin searches of at least two letters require a local
/// original-metadata recheck. A hit is not accepted merely because the search
/// engine returned it; the given fields must still contain the Latin token with
/// adjacent-letter boundaries and at most one trailing 's'.
/// </summary>
public static class LatinSearchMatchPolicy
{
    public static bool NeedsOriginalMetadata(string? query)
        => query is not null
            && System.Text.RegularExpressions.Regex.IsMatch(query.Trim(), "^[a-zA-Z]{2,}$");

    public static bool Keep(string? query, IEnumerable<string> fields)
    {
        query = query?.Trim();
        // Queries that are not pure Latin of two or more letters are always kept unfiltered.
        if (query is null || !NeedsOriginalMetadata(query)) return true;

        var combined = string.Join(
            "\n",
            fields.Where(value => !string.IsNullOrEmpty(value)));
        // If the plain substring is absent, the hit is dropped because the given fields
        // do not contain the token.
        if (!combined.Contains(query, StringComparison.OrdinalIgnoreCase))
            return false;

        // Letter boundaries with an optional trailing 's' block Head/Headphones
        // while keeping House/Houses, within a 100 ms time budget.
        return System.Text.RegularExpressions.Regex.IsMatch(
            combined,
            "(?<![a-zA-Z])" + System.Text.RegularExpressions.Regex.Escape(query) + "s?(?![a-zA-Z])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));
    }
}
