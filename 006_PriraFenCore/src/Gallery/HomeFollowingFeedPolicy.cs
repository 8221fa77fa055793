/*
 * Filters candidates to a 30-day window ending at now, keeps one entry per model id, caps each
 * author at three, then interleaves authors so one prolific author cannot fill the feed.
 * ShouldShow pairs with Select's result: the feed appears only in category 88 and only when at
 * least one item was picked.
 */
namespace PriraFen.Core.Gallery;

/// <summary>
/// Selects the fixed "recommend" albums displayed in the Following tab.
/// The policy deliberately keeps no state and receives the clock as a parameter
/// so it does not depend on ambient time.
/// </summary>
public static class HomeFollowingFeedPolicy
{
    public const int RecommendationCategoryId = 88;
    public const int MaxItems = 10;
    public const int MaxItemsPerAuthor = 3;
    public static readonly TimeSpan LookbackWindow = TimeSpan.FromDays(30);

    public static IReadOnlyList<HomeFollowingFeedCandidate> Select(
        IEnumerable<HomeFollowingFeedCandidate>? candidates,
        DateTimeOffset now)
    {
        if (candidates is null)
        {
            return [];
        }

        // Both bounds are inclusive; items with blank ids or a PublishedAt later than now are
        // discarded.
        var cutoff = now - LookbackWindow;
        // Model and author ids compare case-insensitively; for a repeated model id only the newest
        // copy survives.
        var deduplicated = candidates
            .Where(candidate => candidate is not null
                && !string.IsNullOrWhiteSpace(candidate.ModelId)
                && !string.IsNullOrWhiteSpace(candidate.AuthorId)
                && candidate.PublishedAt >= cutoff
                && candidate.PublishedAt <= now)
            .GroupBy(candidate => candidate.ModelId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(candidate => candidate.PublishedAt).First())
            .GroupBy(candidate => candidate.AuthorId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(candidate => candidate.PublishedAt)
                .ThenBy(candidate => candidate.ModelId, StringComparer.Ordinal)
                .Take(MaxItemsPerAuthor)
                .ToArray())
            .Where(group => group.Length > 0)
            .ToList();

        var selected = new List<HomeFollowingFeedCandidate>(MaxItems);
        // Round-robin: pass k takes each author's k-th newest item, newest first, with ties broken
        // by ordinal ModelId. Example: A has three items and B has one; pass 0 adds A1 and B1,
        // pass 1 adds A2, pass 2 adds A3, stopping early at ten.
        for (var authorItemIndex = 0; authorItemIndex < MaxItemsPerAuthor && selected.Count < MaxItems; authorItemIndex++)
        {
            foreach (var candidate in deduplicated
                .Where(group => group.Length > authorItemIndex)
                .Select(group => group[authorItemIndex])
                .OrderByDescending(candidate => candidate.PublishedAt)
                .ThenBy(candidate => candidate.ModelId, StringComparer.Ordinal))
            {
                selected.Add(candidate);
                if (selected.Count == MaxItems)
                {
                    break;
                }
            }
        }

        return selected;
    }

    public static bool ShouldShow(int categoryId, int itemCount)
        => categoryId == RecommendationCategoryId && itemCount > 0;
}
