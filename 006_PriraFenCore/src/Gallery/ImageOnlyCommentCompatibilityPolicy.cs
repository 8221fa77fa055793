namespace PriraFen.Core.Gallery;

/// <summary>
/// Sends an invisible marker as the text of comments that only carry images,
/// and hides that marker again when the comment is displayed.
/// </summary>
public static class ImageOnlyCommentCompatibilityPolicy
{
    private const string ImageOnlyMarker = "\u2060";

    public static string ToServerContent(string? content, bool hasImages)
    {
        var normalized = content?.Trim() ?? string.Empty;
        // Whitespace-only text with images becomes the marker; without images the empty string is
        // sent as is.
        return normalized.Length == 0 && hasImages
            ? ImageOnlyMarker
            : normalized;
    }

    /// <summary>
    /// Only an exact match with the marker is hidden; text that merely contains it is shown
    /// unchanged.
    /// </summary>
    public static string ToDisplayContent(string? content)
        => string.Equals(content, ImageOnlyMarker, StringComparison.Ordinal)
            ? string.Empty
            : content ?? string.Empty;
}
