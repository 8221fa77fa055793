using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// Integer-robust planar regions for the Cookie Cutter sticker. The engine
/// core holds regions as neutral rings; this is the one class allowed to
/// turn them into clipper paths (the seam engine stays FP64-only, §7.7).
///
/// 2^30 Clipper units per millimetre, so boolean construction and offsetting
/// have vertex resolution far finer than any UI range or plot tessellation.
/// Ring round trips (to → from → to) are exact after the single initial
/// rounding.
/// </summary>
public static class CookieCutterPlanar
{
    /// <summary>Clipper coordinates per millimetre.</summary>
    public const double Scale = 1 << 30;

    /// <summary>
    /// Offset distances below this are geometrically indistinguishable from
    /// zero after 2^30 rounding, and Clipper's *negative* offset of a
    /// self-touching region can return empty for them — so sub-threshold /
    /// sub-resolution kerf returns the region unchanged instead.
    /// </summary>
    private const double MinOffset = 1e-12;

    /// <summary>Millimetres → rounded integer Clipper units.</summary>
    public static long Q(double mm) => checked((long)Math.Round(mm * Scale, MidpointRounding.AwayFromZero));

    /// <summary>Clipper units → millimetres.</summary>
    public static double U(long v) => v / Scale;

    /// <summary>Converts one neutral point using the planar path scale.</summary>
    public static Point64 ToPoint64(CookieCutterPoint p) => new(Q(p.X), Q(p.Y));

    /// <summary>Converts one Clipper point back to a neutral millimetre point.</summary>
    public static CookieCutterPoint ToPoint(Point64 p) => new(U(p.X), U(p.Y));

    /// <summary>
    /// Path from a ring, dropping a duplicated closing point and any
    /// consecutive duplicates. Rings shorter than 3 are preserved (callers
    /// treat them as degenerate) rather than inventing geometry.
    /// </summary>
    public static Path64 ToPath(IReadOnlyList<CookieCutterPoint> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        var path = new Path64(ring.Count);
        foreach (CookieCutterPoint p in ring)
        {
            Point64 c = ToPoint64(p);
            // Rounding can merge neighbouring points that differ by less than one unit, so
            // duplicates are dropped after quantising, not before.
            if (path.Count == 0 || path[^1] != c) path.Add(c);
        }
        while (path.Count > 1 && path[0] == path[^1]) path.RemoveAt(path.Count - 1);
        return path;
    }

    /// <summary>Multiple rings in one integer path set.</summary>
    public static Paths64 ToPaths(IEnumerable<IReadOnlyList<CookieCutterPoint>> rings)
    {
        ArgumentNullException.ThrowIfNull(rings);
        var paths = new Paths64();
        foreach (IReadOnlyList<CookieCutterPoint> ring in rings)
        {
            Path64 path = ToPath(ring);
            // Rings that collapse below three distinct points after rounding carry no area and are
            // left out of the set.
            if (path.Count >= 3) paths.Add(path);
        }
        return paths;
    }

    /// <summary>Converts one Clipper path back to neutral millimetre points.</summary>
    public static IReadOnlyList<CookieCutterPoint> ToRing(Path64 path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var ring = new CookieCutterPoint[path.Count];
        for (int i = 0; i < path.Count; i++) ring[i] = ToPoint(path[i]);
        return Array.AsReadOnly(ring);
    }

    /// <summary>Multiple Clipper paths back to neutral rings.</summary>
    public static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> ToRings(Paths64 paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return Array.AsReadOnly(paths.Select(ToRing).ToArray());
    }

    /// <summary>NonZero (default) or EvenOdd by string; anything else → NonZero.</summary>
    public static FillRule ParseRule(string? rule)
        => string.Equals(rule, "evenodd", StringComparison.OrdinalIgnoreCase)
            ? FillRule.EvenOdd : FillRule.NonZero;

    /// <summary>A region = the union of rings under a fill rule, normalized.</summary>
    public static Paths64 Region(
        IEnumerable<IReadOnlyList<CookieCutterPoint>> rings,
        FillRule rule = FillRule.NonZero)
        => Normalize(ToPaths(rings), rule);

