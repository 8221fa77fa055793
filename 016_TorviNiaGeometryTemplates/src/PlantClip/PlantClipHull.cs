/*
 * Builds the exact convex hull boundary of a set of circles as arcs and outer tangent segments. A
 * gift-wrapping walk starts at the lowest bottom point and turns counterclockwise until a full
 * turn is accumulated. Polyline offsets and samples the resulting pieces, Distance measures to
 * them, and WrapOn totals arc angle per id. Cauchy gives an independent perimeter estimate to
 * compare with the stored Perimeter.
 */
using TorviNia.Geometry.Templates.Planter;
namespace TorviNia.Geometry.Templates.PlantClip;

/// <summary>
/// Exaktná konvexná obálka kruhov (diskov) z oblúkov a dotyčníc.
/// </summary>
public sealed record PlantClipHull(
    IReadOnlyList<PlantClipHullPiece> Pieces, double Perimeter, IReadOnlyList<PlantClipHullObject> Objects)
{
    /// <summary>Zostaví obálku; kruhy ležiace vo vnútri iného kruhu sa vynechajú. Bez platných kruhov vráti null.</summary>
    public static PlantClipHull? Of(IEnumerable<PlantClipHullObject> objects)
    {
        // Circles with a non-finite center or a negative or NaN radius are dropped; radius 0 stays
        // as a point.
        var all = objects.Where(x => double.IsFinite(x.X) && double.IsFinite(x.Y) && x.R >= 0).ToList();
        var shapes = new List<PlantClipHullObject>();
        for (var i = 0; i < all.Count; i++)
        {
            var o = all[i];
            var tri = false;
            for (var j = 0; j < all.Count && !tri; j++)
                if (j != i)
                {
                    var p = all[j];
                    var d = Math.Sqrt((p.X - o.X) * (p.X - o.X) + (p.Y - o.Y) * (p.Y - o.Y));
                    // A circle strictly inside another is dropped; when touching from inside, the
                    // smaller goes, and of identical circles only the lowest index survives.
                    if (d + o.R < p.R - 1e-12) tri = true;
                    else if (d + o.R <= p.R + 1e-12) tri = j < i || p.R > o.R + 1e-12;
                }
            if (!tri) shapes.Add(o);
        }
        if (shapes.Count == 0) return null;
        if (shapes.Count == 1)
        {
            var o = shapes[0];
            // A lone circle is one full arc from -π/2 to 3π/2 with perimeter 2πR, which is 0 for a
            // point.
            return new([new(true, o.Id, o.X, o.Y, o.R, -Math.PI / 2, 3 * Math.PI / 2, "", "", default, default, 0, 0)],
                2 * Math.PI * o.R, shapes);
        }
        var s = 0;
        // Start on the lowest bottom point Y−R, ties to larger X; there the travel direction is 0,
        // matching prevTan's initial value.
        for (var i = 0; i < shapes.Count; i++)
            if (shapes[i].Y - shapes[i].R < shapes[s].Y - shapes[s].R - 1e-12
                || (Math.Abs(shapes[i].Y - shapes[i].R - (shapes[s].Y - shapes[s].R)) <= 1e-12 && shapes[i].X > shapes[s].X))
                s = i;
        var pieces = new List<PlantClipHullPiece>();
        var cur = s;
        // rim accumulates turning; the walk ends once it reaches tanStart, a full 2π.
        double prevTan = 0, rim = 0, tanStart = 2 * Math.PI;
        // Caps the walk at 4n+8 steps so rounding cannot loop forever.
        for (var guard = 0; guard++ < 4 * shapes.Count + 8;)
        {
            var o = shapes[cur];
            var best = -1; double bestT = double.PositiveInfinity; double tanA = 0, dT = 0;
            for (var i = 0; i < shapes.Count; i++)
            {
                if (i == cur) continue;
                var q = shapes[i];
                var dx = q.X - o.X; var dy = q.Y - o.Y; var d = Math.Sqrt(dx * dx + dy * dy);
                if (d < 1e-12 || Math.Abs(q.R - o.R) >= d) continue; // jeden je vo vnútri druhého
                // Outer tangent direction from o to q with both circles on its left; it touches
                // each circle at angle ta−π/2.
                var ta = Math.Atan2(dy, dx) - Math.Asin((q.R - o.R) / d);
                var turn = ta - prevTan;
                // Counterclockwise turn from the current direction, folded into [0, 2π).
                turn = (turn % tanStart + tanStart) % tanStart;
                if (turn > tanStart - 1e-10) turn = 0; // takmer plná otáčka sa berie ako nulová
                var t = Math.Sqrt(Math.Max(0, d * d - (q.R - o.R) * (q.R - o.R)));
                // Smallest turn wins; a tie goes to the longer tangent, skipping collinear circles
                // in between.
                if (turn < bestT - 1e-12 || (Math.Abs(turn - bestT) <= 1e-12 && t > dT)) { bestT = turn; best = i; tanA = ta; dT = t; }
            }
            if (best < 0) break;
            // An overshooting turn closes the current circle with the remaining arc instead.
            if (rim + bestT > tanStart + 1e-9)
            {
                pieces.Add(Arc(o, prevTan - Math.PI / 2, prevTan - Math.PI / 2 + (tanStart - rim)));
                rim = tanStart;
                break;
            }
            // The arc spans exactly the turn; points and zero turns add none.
            if (o.R > 0 && bestT > 1e-12)
                pieces.Add(Arc(o, prevTan - Math.PI / 2, prevTan - Math.PI / 2 + bestT));
            var q2 = shapes[best];
            var p0 = (o.X + o.R * Math.Sin(tanA), o.Y - o.R * Math.Cos(tanA));
            var p1 = (q2.X + q2.R * Math.Sin(tanA), q2.Y - q2.R * Math.Cos(tanA));
            pieces.Add(new(false, "", 0, 0, 0, 0, 0, o.Id, q2.Id, p0, p1, dT, tanA));
            rim += bestT; prevTan = tanA; cur = best;
            // Unit circles at (0,0) and (4,0): start is (4,0); turn π gives its right half arc and
            // the top tangent, another π the left half and bottom tangent, and rim reaches 2π at
            // start, so no closing arc follows.
            if (cur == s && rim > tanStart - 1e-9) break;
            if (cur == s)
            {
                var rest = tanStart - rim; // uzavierací oblúk na štartovom kruhu
                if (shapes[s].R > 0 && rest > 1e-12)
                    pieces.Add(Arc(shapes[s], prevTan - Math.PI / 2, prevTan - Math.PI / 2 + rest));
                break;
            }
        }
        // In the example: π+4+π+4 = 2π+8.
        var length = pieces.Sum(q => q.IsArc ? q.R * (q.A1 - q.A0) : q.Length);
        return new(pieces, length, shapes);
        PlantClipHullPiece Arc(PlantClipHullObject o, double a0, double a1)
            => new(true, o.Id, o.X, o.Y, o.R, a0, a1, "", "", default, default, 0, 0);
    }

    /// <summary>Obvod obálky podľa Cauchyho vzorca: integrál oporovej funkcie max_i(x_i cosα+y_i sinα+r_i) cez n smerov.</summary>
    public static double Cauchy(IReadOnlyList<PlantClipHullObject> objects, int n = 8000)
    {
        double s = 0;
        // smery v stredoch intervalov dĺžky 2π/n
        for (var i = 0; i < n; i++)
        {
            // Midpoint rule over n equal intervals. With no objects every sample is −∞, and n = 0
            // yields NaN.
            var a = (i + 0.5) / n * 2 * Math.PI;
            var c = Math.Cos(a); var si = Math.Sin(a);
            var p = double.NegativeInfinity; foreach (var o in objects) p = Math.Max(p, o.X * c + o.Y * si + o.R);
            s += p;
        }
        return s * 2 * Math.PI / n;
    }

    /// <summary>Lomená čiara obálky posunutej von o offset; oblúky sa delia po najviac stepDeg stupňoch.</summary>
    public List<(double X, double Y)> Polyline(double offset = 0, double stepDeg = 0.5)
    {
        var step = stepDeg * Math.PI / 180;
        var p = new List<(double X, double Y)>();
        foreach (var q in Pieces)
            if (!q.IsArc)
            {
                // Right-hand normal of the travel direction, outward since the hull lies on the
                // left.
                var nx = Math.Sin(q.Theta); var ny = -Math.Cos(q.Theta);
                p.Add((q.P0.X + nx * offset, q.P0.Y + ny * offset));
                p.Add((q.P1.X + nx * offset, q.P1.Y + ny * offset));
            }
            else
            {
                var r = q.R + offset;
                // Intervals are the span over step rounded up, at least one, with both endpoints
                // added: a 90° arc at 0.5° gives 181 points.
                var n = Math.Max(1, (int)Math.Ceiling((q.A1 - q.A0) / step));
                for (var i = 0; i <= n; i++)
                {
                    var a = q.A0 + (q.A1 - q.A0) * i / n;
                    p.Add((q.Cx + r * Math.Cos(a), q.Cy + r * Math.Sin(a)));
                }
            }
        return PlanterPlanar.Clean(p);
    }

    public (double Distance, bool Inside) Distance((double X, double Y) q)
    {
        var minDist = double.PositiveInfinity;
        foreach (var p in Pieces)
            if (!p.IsArc)
                minDist = Math.Min(minDist, PlanterPlanar.SegmentDistance(q, p.P0, p.P1));
            else
            {
                var a = Math.Atan2(q.Y - p.Cy, q.X - p.Cx);
                while (a < p.A0) a += 2 * Math.PI; while (a > p.A0 + 2 * Math.PI) a -= 2 * Math.PI;
                // Within the span the nearest point is radial; otherwise the nearer arc endpoint.
                if (a <= p.A1 + 1e-12) minDist = Math.Min(minDist, Math.Abs(Math.Sqrt((q.X - p.Cx) * (q.X - p.Cx) + (q.Y - p.Cy) * (q.Y - p.Cy)) - p.R));
                else foreach (var e in new[] { p.A0, p.A1 }) minDist = Math.Min(minDist, Math.Sqrt(Math.Pow(q.X - p.Cx - p.R * Math.Cos(e), 2) + Math.Pow(q.Y - p.Cy - p.R * Math.Sin(e), 2)));
            }
        // The distance is unsigned; the side comes from a 0.25° outline at zero offset.
        return (minDist, PlanterPlanar.Inside(q, Polyline(0, 0.25)));
    }

    /// <summary>Súčet uhlov oblúkov obálky na kruhu s daným id.</summary>
    public double WrapOn(string id) => Pieces.Where(q => q.IsArc && q.Id == id).Sum(q => q.A1 - q.A0);
}
