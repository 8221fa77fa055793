/*
 * Represents a planar region as a union of terms, where each term intersects some disk or
 * edge-bounded primitives with the complements of others, and answers geometric queries against
 * it. F gives a cheap min/max field whose sign decides inside versus outside, and OnBoundary
 * probes that sign around a point. The distance queries Sd, Segment and BoxDistance each gather
 * candidate boundary points, keep the ones OnBoundary accepts, and take the nearest. RawVertices
 * and Vertices are built on first use and cached. DiskIntervals and BoxIntervals collect travel
 * distances where contact can change, and Intervals tests each gap between them at its midpoint.
 */
namespace TorviNia.Geometry.Templates.PlantClip;

public sealed class PlantClipCsg
{
    /// <summary>
    /// Both arrays are fixed at construction, and the cached vertex lists below rely on them never
    /// changing.
    /// </summary>
    private readonly PlantClipTerm[] _terms;
    private readonly PlantClipPrimitive[] _prims;

    public PlantClipCsg(IEnumerable<PlantClipTerm> terms)
    {
        _terms = terms.ToArray();
        // Collects every primitive used by any term, positive or negative, once under Distinct's
        // equality; the vertex and distance searches iterate this list rather than the terms.
        _prims = _terms.SelectMany(t => t.Pos.Concat(t.Neg)).Distinct().ToArray();
    }

    public IReadOnlyList<PlantClipTerm> Terms => _terms;
    public IReadOnlyList<PlantClipPrimitive> Primitives => _prims;

    public static PlantClipCsg Union(params PlantClipCsg[] parts)
        => new(parts.Where(p => p is not null).SelectMany(p => p._terms));

    // signed field of the combination, negative inside: a term intersects its
    // positive primitives with the complements of its negative ones, and the
    // terms are united
    public double F(double x, double y)
    {
        // Starts at +infinity, so with no terms every point is outside.
        double score = double.PositiveInfinity;
        foreach (PlantClipTerm t in _terms)
        {
            // A term with no primitives keeps -infinity and so covers the whole plane.
            double conj = double.NegativeInfinity;
            foreach (PlantClipPrimitive p in t.Pos)
                conj = Math.Max(conj, p.Sd(x, y));                 // intersection = MAX
            foreach (PlantClipPrimitive p in t.Neg)
                conj = Math.Max(conj, -p.Sd(x, y));                // negation = -x
            // Example: a point at distance -1 from positive disk A and 2 from negative disk B
            // gives conj = max(-1, -2) = -1, which is inside that term.
            if (conj < score) score = conj;                        // union = MIN
        }
        return score;
    }

    // a point is on the boundary when tiny probes around it see both the
    // inside and the outside
    public bool OnBoundary(double x, double y)
    {
        // The point itself counts as inside when F is zero or negative, so a point on the zero
        // level needs only one outside probe to return true.
        bool curOutside = false, curInside = F(x, y) <= 0;
        // Probes sit a fixed absolute 1e-6 away along each of the 32 Dirs, whatever the
        // primitives' scale, and the loop stops at the first probe that completes the
        // inside/outside pair.
        const double h = 1e-6;
        foreach (var d in Dirs)
        {
            if (F(x + h * d.x, y + h * d.y) > 0) curOutside = true; else curInside = true;
            if (curInside && curOutside) return true;
        }
        return false;
    }

    // candidate vertices: polygon corners and all pairwise primitive intersections
    public IReadOnlyList<(double X, double Y)> RawVertices
        => _raw ??= BuildRaw();

    // the candidates that lie on the boundary
    public IReadOnlyList<(double X, double Y)> Vertices
        => _vertices ??= RawVertices.Where(p => OnBoundary(p.X, p.Y)).ToArray();

