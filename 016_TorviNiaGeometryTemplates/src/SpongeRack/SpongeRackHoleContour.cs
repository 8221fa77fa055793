/*
 * Builds the outline of the front-plate openings. Each takeoff X becomes a 24-sided circle at
 * holes.Z, scaled to integer coordinates. The circles are merged with a Clipper2 union. Each
 * resulting ring is cleaned, oriented, rotated to a fixed start and deduplicated before being
 * scaled back to millimetres. The cleanup and the simplicity check use exact integer arithmetic
 * through Cross and Intersects.
 */
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SpongeRack;

/// <summary>
/// Union of one closed front-plate opening per takeoff, through
/// Clipper2 at nanometre resolution.
/// </summary>
public static class SpongeRackHoleContour
{
    /// <summary>
    /// Gives one unit per nanometre; for example, 12.3456789 mm becomes 12345679 after rounding.
    /// </summary>
    public const double UnitsPerMillimeter = 1e6;

    /// <summary>
    /// The outline of the front-plate openings as closed rings in the same XZ
    /// plane as <see cref="SpongeRackModel.FrontOutline"/>.
    /// </summary>
    public static IReadOnlyList<CadVector2[]> Openings(SpongeRackHoles holes)
    {
        ArgumentNullException.ThrowIfNull(holes);
        var subject = new Paths64();
        foreach (var x in holes.Xs)
            subject.Add([.. SpongeRackPolygons.Circle(x, holes.Z, holes.Diameter / 2, 24)
                .Select(q => new Point64(Scale(q.X), Scale(q.Y)))]);
        // NonZero fill merges overlapping circles into a single outline.
        var union = Clipper.Union(subject, FillRule.NonZero);

        var rings = new List<CadVector2[]>();
        var seen = new HashSet<string>(StringComparer.Ordinal); // Clipper may repeat a ring for nested input
        foreach (var path in union)
        {
            var ring = Normalize(path);
            // One degenerate or self-intersecting ring discards every opening, so callers get an
            // empty list rather than a partial set.
            if (ring is null) return [];
            // Normalize fixes the orientation and the start vertex, so a repeated ring yields an
            // identical key.
            if (!seen.Add(string.Join(';', ring.Select(p => $"{p.X},{p.Y}")))) continue;
            rings.Add([.. ring.Select(p => new CadVector2(p.X / UnitsPerMillimeter, p.Y / UnitsPerMillimeter))]);
        }
        return rings;
    }

    /// <summary>
    /// The checked conversion throws OverflowException instead of wrapping when a value passes
    /// about 9.2e12 mm.
    /// </summary>
    private static long Scale(double v) =>
        checked((long)Math.Round(v * UnitsPerMillimeter));

    /// <summary>
    /// Drops repeated and collinear points, orients the ring positively and starts
    /// it at its lowest-left vertex; null when degenerate or self-intersecting.
    /// </summary>
    private static List<Point64>? Normalize(Path64 path)
    {
        var ring = new List<Point64>(path.Count);
        foreach (var p in path)
            if (ring.Count == 0 || ring[^1].X != p.X || ring[^1].Y != p.Y) ring.Add(p);
        // Drops closing points equal to the first, so the ring is treated as implicitly closed.
        while (ring.Count > 1 && ring[0].X == ring[^1].X && ring[0].Y == ring[^1].Y)
            ring.RemoveAt(ring.Count - 1);

        var changed = true;
        // Passes repeat until none removes a point, and removal stops at three points.
        while (changed && ring.Count > 3)
        {
            changed = false;
            for (var i = 0; i < ring.Count && ring.Count > 3; i++)
            {
                var a = ring[(i - 1 + ring.Count) % ring.Count];
                var b = ring[i];
                var c = ring[(i + 1) % ring.Count];
                // A zero cross product means b lies on the line through a and c, which includes a
                // spike where the path doubles back.
                if (Cross(a, b, c) != 0) continue;
                ring.RemoveAt(i);
                changed = true;
                // Re-examines index i, which now holds the vertex that followed the removed one.
                i--;
            }
        }
        if (ring.Count < 3) return null;
        // A negative area means the ring runs the other way, and reversing it makes the area
        // positive.
        if (Clipper.Area(new Path64(ring)) < 0) ring.Reverse();
        var start = 0;
        // Start at the smallest X, breaking ties by smallest Y; of (0,5) and (0,2), (0,2) wins.
        for (var i = 1; i < ring.Count; i++)
            if (ring[i].X < ring[start].X || (ring[i].X == ring[start].X && ring[i].Y < ring[start].Y))
                start = i;
        var rotated = ring.Skip(start).Concat(ring.Take(start)).ToList();
        ring = rotated;
        return IsSimple(ring) ? ring : null;
    }

    public static bool IsSimple(IReadOnlyList<Point64> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        var n = ring.Count;
        if (n < 3) return false;
        for (var i = 0; i < n; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % n];
            for (var j = i + 1; j < n; j++)
            {
                // Skips edges that share a vertex with edge i, including the last edge wrapping
                // back to the first.
                if (j == i || (j + 1) % n == i || (i + 1) % n == j) continue;
                if (Intersects(a, b, ring[j], ring[(j + 1) % n])) return false;
            }
        }
        return true;
    }

    private static System.Int128 Cross(Point64 a, Point64 b, Point64 c) =>
        (System.Int128)(b.X - a.X) * (c.Y - b.Y) - (System.Int128)(b.Y - a.Y) * (c.X - b.X);

    private static int Sign(System.Int128 v) => v > 0 ? 1 : v < 0 ? -1 : 0;

    /// <summary>
    /// A bounding-box test is enough here because it is only called for collinear points.
    /// </summary>
    private static bool OnSegment(Point64 p, Point64 q, Point64 r) =>
        Math.Min(p.X, r.X) <= q.X && q.X <= Math.Max(p.X, r.X) &&
        Math.Min(p.Y, r.Y) <= q.Y && q.Y <= Math.Max(p.Y, r.Y);

    private static bool Intersects(Point64 p1, Point64 q1, Point64 p2, Point64 q2)
    {
        var o1 = Sign(Cross(p1, q1, p2));
        var o2 = Sign(Cross(p1, q1, q2));
        var o3 = Sign(Cross(p2, q2, p1));
        var o4 = Sign(Cross(p2, q2, q1));
        // Each segment's endpoints lie on opposite sides of the other, which is a proper crossing;
        // the next line catches collinear touching.
        if (o1 != o2 && o3 != o4) return true;
        return o1 == 0 && OnSegment(p1, p2, q1) || o2 == 0 && OnSegment(p1, q2, q1) ||
               o3 == 0 && OnSegment(p2, p1, q2) || o4 == 0 && OnSegment(p2, q1, q2);
    }

    /// <summary>Summed absolute ring area.</summary>
    public static double Area(IReadOnlyList<CadVector2[]> rings) =>
        rings.Sum(r => Math.Abs(SpongeRackPolygons.Area(r)));
}
