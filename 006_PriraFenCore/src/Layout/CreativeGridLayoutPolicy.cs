namespace PriraFen.Core.Layout;

/// <summary>
/// Grid dimensions of mesh creation screens (root home + my creation collection).
/// Android derives columns from the window's actual width, rather than the physical
/// screen width (resolution) or configuration snapshot, to respond correctly to
/// multi-window / split-screen / orientation changes.
/// </summary>
public readonly record struct CreativeGridLayoutMetrics(
    int Span, int CardWidth, int CardHeight, int CollectionWidth);

/// <summary>
/// Pure layout policy for the isosquare creative grids. Android chooses columns
/// from the current logical width, so orientation and split-screen changes do
/// not inherit stale phone/tablet sizes.
/// </summary>
public static class CreativeGridLayoutPolicy
{
    /// <summary>Cell margin (spacing) in the creative grids.</summary>
    private const int GridSpacing = 8;

    /// <summary>
    /// Logical width at which Android shows two columns.
    /// </summary>
    private const int PadLandscapeThreshold = 900;
    /// <summary>Card height as a fraction of card width, common to Android and iOS.</summary>
    private const double CardAspectRatio = 0.522;

    /// <summary>
    /// Chooses up to three iOS columns from the logical width. For a width of 1000 the span is 2
    /// and the cells width is 740, so each card is (740 - 8) / 2 = 366 wide and 191 high.
    /// </summary>
    public static CreativeGridLayoutMetrics ResolveIos(double logicalWidth)
    {
        // Non-finite, zero or negative widths get a single 180-wide column whose height is 180 *
        // 0.522 rounded, which is 94.
        if (!double.IsFinite(logicalWidth) || logicalWidth <= 0)
            return new CreativeGridLayoutMetrics(1, 180, 94, 180);

        var collection = Math.Max(180, (int)Math.Floor(logicalWidth));
        // Thresholds are strict: exactly 1320 still gives two columns, and exactly 920 gives one.
        var span = collection > 1320 ? 3 : collection > 920 ? 2 : 1;
        var cellsWidth = span == 3
            ? 1120
            : span == 2
                ? 740
                : collection > 500
                    ? 460
                    : collection - 20;
        var maxCardWidth = (cellsWidth - GridSpacing * (span - 1)) / span;
        var cardHeight = (int)Math.Round(
            maxCardWidth * CardAspectRatio, MidpointRounding.AwayFromZero);
        return new CreativeGridLayoutMetrics(
            span, maxCardWidth, cardHeight, cellsWidth);
    }

    /// <summary>
    /// Android uses at most two columns, and the collection width is rebuilt from the card width so
    /// it always matches cards plus gaps.
    /// </summary>
    public static CreativeGridLayoutMetrics ResolveAndroid(double logicalWidth)
    {
        if (!double.IsFinite(logicalWidth) || logicalWidth <= 0)
            return new CreativeGridLayoutMetrics(1, 180, 94, 180);

        var collection = Math.Max(180, (int)Math.Floor(logicalWidth));
        var span = collection >= PadLandscapeThreshold ? 2 : 1;
        int maxCardWidth;
        if (span == 2)
        {
            // At 900 this gives (900 - 20 - 8) / 2 = 436. The 500 cap keeps very wide windows from
            // stretching the cards.
            maxCardWidth = Math.Clamp(
                (collection - 20 - GridSpacing) / 2, 180, 500);
        }
        else if (collection > 500)
        {
            maxCardWidth = 390;
        }
        else
        {
            // Widths between 180 and 220 still get a 180 card, which can be wider than the window
            // less its margins.
            maxCardWidth = Math.Max(180, collection - 40);
        }

        var cardHeight = (int)Math.Round(
            maxCardWidth * CardAspectRatio, MidpointRounding.AwayFromZero);
        var collectionWidth = maxCardWidth * span +
            GridSpacing * (span - 1);
        return new CreativeGridLayoutMetrics(
            span, maxCardWidth, cardHeight, collectionWidth);
    }
}