    // signed distance to the true boundary, negative inside: boundary vertices
    // plus the nearest point of every primitive, kept only where OnBoundary holds
    public double Sd(double x, double y)
    {
        // Vertices are already on the boundary and are taken unfiltered; every other candidate
        // goes through Take, which runs the OnBoundary probes only when the point would lower the
        // minimum.
        double dist = double.PositiveInfinity;
        void Take(double px, double py)
        {
            double d = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
            if (d < dist && OnBoundary(px, py)) dist = d;
        }
        foreach (var v in Vertices)
            dist = Math.Min(dist, Math.Sqrt((x - v.X) * (x - v.X) + (y - v.Y) * (y - v.Y)));
        foreach (PlantClipPrimitive p in _prims)
        {
            if (p.IsDisk)
            {
                double dx = x - p.Cx, dy = y - p.Cy, dd = Math.Sqrt(dx * dx + dy * dy);
                // When the query point sits at the centre, every circle point is equally near, so
                // 64 points 5.625 degrees apart are tried; if none of them and no other candidate
                // is accepted, dist stays infinite.
                if (dd > 1e-12)
                    // the nearest disk boundary point lies along the centre ray
                    Take(p.Cx + p.R * dx / dd, p.Cy + p.R * dy / dd);
                else
                    for (int i = 0; i < 64; i++)
                        Take(p.Cx + p.R * Math.Cos(i * Math.PI / 32), p.Cy + p.R * Math.Sin(i * Math.PI / 32));
            }
            else foreach (var (ea, eb) in p.Edges())
                {
                    (double X, double Y) c = PlantClipIdeal.SegmentPoint((x, y), ea, eb);
                    // For an edge primitive, the candidate is the closest point on each edge to
                    // the query point.
                    Take(c.X, c.Y);
                }
        }
        // The magnitude comes from the candidates and the sign from F, so a point with F exactly 0
        // gets -dist.
        return F(x, y) <= 0 ? -dist : dist;
    }

    // whether the segment enters the set and, if it does not, its distance to
    // the boundary
    public (bool Blocked, double Reach) Segment(
        (double X, double Y) a, (double X, double Y) b)
    {
        // Touches Vertices so that its cache is filled before the scans below.
        _ = Vertices;
        double abx = b.X - a.X, aby = b.Y - a.Y;
        (double X, double Y) Along(double t)
            => (a.X + t * abx, a.Y + t * aby);
        double Dist((double X, double Y) p)
        {
            (double X, double Y) c = PlantClipIdeal.SegmentPoint(p, a, b);
            return Math.Sqrt((p.X - c.X) * (p.X - c.X) + (p.Y - c.Y) * (p.Y - c.Y));
        }
        // Events are segment parameters where the segment crosses a primitive's boundary; between
        // consecutive events F keeps its sign, so one midpoint decides each piece.
        var events = new List<double> { 0, 1 };
        foreach (PlantClipPrimitive p in _prims)
        {
            if (p.IsDisk) events.AddRange(PlantClipIdeal.CircleSegmentParams(p, a, b, true));
            else foreach (var (ea, eb) in p.Edges())
                    events.AddRange(PlantClipIdeal.SegmentSegmentParams(a, b, ea, eb));
        }
        events.Sort();
        // An endpoint strictly inside blocks at once; an endpoint with F exactly 0 only touches
        // the set and does not block.
        if (F(a.X, a.Y) < 0 || F(b.X, b.Y) < 0) return (true, 0);
        for (int i = 0; i < events.Count - 1; i++)
        {
            // Gaps of 1e-12 or less, such as duplicated crossings, are skipped because their
            // midpoint would sit on the crossing itself.
            if (events[i + 1] - events[i] <= 1e-12) continue;
            var m = Along((events[i] + events[i + 1]) / 2);
            if (F(m.X, m.Y) < 0) return (true, 0);
        }

        // Reach is the smallest distance from the segment to an accepted boundary candidate;
        // crossing points lie on the segment, so any that is on the boundary makes the reach 0.
        double best = double.PositiveInfinity;
        void Take((double X, double Y) p)
        {
            double d = Dist(p);
            if (d < best && OnBoundary(p.X, p.Y)) best = d;
        }
        foreach (var v in Vertices)
            best = Math.Min(best, Dist(v));
        foreach (double s in events)
            Take(Along(s));

        double len = Math.Sqrt(abx * abx + aby * aby);
        (double X, double Y) normal = len > 1e-12 ? (-aby / len, abx / len) : (0.0, 1.0);
        foreach (PlantClipPrimitive p in _prims)
        {
            if (p.IsDisk)
            {
                // Rays from the disk centre through the segment's nearest point and through both
                // endpoints give circle points that may be closest to the segment.
                foreach (var q in new (double X, double Y)[] { PlantClipIdeal.SegmentPoint((p.Cx, p.Cy), a, b), a, b })
                {
                    double vx = q.X - p.Cx, vy = q.Y - p.Cy;
                    double vd = Math.Sqrt(vx * vx + vy * vy);
                    if (vd > 1e-12)
                        Take((p.Cx + p.R * vx / vd, p.Cy + p.R * vy / vd));
                }
                // The two circle points along the segment's normal are where the circle comes
                // nearest to the segment's line.
                Take((p.Cx + p.R * normal.X, p.Cy + p.R * normal.Y));
                Take((p.Cx - p.R * normal.X, p.Cy - p.R * normal.Y));
                continue;
            }

            foreach (var (ea, eb) in p.Edges())
            {
                // For edges, the points nearest to the segment's endpoints are tried; edge
                // endpoints enter through Vertices when they lie on the boundary.
                Take(PlantClipIdeal.SegmentPoint(a, ea, eb));
                Take(PlantClipIdeal.SegmentPoint(b, ea, eb));
            }
        }

        return (false, best);
    }

