using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Bookmark;

// Planar regions of a bookmark. An S01 slip has no core, rod, band or slot; its region is the slip
// outline, less the hole when one is requested. Other chains union the plaque core with the rod, and an
// S03 chain also cuts a slot out of that outline. HoleEdge is the signed distance from the hole's edge
// to the slip outline.
public sealed record BookmarkDomainSet(
    BookmarkChain Chain,
    string Shape,
    Paths64 Outline,
    Paths64 Region,
    Paths64 Core,
    Paths64 Rod,
    Paths64 Band,
    Paths64 Slot,
    Paths64 Hole)
{
    public (double X, double Y)? HoleCenter { get; init; }
    public double? HoleEdge { get; init; }
    /// <summary>
    /// A hole whose edge reaches or crosses the slip outline (edge at most 1e-7) counts as out
    /// rather than low.
    /// </summary>
    public bool HoleOut => HoleEdge is { } edge && edge <= 1e-7;
    /// <summary>
    /// Low means inside but closer than HoleMin; the threshold sits just under 1.5 so an edge of
    /// exactly 1.5 after rounding is not flagged.
    /// </summary>
    public bool HoleEdgeLow => HoleEdge is { } edge && !HoleOut && edge < 1.499999999;
    public int CorePieces { get; init; }
    public int OutlinePieces { get; init; }
    public int RegionPieces { get; init; }
}

public static class BookmarkDomains
{
    public const double HoleMin = 1.5;
    public const double BandLead = 1e-6;

    public static BookmarkDomainSet Build(BookmarkChain chain, string shape, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // Only a chain reporting Ok can be built; an invalid one is rejected before any geometry
        // is made.
        if (!chain.Ok) throw new ArgumentException(null, nameof(chain));
        Paths64 empty = [];
        if (chain.IsS01)
        {
            Paths64 slip = BookmarkSlot.Slip(chain);
            if (!chain.Hole)
            {
                // Without a hole the outline and region are the same paths, so both piece counts
                // match.
                return new(chain, "", slip, slip, empty, empty, empty, empty, empty)
                {
                    OutlinePieces = CookieCutterPlanar.Pieces(slip).Count,
                    RegionPieces = CookieCutterPlanar.Pieces(slip).Count
                };
            }

            var center = BookmarkSlot.HoleCenter(chain);
            Paths64 hole = BookmarkSlot.Hole(chain);
            // Signed distance from the hole centre to the slip outline, less the hole radius.
            double edge = BookmarkPlanar.SignedDistance(slip, center.Item1, center.Item2) - chain.Hd / 2.0;
            token.ThrowIfCancellationRequested();
            Paths64 slipRegion = CookieCutterPlanar.Difference(slip, hole);
            return new(chain, "", slip, slipRegion, empty, empty, empty, empty, hole)
            {
                HoleCenter = center, HoleEdge = edge,
                OutlinePieces = CookieCutterPlanar.Pieces(slip).Count,
                RegionPieces = CookieCutterPlanar.Pieces(slipRegion).Count
            };
        }
        // An S03 chain needs a positive A, as the slot cut depends on it; zero or negative is
        // rejected.
        if (chain.IsS03 && !(chain.A > 1e-7)) throw new ArgumentOutOfRangeException(nameof(chain));
        // The normalised shape name, not the raw input, is stored on the result.
        string ok = BookmarkPlaque.ShapeOf(shape);
        Paths64 core = BookmarkPlaque.Of(ok, chain);
        Paths64 rod = BookmarkSlot.Rod(chain);
        token.ThrowIfCancellationRequested();
        Paths64 outline = CookieCutterPlanar.Union(core, rod);
        // BandLead extends the band slightly below Y0.
        Paths64 band = BookmarkPlanar.Rect(-chain.W / 2.0, chain.W / 2.0, chain.Y0 - BandLead, chain.Yj + chain.Ov);
        // Chains other than S03 keep an empty slot, so their region stays the plain outline.
        Paths64 slot = chain.IsS03 ? BookmarkSlot.Slot(chain) : empty;
        token.ThrowIfCancellationRequested();
        Paths64 region = chain.IsS03 ? CookieCutterPlanar.Difference(outline, slot) : outline;
        return new(chain, ok, outline, region, core, rod, band, slot, empty)
        {
            CorePieces = CookieCutterPlanar.Pieces(core).Count,
            OutlinePieces = CookieCutterPlanar.Pieces(outline).Count,
            RegionPieces = CookieCutterPlanar.Pieces(region).Count
        };
    }
}
