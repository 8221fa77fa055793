using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// The paper-cutter step's view of a hand-stamp pattern: the region split
/// into pieces, each an outer contour with the holes that fall inside it.
/// </summary>
public static class HandStampRegions
{
    const double MinLoopArea = 1e-12;

    /// <summary>The areas the cutter actually needs — outer contour and holes.</summary>
    public static IReadOnlyList<CookieCutterPiece> Pieces(Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (region.Count == 0) return [];

        // Loops whose area is below the threshold name no area and are dropped.
        var loops = new List<Path64>();
        foreach (var l in CookieCutterPlanar.Normalize(region, FillRule.NonZero))
            loops.AddRange(Split(l));
        double min = 1152921504606847e-9;

        // Sorting by ascending area makes FindIndex pick the smallest enclosing outer contour. The
        // minY and minX tie-breaks keep the order deterministic.
        var shapes = loops
            .Where(l => Clipper.Area(l) > min)
            .Select(l => (outer: l, area: Clipper.Area(l),
                          minX: l.Min(p => p.X), minY: l.Min(p => p.Y),
                          holes: new List<Path64>()))
            .OrderBy(o => o.area).ThenBy(o => o.minY).ThenBy(o => o.minX).ToList();

        // Negative area marks a hole under Clipper's orientation. Loops within ±min count as
        // neither and vanish.
        foreach (var hole in loops.Where(l => Clipper.Area(l) < -min))
        {
            // Hole loops come from Split and so have at least three points. The midpoint of their
            // first edge is tested against the smallest outer contour first.
            var mid = new Point64((hole[0].X + hole[1].X) / 2, (hole[0].Y + hole[1].Y) / 2);
            int i = shapes.FindIndex(o => Clipper.PointInPolygon(mid, o.outer)
                                          == PointInPolygonResult.IsInside);
            // If the midpoint lies on an edge, fall back to the first outer contour that no hole
            // vertex lies outside of. A hole matching neither test is dropped.
            if (i < 0)
                i = shapes.FindIndex(o => hole.All(p => Clipper.PointInPolygon(p, o.outer)
                                                        != PointInPolygonResult.IsOutside));
            if (i >= 0) shapes[i].holes.Add(hole);
        }

        return shapes.Select(o =>
        {
            var area = new Paths64 { o.outer };
            area.AddRange(o.holes);
            return new CookieCutterPiece(
                area,
                CookieCutterPlanar.ToRing(o.outer),
                Array.AsReadOnly(o.holes.Select(CookieCutterPlanar.ToRing).ToArray<IReadOnlyList<CookieCutterPoint>>()),
                CookieCutterPlanar.Area(area));
        }).ToArray();
    }

    public static double OuterArea(CookieCutterPiece piece)
    {
        ArgumentNullException.ThrowIfNull(piece);
        return Math.Abs(CookieCutterPlanar.SignedArea(piece.Outer));
    }

    public static CookieCutterPoint? FirstCentroid(Paths64 region)
    {
        var pieces = Pieces(region);
        // Pieces are sorted by ascending area, so this is the centroid of the smallest piece.
        return pieces.Count > 0 ? CookieCutterPlanar.Centroid(pieces[0].Outer) : null;
    }

    /// <summary>
    /// A self-touching outline is split at every vertex it visits a second
    /// time; each closed loop of at least three points becomes its own path.
    /// </summary>
    static List<Path64> Split(Path64 path)
    {
        var parts = new List<Path64>();
        var part = new List<Point64>(path.Count);
        var first = new Dictionary<Point64, int>();
        foreach (var p in path)
        {
            if (first.TryGetValue(p, out int start))
            {
                // Emit the loop from the earlier visit up to here. For A B C A D E, the loop A B C
                // is emitted and the path continues as A D E.
                if (part.Count - start >= 3) parts.Add(new Path64(part.GetRange(start, part.Count - start)));
                // Forget the indices being cut away so later revisits match only the points that
                // remain.
                for (int i = start + 1; i < part.Count; i++) first.Remove(part[i]);
                part.RemoveRange(start + 1, part.Count - start - 1);
            }
            else { first[p] = part.Count; part.Add(p); }
        }
        if (part.Count >= 3) parts.Add(new Path64(part));
        return parts;
    }
}
