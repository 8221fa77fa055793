using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// Exact planar-clearance machinery of BEARINGHOUSING transform 5.2.1, over the
/// 5.1.1 geometry layer. The motion axis, the clearance predicate, the closed
/// piece-cell sets, the round-trip restriction and the exact unions the tolerance
/// sweeps need.
/// </summary>
public static class BearingHousingClearance
{
    /// <summary>Below this, an overlap area is a boundary artefact (5.2.1).</summary>
    public const double AreaEps = 1e-06;

    /// <summary>The near-touch tolerance (5.2.1), in mm.</summary>
    public const double NearTol = 0.02;

    /// <summary>The projection arithmetic tolerance (5.2.1), in mm.</summary>
    public const double NearEps = 1e-09;

    /// <summary>The exact-component numeric floor (5.2.1), independent of <see cref="AreaEps"/>.</summary>
    public const double NumEps = 1e-07;

    /// <summary>Exact reach of the tolerance sweep each way (5.2.1), in mm.</summary>
    public const double SweepRange = 400.0;

    /// <summary>The tolerance sweep resolution (5.2.1), in mm.</summary>
    public const double SweepResolution = 0.005;

    /// <summary>The tolerance sweep's subdivision depth limit (5.2.1).</summary>
    public const int SweepDepth = 18;

    /// <summary>
    /// This is the half-width of the strips that are clipped against cell regions. Geometry must
    /// lie within ±10000 mm, or the projections lose parts.
    /// </summary>
    private const double Far = 10000.0;

    /// <summary>The near-touch bound with its arithmetic slack, in mm.</summary>
    private const double NearTouch = 0.020000001;

    /// <summary>Unions spans, merging overlaps and discarding empties.</summary>
    public static IReadOnlyList<BearingHousingSpan> Union(IEnumerable<BearingHousingSpan> spans)
    {
        return Merge(spans, closed: false);
    }

    /// <summary>The closed-contact union: keeps zero-extent touching spans.</summary>
    public static IReadOnlyList<BearingHousingSpan> UnionClosed(IEnumerable<BearingHousingSpan> spans)
    {
        return Merge(spans, closed: true);
    }

    /// <summary>Clips every span to <c>[a, b]</c>, dropping the emptied.</summary>
    public static IReadOnlyList<BearingHousingSpan> Clip(IEnumerable<BearingHousingSpan> spans, double a, double b)
    {
        ArgumentNullException.ThrowIfNull(spans);
        var output = new List<BearingHousingSpan>();
        foreach (BearingHousingSpan span in spans)
        {
            var clipped = new BearingHousingSpan(Math.Max(a, span.Lo), Math.Min(b, span.Hi));
            if (clipped.Hi > clipped.Lo) output.Add(clipped);
        }

        return output;
    }

    /// <summary>Shrinks every span endpoint inward by <paramref name="t"/>, dropping the emptied.</summary>
    public static IReadOnlyList<BearingHousingSpan> Shrink(IEnumerable<BearingHousingSpan> spans, double t)
    {
        ArgumentNullException.ThrowIfNull(spans);
        var output = new List<BearingHousingSpan>();
        foreach (BearingHousingSpan span in spans)
        {
            var shrunk = new BearingHousingSpan(span.Lo + t, span.Hi - t);
            if (shrunk.Hi > shrunk.Lo) output.Add(shrunk);
        }

        return output;
    }

    /// <summary>Grows every span outward by <paramref name="t"/>.</summary>
    public static IReadOnlyList<BearingHousingSpan> Grow(IEnumerable<BearingHousingSpan> spans, double t)
    {
        ArgumentNullException.ThrowIfNull(spans);
        return Union(spans.Select(q => new BearingHousingSpan(q.Lo - t, q.Hi + t)));
    }

    /// <summary>The positive overlap area of two regions (0 when their bounds do not overlap).</summary>
    public static double IntersectionArea(Paths64 a, Paths64 b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Empty input or non-overlapping bounding boxes skip the Clipper intersect, and the area
        // is 0.
        if (a.Count == 0 || b.Count == 0
            || !BoxesOverlap(CookieCutterPlanar.Bounds(a), CookieCutterPlanar.Bounds(b))) return 0.0;
        return Math.Abs(CookieCutterPlanar.Area(Clipper.Intersect(a, b, FillRule.NonZero)));
    }