    /// <summary>Union everything into normal form (FillRule NonZero by default).</summary>
    public static Paths64 Normalize(Paths64 paths, FillRule rule = FillRule.NonZero)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // An empty input skips Clipper and returns a fresh empty set, so callers never share the
        // caller's list.
        return paths.Count == 0 ? new Paths64() : Clipper.Union(paths, rule);
    }

    /// <summary>Merge many normal-form regions into one normal-form region.</summary>
    public static Paths64 Union(IEnumerable<Paths64> regions)
    {
        ArgumentNullException.ThrowIfNull(regions);
        var all = new Paths64();
        foreach (Paths64 r in regions) all.AddRange(r);
        return Normalize(all);
    }

    /// <summary>Union(a,b) = everything in either region.</summary>
    public static Paths64 Union(Paths64 a, Paths64 b) => Union(new[] { a, b });

    /// <summary>a − b (a minus b), in normal form.</summary>
    public static Paths64 Difference(Paths64 a, Paths64 b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        if (a.Count == 0) return new Paths64();
        // With nothing to subtract, a is still normalized, so the result is in normal form either
        // way.
        return b.Count == 0 ? Normalize(a) : Clipper.Difference(a, b, FillRule.NonZero);
    }

    /// <summary>Regions shared by both inputs.</summary>
    public static Paths64 Intersect(Paths64 a, Paths64 b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        return a.Count == 0 || b.Count == 0
            ? new Paths64()
            : Clipper.Intersect(a, b, FillRule.NonZero);
    }

    /// <summary>
    /// Inflate (+) or deflate (−) by kerf/2. Negative offsetting may legally
    /// return empty for a sufficiently inset region (callers handle it).
    /// </summary>
    public static Paths64 Offset(Paths64 region, double distance)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (double.IsNaN(distance) || double.IsInfinity(distance))
            throw new ArgumentOutOfRangeException(nameof(distance));
        if (region.Count == 0) return new Paths64();
        // Sub-threshold / sub-resolution kerf is an honest identity operation.
        if (Math.Abs(distance) < MinOffset) return Normalize(region);
        // Joins are rounded to within 0.01 mm of a true arc. The miter limit is only passed along,
        // since round joins do not use it.
        return Clipper.InflatePaths(
            region,
            distance * Scale,
            JoinType.Round,
            EndType.Polygon,
            miterLimit: 2.0,
            arcTolerance: Scale * 0.01);
    }

    /// <summary>
    /// Open (or closed) centreline stroked to a ring region with round joins
    /// and round (or joined, when closed) ends. Invalid width returns empty.
    /// </summary>
    public static Paths64 Stroke(IReadOnlyList<CookieCutterPoint> points, double width, bool closed)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Written as !(width > 0) so NaN is also rejected, and so are zero and negative widths.
        if (!(width > 0) || double.IsNaN(width) || double.IsInfinity(width))
            return new Paths64();
        Path64 path = ToPath(points);
        if (path.Count == 0) return new Paths64();
        double delta = width / 2.0 * Scale;
        double arc = Scale * 0.01; // 10 µm arc tolerance
        // A closed stroke needs three points. Shorter closed input is stroked as an open line with
        // round caps.
        EndType end = closed && path.Count >= 3 ? EndType.Joined : EndType.Round;
        return Clipper.InflatePaths(
            new Paths64 { path }, delta, JoinType.Round, end, 2.0, arc);
    }

    /// <summary>
    /// Translate the whole region. Integer-millimetre deltas are exact (no
    /// reallocation through floating ring conversion).
    /// </summary>
    public static Paths64 Translate(Paths64 region, double dx, double dy)
    {
        ArgumentNullException.ThrowIfNull(region);
        // Both offsets are quantised once and added to every vertex, so every point moves by the
        // same integer amount. Example: dx = 1 becomes 2^30 units. Q throws on overflow.
        long ox = Q(dx);
        long oy = Q(dy);
        var result = new Paths64(region.Count);
        foreach (Path64 path in region)
        {
            var moved = new Path64(path.Count);
            foreach (Point64 p in path) moved.Add(new Point64(p.X + ox, p.Y + oy));
            result.Add(moved);
        }
        return result;
    }

    /// <summary>
    /// Scale about the origin, rotate, then translate — the same order as the
    /// template transform math (embedded auto-fit). Normalized on the way out.
    /// </summary>
    public static Paths64 Transform(Paths64 region, double scale, double rotationDegrees, double dx, double dy)
    {
        ArgumentNullException.ThrowIfNull(region);
        // The region goes through millimetre rings and back, so it is rounded again and
        // re-unioned, because a mirroring negative scale can reverse orientation.
        return Normalize(ToPaths(region.Select(p => TransformRing(ToRing(p), scale, rotationDegrees, dx, dy))));
    }

    // --- Analysis (§9.7): truthful area, holes, bounds, containment. ---

    /// <summary>
    /// Signed area in mm² — outer loops are positive and holes negative, so
    /// holes subtract.
    /// </summary>
    public static double Area(Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        // Clipper's area is in square units, so it is divided by Scale² to give mm².
        return Clipper.Area(region) / (Scale * Scale);
    }

    /// <summary>Tight bounding box in millimetres, or null for an empty region.</summary>
    public static CookieCutterBounds? Bounds(Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (region.Count == 0) return null;
        long minX = long.MaxValue, maxX = long.MinValue;
        long minY = long.MaxValue, maxY = long.MinValue;
        foreach (Path64 p in region)
        foreach (Point64 v in p)
        {
            minX = Math.Min(minX, v.X); maxX = Math.Max(maxX, v.X);
            minY = Math.Min(minY, v.Y); maxY = Math.Max(maxY, v.Y);
        }
        // A region made only of empty paths still has inverted extremes here, so it is reported as
        // having no bounds.
        return minX > maxX ? null : new CookieCutterBounds(U(minX), U(maxX), U(minY), U(maxY));
    }

    /// <summary>
    /// Walk the Clipper tree into top-level pieces, each with its own outer
    /// boundary, direct holes, and signed area. Outer loops are positive,
    /// holes negative, so no orientation guessing is needed.
    /// </summary>
    public static IReadOnlyList<CookieCutterPiece> Pieces(Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (region.Count == 0) return System.Array.Empty<CookieCutterPiece>();
        // Build the normal-form tree without a second Union pass.
        var tree = new PolyTree64();
        // Union with an empty clip set rebuilds the hole nesting as a tree. Flat paths carry no
        // parent-child links.
        Clipper.BooleanOp(ClipType.Union, region, new Paths64(), tree, FillRule.NonZero);
        var pieces = new List<(CookieCutterPiece Piece, Point64 Sort)>();

        void Walk(PolyPath64 node)
        {
            for (int i = 0; i < node.Count; i++)
            {
                PolyPath64 child = node[i];
                // A hole reached at this level has no outer piece of its own here; only islands
                // nested inside it need visiting.
                if (child.IsHole) { Walk(child); continue; }
                Path64 outer = child.Polygon;
                var solid = new Paths64 { outer };
                var holes = new List<IReadOnlyList<CookieCutterPoint>>();
                for (int h = 0; h < child.Count; h++)
                {
                    PolyPath64 hole = child[h];
                    // The piece's solid keeps its holes, so Area(solid) is outer minus holes.
                    solid.Add(hole.Polygon);
                    holes.Add(ToRing(hole.Polygon));
                    Walk(hole); // islands nested inside a hole
                }
                // The lowest, then leftmost, vertex is a sort key that depends only on geometry.
                Point64 sort = outer.Aggregate(
                    (best, candidate) => candidate.Y < best.Y || (candidate.Y == best.Y && candidate.X < best.X) ? candidate : best);
                pieces.Add((
                    new CookieCutterPiece(solid, ToRing(outer), holes.AsReadOnly(), Area(solid)),
                    sort));
            }
        }

        Walk(tree);
        // Deterministic order: largest area first, then lowest-leftmost
        // boundary vertex, so equal areas do not depend on Clipper's
        // internal tree order.
        return pieces
            .OrderByDescending(p => p.Piece.Area)
            .ThenBy(p => p.Sort.Y)
            .ThenBy(p => p.Sort.X)
            .Select(p => p.Piece)
            .ToArray();
    }

    /// <summary>Number of holes across all pieces.</summary>
    public static int HoleCount(Paths64 region) => Pieces(region).Sum(p => p.Holes.Count);

    /// <summary>
    /// Even-odd containment: counts the rings that contain the point; a point
    /// on any ring is reported as on the boundary.
    /// </summary>
    public static CookieCutterPointLocation Locate(Paths64 region, CookieCutterPoint point)
    {
        ArgumentNullException.ThrowIfNull(region);
        Point64 p = ToPoint64(point);
        int winding = 0;
        foreach (Path64 ring in region)
        {
            PointInPolygonResult r = Clipper.PointInPolygon(p, ring);
            // A point on any ring short-circuits, even a ring that would otherwise cancel out.
            if (r == PointInPolygonResult.IsOn) return CookieCutterPointLocation.OnBoundary;
            if (r == PointInPolygonResult.IsInside) winding++;
        }
        // Odd parity means inside, so a point inside an outer ring and one of its holes is
        // outside.
        return (winding & 1) == 1 ? CookieCutterPointLocation.Inside : CookieCutterPointLocation.Outside;
    }

    /// <summary>True for inside OR on the boundary.</summary>
    public static bool Contains(Paths64 region, CookieCutterPoint point) => Locate(region, point) != CookieCutterPointLocation.Outside;

    /// <summary>Min distance from the point to any ring edge (mm).</summary>
    public static double BoundaryDistance(Paths64 region, CookieCutterPoint point)
    {
        ArgumentNullException.ThrowIfNull(region);
        double best = double.PositiveInfinity;
        foreach (Path64 ring in region)
        {
            int n = ring.Count;
            for (int i = 0; i < n; i++)
            {
                Point64 a = ring[i];
                // The modulo wraps to the first point, so the closing edge is measured too.
                Point64 b = ring[(i + 1) % n];
                double d = SegmentDistance(
                    point.X, point.Y, U(a.X), U(a.Y), U(b.X), U(b.Y));
                best = Math.Min(best, d);
            }
        }
        // An empty region gives positive infinity.
        return best;
    }

    /// <summary>Inside positive, outside negative, boundary exactly zero.</summary>
    public static double SignedDistance(Paths64 region, CookieCutterPoint point)
    {
        CookieCutterPointLocation where = Locate(region, point);
        if (where == CookieCutterPointLocation.OnBoundary) return 0;
        double d = BoundaryDistance(region, point);
        // Boundary points were handled above, so exactly zero only comes from the on-ring test,
        // not from distance rounding.
        return where == CookieCutterPointLocation.Inside ? d : -d;
    }

    // --- Max inscribed circle (§9.7): grid + signed distance, bounded. ---

    private sealed class EdgeField
    {
        private readonly double[] _ax, _ay, _bx, _by;

        public EdgeField(Paths64 region)
        {
            var segments = new List<(double ax, double ay, double bx, double by)>();
            foreach (Path64 ring in region)
            {
                int n = ring.Count;
                for (int i = 0; i < n; i++)
                {
                    Point64 a = ring[i];
                    Point64 b = ring[(i + 1) % n];
                    segments.Add((U(a.X), U(a.Y), U(b.X), U(b.Y)));
                }
            }
            _ax = segments.Select(s => s.ax).ToArray();
            _ay = segments.Select(s => s.ay).ToArray();
            _bx = segments.Select(s => s.bx).ToArray();
            _by = segments.Select(s => s.by).ToArray();
        }

        public double Signed(double x, double y)
        {
            // Even-odd edge crossing across ALL rings, holes included; the
            // nearest edge distance is global.
            bool inside = false;
            double best = double.PositiveInfinity;
            for (int i = 0; i < _ax.Length; i++)
            {
                double ax = _ax[i], ay = _ay[i], bx = _bx[i], by = _by[i];
                // The half-open test (ay > y) != (by > y) skips horizontal edges, so the division
                // by (by - ay) never sees zero, and a vertex shared by two edges is counted once.
                if ((ay > y) != (by > y) && x < (bx - ax) * (y - ay) / (by - ay) + ax)
                    inside = !inside;
                double d = SegmentDistance(x, y, ax, ay, bx, by);
                if (d < best) best = d;
            }
            // A point outside every ring, or inside a hole, gets a negative value, so those cells
            // sort last and are never chosen over an interior point.
            return inside ? best : -best;
        }
    }

    /// <summary>
    /// Best-first quadtree search for the largest inscribed circle: cells with
    /// the highest upper bound (center + half·√2) expand first. Every popped
    /// cell contributes its center candidate (upper bound fixed at push), so a
    /// non-converged result is a sound lower bound of the true optimum rather
    /// than a hollow box center.
    /// </summary>
    public static CookieCutterCircle? MaxInscribedCircle(
        Paths64 region, double precision = 0.001, int maxCells = 400_000)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (!(precision > 0))
            throw new ArgumentOutOfRangeException(nameof(precision));
        CookieCutterBounds? bounds = Bounds(region);
        if (bounds is not CookieCutterBounds b) return null;
        double minSide = Math.Min(b.Width, b.Height);
        // The seed grid step is a quarter of the shorter box side, so a 40 × 10 mm box is seeded
        // with 2.5 mm cells, about 16 × 4 of them.
        double minHalf = minSide / 4.0;
        // A zero-width or zero-height box, or NaN bounds, has no interior to search.
        if (!(minHalf > 0)) return null;

        var field = new EdgeField(region);
        var queue = new PriorityQueue<(double Cx, double Cy, double Half, double Best), double>();

        // Seed with cell centers on a grid AND the region centroid + bbox
        // center, so the initial lower bound is sound even on truncation.
        var parts = Pieces(region);
        (double Cx, double Cy, double Half, double Best) Probe(double x, double y, double half)
        {
            double s = field.Signed(x, y);
            return (x, y, half, s);
        }
        // The centroid of the largest piece's outer ring and the box center are probed with half 0
        // before the loop, so an incumbent exists even if the grid holds no inside cell.
        CookieCutterPoint rep = parts.Count > 0 ? Centroid(parts[0].Outer) : b.Center;
        var incumbent = Probe(rep.X, rep.Y, 0);
        var alt = Probe(b.Center.X, b.Center.Y, 0);
        if (alt.Best > incumbent.Best) incumbent = alt;

        for (double x = b.X0 + minHalf / 2; x < b.X1; x += minHalf)
        for (double y = b.Y0 + minHalf / 2; y < b.Y1; y += minHalf)
        {
            var c = Probe(x, y, minHalf / 2.0);
            queue.Enqueue(c, -(c.Best + c.Half * Math.Sqrt(2.0)));
        }

        int opened = 0;
        bool converged = true;
        while (queue.Count > 0)
        {
            // The priority is the negated upper bound, so the min-queue pops the cell that could
            // still hold the largest circle first. Updating the incumbent before the stop test
            // lets this cell's own center count.
            var cell = queue.Dequeue();
            if (cell.Best > incumbent.Best) incumbent = cell;
            // Everything remaining is bounded above by this priority — once
            // the global best is within precision of it, we're done.
            if (cell.Best + cell.Half * Math.Sqrt(2.0) - incumbent.Best <= precision) break;
            // Hitting the cell budget still returns the incumbent, which is a real probed center;
            // only the converged flag drops to false.
            if (++opened > maxCells) { converged = false; break; }
            // Children sit a quarter-side from the parent center, so the four half-size cells tile
            // the parent exactly. Example: half 2 gives children with half 1 centered at ±1 on
            // each axis.
            double q = cell.Half / 2.0;
            foreach ((int dx, int dy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
            {
                var child = Probe(cell.Cx + dx * q, cell.Cy + dy * q, q);
                queue.Enqueue(child, -(child.Best + child.Half * Math.Sqrt(2.0)));
            }
        }
        return new CookieCutterCircle(
            new CookieCutterPoint(incumbent.Cx, incumbent.Cy),
            incumbent.Best,
            converged);
    }

    /// <summary>Planar shoelace area (signed) of one ring in square mm.</summary>
    public static double SignedArea(IReadOnlyList<CookieCutterPoint> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        double area = 0;
        int n = ring.Count;
        for (int i = 0; i < n; i++)
        {
            CookieCutterPoint a = ring[i];
            CookieCutterPoint b = ring[(i + 1) % n];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2.0;
    }

    /// <summary>Polygon centroid of one ring (fallback: first vertex).</summary>
    public static CookieCutterPoint Centroid(IReadOnlyList<CookieCutterPoint> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        if (ring.Count == 0) return default;
        double cx = 0, cy = 0, area = 0;
        int n = ring.Count;
        for (int i = 0; i < n; i++)
        {
            CookieCutterPoint a = ring[i];
            CookieCutterPoint b = ring[(i + 1) % n];
            double cross = a.X * b.Y - b.X * a.Y;
            area += cross;
            cx += (a.X + b.X) * cross;
            cy += (a.Y + b.Y) * cross;
        }
        area /= 2.0;
        // A zero-area ring, such as collinear points, would divide by zero, so its first vertex is
        // returned.
        if (Math.Abs(area) < 1e-15) return ring[0];
        // Dividing by 6·area yields the same centroid for either winding direction.
        return new CookieCutterPoint(cx / (6.0 * area), cy / (6.0 * area));
    }

    /// <summary>Return a copy of the ring traversed counterclockwise.</summary>
    public static IReadOnlyList<CookieCutterPoint> Ccw(IReadOnlyList<CookieCutterPoint> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        return SignedArea(ring) < 0
            ? Array.AsReadOnly(ring.Reverse().ToArray())
            : Array.AsReadOnly(ring.ToArray());
    }

    /// <summary>The embedded catalog's exact transform order: scale, rotate, translate.</summary>
    public static IReadOnlyList<CookieCutterPoint> TransformRing(
        IReadOnlyList<CookieCutterPoint> ring, double scale, double rotationDegrees, double dx, double dy)
    {
        ArgumentNullException.ThrowIfNull(ring);
        double angle = rotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        var result = new CookieCutterPoint[ring.Count];
        for (int i = 0; i < ring.Count; i++)
        {
            double scaledX = ring[i].X * scale;
            double scaledY = ring[i].Y * scale;
            // At zero degrees the trig terms are skipped, so no cos/sin rounding touches the
            // result.
            result[i] = rotationDegrees == 0
                ? new CookieCutterPoint(dx + scaledX, dy + scaledY)
                : new CookieCutterPoint(
                    dx + scaledX * cos - scaledY * sin,
                    dy + scaledX * sin + scaledY * cos);
        }
        return Array.AsReadOnly(result);
    }

    /// <summary>Euclidean distance from point P to segment AB.</summary>
    public static double SegmentDistance(double px, double py, double ax, double ay, double bx, double by)
    {
        double abx = bx - ax, aby = by - ay;
        double ab2 = abx * abx + aby * aby;
        // A segment shorter than about 1e-15 mm is treated as the point A, which avoids dividing
        // by zero.
        double t = ab2 < 1e-30 ? 0 : ((px - ax) * abx + (py - ay) * aby) / ab2;
        // Clamping t to [0, 1] measures to the nearer endpoint when the projection falls outside
        // the segment.
        t = t < 0 ? 0 : t > 1 ? 1 : t;
        double dx = ax + t * abx - px;
        double dy = ay + t * aby - py;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
