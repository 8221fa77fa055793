using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Stencil;

/// A <see cref="StencilArtSpec"/> item's region: the cookie
/// cutter <see cref="CookieCutterPattern.ItemRegion"/> under the
/// stencil's scale/rotation/offset, in tool space.
public static class StencilArt
{
    /// The inner transform composing `StencilArtSpec.ScalePercent` /
    /// `Rotation` / `Dx` / `Dy` exactly like the hand stamp's.
    public static CookieCutterInnerTransform TransformOf(StencilArtSpec art)
    {
        ArgumentNullException.ThrowIfNull(art);
        // Delegates to the hand stamp so both tools apply scale, rotation and offset in the same
        // order.
        return HandStampArt.TransformOf(art.ScalePercent, art.Rotation, art.Dx, art.Dy);
    }

    /// <summary>
    /// The item's region under the stencil's transform and width.
    /// </summary>
    public static Paths64 ItemRegion(CookieCutterItem item, StencilArtSpec art)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(art);
        return CookieCutterPattern.ItemRegion(item, TransformOf(art), art.Width);
    }

    /// <summary>
    /// Every active item's region plus the thin-line advisory set.
    /// Token-cancellable per item.
    /// </summary>
    public static StencilArtResult Build(
        StencilArtSpec art, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(art);
        List<StencilItemRegion> all = new(art.ActiveItems.Count);
        foreach (CookieCutterItem item in art.ActiveItems)
        {
            // Cancellation is checked before each item, so a cancelled build throws and returns no
            // partial result.
            token.ThrowIfCancellationRequested();
            Paths64 region = ItemRegion(item, art);
            all.Add(new StencilItemRegion(
                item, region, CookieCutterPlanar.Area(region)));
        }
        // Only line items count toward the advisory; a width of zero or less is skipped rather
        // than flagged as thin.
        StencilItemRegion[] thin = [.. all.Where(r =>
        {
            if (!r.Item.IsLine) return false;
            double width = r.Item.EffectiveWidth(art.Width);
            // The bound sits just under 0.6, so a width of exactly 0.6 (or one rounding a hair
            // below it) is not flagged.
            return width > 0 && width < 0.5999999;
        })];
        return new StencilArtResult(all.AsReadOnly(), Array.AsReadOnly(thin));
    }
}

/// <param name="Items">Every active item in order, each carrying its
/// region and area.</param>
/// <param name="LineThin">The line items whose effective width is
/// positive but below 0.6 — the thin-line advisory.</param>
public sealed record StencilArtResult(
    IReadOnlyList<StencilItemRegion> Items,
    IReadOnlyList<StencilItemRegion> LineThin);
