namespace PriraFen.Core.Gallery.Search;

/// <summary>
/// Keeps each platform's visible result contract from scanning and appending the
/// entire candidate set while following cursors.
/// </summary>
public static class SearchPageFillPolicy
{
    /// <summary>
    /// Returns whether another cursor page is needed to complete the first visible page.
    /// Local pure-Latin filtering can remove fetched candidates, so callers must
    /// stop when a server page has no cursor or when no candidates were returned.
    /// </summary>
    public static bool NeedsMoreResults(
        int initialCount,
        int currentCount,
        int pageSize,
        bool serverPageHasItems)
        => serverPageHasItems && (long)currentCount - initialCount < pageSize;
}
