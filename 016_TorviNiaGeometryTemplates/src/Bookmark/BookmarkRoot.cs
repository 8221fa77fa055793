namespace TorviNia.Geometry.Templates.Bookmark;

using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.NapkinRing;

/// <summary>Where the chain is attached: the rod, the body, and the width of the neck between them.</summary>
public static class BookmarkRoot
{
    /// <summary>Fixed engineering root minimum (mm).</summary>
    public const double RootMin = 4.0;

    /// <summary>Neck-width precision (mm).</summary>
    public const double NeckPrecision = 0.05;

    /// <summary>Probing step beyond the width (mm), the tangency tolerance.</summary>
    public const double NeighbourStep = 0.007;

    /// <summary>Depth (mm) of the band below the crossing that finds where the rod meets the region.</summary>
    public const double EntryBand = 0.0001;

    /// <summary>Locates the root from the domains.</summary>
    public static BookmarkRootResult Analyze(BookmarkDomainSet domains, double rootMin = RootMin, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(domains);
        BookmarkChain chain = domains.Chain;
        if (chain.IsS01)
        {
            throw new ArgumentOutOfRangeException(nameof(domains));
        }

        double joinArea = JoinArea(domains.Rod, domains.Core);
        NapkinRingPole? pole = NapkinRingPlaque.Pole(domains.Core, 0.1);
        // Upper bound for the neck is the smaller of the pole diameter and W, less 0.2, but never
        // below 0.1. For example, pole radius 3 and W 5 give min(6, 5) - 0.2 = 4.8. With no pole,
        // a radius of 1 is assumed.
        double maxCandidate = Math.Max(0.1, Math.Min(2 * (pole?.Radius ?? 1), chain.W) - 0.2);

        (Paths64 region, (double X, double Y) from) = MeasureRegion(domains);
        token.ThrowIfCancellationRequested();

        double neckWidth = 0;
        // The neck is measured only with a positive join, a single outline piece and a pole;
        // otherwise it stays 0.
        if (joinArea > 1e-6 && domains.OutlinePieces == 1 && pole is { } p)
        {
            neckWidth = NeckWidth(region, from, (p.X, p.Y), maxCandidate, token);
        }

        // Free means no join and no overlap Ov. No join or more than one outline piece means None.
        // Anything else is Attached.
        BookmarkRootConnection connection = joinArea <= 1e-6 && chain.Ov <= 1e-7
            ? BookmarkRootConnection.Tangent
            : joinArea <= 1e-6 || domains.OutlinePieces != 1
                ? BookmarkRootConnection.Gap
                : BookmarkRootConnection.Fused;

        return new BookmarkRootResult(
            connection,
            joinArea,
            joinArea * chain.Th,
            neckWidth,
            neckWidth >= maxCandidate - 1e-9,
            maxCandidate)
        {
            PoleCenter = pole is { } pt ? (pt.X, pt.Y) : null,
            PoleRadius = pole?.Radius ?? 0,
            From = from,
            RootMinUsed = rootMin,
        };
    }

    /// <summary>The region the great circle is measured over: the cover with the rod engaged at the crossing.</summary>
    public static (Paths64 Region, (double X, double Y) Root) MeasureRegion(BookmarkDomainSet domains)
    {
        ArgumentNullException.ThrowIfNull(domains);
        BookmarkChain chain = domains.Chain;
        // With IsS03 set, a non-positive W or a non-finite Yj, the region is used as is and the
        // root sits at (0, Yj).
        if (chain.IsS03 || !(chain.W > 0) || !double.IsFinite(chain.Yj))
        {
            return (domains.Region, (0, chain.Yj));
        }

        double half = chain.W / 2;
        // A strip EntryBand deep just below Yj, spanning the rod width, finds the X range where
        // the region actually meets the crossing.
        Paths64 engagement = CookieCutterPlanar.Region(
            [[
                new CookieCutterPoint(-half, chain.Yj - EntryBand),
                new CookieCutterPoint(half, chain.Yj - EntryBand),
                new CookieCutterPoint(half, chain.Yj),
                new CookieCutterPoint(-half, chain.Yj),
            ]],
            FillRule.NonZero);
        CookieCutterBounds? engaged = CookieCutterPlanar.Bounds(CookieCutterPlanar.Intersect(domains.Region, engagement));
        if (engaged is not { Width: > 0 })
        {
            return (domains.Region, (0, chain.Yj));
        }

        // Adds a column W deep below Yj over that X range, so the returned root at (0, Yj - W/2)
        // lies inside the measured region.
        Paths64 column = CookieCutterPlanar.Region(
            [[
                new CookieCutterPoint(engaged.Value.X0, chain.Yj - chain.W),
                new CookieCutterPoint(engaged.Value.X1, chain.Yj - chain.W),
                new CookieCutterPoint(engaged.Value.X1, chain.Yj),
                new CookieCutterPoint(engaged.Value.X0, chain.Yj),
            ]],
            FillRule.NonZero);
        return (CookieCutterPlanar.Union(domains.Region, column), (0, chain.Yj - half));
    }

    /// <summary>The rod's area inside the body; positive only when they overlap by positive area.</summary>
    public static double JoinArea(Paths64 rod, Paths64 core)
    {
        ArgumentNullException.ThrowIfNull(rod);
        ArgumentNullException.ThrowIfNull(core);
        return CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(rod, core));
    }

    /// <summary>The largest width, up to <paramref name="max"/>, at which <paramref name="from"/> and
    /// <paramref name="to"/> stay inside one piece of <paramref name="region"/> shrunk by half that width;
    /// 0 when not even the smallest width passes.</summary>
    public static double NeckWidth(Paths64 region, (double X, double Y) from, (double X, double Y) to, double max, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(region);
        Paths64 clean = BookmarkPlanar.Clean(region);
        CookieCutterPoint pa = new(from.X, from.Y);
        CookieCutterPoint pb = new(to.X, to.Y);

        // Shrinking by w/2 leaves only points where a circle of diameter w fits, so a width passes
        // when both points share one shrunk piece.
        bool One(double w)
        {
            token.ThrowIfCancellationRequested();
            foreach (CookieCutterPiece piece in
                        CookieCutterPlanar.Pieces(
                            CookieCutterPlanar.Offset(clean, -w / 2)))
            {
                if (CookieCutterPlanar.Locate(piece.Region, pa) == CookieCutterPointLocation.Inside
                    && CookieCutterPlanar.Locate(piece.Region, pb) == CookieCutterPointLocation.Inside)
                {
                    return true;
                }
            }

            return false;
        }

        bool Con(double w)
        {
            // Also trying w + NeighbourStep accepts widths where the exact offset just loses
            // contact at a tangency.
            return One(w) || One(w + NeighbourStep);
        }

        // If even 0.04 fails, the points are not joined at all.
        if (!Con(0.04))
        {
            return 0;
        }

        if (Con(max))
        {
            return max;
        }

        double low = 0.04;
        double high = max;
        // This bisection runs at most 9 steps and stops once the gap is 0.04 or less. From 0.04 to
        // 4.8 it takes 7 halvings, leaving a gap of about 0.037.
        for (int i = 0; i < 9 && high - low > 0.04; i++)
        {
            double mid = (low + high) / 2;
            if (Con(mid))
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        // Returns the lower bound, which is always a width that passed.
        return low;
    }
}
