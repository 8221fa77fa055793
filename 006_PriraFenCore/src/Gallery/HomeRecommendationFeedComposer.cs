/*
 * Builds one ordered, duplicate-free list for a Home category: category 88 puts following items
 * before recommendations, -1 shows themes, and any other id shows recommendations; null sources
 * count as empty.
 */
namespace PriraFen.Core.Gallery;

/// <summary>
/// Keeps the Home tab's fixed following-author items ahead of the
/// recommendations in the recommendation category, while removing duplicates.
/// </summary>
public static class HomeRecommendationFeedComposer
{
    public static IReadOnlyList<T> Compose<T>(
        int categoryId,
        IEnumerable<T>? themes,
        IEnumerable<T>? followingItems,
        IEnumerable<T>? recommendations,
        Func<T, string> keySelector)
    {
        ArgumentNullException.ThrowIfNull(keySelector);

        IEnumerable<T> ordered = categoryId switch
        {
            HomeFollowingFeedPolicy.RecommendationCategoryId => (followingItems ?? []).Concat(recommendations ?? []),
            -1 => themes ?? [],
            _ => recommendations ?? [],
        };

        var result = new List<T>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in ordered)
        {
            if (item is null) continue;
            var key = keySelector(item);
            // The first item with a given key, ignoring case, wins, so a following item hides its
            // recommendation duplicate; items with blank keys are never deduplicated.
            if (string.IsNullOrWhiteSpace(key) || seen.Add(key))
            {
                result.Add(item);
            }
        }

        return result;
    }
}