    // travel intervals in [0, s0] where a disk of radius r, moved from c
    // along -u, comes closer than r - eps to the boundary
    public IReadOnlyList<(double From, double To)> DiskIntervals(
        (double X, double Y) c, (double X, double Y) u, double s0, double r, double eps)
    {
        // Events are travel distances s at which the moving centre c - s·u meets an r-circle
        // around a feature or a line offset ±r from an edge, the places where the distance to the
        // boundary can pass r.
        var events = new List<double> { 0, s0 };
        void AddCircle(double cx, double cy, double rho)
        {
            // Rejects negative and NaN radii alike, since !(rho >= 0) is true for NaN.
            if (!(rho >= 0)) return;
            double ox = c.X - cx, oy = c.Y - cy;
            // Solves |c - s·u - centre|² = rho² as s² + 2·half·s + q = 0, which takes u to be a
            // unit vector; for example, c = (5,0), centre (0,0), u = (1,0) and rho = 2 give half =
            // -5, q = 21, disc = 4, and so s = 3 or 7.
            double half = -(u.X * ox + u.Y * oy);
            double q = ox * ox + oy * oy - rho * rho;
            double disc = half * half - q;
            if (disc < 0) return;
            double sq = Math.Sqrt(disc);
            events.Add(-half - sq);
            events.Add(-half + sq);
        }
        // Hit at distance s: the signed distance to the boundary is below r - eps.
        bool Hit(double s) => Sd(c.X - s * u.X, c.Y - s * u.Y) - r < -eps;

        foreach (PlantClipPrimitive p in _prims)
        {
            if (p.IsDisk)
            {
                AddCircle(p.Cx, p.Cy, p.R + r);
                // The inner circle of radius R - r matters only when the moving disk fits inside
                // the primitive disk.
                if (p.R > r) AddCircle(p.Cx, p.Cy, p.R - r);
            }
            else foreach (var ((ax, ay), (bx, by)) in p.Edges())
                {
                    // An edge endpoint contributes an r-circle, and the edge body contributes the
                    // two lines parallel to it at ±r.
                    AddCircle(ax, ay, r);
                    double dx = bx - ax, dy = by - ay;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1e-12) continue;
                    dx /= len;
                    dy /= len;
                    double nx = -dy, ny = dx;
                    double den = u.X * nx + u.Y * ny;
                    // Travel parallel to the edge never changes the offset, so there is no line
                    // event.
                    if (Math.Abs(den) < 1e-15) continue;
                    // off is c's signed offset from the edge line along n, and after moving s the
                    // offset is off - s·den, so it equals ±r at s = (off ∓ r)/den.
                    double off = (c.X - ax) * nx + (c.Y - ay) * ny;
                    foreach (double side in new[] { r, -r })
                        events.Add((off - side) / den);
                }
        }
        // Every raw vertex adds an r-circle, including candidates off the boundary; extra events
        // only split the pieces more finely.
        foreach (var v in RawVertices)
            AddCircle(v.X, v.Y, r);
        return Intervals(events, s0, Hit);
    }

    // travel intervals in [0, s0] where the box, shifted by -s·uy vertically,
    // overlaps the set
    public IReadOnlyList<(double From, double To)> BoxIntervals(
        double x0, double x1, double y0, double y1, double uy, double s0)
    {
        var events = new List<double> { 0, s0 };
        // After moving s, the box line at boxY sits at boxY - s·uy, so it meets featureY at s =
        // (boxY - featureY)/uy.
        void AddShift(double boxY, double featureY) => events.Add((boxY - featureY) / uy);
        bool Hit(double s) => BoxOverlap(x0, x1, y0 - s * uy, y1 - s * uy);

        // Without vertical motion the box stays put, so overlap holds over all of [0, s0] or none
        // of it.
        if (Math.Abs(uy) < 1e-15)
        {
            if (!BoxOverlap(x0, x1, y0, y1)) return [];
            return [(0.0, s0)];
        }

        // Adds events where a box corner's vertical line meets a disk's circle, or meets the Y0/Y1
        // extent of a non-disk primitive whose X0..X1 span contains it.
        foreach (double x in new[] { x0, x1 })
            foreach (double y in new[] { y0, y1 })
                foreach (PlantClipPrimitive p in _prims)
                {
                    if (p.IsDisk)
                    {
                        double m = p.R * p.R - (x - p.Cx) * (x - p.Cx);
                        if (m < 0) continue;
                        double n = Math.Sqrt(m);
                        AddShift(y, p.Cy + n);
                        AddShift(y, p.Cy - n);
                    }
                    else if (x >= p.X0 - 1e-12 && x <= p.X1 + 1e-12)
                    {
                        AddShift(y, p.Y0);
                        AddShift(y, p.Y1);
                    }
                }

        // Features that can slide into the box from above or below are the raw vertices and each
        // disk's top and bottom points.
        var features = new List<(double X, double Y)>(RawVertices);
        foreach (PlantClipPrimitive p in _prims)
            if (p.IsDisk)
            {
                features.Add((p.Cx, p.Cy + p.R));
                features.Add((p.Cx, p.Cy - p.R));
            }
        foreach (var f in features)
            if (f.X >= x0 - 1e-12 && f.X <= x1 + 1e-12)
            {
                AddShift(y0, f.Y);
                AddShift(y1, f.Y);
            }
        return Intervals(events, s0, Hit);
    }

    // whether the boundary passes strictly through the box interior, or the
    // box centre lies inside the set
    public bool BoxOverlap(double x0, double x1, double y0, double y1)
    {
        bool Inside(double px, double py)
            => px > x0 + 1e-12 && px < x1 - 1e-12 && py > y0 + 1e-12 && py < y1 - 1e-12;

        // A box of near-zero width or height has no interior and never overlaps.
        if (x1 - x0 <= 1e-12 || y1 - y0 <= 1e-12) return false;
        // The centre test catches boxes lying wholly inside the set, which no boundary crosses.
        if (F((x0 + x1) / 2, (y0 + y1) / 2) < 0) return true;

        var raw = RawVertices;
        foreach (PlantClipPrimitive p in _prims)
        {
            if (p.IsDisk)
            {
                // The circle is cut at the angles where it meets the lines x0, x1, y0 and y1 and
                // at raw vertices on it; the midpoint of each arc between cuts is tested for being
                // strictly inside the box and on the boundary.
                var angles = new List<double> { 0, 2 * Math.PI };
                void Angle(double px, double py)
                {
                    double t = Math.Atan2(py - p.Cy, px - p.Cx);
                    // Atan2 returns (-π, π]; shifting negatives into [0, 2π) keeps the sort
                    // consistent with the 0 and 2π sentinels.
                    angles.Add(t < 0 ? t + 2 * Math.PI : t);
                }
                foreach (double x in new[] { x0, x1 })
                {
                    double m = p.R * p.R - (x - p.Cx) * (x - p.Cx);
                    if (m < 0) continue;
                    double n = Math.Sqrt(m);
                    Angle(x, p.Cy + n);
                    Angle(x, p.Cy - n);
                }
                foreach (double y in new[] { y0, y1 })
                {
                    double m = p.R * p.R - (y - p.Cy) * (y - p.Cy);
                    if (m < 0) continue;
                    double n = Math.Sqrt(m);
                    Angle(p.Cx + n, y);
                    Angle(p.Cx - n, y);
                }
                foreach (var v in raw)
                    if (Math.Abs(Math.Sqrt((v.X - p.Cx) * (v.X - p.Cx) + (v.Y - p.Cy) * (v.Y - p.Cy)) - p.R) < 1e-9)
                        Angle(v.X, v.Y);
                angles.Sort();
                for (int i = 0; i + 1 < angles.Count; i++)
                {
                    if (angles[i + 1] - angles[i] < 1e-12) continue;
                    double mid = (angles[i] + angles[i + 1]) / 2;
                    double mx = p.Cx + p.R * Math.Cos(mid), my = p.Cy + p.R * Math.Sin(mid);
                    if (Inside(mx, my) && OnBoundary(mx, my)) return true;
                }
            }
            else foreach (var (ea, eb) in p.Edges())
                {
                    // Edge parameters where the edge meets the four box sides, plus raw vertices
                    // strictly within it, split the edge into pieces that are tested at their
                    // midpoints like the arcs above.
                    var ts = new List<double> { 0, 1 };
                    ts.AddRange(PlantClipIdeal.SegmentSegmentParams(ea, eb, (x0, y0), (x1, y0)));
                    ts.AddRange(PlantClipIdeal.SegmentSegmentParams(ea, eb, (x1, y0), (x1, y1)));
                    ts.AddRange(PlantClipIdeal.SegmentSegmentParams(ea, eb, (x1, y1), (x0, y1)));
                    ts.AddRange(PlantClipIdeal.SegmentSegmentParams(ea, eb, (x0, y1), (x0, y0)));
                    double dx = eb.Item1 - ea.Item1, dy = eb.Item2 - ea.Item2;
                    double len2 = dx * dx + dy * dy;
                    if (len2 < 1e-24) continue;
                    foreach (var v in raw)
                    {
                        double t = ((v.X - ea.Item1) * dx + (v.Y - ea.Item2) * dy) / len2;
                        if (t <= 0 || t >= 1) continue;
                        double ox = ea.Item1 + t * dx - v.X, oy = ea.Item2 + t * dy - v.Y;
                        // A vertex counts as on the edge when its perpendicular offset is below
                        // 1e-9, which is 1e-18 squared.
                        if (ox * ox + oy * oy < 1e-18) ts.Add(t);
                    }
                    ts.Sort();
                    for (int i = 0; i + 1 < ts.Count; i++)
                    {
                        if (ts[i + 1] - ts[i] < 1e-12) continue;
                        double mid = (ts[i] + ts[i + 1]) / 2;
                        double mx = ea.Item1 + mid * dx, my = ea.Item2 + mid * dy;
                        if (Inside(mx, my) && OnBoundary(mx, my)) return true;
                    }
                }
        }
        return false;
    }

    // distance from the box to the boundary, 0 when they overlap
    public double BoxDistance(double x0, double x1, double y0, double y1)
    {
        // An overlapping box answers 0 at once, so the candidate search below only handles
        // disjoint boxes.
        if (BoxOverlap(x0, x1, y0, y1)) return 0;

        double dist = double.PositiveInfinity;
        // D is the Euclidean distance from a point to the box, and 0 inside it; for example, box
        // [0,1]×[0,1] and point (4,5) give ox = 3, oy = 4 and a distance of 5.
        double D(double px, double py)
        {
            double ox = Math.Max(Math.Max(x0 - px, 0), px - x1);
            double oy = Math.Max(Math.Max(y0 - py, 0), py - y1);
            return Math.Sqrt(ox * ox + oy * oy);
        }
        void Take(double px, double py)
        {
            double d = D(px, py);
            if (d < dist && OnBoundary(px, py)) dist = d;
        }

        foreach (var v in Vertices)
            dist = Math.Min(dist, D(v.X, v.Y));
        var corners = new (double X, double Y)[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) };
        foreach (PlantClipPrimitive p in _prims)
        {
            if (p.IsDisk)
            {
                // Directions from the disk centre toward the corners, toward the centre clamped
                // into the box, and toward its projections on the box lines; both the near and the
                // far circle point along each direction are tried.
                var probes = new List<(double X, double Y)>(corners)
                {
                    (Math.Clamp(p.Cx, x0, x1), Math.Clamp(p.Cy, y0, y1)),
                    (p.Cx, y0),
                    (p.Cx, y1),
                    (x0, p.Cy),
                    (x1, p.Cy),
                };
                foreach (var q in probes)
                {
                    double dx = q.X - p.Cx, dy = q.Y - p.Cy;
                    double dd = Math.Sqrt(dx * dx + dy * dy);
                    if (dd < 1e-12) continue;
                    Take(p.Cx + p.R * dx / dd, p.Cy + p.R * dy / dd);
                    Take(p.Cx - p.R * dx / dd, p.Cy - p.R * dy / dd);
                }
            }
            else foreach (var (ea, eb) in p.Edges())
                    foreach (var corner in corners)
                    {
                        (double X, double Y) c = PlantClipIdeal.SegmentPoint(corner, ea, eb);
                        // For edges, only the points nearest the four box corners are tried.
                        Take(c.X, c.Y);
                    }
        }
        return dist;
    }

    // merges the event-bounded subintervals of [0, s0] whose midpoint hits
    private static List<(double From, double To)> Intervals(List<double> events, double s0, Func<double, bool> hit)
    {
        // Non-finite events are dropped, and events within 1e-12 outside [0, s0] are clamped to
        // its ends.
        var sorted = events
            .Where(s => double.IsFinite(s) && s >= -1e-12 && s <= s0 + 1e-12)
            .Select(s => Math.Clamp(s, 0, s0))
            .Order()
            .ToList();
        // Consecutive events within 1e-12 of each other collapse to the first one.
        var distinct = new List<double>();
        foreach (double s in sorted)
            if (distinct.Count == 0 || s - distinct[^1] > 1e-12)
                distinct.Add(s);

        var result = new List<(double From, double To)>();
        for (int i = 0; i + 1 < distinct.Count; i++)
        {
            double lo = distinct[i], hi = distinct[i + 1];
            if (hi - lo <= 1e-12 || !hit((lo + hi) / 2)) continue;
            // A hit piece that starts where the last one ended extends it; for example, events {0,
            // 4, 3, 2, 5} with s0 = 4 become 0, 2, 3, 4, and hits at midpoints 1 and 2.5 but not
            // 3.5 give the single interval (0, 3).
            if (result.Count > 0 && Math.Abs(result[^1].To - lo) <= 1e-12)
                result[^1] = (result[^1].From, hi);
            else
                result.Add((lo, hi));
        }
        return result;
    }

    private (double X, double Y)[] BuildRaw()
    {
        var raw = new List<(double X, double Y)>();
        // Adds the start point of each edge of every non-disk primitive.
        foreach (PlantClipPrimitive p in _prims)
            if (!p.IsDisk)
                raw.AddRange(p.Edges().Select(e => e.Item1));

        // Each unordered pair of distinct primitives is intersected once, by kind: circle–circle,
        // circle–edge or edge–edge.
        for (int i = 0; i < _prims.Length; i++)
            for (int j = i + 1; j < _prims.Length; j++)
            {
                PlantClipPrimitive p = _prims[i], q = _prims[j];
                if (p.IsDisk && q.IsDisk)
                    raw.AddRange(PlantClipIdeal.CircleCircle(p, q));
                else if (p.IsDisk || q.IsDisk)
                {
                    PlantClipPrimitive disk = p.IsDisk ? p : q;
                    foreach (var (ea, eb) in (p.IsDisk ? q : p).Edges())
                        raw.AddRange(PlantClipIdeal.CircleSegment(disk, ea, eb));
                }
                else
                {
                    foreach (var (pa, pb) in p.Edges())
                        foreach (var (qa, qb) in q.Edges())
                            raw.AddRange(PlantClipIdeal.SegmentSegment(pa, pb, qa, qb));
                }
            }
        return raw.ToArray();
    }

    /// <summary>
    /// Cached on first use and null until then.
    /// </summary>
    private (double X, double Y)[] _raw;
    private (double X, double Y)[] _vertices; // the boundary subset

    /// <summary>
    /// Holds 32 unit directions 11.25 degrees apart, which form OnBoundary's probe pattern.
    /// </summary>
    private static readonly (double x, double y)[] Dirs =
        Enumerable.Range(0, 32).Select(i => (Math.Cos(i * Math.PI / 16), Math.Sin(i * Math.PI / 16))).ToArray();
}
