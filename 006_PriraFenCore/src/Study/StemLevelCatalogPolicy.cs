/*
 * Names level catalog files and decides which levels to offer. Levels 1 to 3 are supported.
 * ResolveAvailableLevels prefers per-level course counts and builds a single level 1 from the
 * legacy count only when no supported split level is present.
 */
namespace PriraFen.Core.Study;

public sealed record StemLevelSummary(int LevelNumber, int CourseCount, bool UsesLegacyFallback);

public static class StemLevelCatalogPolicy
{
    public const int MaximumSupportedLevel = 3;
    private static readonly IReadOnlyList<int> SupportedLevelNumbers = Array.AsReadOnly(
    [
        1,
        2,
        MaximumSupportedLevel
    ]);

    public static IReadOnlyList<int> SupportedLevels => SupportedLevelNumbers;

    public static string BuildLevelFileName(int levelNumber, string language)
    {
        ValidateLevel(levelNumber);
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        // For example, level 2 and "en" give "list_level2_en.json".
        return $"list_level{levelNumber}_{language}.json";
    }

    public static string BuildLegacyFileName(string language)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        // The legacy name has no level, e.g. "list_en.json".
        return "list_" + language + ".json";
    }

    public static IReadOnlyList<StemLevelSummary> ResolveAvailableLevels(
        IReadOnlyDictionary<int, int> splitCourseCounts,
        int? legacyCourseCount)
    {
        ArgumentNullException.ThrowIfNull(splitCourseCounts);
        // Keys outside 1-3 are dropped silently, while a negative count for a kept key throws;
        // results are sorted by level.
        var levels = splitCourseCounts
            .Where(entry => SupportedLevelNumbers.Contains(entry.Key))
            .OrderBy(entry => entry.Key)
            .Select(entry => new StemLevelSummary(
                entry.Key,
                ValidateCourseCount(entry.Value),
                false))
            .ToArray();
        if (levels.Length > 0)
        {
            return levels;
        }
        // The legacy summary is always level 1 with UsesLegacyFallback set. With no split levels
        // and no legacy count the result is empty.
        return legacyCourseCount is { } count
            ? [new StemLevelSummary(1, ValidateCourseCount(count), true)]
            : [];
    }

    private static void ValidateLevel(int levelNumber)
    {
        if (!SupportedLevelNumbers.Contains(levelNumber))
        {
            throw new ArgumentOutOfRangeException(nameof(levelNumber), levelNumber, $"仅支持 Level 1-{MaximumSupportedLevel}。");
        }
    }

    private static int ValidateCourseCount(int courseCount)
    {
        if (courseCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(courseCount), courseCount, "课程数量不能为负数。");
        }
        return courseCount;
    }
}
