/*
 * Provides planar geometry helpers: signed distances to a rectangle and to a full or left-half
 * annulus, unsigned distances to segments and circular arcs, and intersection points or parameters
 * between circles and segments. The signed distances are negative inside a shape and positive
 * outside. SdAnnulus builds the half-annulus distance from ArcDistance and SegmentDistance.
 * CircleSegment maps the parameters from CircleSegmentParams to points. Near-degenerate inputs are
 * cut off by small fixed tolerances.
 */
namespace TorviNia.Geometry.Templates.PlantClip;

public static class PlantClipIdeal
{
    public static double SdRect(double x, double y, double x0, double x1, double y0, double y1)
    {
        // dx and dy are how far the point lies beyond the rectangle on each axis, and zero within
        // that axis's range; e.g. x=5, y=1 against [0,4]×[0,2] gives dx=1, dy=0.
        double dx = Math.Max(Math.Max(x0 - x, 0), x - x1), dy = Math.Max(Math.Max(y0 - y, 0), y - y1);
        // Outside, the result is the Euclidean gap (1 in the example); inside, it is minus the
        // distance to the nearest edge, so it is 0 on the boundary.
        return dx > 0 || dy > 0 ? Math.Sqrt(dx * dx + dy * dy) : -Math.Min(Math.Min(x - x0, x1 - x), Math.Min(y - y0, y1 - y));
    }

    public static double SegmentDistance((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    { var c = SegmentPoint(p, a, b); return Math.Sqrt((p.X - c.X) * (p.X - c.X) + (p.Y - c.Y) * (p.Y - c.Y)); }

    public static (double X, double Y) SegmentPoint((double X, double Y) q, (double X, double Y) a, (double X, double Y) b)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y; var l = dx * dx + dy * dy;
        // t projects q onto the line through a and b and is clamped to the segment; a zero-length
        // segment returns a.
        var t = l > 0 ? Math.Clamp(((q.X - a.X) * dx + (q.Y - a.Y) * dy) / l, 0, 1) : 0.0;
        return (a.X + t * dx, a.Y + t * dy);
    }

    public static double ArcDistance((double X, double Y) q, (double X, double Y) c, double r, double a0, double a1)
    {
        // The angle is shifted into [a0, a0+2π] so one comparison with a1 decides whether q falls
        // in the sweep, which assumes a1 lies within that same turn.
        var a = Math.Atan2(q.Y - c.Y, q.X - c.X);
        while (a < a0) a += 2 * Math.PI;
        while (a > a0 + 2 * Math.PI) a -= 2 * Math.PI;
        if (a <= a1 + 1e-12) return Math.Abs(Math.Sqrt((q.X - c.X) * (q.X - c.X) + (q.Y - c.Y) * (q.Y - c.Y)) - r);
        // Outside the sweep the nearest arc point is one of its two endpoints.
        return Math.Min(Math.Sqrt(Math.Pow(q.X - c.X - r * Math.Cos(a0), 2) + Math.Pow(q.Y - c.Y - r * Math.Sin(a0), 2)),
                        Math.Sqrt(Math.Pow(q.X - c.X - r * Math.Cos(a1), 2) + Math.Pow(q.Y - c.Y - r * Math.Sin(a1), 2)));
    }

    public static double SdAnnulus((double X, double Y) q, double r0, double r1, bool half)
    {
        var r = Math.Sqrt(q.X * q.X + q.Y * q.Y);
        if (!half) return r < r0 ? r0 - r : r > r1 ? r - r1 : -Math.Min(r - r0, r1 - r);
        // The left half-annulus boundary is two arcs swept from π/2 to 3π/2 plus the two radial
        // cuts on the y axis.
        var exterior = Math.Min(Math.Min(ArcDistance(q, (0, 0), r0, Math.PI / 2, 3 * Math.PI / 2), ArcDistance(q, (0, 0), r1, Math.PI / 2, 3 * Math.PI / 2)),
                                Math.Min(SegmentDistance(q, (0, r0), (0, r1)), SegmentDistance(q, (0, -r1), (0, -r0))));
        // The sign comes from membership: x <= 0 with radius in [r0, r1] counts as inside.
        return q.X <= 0 && r >= r0 && r <= r1 ? -exterior : exterior;
    }

    public static IEnumerable<(double X, double Y)> CircleCircle(PlantClipPrimitive a, PlantClipPrimitive b)
    {
        var dx = b.Cx - a.Cx; var dy = b.Cy - a.Cy; var d = Math.Sqrt(dx * dx + dy * dy);
        // No points are returned for concentric circles, circles too far apart, or one circle
        // nested in the other.
        if (d < 1e-12 || d > a.R + b.R + 1e-12 || d < Math.Abs(a.R - b.R) - 1e-12) yield break;
        // x is the distance from a's center along the center line to the common chord, and h is
        // half that chord; tangent circles give h = 0, so the same point is yielded twice.
        var x = (a.R * a.R - b.R * b.R + d * d) / (2 * d); var h = Math.Sqrt(Math.Max(0, a.R * a.R - x * x));
        var mx = a.Cx + x * dx / d; var my = a.Cy + x * dy / d;
        yield return (mx + h * dy / d, my - h * dx / d); yield return (mx - h * dy / d, my + h * dx / d);
    }

    public static IEnumerable<(double X, double Y)> CircleSegment(PlantClipPrimitive c, (double X, double Y) a, (double X, double Y) b)
    { foreach (var t in CircleSegmentParams(c, a, b, false)) yield return (a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y)); }

