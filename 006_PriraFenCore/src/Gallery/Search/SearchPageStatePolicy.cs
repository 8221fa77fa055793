/*
 * Maps each search step to one SearchPageState: idle states depend only on whether history exists,
 * and a blank query or exact-id navigation returns to them instead of loading.
 */
namespace PriraFen.Core.Gallery.Search;

/// <summary>
/// Keeps the empty, loading, successful, and failed result regions mutually
/// exclusive on every client.
/// </summary>
public static class SearchPageStatePolicy
{
    public static SearchPageState ResolveInitial(bool hasHistory)
        => hasHistory ? SearchPageState.InitialWithHistory : SearchPageState.InitialEmpty;

    public static SearchPageState BeginSearch(string? query, bool hasHistory)
        => string.IsNullOrWhiteSpace(query) ? ResolveInitial(hasHistory) : SearchPageState.Loading;

    public static SearchPageState ResolveAfterExactIdNavigation(bool hasHistory)
        => ResolveInitial(hasHistory);

    /// <summary>
    /// Failure outranks the count, so a failed request never shows NoResults; a count of zero or
    /// less counts as empty.
    /// </summary>
    public static SearchPageState CompleteSearch(bool requestSucceeded, int resultCount)
        => !requestSucceeded ? SearchPageState.Error
            : resultCount <= 0 ? SearchPageState.NoResults
            : SearchPageState.Results;
}