    /// <summary>The minimum distance between two ring sets (0 when their boundaries cross).</summary>
    public static double MinDistance(
        IReadOnlyList<double[]> a,
        IReadOnlyList<double[]> b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        double best = double.PositiveInfinity;
        foreach (double[] ra in a)
            foreach (double[] rb in b)
            {
                best = Math.Min(best, RingsMinDistance(ra, rb, best));
                if (best == 0.0) return 0.0;
            }

        return best;
    }

    /// <summary>The minimum distance between two regions (0 when their boundaries cross).</summary>
    public static double MinDistance(Paths64 a, Paths64 b)
    {
        return MinDistance(RingsOf(a), RingsOf(b));
    }

    /// <summary>The minimum distance between two closed segments.</summary>
    public static double SegmentDistance(
        double ax, double ay, double bx, double by,
        double cx, double cy, double dx, double dy)
    {
        double rx = bx - ax;
        double ry = by - ay;
        double sx = dx - cx;
        double sy = dy - cy;
        double cross = rx * sy - ry * sx;
        // For non-parallel segments, a crossing with both parameters in [0, 1] means distance 0.
        // Parallel or overlapping segments fall through to the four endpoint-to-segment distances,
        // which also give 0 for collinear overlap.
        if (Math.Abs(cross) > 1e-15)
        {
            double wx = cx - ax;
            double wy = cy - ay;
            double t = (wx * sy - wy * sx) / cross;
            double u = (wx * ry - wy * rx) / cross;
            if (t >= 0.0 && t <= 1.0 && u >= 0.0 && u <= 1.0) return 0.0;
        }

        return Math.Min(
            Math.Min(PointSegment(ax, ay, cx, cy, dx, dy), PointSegment(bx, by, cx, cy, dx, dy)),
            Math.Min(PointSegment(cx, cy, ax, ay, bx, by), PointSegment(dx, dy, ax, ay, bx, by)));
    }

    /// <summary>Decodes a region into its closed rings as u,v coordinate pairs.</summary>
    public static IReadOnlyList<double[]> RingsOf(Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        var output = new List<double[]>(region.Count);
        foreach (Path64 ring in region)
        {
            // Empty rings are skipped, so every output array has at least one pair.
            if (ring.Count == 0) continue;
            var pairs = new double[ring.Count * 2];
            for (int i = 0; i < ring.Count; i++)
            {
                pairs[2 * i] = CookieCutterPlanar.U(ring[i].X);
                pairs[2 * i + 1] = CookieCutterPlanar.U(ring[i].Y);
            }

            output.Add(pairs);
        }

        return output;
    }

    /// <summary>The spans the ring boundaries cut from the line at coordinate <paramref name="axis"/> = <paramref name="c"/> (5.2.1).</summary>
    public static IReadOnlyList<BearingHousingSpan> LineCut(
        IReadOnlyList<double[]> rings, int axis, double c)
    {
        ArgumentNullException.ThrowIfNull(rings);
        var crossings = new List<double>();
        int along = axis != 0 ? 1 : 0;
        int across = 1 - along;
        foreach (double[] ring in rings)
        {
            int n = ring.Length / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double a0 = ring[2 * i + along];
                double a1 = ring[2 * j + along];
                // An edge counts when its endpoints lie on opposite sides of c, judged with ≤. A
                // vertex exactly on the line is counted once, and horizontal edges never count.
                if ((a0 <= c) == (a1 <= c)) continue;
                crossings.Add(ring[2 * i + across]
                    + (c - a0) * (ring[2 * j + across] - ring[2 * i + across]) / (a1 - a0));
            }
        }

