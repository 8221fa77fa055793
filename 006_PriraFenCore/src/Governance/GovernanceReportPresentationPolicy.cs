/*
 * Normalizes report target types and chooses localization resource keys for report titles and
 * report reasons. Any target other than "user" or "comment" is treated as "mesh_group", including
 * null, blank and unknown values. Title lookup therefore always returns a key. For reasons, one
 * method decides whether the raw text must be replaced by a localized string, and the other picks
 * that string's key by keyword.
 */
namespace PriraFen.Core.Governance;

public static class GovernanceReportTargetPolicy
{
    public static string Normalize(string? targetType) =>
        targetType?.Trim().ToLowerInvariant() switch
        {
            "user" => "user",
            "comment" => "comment",
            _ => "mesh_group"
        };

    public static string ResolveTitleResourceKey(string? targetType) =>
        Normalize(targetType) switch
        {
            "user" => "Governance_Report_Author",
            "comment" => "Governance_Report_Comment",
            _ => "Governance_Report_Model"
        };
}

public static class GovernanceReportReasonDisplayPolicy
{
    /// <summary>
    /// A fallback is needed when the text is blank. For a language starting with "zh" in any
    /// casing, it is also needed when the text has no character in U+4E00–U+9FFF; for example,
    /// "zh-Hans" with "Spam" returns true.
    /// </summary>
    public static bool RequiresLocalizedFallback(string? text, string? language)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        // The `!= true` comparison also sends a null language here, so any non-blank text is shown
        // unchanged for null or non-"zh" languages.
        if (language?.StartsWith("zh", StringComparison.OrdinalIgnoreCase) != true)
            return false;
        return !text.Any(character => character is >= '\u4E00' and <= '\u9FFF');
    }

    public static string ResolveFallbackResourceKey(string? code, string? text)
    {
        var reason = $"{code} {text}".ToLowerInvariant();
        if (reason.Contains("spam", StringComparison.Ordinal) ||
            reason.Contains("mislead", StringComparison.Ordinal))
            return "Governance_ReportReason_SpamMisleading";
        if (reason.Contains("copyright", StringComparison.Ordinal) ||
            reason.Contains("intellectual", StringComparison.Ordinal))
            return "Governance_ReportReason_Copyright";
        if (reason.Contains("harass", StringComparison.Ordinal) ||
            reason.Contains("hate", StringComparison.Ordinal))
            return "Governance_ReportReason_Harassment";
        if (reason.Contains("inappropriate", StringComparison.Ordinal) ||
            reason.Contains("illegal", StringComparison.Ordinal) ||
            reason.Contains("violence", StringComparison.Ordinal) ||
            reason.Contains("sexual", StringComparison.Ordinal))
            return "Governance_ReportReason_Inappropriate";
        // Used when no keyword matched, including when both code and text are null.
        return "Governance_Other";
    }
}
