/*
 * Slices a height field at a height into a planar region and samples its top along X or Y lines
 * into cells. A section joins the plain surface cut at z with the content cut at z minus the
 * relief, so raised content stays in sections above the plain top. Profiles split each covered
 * span at the content edges, and ProfileX also at the chain's Y0 and Yj.
 */
namespace TorviNia.Geometry.Templates.Bookmark;

using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

/// <summary>One cell of the front view: segment [Y0,Y1], tops Z0 and Z1 at its ends; Marked where the content lies.</summary>
public readonly record struct BookmarkProfileXCell(double Y0, double Y1, double Z0, double Z1, bool Marked);

/// <summary>One cell of the side view: segment [X0,X1], top Z; Marked where the content lies.</summary>
public readonly record struct BookmarkProfileYCell(double X0, double X1, double Z, bool Marked);

/// <summary>Sections and profiles of the height field.</summary>
public static class BookmarkSection
{
    /// <summary>
    /// Region of the height field whose top reaches above z.
    /// </summary>
    public static Paths64 SectionAt(BookmarkHeightField field, double z)
    {
        ArgumentNullException.ThrowIfNull(field);
        // Written as !(z > 0) so that NaN, zero and negative heights all give an empty region.
        if (!(z > 0))
        {
            return new Paths64();
        }

        Paths64 plain = Above(field.Chain, field.Plain, z);
        if (!field.HasContent)
        {
            return plain;
        }

        // Content sits Relief higher than the plain surface, so it is cut at a level lowered by
        // that amount.
        Paths64 marked = Above(field.Chain, field.Marked, z - field.Relief);
        if (plain.Count == 0)
        {
            return marked;
        }

        // The union is skipped when either side is empty.
        return marked.Count == 0 ? plain : CookieCutterPlanar.Union(plain, marked);
    }

    /// <summary>Profile at X = x along Y, split where the content or the chain's Y0 and Yj cross it.</summary>
    public static IReadOnlyList<BookmarkProfileXCell> ProfileX(BookmarkHeightField field, double x)
    {
        ArgumentNullException.ThrowIfNull(field);
        BookmarkChain chain = field.Chain;
        IReadOnlyList<(double Lo, double Hi)> cover = BookmarkPlanar.LineCut(field.Region, true, x);
        IReadOnlyList<(double Lo, double Hi)> text = field.Content.Count == 0 ? Array.Empty<(double Lo, double Hi)>() : BookmarkPlanar.LineCut(field.Content, true, x);
        List<BookmarkProfileXCell> cells = new();
        foreach ((double lo, double hi) in cover)
        {
            // The SortedSet keeps the breaks in order and drops duplicates, so a content edge that
            // lands on Y0 or Yj adds no zero-length cell.
            SortedSet<double> breaks = new() { lo, hi };
            if (!chain.IsS01)
            {
                // Only breaks strictly inside the span are added. For example, a span [0,50] with
                // Y0=10, Yj=30 and content [20,40] gets breaks 0,10,20,30,40,50, which make five
                // cells.
                foreach (double yy in new[] { chain.Y0, chain.Yj })
                {
                    if (yy > lo && yy < hi)
                    {
                        breaks.Add(yy);
                    }
                }
            }

            foreach ((double tLo, double tHi) in text)
            {
                if (tLo > lo && tLo < hi)
                {
                    breaks.Add(tLo);
                }

                if (tHi > lo && tHi < hi)
                {
                    breaks.Add(tHi);
                }
            }

            double[] at = breaks.ToArray();
            for (int n = 0; n + 1 < at.Length; n++)
            {
                double a = at[n];
                double b = at[n + 1];
                double mid = (a + b) / 2;
                // The midpoint decides the mark because no break lies inside a cell. In the
                // example, cell [20,30] has midpoint 25, which lies inside [20,40], so it is
                // marked.
                bool controlled = text.Any(s => mid > s.Lo && mid < s.Hi);
                cells.Add(new BookmarkProfileXCell(a, b, field.TopAt(a, controlled), field.TopAt(b, controlled), controlled));
            }
        }

        return cells;
    }

    /// <summary>Profile at Y = y along X, split where the content crosses it.</summary>
    public static IReadOnlyList<BookmarkProfileYCell> ProfileY(BookmarkHeightField field, double y)
    {
        ArgumentNullException.ThrowIfNull(field);
        IReadOnlyList<(double Lo, double Hi)> cover = BookmarkPlanar.LineCut(field.Region, false, y);
        IReadOnlyList<(double Lo, double Hi)> text = field.Content.Count == 0 ? Array.Empty<(double Lo, double Hi)>() : BookmarkPlanar.LineCut(field.Content, false, y);
        List<BookmarkProfileYCell> cells = new();
        foreach ((double lo, double hi) in cover)
        {
            SortedSet<double> breaks = new() { lo, hi };
            foreach ((double uLo, double uHi) in text)
            {
                if (uLo > lo && uLo < hi)
                {
                    breaks.Add(uLo);
                }

                if (uHi > lo && uHi < hi)
                {
                    breaks.Add(uHi);
                }
            }

            double[] at = breaks.ToArray();
            for (int n = 0; n + 1 < at.Length; n++)
            {
                double a = at[n];
                double b = at[n + 1];
                double mid = (a + b) / 2;
                bool controlled = text.Any(s => mid > s.Lo && mid < s.Hi);
                // The top depends only on y here, so each cell has one constant Z.
                cells.Add(new BookmarkProfileYCell(a, b, field.TopAt(y, controlled), controlled));
            }
        }

        return cells;
    }

    /// <summary>
    /// Part of region whose top lies above level, as a band in Y that starts at the Y where the
    /// chain reaches that level.
    /// </summary>
    private static Paths64 Above(BookmarkChain chain, Paths64 region, double level)
    {
        if (region.Count == 0)
        {
            return region;
        }

        // Below Ts the whole region stands above the level.
        if (level < chain.Ts)
        {
            return region;
        }

        // At or above Th nothing remains, and the same holds for every level at or above Ts when
        // IsS01 holds.
        if (chain.IsS01 || level >= chain.Th)
        {
            return new Paths64();
        }

        // Here level is at least Ts. At exactly Ts the band starts at Y0. Otherwise the mechanics
        // give the Y for that thickness, falling back to Yj when they return null.
        double yj = level <= chain.Ts ? chain.Y0 : BookmarkMechanics.YAtThickness(chain, level) ?? chain.Yj;
        return BookmarkPlanar.Band(region, yj, double.PositiveInfinity);
    }
}