        crossings.Sort();
        var spans = new List<BearingHousingSpan>();
        // Sorted crossings pair up as inside intervals under even-odd parity. Pairs closer than
        // NearEps are dropped, and a leftover odd crossing is ignored.
        for (int i = 0; i + 1 < crossings.Count; i += 2)
            if (crossings[i + 1] - crossings[i] > NearEps)
                spans.Add(new BearingHousingSpan(crossings[i], crossings[i + 1]));
        return spans;
    }

    /// <summary>
    /// Projection of a cell on axis <c>U1</c> over the band <c>[b0, b1]</c> of the
    /// other axis (5.2.1): exactly, from the closed ring edges inside the band and
    /// the two bounding cut lines, or from the region's intersection with the strip.
    /// </summary>
    public static IReadOnlyList<BearingHousingSpan> ProjectFirst(
        BearingHousingClearanceCell cell, double b0, double b1, bool exact)
    {
        ArgumentNullException.ThrowIfNull(cell);
        if (exact)
        {
            // An inverted band yields nothing. b0 == b1 still projects the single cut line.
            if (b1 < b0) return Array.Empty<BearingHousingSpan>();
            var edges = new List<BearingHousingSpan>();
            foreach (double[] ring in cell.Rings) ClipRingEdges(ring, 1, b0, b1, edges);
            edges.AddRange(LineCut(cell.Rings, 1, b0));
            edges.AddRange(LineCut(cell.Rings, 1, b1));
            return UnionClosed(edges);
        }

        double lo = Math.Min(b0, b1), hi = Math.Max(b0, b1);
        // A zero-width band or a missing region box yields nothing. The band is also skipped when
        // it misses the box in Y.
        if (hi <= lo
            || cell.RegionBounds is not { } box || box.Y1 < lo || box.Y0 > hi)
            return Array.Empty<BearingHousingSpan>();
        var strip = BearingHousingCurves.Rect(-Far, Far, lo, hi);
        return ComponentSpans(Clipper.Intersect(cell.Region, strip, FillRule.NonZero), first: true);
    }

    /// <summary>Projection of a cell on the other axis, given the strip set (5.2.1).</summary>
    public static IReadOnlyList<BearingHousingSpan> ProjectSecond(
        BearingHousingClearanceCell cell, IReadOnlyList<BearingHousingSpan> strips, bool exact)
    {
        ArgumentNullException.ThrowIfNull(cell);
        ArgumentNullException.ThrowIfNull(strips);
        if (exact)
        {
            var edges = new List<BearingHousingSpan>();
            foreach (BearingHousingSpan strip in strips)
            {
                if (strip.Hi < strip.Lo) continue;
                foreach (double[] ring in cell.Rings) ClipRingEdges(ring, 0, strip.Lo, strip.Hi, edges);
                edges.AddRange(LineCut(cell.Rings, 0, strip.Lo));
                edges.AddRange(LineCut(cell.Rings, 0, strip.Hi));
            }

            return UnionClosed(edges);
        }

        if (strips.Count == 0 || cell.RegionBounds is not { } box)
            return Array.Empty<BearingHousingSpan>();
        var parts = new List<Paths64>();
        foreach (BearingHousingSpan strip in strips)
        {
            if (strip.Hi > strip.Lo && strip.Hi >= box.X0 && strip.Lo <= box.X1)
                parts.Add(BearingHousingCurves.Rect(strip.Lo, strip.Hi, -Far, Far));
        }

        if (parts.Count == 0) return Array.Empty<BearingHousingSpan>();
        var other = parts.Count == 1 ? parts[0] : CookieCutterPlanar.Union(parts);
        return ComponentSpans(Clipper.Intersect(cell.Region, other, FillRule.NonZero), first: false);
    }

    /// <summary>The convex hull of a finite set, as a counter-clockwise ring (5.2.1).</summary>
    public static IReadOnlyList<CookieCutterPoint> Hull(IEnumerable<CookieCutterPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        var sorted = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        double Cross(CookieCutterPoint o, CookieCutterPoint p, CookieCutterPoint q)
            => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        var lower = new List<CookieCutterPoint>();
        foreach (var p in sorted)
        {
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], p) <= 0.0) lower.RemoveAt(lower.Count - 1);
            lower.Add(p);
        }

        var upper = new List<CookieCutterPoint>();
        for (int i = sorted.Count - 1; i >= 0; i--)
        {
            var p = sorted[i];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], p) <= 0.0) upper.RemoveAt(upper.Count - 1);
            upper.Add(p);
        }

        var hull = new List<CookieCutterPoint>();
        if (lower.Count > 0) hull.AddRange(lower.Take(lower.Count - 1));
        if (upper.Count > 0) hull.AddRange(upper.Take(upper.Count - 1));
        return hull;
    }

    /// <summary>
    /// Shrinks a convex ring toward its vertex centroid by <paramref name="t"/>
    /// (5.2.1): each vertex moves <paramref name="t"/> along its unit direction
    /// toward the centroid.
    /// </summary>
    public static IReadOnlyList<CookieCutterPoint> ShrinkConvex(IReadOnlyList<CookieCutterPoint> ring, double t)
    {
        ArgumentNullException.ThrowIfNull(ring);
        if (ring.Count == 0) return ring;
        double cx = 0.0, cy = 0.0;
        foreach (var p in ring)
        {
            cx += p.X / ring.Count;
            cy += p.Y / ring.Count;
        }

        var output = new CookieCutterPoint[ring.Count];
        for (int i = 0; i < ring.Count; i++)
        {
            double dx = ring[i].X - cx;
            double dy = ring[i].Y - cy;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // A vertex at the centroid has no direction and stays in place. A t larger than a
            // vertex's distance from the centroid moves that vertex past the centroid.
            if (length == 0.0) length = 1.0;
            output[i] = new CookieCutterPoint(ring[i].X - dx / length * t, ring[i].Y - dy / length * t);
        }

        return output;
    }

    /// <summary>The uniform inward shrink of a primitive (5.2.1).</summary>
    public static Paths64? ShrinkPrimitive(BearingHousingPrimitive p, double t)
    {
        ArgumentNullException.ThrowIfNull(p);
        return p.Kind switch
        {
            BearingHousingPrimitiveKind.Disk when p.Radius - t > AreaEps => CookieCutterPlanar.Region(
                new[] { BearingHousingCurves.CircleRing(p.U, p.V, p.Radius - t, p.Segments) }, FillRule.NonZero),
            BearingHousingPrimitiveKind.Disk => null,
            BearingHousingPrimitiveKind.Hexagon => BearingHousingCurves.Hexagon(
                p.U, p.V, Math.Max(0.001, p.AcrossFlats - 2.0 * t), p.Rotation),
            _ => null,
        };
    }

    /// <summary>
    /// The §5.2.1 three-way classification of one ordered pair:
    /// <paramref name="m"/> and <paramref name="o"/> are the placed outlines of
    /// pair j = (m, o), <paramref name="axis"/> the motion axis,
    /// <paramref name="sign"/> the sign of the motion in j's cell coordinates,
    /// and the result is the pair's delta set — the strip positions where j is a
    /// member — with <c>fail</c> reporting an outcome that none of the cases
    /// resolves.
    /// </summary>
    public static BearingHousingPairDelta PairDelta(
        BearingHousingClearanceCell m,
        BearingHousingClearanceCell o,
        BearingHousingMotionAxis axis,
        int sign)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(o);
        int s = sign > 0 ? 1 : -1;
        var ga = m.MotionAxis;
        var gb = o.MotionAxis;
        if (ga == gb && ga == axis)
        {
            // (a), same axis: P(θ) = A ∩ (B − (θ,0)) = A + ((A0 − B1, A1 − B0) + θ).
            int degenerate = IntersectionArea(m.Region, o.Region) > AreaEps ? 2 : 0;
            // An area overlap is downgraded to near-touch (1) when the primitive, shrunk by
            // NearTol, no longer overlaps. This means the overlap lies only inside the tolerance
            // band.
            if (degenerate == 2 && m.Primitive is { } pm
                && ShrinkPrimitive(pm, NearTol) is { } core
                && IntersectionArea(core, o.Region) <= AreaEps)
                degenerate = 1;
            if (degenerate == 0 && MinDistance(m.Rings, o.Rings) <= NearTouch) degenerate = 1;
            if (degenerate == 0) return BearingHousingPairDelta.None;
            // The exact delta range is [o.A0 − m.A1, o.A1 − m.A0]. It is reflected when s < 0. For
            // example, m spanning [0, 5] and o spanning [7, 9] give [2, 9].
            var exact = Signed(o.A0 - m.A1, o.A1 - m.A0, s);
            // For a true overlap (2), the safe set is the exact range shrunk by NearTol. For
            // near-touch (1), the safe set is empty. In both cases the bounding set is the exact
            // range grown by NearTol.
            return degenerate == 2
                ? new BearingHousingPairDelta(
                    Shrink(new[] { exact }, NearTol), Grow(new[] { exact }, NearTol), false)
                : new BearingHousingPairDelta(
                    Array.Empty<BearingHousingSpan>(), Grow(new[] { exact }, NearTol), false);
        }

        // (b), cross axis: the safe and the bounding projection sets.
        if (ga != gb
            && (axis == ga || axis == gb || (axis != ga && axis != gb)))
        {
            var inner = ProjectionSet(m, o, axis, s, NearTol);
            // The bounding set uses a negative tolerance, so its strips widen by NearTouch and the
            // exact edge projections are used. The safe set, computed with t = NearTol, uses the
            // region-clipping path.
            var outer = ProjectionSet(m, o, axis, s, -NearTouch);
            return new BearingHousingPairDelta(inner, outer, false);
        }

        // (c), same axis, perpendicular motion.
        double gap = Math.Min(m.A1, o.A1) - Math.Max(m.A0, o.A0);
        if (ga == gb && axis != ga)
        {
            if (gap <= -NearTol) return BearingHousingPairDelta.None;
            var cellM = m.RegionBounds;
            var cellO = o.RegionBounds;
            if (cellM is not { } bm || cellO is not { } b) return BearingHousingPairDelta.None;
            bool first = axis == BearingHousingMotionAxis.X;
            // capacity is the box gap along the motion. Its sign follows s, so a positive value is
            // the free travel before the two boxes meet.
            double capacity = s > 0
                ? (first ? bm.X0 - b.X1 : bm.Y0 - b.Y1)
                : (first ? b.X0 - bm.X1 : b.Y0 - bm.Y1);
            // A non-negative capacity means the moving cell's box starts clear of the other box in
            // the motion direction. A near-contact band [0, NearTouch − capacity] is reported only
            // if the capacity is within NearTouch. The NearEps floor keeps that band non-empty
            // when capacity equals NearTouch.
            if (capacity >= -NearEps)
                return capacity <= NearTouch && gap > -NearTouch
                    ? new BearingHousingPairDelta(
                        Array.Empty<BearingHousingSpan>(),
                        new[] { new BearingHousingSpan(0.0, Math.Max(NearTouch - capacity, NearEps)) },
                        false)
                    : BearingHousingPairDelta.None;

            // Complete-cut sweep of the placed outline against the whole member.
            var outline = m.Outline;
            // The complete-cut sweep runs only for disk and hexagon primitives with at least three
            // outline points. These shapes are convex, so the two-end hull in SweepTest is exact
            // for them.
            if ((m.Primitive?.Kind is BearingHousingPrimitiveKind.Disk or BearingHousingPrimitiveKind.Hexagon)
                && outline is { Count: >= 3 })
            {
                // The safe set is computed only when the perpendicular overlap exceeds NearTol.
                // When the overlap is thinner, no insetting can leave a genuine overlap, so the
                // safe set stays empty.
                var safe = gap > NearTol
                    ? SweepRuns(outline, o, first, s, NearTol)
                    : Array.Empty<BearingHousingSpan>();
                var boundary = SweepRuns(outline, o, first, s, -NearTouch);
                return new BearingHousingPairDelta(safe, boundary, false);
            }
        }

        // Anything not resolved by cases (a) to (c) is reported with fail = true and an unbounded
        // bounding span [0, ∞). Callers must treat that span as "could touch anywhere" and not as
        // a real set.
        return new BearingHousingPairDelta(
            Array.Empty<BearingHousingSpan>(),
            new[] { new BearingHousingSpan(0.0, double.PositiveInfinity) }, true);
    }

    /// <summary>
    /// One §5.2.1 tolerance probe of the complete-pair fallback: does the hull of
    /// the outline swept over <c>[a, b]</c> overlap the member (inset by
    /// <paramref name="t"/> when t &gt; 0), or, for t &lt; 0, come within <c>−t</c> of it?
    /// </summary>
    public static bool SweepTest(
        IReadOnlyList<CookieCutterPoint> outline,
        BearingHousingClearanceCell o,
        bool first, int sign, double a, double b, double t)
    {
        ArgumentNullException.ThrowIfNull(outline);
        ArgumentNullException.ThrowIfNull(o);
        // Hull vertices are the outline placed at both ends of [a, b]. Because the motion is a
        // pure translation, the convex hull of these two copies covers the whole swept path when
        // the outline is convex.
        var bounds = new List<CookieCutterPoint>(outline.Count * 2);
        foreach (var p in outline) bounds.Add(first
            ? new CookieCutterPoint(p.X + sign * a, p.Y)
            : new CookieCutterPoint(p.X, p.Y + sign * a));
        foreach (var p in outline) bounds.Add(first
            ? new CookieCutterPoint(p.X + sign * b, p.Y)
            : new CookieCutterPoint(p.X, p.Y + sign * b));
        var hull = Hull(bounds);
        if (t < 0.0)
        {
            // For t < 0 the test is a bounding one. The hull counts if it overlaps the member by
            // more than AreaEps, or if its boundary comes within −t of the member's rings. A hull
            // that is separated but nearly touching still registers.
            return IntersectionArea(CookieCutterPlanar.Region(new[] { hull }, FillRule.NonZero), o.Region) > AreaEps
                || MinDistance(new[] { Interleave(hull) }, o.Rings) <= -t;
        }

        // A positive t insets the hull toward its vertex centroid, so only overlap that is deeper
        // than t counts. t = 0 tests the raw hull.
        var inset = t > 0.0 ? ShrinkConvex(hull, t) : hull;
        var sweep = CookieCutterPlanar.Region(new[] { inset }, FillRule.NonZero);
        return IntersectionArea(sweep, o.Region) > AreaEps;
    }

    /// <summary>
    /// The tolerance sweep of §5.2.1: a recursive subdivision of
    /// <c>[0, SweepRange]</c> that keeps, down to <see cref="SweepResolution"/>
    /// or <see cref="SweepDepth"/>, the pieces where the swept-hull test holds.
    /// </summary>
    private static IReadOnlyList<BearingHousingSpan> SweepRuns(
        IReadOnlyList<CookieCutterPoint> outline,
        BearingHousingClearanceCell o, bool first, int sign, double t)
    {
        var runs = new List<BearingHousingSpan>();

        void Rec(double a, double b, int dep)
        {
            if (!SweepTest(outline, o, first, sign, a, b, t)) return;
            if (b - a <= SweepResolution || dep > SweepDepth)
            {
                runs.Add(new BearingHousingSpan(a, b));
                return;
            }

            double m = (a + b) / 2.0;
            Rec(a, m, dep + 1);
            Rec(m, b, dep + 1);
        }

        // The recursion starts at depth 0 and splits while dep ≤ SweepDepth. For example, 400 mm
        // halved 17 times gives about 0.003 mm, which is below SweepResolution, so the resolution
        // check normally stops it first.
        Rec(0.0, SweepRange, 0);
        return Union(runs);
    }

    /// <summary>The strip sets at tolerance <paramref name="t"/> (negative bounding, positive safe).</summary>
    private static IReadOnlyList<BearingHousingSpan> ProjectionSet(
        BearingHousingClearanceCell m,
        BearingHousingClearanceCell o,
        BearingHousingMotionAxis axis,
        int s,
        double t)
    {
        bool exact = t < 0.0;
        var result = new List<BearingHousingSpan>();
        if (axis == m.MotionAxis || axis == o.MotionAxis)
        {
            // The fixed member's projection strips, projected onto the other member.
            var fixedCell = axis == m.MotionAxis ? m : o;
            var movingCell = axis == m.MotionAxis ? o : m;
            var directed = axis == m.MotionAxis ? s : -s;
            // Both projections are taken with the moving band narrowed by t and the results shrunk
            // by t. A negative t therefore widens everything by |t|.
            var strips = Shrink(ProjectFirst(fixedCell, movingCell.A0 + t, movingCell.A1 - t, exact), t);
            var second = Shrink(ProjectSecond(movingCell, strips, exact), t);
            foreach (var q in second)
            {
                // Offsets are the moving projection minus the fixed member's motion-axis extent.
                // For example, q = [10, 12] with a fixed A of [3, 4] gives [6, 9] before
                // tolerance.
                double lo = q.Lo - fixedCell.A1;
                double hi = q.Hi - fixedCell.A0;
                // The fixed member may be o and not m, so the direction flips to −s. A negative
                // direction reflects the span to [−hi, −lo].
                result.Add(directed > 0 ? new BearingHousingSpan(lo + t, hi - t) : new BearingHousingSpan(-(hi - t), -(lo + t)));
            }
        }
        else
        {
            // Neither motion on that axis: the differences of the two members' projections.
            var firstProjection = Shrink(ProjectFirst(m, o.A0 + t, o.A1 - t, exact), t);
            var secondProjection = Shrink(ProjectFirst(o, m.A0 + t, m.A1 - t, exact), t);
            foreach (var u in firstProjection)
                foreach (var v in secondProjection)
                {
                    double lo = v.Lo - u.Hi;
                    double hi = v.Hi - u.Lo;
                    result.Add(s > 0 ? new BearingHousingSpan(lo + t, hi - t) : new BearingHousingSpan(-(hi - t), -(lo + t)));
                }
        }

        // Spans that tolerance has inverted or collapsed are dropped before the open union.
        return Union(result.Where(q => q.Hi > q.Lo));
    }

    private static BearingHousingSpan Signed(double lo, double hi, int s)
    {
        return s > 0 ? new BearingHousingSpan(lo, hi) : new BearingHousingSpan(-hi, -lo);
    }

    private static IReadOnlyList<BearingHousingSpan> ComponentSpans(Paths64 inter, bool first)
    {
        var parts = new List<BearingHousingSpan>();
        // Ring areas are in squared fixed-point units (2^60 per square unit).
        foreach (Path64 ring in inter)
        {
            // Clipper's Area is signed and in squared fixed-point units. Dividing converts it to
            // mm², and rings at or below AreaEps are dropped. Hole rings have negative area, so
            // they are skipped too.
            if (Clipper.Area(ring) / 1.152921504606847e+18 <= AreaEps) continue;
            long minimum = long.MaxValue, maximum = long.MinValue;
            foreach (Point64 p in ring)
            {
                long value = first ? p.X : p.Y;
                minimum = Math.Min(minimum, value);
                maximum = Math.Max(maximum, value);
            }

            parts.Add(new BearingHousingSpan(CookieCutterPlanar.U(minimum), CookieCutterPlanar.U(maximum)));
        }

        return Union(parts);
    }

    /// <summary>
    /// The exact edge form of a projection (5.2.1): the intervals of a closed ring
    /// lying where its edges cross the slab <c>[lo, hi]</c> of coordinate
    /// <paramref name="along"/> (0 = U1, 1 = U2), measured on the other coordinate.
    /// A closed edge lying wholly inside the slab contributes its full extent.
    /// </summary>
    private static void ClipRingEdges(
        double[] r, int along, double lo, double hi, List<BearingHousingSpan> o)
    {
        int n = r.Length / 2;
        int across = 1 - along;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            double p0 = r[2 * i + along];
            double dp = r[2 * j + along] - p0;
            double t0 = 0.0, t1 = 1.0;
            // An edge parallel to the slab is kept whole only if it lies inside [lo, hi].
            // Otherwise the edge parameter range is clipped to the part of the edge within the
            // slab.
            if (Math.Abs(dp) < 1e-15)
            {
                if (p0 < lo || p0 > hi) continue;
            }
            else
            {
                double x = (lo - p0) / dp, y = (hi - p0) / dp;
                if (x > y) (x, y) = (y, x);
                t0 = Math.Max(t0, x);
                t1 = Math.Min(t1, y);
                if (t0 > t1) continue;
            }

            double a = r[2 * i + across], b = r[2 * j + across];
            double u = a + (b - a) * t0;
            double v = a + (b - a) * t1;
            o.Add(new BearingHousingSpan(Math.Min(u, v), Math.Max(u, v)));
        }
    }

    private static List<BearingHousingSpan> Merge(
        IEnumerable<BearingHousingSpan> spans, bool closed)
    {
        ArgumentNullException.ThrowIfNull(spans);
        // The closed union keeps zero-length spans such as touching points, while the open union
        // drops them. In both, a span that starts at or before the last end joins it, so spans
        // that merely touch merge.
        var sorted = spans.Where(q => closed ? q.Hi >= q.Lo : q.Hi > q.Lo).OrderBy(q => q.Lo).ToList();
        var output = new List<BearingHousingSpan>();
        foreach (var span in sorted)
        {
            if (output.Count > 0 && span.Lo <= output[^1].Hi)
                output[^1] = new BearingHousingSpan(output[^1].Lo, Math.Max(output[^1].Hi, span.Hi));
            else
                output.Add(span);
        }

        return output;
    }

    private static double RingsMinDistance(double[] a, double[] b, double best)
    {
        double result = best;
        int na = a.Length / 2;
        int nb = b.Length / 2;
        for (int i = 0; i < na; i++)
        {
            int j = (i + 1) % na;
            double ax = a[2 * i], ay = a[2 * i + 1];
            double bx = a[2 * j], by = a[2 * j + 1];
            double aMinX = Math.Min(ax, bx), aMaxX = Math.Max(ax, bx);
            double aMinY = Math.Min(ay, by), aMaxY = Math.Max(ay, by);
            for (int k = 0; k < nb; k++)
            {
                int l = (k + 1) % nb;
                double cx = b[2 * k], cy = b[2 * k + 1];
                double dx = b[2 * l], dy = b[2 * l + 1];
                double bMinX = Math.Min(cx, dx), bMaxX = Math.Max(cx, dx);
                double bMinY = Math.Min(cy, dy), bMaxY = Math.Max(cy, dy);
                double gapX = Math.Max(0.0, Math.Max(bMinX - aMaxX, aMinX - bMaxX));
                double gapY = Math.Max(0.0, Math.Max(bMinY - aMaxY, aMinY - bMaxY));
                // Segment pairs whose bounding boxes are already farther apart than the current
                // best are skipped. The best distance passed in lets later rings prune against
                // earlier results.
                if (gapX * gapX + gapY * gapY > result * result) continue;
                double d = SegmentDistance(ax, ay, bx, by, cx, cy, dx, dy);
                if (d < result)
                {
                    result = d;
                    if (result == 0.0) return 0.0;
                }
            }
        }

        return result;
    }

    private static double PointSegment(
        double px, double py, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax, dy = by - ay;
        double denom = dx * dx + dy * dy;
        // A degenerate segment is treated as its start point, which avoids dividing by zero.
        double t = denom < 1e-30 ? 0.0 : ((px - ax) * dx + (py - ay) * dy) / denom;
        t = t < 0.0 ? 0.0 : (t > 1.0 ? 1.0 : t);
        double ex = ax + t * dx - px, ey = ay + t * dy - py;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    private static double[] Interleave(IReadOnlyList<CookieCutterPoint> ring)
    {
        var output = new double[ring.Count * 2];
        for (int i = 0; i < ring.Count; i++)
        {
            output[2 * i] = ring[i].X;
            output[2 * i + 1] = ring[i].Y;
        }

        return output;
    }

    private static bool BoxesOverlap(CookieCutterBounds? a, CookieCutterBounds? b)
    {
        return a is { } x && b is { } y
            && x.X0 <= y.X1 && y.X0 <= x.X1 && x.Y0 <= y.Y1 && y.Y0 <= x.Y1;
    }
}
