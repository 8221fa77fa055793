namespace PriraFen.Core.Modeling;

public static class WrappedTextInputPolicy
{
    public static bool TryPrepare(string? text, int maximumLines, out string normalized)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLines);

        // Splitting on line breaks drops empty entries, so "a\n\nb" gives 2 parts, not 3.
        var lines = (text ?? string.Empty).Split(
            new[] { "\r\n", "\r", "\n" },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        normalized = string.Join(' ', lines);
        // Empty or whitespace-only text is rejected; normalized still holds the space-joined
        // result.
        return lines.Length > 0 && lines.Length <= maximumLines;
    }
}
