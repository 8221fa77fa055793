namespace PriraFen.Core.Layout;

/// <summary>
/// Empty Home sizing contract shared by Android and iOS.
/// </summary>
public readonly record struct HomeGridLayoutMetrics(
    int Span, int Spacing, int CardWidth);

/// <summary>
/// Computes a Home's empty-grid layout from its current logical width.
/// </summary>
public static class HomeGridLayoutPolicy
{
    /// <summary>Smallest column count that can present a useful model grid.</summary>
    private const int MinimumSpan = 2;

    /// <summary>Conservative logical cell width used only to choose columns.</summary>
    private const int EstimatedCellWidth = 184;

    /// <summary>Total horizontal page padding shared across implementations.</summary>
    private const int HorizontalPadding = 24;

    /// <summary>Shared spacing between adjacent model cells.</summary>
    private const int GridSpacing = 12;

    /// <summary>Card width used when no valid window width is known.</summary>
    private const int FallbackCardWidth = 180;

    /// <summary>
    /// Resolves the empty-grid metrics for a Home view.
    /// </summary>
    /// <param name="logicalWidth">Current window width in display-independent logical units.</param>
    public static HomeGridLayoutMetrics Resolve(double logicalWidth)
    {
        // Invalid widths fall back to two 180-wide columns instead of producing zero or negative
        // sizes.
        if (!double.IsFinite(logicalWidth) || logicalWidth <= 0)
            return new HomeGridLayoutMetrics(
                MinimumSpan, GridSpacing, FallbackCardWidth);

        var available = Math.Max(1, (int)Math.Floor(logicalWidth));
        // Integer division picks columns. 400 / 184 gives 2 and 1000 / 184 gives 5, and never
        // fewer than two.
        var span = Math.Max(MinimumSpan, available / EstimatedCellWidth);
        var gapWidth = (span - 1) * GridSpacing;
        // At 1000 this is (1000 - 24 - 48) / 5 = 185. The floor of 1 keeps very small widths from
        // giving a zero or negative card.
        var cardWidth = Math.Max(
            1, (available - HorizontalPadding - gapWidth) / span);
        return new HomeGridLayoutMetrics(span, GridSpacing, cardWidth);
    }
}
