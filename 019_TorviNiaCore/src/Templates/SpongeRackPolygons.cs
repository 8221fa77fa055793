/*
 * Provides 2D polygon geometry on CadVector2 point lists: containment, signed area, edge distance,
 * cleanup, orientation, generated outlines, half-plane and convex clipping, and cuts along a line.
 * Polygons are implicitly closed: every loop pairs the last vertex with the first through a modulo
 * index or a trailing index. RoundedRectangle and RawRounded share Corners, so both outlines start
 * at the bottom middle and run counter-clockwise through the same arcs. RingPairs and RingQuads
 * build outer and inner contours with RawRounded, which always returns 37 points, so outer and
 * inner vertices can be paired by index.
 */
namespace TorviNia.Core.Templates;

using TorviNia.Core.Models;

/// <summary>Quadrilatère de l'anneau, étiqueté par côté.</summary>
public sealed record SpongeRackRingQuad(CadVector2[] Quad, char Side);

public static class SpongeRackPolygons
{
    // ---------------- Géométrie ---------------------------------------------

    /// <summary>Test point-dans-polygone (règle pair-impair).</summary>
    public static bool Inside(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        var inside = false;
        // j trails i and starts at the last vertex, so the closing edge is tested too.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            // The first test guarantees pi.Y differs from pj.Y, so the division cannot be by zero;
            // points exactly on an edge may land on either side.
            if ((pi.Y > point.Y) != (pj.Y > point.Y) &&
                point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>Aire signée (positive si antihoraire).</summary>
    public static double Area(IReadOnlyList<CadVector2> polygon)
    {
        // This is the shoelace sum, for example (0,0),(1,0),(1,1),(0,1) gives 0+1+1+0 = 2, so area
        // 1; an empty list gives 0.
        double sum = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            sum += a.X * b.Y - b.X * a.Y;
        }

        return sum / 2.0;
    }

    /// <summary>Distance du point au bord du polygone.</summary>
    public static double Distance(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        // An empty polygon returns positive infinity.
        double best = double.PositiveInfinity;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            var ex = b.X - a.X;
            var ey = b.Y - a.Y;
            var len2 = ex * ex + ey * ey;
            // A zero-length edge falls back to its start point.
            var t = len2 > 0
                ? ((point.X - a.X) * ex + (point.Y - a.Y) * ey) / len2
                : 0.0;
            // Clamping t to [0,1] gives the nearest point on the segment, for example point
            // (2,0.5) against edge (1,0)-(1,1) gives t=0.5 and distance 1.
            t = Math.Max(0.0, Math.Min(1.0, t));
            var dx = point.X - a.X - t * ex;
            var dy = point.Y - a.Y - t * ey;
            best = Math.Min(best, Math.Sqrt(dx * dx + dy * dy));
        }

        return best;
    }

    /// <summary>Signed distance: positive à l'intérieur.</summary>
    public static double SignedDistance(CadVector2 point, IReadOnlyList<CadVector2> polygon)
    {
        // A point on the boundary has distance 0 whichever sign Inside gives.
        return (Inside(point, polygon) ? 1 : -1) * Distance(point, polygon);
    }

    /// <summary>Retire les points dupliqués consécutifs.</summary>
    public static List<CadVector2> Clean(IEnumerable<CadVector2> points)
    {
        var result = new List<CadVector2>();
        foreach (var p in points)
        {
            if (result.Count == 0 || Dist(p, result[^1]) > 1e-9)
            {
                result.Add(p);
            }
        }

        // Trailing points equal to the first are dropped so the implicit closing edge is not zero
        // length; at least one point remains.
        while (result.Count > 1 && Dist(result[0], result[^1]) <= 1e-9)
        {
            result.RemoveAt(result.Count - 1);
        }

        return result;
    }