    public static IEnumerable<double> CircleSegmentParams(PlantClipPrimitive c, (double X, double Y) a, (double X, double Y) b, bool open)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y; var fx = a.X - c.Cx; var fy = a.Y - c.Cy;
        // aa, bb and cc form the quadratic in t for |a + t(b−a) − center|² = R².
        var aa = dx * dx + dy * dy; var bb = 2 * (fx * dx + fy * dy); var cc = fx * fx + fy * fy - c.R * c.R; var disc = bb * bb - 4 * aa * cc;
        if (aa < 1e-24 || disc < 0) yield break;
        var s = Math.Sqrt(disc);
        foreach (var t in new[] { (-bb - s) / (2 * aa), (-bb + s) / (2 * aa) })
            if (open ? t > 0 && t < 1 : t >= -1e-12 && t <= 1 + 1e-12) yield return t;
    }

    public static IEnumerable<(double X, double Y)> SegmentSegment((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        var r = b.X - a.X; var s = b.Y - a.Y; var u = d.X - c.X; var v = d.Y - c.Y;
        // den is the cross product of the two directions, so parallel or collinear segments yield
        // nothing.
        var den = r * v - s * u; if (Math.Abs(den) < 1e-15) yield break;
        // t locates the crossing along ab and w along cd.
        var t = ((c.X - a.X) * v - (c.Y - a.Y) * u) / den; var w = ((c.X - a.X) * s - (c.Y - a.Y) * r) / den;
        if (t >= -1e-12 && t <= 1 + 1e-12 && w >= -1e-12 && w <= 1 + 1e-12) yield return (a.X + t * r, a.Y + t * s);
    }

    public static IEnumerable<double> SegmentSegmentParams((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        var r = b.X - a.X; var s = b.Y - a.Y; var u = d.X - c.X; var v = d.Y - c.Y;
        var den = r * v - s * u; if (Math.Abs(den) < 1e-15) yield break;
        var t = ((c.X - a.X) * v - (c.Y - a.Y) * u) / den; var w = ((c.X - a.X) * s - (c.Y - a.Y) * r) / den;
        // Unlike SegmentSegment, t must be strictly inside (0,1), so touches at a or b are
        // dropped, while w keeps the tolerant range.
        if (t > 0 && t < 1 && w >= -1e-12 && w <= 1 + 1e-12) yield return t;
    }
}

public sealed record PlantClipHullObject(double X, double Y, double R, string Id);
public sealed record PlantClipHullPiece(bool IsArc, string Id, double Cx, double Cy, double R, double A0, double A1, string From, string To,
    (double X, double Y) P0, (double X, double Y) P1, double Length, double Theta);
