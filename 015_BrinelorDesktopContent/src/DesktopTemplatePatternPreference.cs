/*
 * Checks and cleans pattern-id lists for recent and favorite use.
 */
namespace Brinelor.Desktop.Content;

public static class DesktopTemplatePatternPreference
{
    public const int MaximumRecent = 12;
    public const int MaximumFavorite = 48;
    /// <summary>
    /// 1 to 64 characters, only lowercase ASCII letters, digits or hyphens.
    /// </summary>
    public static bool IsValidId(string? id) => id is { Length: > 0 and <= 64 }
        && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'z' or '-');
    /// <summary>
    /// A null list passes; otherwise it must be within the limit, with no invalid or repeated ids.
    /// </summary>
    public static bool IsValidList(IReadOnlyList<string>? ids, int maximum) => ids is null
        || ids.Count <= maximum && ids.All(IsValidId) && ids.Distinct(StringComparer.Ordinal).Count() == ids.Count;
    /// <summary>
    /// Drops bad and repeated ids, keeping first occurrences in order, then truncates to maximum.
    /// </summary>
    public static IReadOnlyList<string> Sanitize(IReadOnlyList<string?> ids, int maximum)
        => ids.Where(IsValidId).Distinct(StringComparer.Ordinal).Take(maximum).ToArray()!;
}