    private static double Dist(CadVector2 a, CadVector2 b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Orientation antihoraire.</summary>
    public static CadVector2[] CounterClockwise(IReadOnlyList<CadVector2> polygon)
    {
        // A zero-area polygon is returned as an unchanged copy, as in Clockwise.
        return Area(polygon) < 0 ? polygon.Reverse().ToArray() : polygon.ToArray();
    }

    /// <summary>Orientation horaire.</summary>
    public static CadVector2[] Clockwise(IReadOnlyList<CadVector2> polygon)
    {
        return Area(polygon) > 0 ? polygon.Reverse().ToArray() : polygon.ToArray();
    }

    /// <summary>Rectangle arrondi centré en (cx, cy) (profil en plan).</summary>
    public static CadVector2[] RoundedRectangle(
        double hw,
        double hd,
        double r,
        double cx = 0.0,
        double cy = 0.0)
    {
        // The radius is capped just below the smaller half-size so arc centres stay strictly
        // inside; with r = 0 all nine points of each arc coincide and Clean reduces the outline to
        // five points.
        r = Math.Max(0.0, Math.Min(r, Math.Min(hw, hd) - 1e-9));
        var pts = new List<CadVector2> { new(cx, cy - hd) };
        // Each corner adds nine points over a quarter turn, 37 points in all before Clean.
        foreach (var (ox, oy, a0) in Corners(hw, hd, r))
        {
            for (int i = 0; i <= 8; i++)
            {
                var a = a0 + i / 8.0 * (Math.PI / 2.0);
                pts.Add(new CadVector2(cx + ox + r * Math.Cos(a), cy + oy + r * Math.Sin(a)));
            }
        }

        return Clean(pts).ToArray();
    }

    /// <summary>Les quatre centres d'arrondi et leurs angles de départ (antihoraire depuis le coin bas-droit).</summary>
    private static (double X, double Y, double A0)[] Corners(double hw, double hd, double r)
    {
        // Order is bottom-right, top-right, top-left, bottom-left, each arc starting where the
        // previous straight side ends.
        return new[]
        {
            (hw - r, -hd + r, -Math.PI / 2),
            (hw - r, hd - r, 0.0),
            (-hw + r, hd - r, Math.PI / 2),
            (-hw + r, -hd + r, Math.PI),
        };
    }

    /// <summary>Aire du profil en plan (rectangle moins les quatre coins manquants).</summary>
    public static double RoundedRectangleArea(double hw, double hd, double r)
    {
        // Each corner removes r² minus a quarter circle, for example hw=2, hd=1, r=1 gives 8 − (4
        // − π) ≈ 7.14; this clamp has no 1e-9 margin, unlike RoundedRectangle.
        r = Math.Max(0.0, Math.Min(r, Math.Min(hw, hd)));
        return 4 * hw * hd - (4 - Math.PI) * r * r;
    }

    /// <summary>Bord haut arrondi du slot, en coordonnées locales du slot.</summary>
    public static CadVector2[] TopRoundedRectangle(double hw, double z0, double z1, double r)
    {
        // The radius must stay below both the half-width and the height z1 − z0.
        r = Math.Max(0.0, Math.Min(r, Math.Min(hw - 1e-9, z1 - z0 - 1e-9)));
        var pts = new List<CadVector2>
        {
            new(-hw, z0),
            new(hw, z0),
        };
        // The top-right arc runs from (hw, z1−r) up to (hw−r, z1), so the straight bottom edge is
        // followed counter-clockwise.
        for (int i = 0; i <= 8; i++)
        {
            var a = i / 8.0 * (Math.PI / 2.0);
            pts.Add(new CadVector2(hw - r + r * Math.Cos(a), z1 - r + r * Math.Sin(a)));
        }

        // The top-left arc runs from (−hw+r, z1) down to (−hw, z1−r); the closing edge back to
        // (−hw, z0) forms the left side.
        for (int i = 0; i <= 8; i++)
        {
            var a = Math.PI / 2.0 + i / 8.0 * (Math.PI / 2.0);
            pts.Add(new CadVector2(-hw + r + r * Math.Cos(a), z1 - r + r * Math.Sin(a)));
        }

        return Clean(pts).ToArray();
    }

    /// <summary>Cercle, départ en +X puis antihoraire.</summary>
    public static CadVector2[] Circle(double cx, double cy, double r, int n = 32)
    {
        // The first point is not repeated at the end; n = 0 yields an empty array.
        var pts = new CadVector2[n];
        for (int i = 0; i < n; i++)
        {
            var a = i / (double)n * 2 * Math.PI;
            pts[i] = new CadVector2(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }

        return pts;
    }

    /// <summary>Stadium centré en (cu,cv), orienté le long de U ou de V.</summary>
    public static CadVector2[] Stadium(double cu, double cv, double length, double width, bool alongU, int n = 8)
    {
        var ry = width / 2.0;
        // d is the half-distance between the two arc centres; when length is at most width it is 0
        // and the outline becomes a circle of diameter width, while length 10 and width 4 give d =
        // 3 and an extent of ±5.
        var d = Math.Max(0.0, length / 2.0 - ry);
        var pts = new List<CadVector2>(2 * n + 2);
        for (int i = 0; i <= n; i++)
        {
            var a = -Math.PI / 2.0 + i / (double)n * Math.PI;
            pts.Add(new CadVector2(d + ry * Math.Cos(a), ry * Math.Sin(a)));
        }

        for (int i = 0; i <= n; i++)
        {
            var a = Math.PI / 2.0 + i / (double)n * Math.PI;
            pts.Add(new CadVector2(-d + ry * Math.Cos(a), ry * Math.Sin(a)));
        }

        // When alongU is false, (x,y) is rotated a quarter turn to (−y,x) before translating, so
        // the long axis follows V.
        return pts.Select(q => alongU
            ? new CadVector2(cu + q.X, cv + q.Y)
            : new CadVector2(cu - q.Y, cv + q.X)).ToArray();
    }

    /// <summary>Conserve la partie de polygone où a·p + b·q &lt;= c (Sutherland-Hodgman).</summary>
    public static CadVector2[] ClipHalf(IReadOnlyList<CadVector2> polygon, double a, double b, double c)
    {
        var output = new List<CadVector2>(polygon.Count + 2);
        for (int i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            var da = a * p.X + b * p.Y - c;
            var db = a * q.X + b * q.Y - c;
            // Vertices on the line (da = 0) are kept, and an intersection is added only for strict
            // crossings, so no point is duplicated.
            if (da <= 0)
            {
                output.Add(p);
            }

            if ((da < 0 && db > 0) || (da > 0 && db < 0))
            {
                // t is the fraction of p→q where the signed value reaches zero; da = −1, db = 3
                // gives t = 0.25.
                var t = da / (da - db);
                output.Add(new CadVector2(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
            }
        }

        // Fewer than three points means nothing with area remains, which is reported as empty.
        return output.Count < 3 ? Array.Empty<CadVector2>() : output.ToArray();
    }

    /// <summary>Coupe un polygone simple par un convexe quelconque (réorienté en antihoraire).</summary>
    public static CadVector2[] ClipConvex(IReadOnlyList<CadVector2> polygon, IReadOnlyList<CadVector2> convex)
    {
        if (polygon is null || polygon.Count < 3 || convex is null || convex.Count < 3)
        {
            return Array.Empty<CadVector2>();
        }

        var ccw = Area(convex) < 0 ? convex.Reverse().ToArray() : convex.ToArray();
        IReadOnlyList<CadVector2> result = polygon;
        // The loop stops early once the running result has collapsed below three points.
        for (int i = 0; i < ccw.Length && result.Count >= 3; i++)
        {
            var a = ccw[i];
            var b = ccw[(i + 1) % ccw.Length];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            // For edge direction (dx,dy) this keeps points where the cross product of the edge
            // with p−a is non-negative, which is the left side and hence the inside of a
            // counter-clockwise convex.
            result = ClipHalf(result, dy, -dx, dy * a.X + (-dx) * a.Y);
        }

        return result.Count < 3 ? Array.Empty<CadVector2>() : result.ToArray();
    }

    // ---------------- Coupe horizontale -------------------------------------

    /// <summary>Plages intérieures des polygones le long de la droite X = u0.</summary>
    public static List<(double MinX, double MaxX)> LineCut(IEnumerable<IReadOnlyList<CadVector2>> polygons, double u0)
    {
        var xs = new List<double>();
        foreach (var poly in polygons)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Count];
                // The strict comparison on both ends counts a vertex lying exactly on X = u0 only
                // once.
                if ((a.X > u0) != (b.X > u0))
                {
                    var t = (u0 - a.X) / (b.X - a.X);
                    // Despite the name xs, these are the Y values where edges cross the vertical
                    // line.
                    xs.Add(a.Y + (b.Y - a.Y) * t);
                }
            }
        }

        xs.Sort();
        var spans = new List<(double, double)>();
        // Sorted crossings are paired even-odd, so crossings from all polygons are pooled before
        // pairing; pairs closer than 1e-9 are dropped.
        for (int i = 0; i + 1 < xs.Count; i += 2)
        {
            if (xs[i + 1] - xs[i] > 1e-9)
            {
                spans.Add((xs[i], xs[i + 1]));
            }
        }

        return spans;
    }

    /// <summary>Largeur totale des plages intérieures à Y0 en coupe horizontale.</summary>
    public static double WidthAt(IReadOnlyList<CadVector2> polygon, double y0)
    {
        // Swapping X and Y turns the vertical cut into a horizontal one, for example the square
        // [0,2]×[0,2] at y0 = 1 gives crossings 0 and 2 and width 2.
        return LineCut(new[] { polygon.Select(q => new CadVector2(q.Y, q.X)).ToArray() }, y0)
            .Sum(iv => iv.MaxX - iv.MinX);
    }

    /// <summary>Boîte englobante.</summary>
    public static (double MinX, double MaxX, double MinY, double MaxY) Bounds(IReadOnlyList<CadVector2> polygon)
    {
        // An empty polygon returns these starting values unchanged, with min above max.
        var minX = 1e9;
        var maxX = -1e9;
        var minY = 1e9;
        var maxY = -1e9;
        foreach (var p in polygon)
        {
            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
        }

        return (minX, maxX, minY, maxY);
    }

    // ---------------- Anneaux -----------------------------------------------

    private static (double X, double Y, char Side)[] RawRounded(double hw, double hd, double r, double cy)
    {
        r = Math.Max(0.0, Math.Min(r, Math.Min(hw, hd) - 1e-9));
        // The start point is labelled with the side of the bottom edge that leaves it.
        var raw = new List<(double, double, char)>(37) { (0.0, cy - hd, 'f') };
        var labels = new[] { 'r', 'b', 'l', 'f' };
        var corners = Corners(hw, hd, r);
        for (int k = 0; k < 4; k++)
        {
            var (ox, oy, a0) = corners[k];
            for (int i = 0; i <= 8; i++)
            {
                var a = a0 + i / 8.0 * (Math.PI / 2.0);
                // Only the last point of each arc carries a side label, because the straight edge
                // leaving it is that side; other arc points get 'a'. Without Clean the count stays
                // 37 for any radius.
                raw.Add((ox + r * Math.Cos(a), cy + oy + r * Math.Sin(a), i == 8 ? labels[k] : 'a'));
            }
        }

        return raw.ToArray();
    }

    /// <summary>Contours extérieur et intérieur de l'anneau, en deux polygones.</summary>
    public static (CadVector2[] Outer, CadVector2[] Inner) RingPairs(double hw, double hd, double r, double t, double cy = 0.0)
    {
        var outer = RawRounded(hw, hd, r, cy);
        // The inner contour is inset by t with radius r − t floored at 0, and it has the same 37
        // indices as the outer one.
        var inner = RawRounded(hw - t, hd - t, Math.Max(0.0, r - t), cy);
        return (outer.Select(o => new CadVector2(o.X, o.Y)).ToArray(), inner.Select(o => new CadVector2(o.X, o.Y)).ToArray());
    }

    /// <summary>Quadrilatères entre les contours extérieur et intérieur de l'anneau, étiquetés par côté.</summary>
    public static IReadOnlyList<SpongeRackRingQuad> RingQuads(
        double hw,
        double hd,
        double r,
        double t,
        double cy = 0.0)
    {
        var outer = RawRounded(hw, hd, r, cy);
        var inner = RawRounded(hw - t, hd - t, Math.Max(0.0, r - t), cy);
        var quads = new List<SpongeRackRingQuad>(outer.Length);
        // Each outer edge i→j is joined to the inner edge with the same indices, and the quad
        // takes the label of outer[i].
        for (int i = 0; i < outer.Length; i++)
        {
            int j = (i + 1) % outer.Length;
            var quad = Clean(new CadVector2[]
            {
                new(outer[i].X, outer[i].Y),
                new(outer[j].X, outer[j].Y),
                new(inner[j].X, inner[j].Y),
                new(inner[i].X, inner[i].Y),
            });
            // Collapsed arcs are removed here; with r = 0 only five quads remain, two labelled 'f'
            // and one each for 'r', 'b' and 'l'.
            if (quad.Count >= 3 && Math.Abs(Area(quad)) > 1e-9)
            {
                quads.Add(new SpongeRackRingQuad(quad.ToArray(), outer[i].Side));
            }
        }

        return quads;
    }
}
