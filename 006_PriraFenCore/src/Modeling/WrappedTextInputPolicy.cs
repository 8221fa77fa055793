namespace PriraFen.Core.Modeling;

public static class WrappedTextInputPolicy
{
    public static bool TryPrepare(string? text, int maximumLines, out string normalized)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLines);

        // Splitting on any whitespace drops empty entries, so "a\n\nb" gives 2 parts, not 3.
        var lines = (text ?? string.Empty).Split(
            (char[]?)null,
            StringSplitOptions.RemoveEmptyEntries);
        normalized = string.Join(' ', lines);
        // Empty or whitespace-only text is rejected; normalized still holds the space-joined
        // result.
        return lines.Length > 0 && lines.Length <= maximumLines;
    }
}
