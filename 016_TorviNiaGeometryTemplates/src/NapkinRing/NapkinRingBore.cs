/*
 * Models a napkin ring whose circular pole bore rounds off at both axial ends, and checks per
 * axial sheet whether a bundle section clears the bore and the plaque parts. NapkinRingBore gives
 * the cut depth at an axial position, the smallest depth over a span, and a sampled profile of
 * that rounding. RingClearance combines that depth with the section's distance range from
 * NapkinRingSection2D and the wall thickness into signed clearances. Plaque outlines become
 * NapkinRingPlaquePart slabs with cached edges, which RegionClearance and MinDistance use for
 * signed section-to-part distances.
 */
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// Depth of the circular pole bore: the inner bearing surface rounds off towards the ends at
/// z=0 and z=L with an arc of radius r.
/// </summary>
public static class NapkinRingBore
{
    /// <summary>Ends and arc fit use the same 0.02 mm tolerance.</summary>
    public const double CurveTol = 0.02;

    /// <summary>
    /// Depth of the rounding cut at axial position z: full r at and beyond either end, falling
    /// along a quarter circle to zero at z = r and z = length − r, and zero between them.
    /// </summary>
    public static double Delta(double r, double length, double z)
    {
        // A non-positive or NaN end radius means square ends with no cut anywhere.
        if (!(r > 0)) return 0;
        if (z <= 0 || z >= length) return r;
        // Near the z = 0 end. For example r = 2, z = 1 gives 2 − √(4 − 1) ≈ 0.268, and z = r gives
        // 0; Max(0, …) keeps rounding from producing a NaN root.
        if (z < r) return r - Math.Sqrt(Math.Max(0d, r * r - (z - r) * (z - r)));
        if (z > length - r)
        {
            // The far end mirrors the near one, measured by the distance a back from length.
            var a = length - z;
            return r - Math.Sqrt(Math.Max(0d, r * r - (a - r) * (a - r)));
        }
        return 0;
    }

    /// <summary>Minimum cut over the axial span clipped to [0, L]; null when the sheet
    /// is wholly off the bore.</summary>
    public static double? DeltaMin(double r, double length, double z0, double z1)
    {
        // Clips the sheet span to the ring; if the clipped interval is empty, the sheet misses the
        // ring axially and null is returned.
        var a = Math.Max(0d, z0);
        var b = Math.Min(length, z1);
        if (b < a) return null;
        if (!(r > 0)) return 0;
        // A span holding z = r, holding z = length − r, or lying inside the flat middle reaches
        // zero cut.
        if (a <= r && b >= r) return 0;
        if (a <= length - r && b >= length - r) return 0;
        if (a >= r && b <= length - r) return 0;
        // Otherwise the span lies within one end arc, where depth only changes one way, so its
        // minimum is at an endpoint. For example r = 2, length = 10, span −1…0.5 clips to 0…0.5,
        // giving Min(2, 0.677) = 0.677.
        return Math.Min(Delta(r, length, a), Delta(r, length, b));
    }

    /// <summary>Stations of the half-meridian: a 90° arc at each end.</summary>
    public static IReadOnlyList<(double Rho, double Z)> Slices(double r, double length)
    {
        // Each tuple holds an axial position first and the matching Delta depth second, running
        // from position 0 to length.
        var slices = new List<(double Rho, double Z)>();
        if (r > 0)
        {
            // Smallest sample count whose chord sag is within tol along the arc.
            int n = Math.Max(4, (int)Math.Ceiling(Math.PI / 2d /
                2d / Math.Acos(Math.Max(0d, 1d - CurveTol / r))));
            // Near-end arc from (0, r) to (r, 0); with z = r(1 − cos u), Delta gives exactly r(1 −
            // sin u). For r = 2 the count is ⌈0.785 / acos(0.99)⌉ = 6, and radii below the
            // tolerance hit the floor of 4.
            for (var i = 0; i <= n; i++)
            {
                var u = Math.PI / 2d * i / n;
                slices.Add((r * (1d - Math.Cos(u)), r * (1d - Math.Sin(u))));
            }
            // Far-end arc is walked backwards, from (length − r, 0) to (length, r), so the list
            // stays ordered along the axis and holds 2n + 2 stations.
            for (var i = n; i >= 0; i--)
            {
                var u = Math.PI / 2d * i / n;
                slices.Add((length - r * (1d - Math.Cos(u)), r * (1d - Math.Sin(u))));
            }
        }
        else
        {
            // Square ends: a flat zero-depth line over the whole length.
            slices.Add((0d, 0d));
            slices.Add((length, 0d));
        }
        return slices;
    }
}

/// <summary>
/// A ring: semi-axes A/B, thickness T, length L, bore end radius R.
/// </summary>
public readonly record struct NapkinRingRingShape(double A, double B, double T, double L, double R)
{
    /// <summary>
    /// Treats semi-axes within 1e-12 as equal; FaceArea uses this to pick its exact annulus
    /// formula.
    /// </summary>
    public bool IsCircle => Math.Abs(A - B) < 1e-12;

    /// <summary>Bore cut at z: r − sqrt(r² − (z − r)²) along an end arc.</summary>
    public double Delta(double z) => NapkinRingBore.Delta(R, L, z);

    /// <summary>Minimum cut over the sheet's axial span; null when wholly off the bore.</summary>
    public double? DeltaMin(double z0, double z1) => NapkinRingBore.DeltaMin(R, L, z0, z1);
}

/// <summary>Ring ↔ bore constraint distances over one axial sheet.</summary>
public sealed record NapkinRingRingClearance(
    double C, double Cz, double? Ci, double Ci0, double Co, double C2, double Dl, double DMax, double DMin)
{
    /// <summary>
    /// Cz holds the axial separation dl that RingClearance computes.
    /// </summary>
    public double AxialOverlap => Cz;
}

/// <summary>
/// One manufacturable plaque/content part. The wall test uses the minimum segment
/// separation against the part region.
/// </summary>
public sealed class NapkinRingPlaquePart
{
    /// <summary>
    /// Parallel edge arrays: edge j runs from (_ax[j], _ay[j]) to (_bx[j], _by[j]), built once here
    /// and read by MinDistance.
    /// </summary>
    private readonly double[] _ax;
    private readonly double[] _ay;
    private readonly double[] _bx;
    private readonly double[] _by;

    public NapkinRingPlaquePart(string name, double z0, double z1, Clipper2Lib.Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(region);
        Name = name; Z0 = z0; Z1 = z1; Region = region;
        Bounds = CookieCutterPlanar.Bounds(region);
        Area = CookieCutterPlanar.Area(region);
        var ax = new List<double>();
        var ay = new List<double>();
        var bx = new List<double>();
        var by = new List<double>();
        foreach (var poly in region)
            for (int i = 0, n = poly.Count; i < n; i++)
            {
                var a = poly[i];
                // The modulo closes each polygon by joining its last vertex back to the first.
                var b = poly[(i + 1) % n];
                ax.Add(CookieCutterPlanar.U(a.X));
                ay.Add(CookieCutterPlanar.U(a.Y));
                bx.Add(CookieCutterPlanar.U(b.X));
                by.Add(CookieCutterPlanar.U(b.Y));
            }
        // EdgeCount reports the total number of edges across all polygons of the region.
        _ax = [.. ax];
        _ay = [.. ay];
        _bx = [.. bx];
        _by = [.. by];
    }

    public string Name { get; }
    public double Z0 { get; }
    public double Z1 { get; }
    public Clipper2Lib.Paths64 Region { get; }
    public CookieCutterBounds? Bounds { get; }
    public double Area { get; }
    public int EdgeCount => _ax.Length;

    /// <summary>
    /// Converts tuple rings to points and builds the region with the given fill rule, NonZero
    /// unless specified.
    /// </summary>
    public static NapkinRingPlaquePart FromRings(string name, double z0, double z1,
        IEnumerable<IReadOnlyList<(double X, double Y)>> rings,
        Clipper2Lib.FillRule rule = Clipper2Lib.FillRule.NonZero)
    {
        ArgumentNullException.ThrowIfNull(rings);
        return new(name, z0, z1, CookieCutterPlanar.Region(
            rings.Select(r => (IReadOnlyList<Core.Templates.CookieCutterPoint>)r.Select(
                p => new Core.Templates.CookieCutterPoint(p.X, p.Y)).ToArray()), rule));
    }

    /// <summary>Minimum distance between this part's region and a sheet ring.</summary>
    internal double MinDistance(IReadOnlyList<(double X, double Y)> ring)
    {
        // Stays +∞ when the ring or the region has no edges.
        var best = double.PositiveInfinity;
        for (int i = 0, n = ring.Count; i < n; i++)
        {
            var a0 = ring[i];
            var a1 = ring[(i + 1) % n];
            var minX = Math.Min(a0.X, a1.X);
            var maxX = Math.Max(a0.X, a1.X);
            var minY = Math.Min(a0.Y, a1.Y);
            var maxY = Math.Max(a0.Y, a1.Y);
            for (int j = 0; j < _ax.Length; j++)
            {
                // Axis gaps between the two edges' bounding boxes; each one is a lower bound on
                // their true distance.
                var ex = Math.Max(Math.Min(_ax[j], _bx[j]) - maxX, minX - Math.Max(_ax[j], _bx[j]));
                var ey = Math.Max(Math.Min(_ay[j], _by[j]) - maxY, minY - Math.Max(_ay[j], _by[j]));
                // If a gap already reaches the best distance so far, this pair cannot improve on
                // it, so the exact test is skipped.
                if (ex >= best || ey >= best) continue;
                var d = NapkinRingClearance.SegmentSegmentDistance(
                    a0.X, a0.Y, a1.X, a1.Y, _ax[j], _ay[j], _bx[j], _by[j]);
                if (d < best)
                {
                    best = d;
                    // Touching or crossing edges cannot be beaten, so the scan stops at once.
                    if (best == 0) return 0;
                }
            }
        }
        return best;
    }
}

/// <summary>
/// Per-sheet clearance verification: the bore cut at traversing positions,
/// region↔section distances, and the strength of each manufactured plaque/content part.
/// </summary>
public static class NapkinRingClearance
{
    /// <summary>Numeric strength tolerance.</summary>
    public const double NumEps = 1e-7;
    /// <summary>Smallest overlap area counted as an intersection.</summary>
    public const double AreaEps = 1e-6;
    public const double PolePrecision = 0.01;
    public const double BoxShortcut = 1.0;
    private const int PoleCells = 4000;

    /// <summary>
    /// Builds the clearances for one sheet spanning zb to zf along the axis, with dr widening the
    /// section's distance range unless a precomputed range is given.
    /// </summary>
    public static NapkinRingRingClearance RingClearance(NapkinRingRingShape ring,
        in NapkinRingBundleSection e, double dr, double zb, double zf,
        NapkinRingDistanceRange? range = null)
    {
        // Positive only when the sheet is wholly past an end. For example L = 10, zb = 12, zf = 15
        // gives max(2, −15) = 2, while zb = 3, zf = 5 gives −5.
        var dl = Math.Max(zb - ring.L, -zf);
        var d = range ?? NapkinRingSection2D.Range(ring.A, ring.B, in e, dr);
        var bore = ring.DeltaMin(zb, zf);
        var traversing = bore is not null;
        // For a sheet off the ring, the cut is taken at the nearer end; Delta returns R there, or
        // 0 if R ≤ 0.
        var dm = bore ?? ring.Delta(zf <= 0 ? 0d : ring.L);
        // ci is positive when the bore cut exceeds the section's largest distance; co is positive
        // when the smallest distance exceeds the wall thickness T.
        var ci = dm - d.DMax;
        var co = d.DMin - ring.T;
        // C is positive as soon as any one of dl, ci or co is; Ci stays null when the sheet does
        // not traverse the ring.
        var c = Math.Max(ci, co);
        return new NapkinRingRingClearance(Math.Max(dl, c), dl,
            traversing ? ci : null, ci, co, c, dm, d.DMax, d.DMin);
    }

    /// <summary>|Face ∩ bore channel| in the plane at z.</summary>
    public static double FaceArea(NapkinRingRingShape ring, in NapkinRingBundleSection e,
        double dr, double z)
    {
        var delta = ring.Delta(z);
        // Exact path for a circular ring with a circular section centred on the axis: the overlap
        // is an annulus.
        if (ring.IsCircle && e.IsCircle && Math.Sqrt(e.Cx * e.Cx + e.Cy * e.Cy) < 1e-12)
        {
            var faceInner = e.Ra + dr;
            var boreR = ring.A + delta;
            var boreMax = ring.A + ring.T;
            var faceOuter = Math.Min(faceInner, boreMax);
            // For A = 10, T = 3, delta = 0.5, Ra = 11, dr = 0.5 the annulus runs from 10.5 to
            // 11.5, so the area is π(132.25 − 110.25) ≈ 69.1.
            return !(faceOuter > boreR) ? 0 : Math.PI * (faceOuter * faceOuter - boreR * boreR);
        }
        // One shared point count for both outlines, chosen from the larger offset T + R.
        var faceN = NapkinRingEllipse.PointCount(ring.A, ring.B, ring.T + ring.R);
        var face = CookieCutterPlanar.Region(
            [ToPoints(NapkinRingEllipse.Points(ring.A, ring.B, ring.T, faceN))],
            Clipper2Lib.FillRule.NonZero);
        var bore = CookieCutterPlanar.Region(
            [ToPoints(NapkinRingEllipse.Points(ring.A, ring.B, delta, faceN))],
            Clipper2Lib.FillRule.NonZero);
        // The channel is the band between the outlines at offsets delta and T; the section polygon
        // is then clipped to it.
        var channel = CookieCutterPlanar.Difference(face, bore);
        return CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(
            CookieCutterPlanar.Region([ToPoints(NapkinRingSection2D.Ring(
                in e, dr, PolePrecision))], Clipper2Lib.FillRule.NonZero), channel));
    }

    public static IReadOnlyList<NapkinRingPlaquePart> PlaqueParts(bool plain,
        Clipper2Lib.Paths64? plaque, Clipper2Lib.Paths64? content, bool negative,
        double depth, double plaqueTop, double reliefHeight)
    {
        // Plain rings and an absent or empty plaque yield no parts.
        if (plain || plaque is null || plaque.Count == 0)
            return [];
        var hasContent = content is not null && content.Count > 0;
        var parts = new List<NapkinRingPlaquePart>();
        if (hasContent && negative)
        {
            // Engraved content: the cavity layer is depth thick but never thicker than the plaque.
            // With plaqueTop = 3 and depth = 1, the solid base spans 0–2 and the cavity layer 2–3;
            // with depth 5, only the cavity layer spans 0–3.
            var floor = Math.Min(depth, plaqueTop);
            if (plaqueTop - floor > 1e-9)
                parts.Add(new("牌头", 0, plaqueTop - floor, plaque!));
            parts.Add(new("牌头（字腔层）", plaqueTop - floor, plaqueTop,
                CookieCutterPlanar.Difference(plaque!, content!)));
        }
        else
        {
            // The plaque is fused to the ring root, with its full slab height.
            parts.Add(new("牌头／根部", 0, plaqueTop, plaque!));
        }
        // Raised content adds a slab of reliefHeight stacked on top of the plaque.
        if (hasContent && !negative)
            parts.Add(new("凸字／图案", plaqueTop, plaqueTop + reliefHeight, content!));
        return parts;
    }

    public static double RegionClearance(IReadOnlyList<(double X, double Y)> section,
        NapkinRingPlaquePart part)
    {
        // Returns a signed value: positive is separation, negative is the radius of the largest
        // circle inside the overlap, and +∞ when the part or the section is empty.
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(part);
        if (part.Bounds is not { } bounds || section.Count == 0)
            return double.PositiveInfinity;
        var sx0 = double.PositiveInfinity;
        var sx1 = double.NegativeInfinity;
        var sy0 = double.PositiveInfinity;
        var sy1 = double.NegativeInfinity;
        foreach (var (x, y) in section)
        {
            sx0 = Math.Min(sx0, x); sx1 = Math.Max(sx1, x);
            sy0 = Math.Min(sy0, y); sy1 = Math.Max(sy1, y);
        }
        // The largest axis gap between bounding boxes is a lower bound on the true distance.
        var gap = Math.Max(Math.Max(bounds.X0 - sx1, sx0 - bounds.X1),
            Math.Max(bounds.Y0 - sy1, sy0 - bounds.Y1));
        // Beyond 1.0 that bound is returned in place of the exact distance, skipping the clipping
        // below.
        if (gap > 1.0) return gap;
        var subject = CookieCutterPlanar.ToPath(ToPoints(section));
        var sectionSolid = new Clipper2Lib.Paths64 { subject };
        var common = Clipper2Lib.Clipper.Intersect(sectionSolid, part.Region,
            Clipper2Lib.FillRule.NonZero);
        // An overlap counts only above AreaEps in area.
        if (CookieCutterPlanar.Area(common) > AreaEps)
        {
            var pole = CookieCutterPlanar.MaxInscribedCircle(common,
                PolePrecision, PoleCells);
            // Overlap depth is capped at −AreaEps, so any counted overlap stays negative even when
            // no inscribed circle is found.
            return -Math.Max(pole?.Radius ?? 0, AreaEps);
        }
        // No real overlap, so the exact edge-to-edge distance is used.
        return part.MinDistance(section);
    }

    /// <summary>
    /// Exact distance between segments AB and CD, zero when they cross or touch.
    /// </summary>
    public static double SegmentSegmentDistance(double ax, double ay, double bx, double by,
        double cx, double cy, double dx, double dy)
    {
        var rx = bx - ax;
        var ry = by - ay;
        var sx = dx - cx;
        var sy = dy - cy;
        var den = rx * sy - ry * sx;
        // Solves A + t(B − A) = C + u(D − C) by 2D cross products; near-parallel pairs skip this
        // solve.
        if (Math.Abs(den) > 1e-15)
        {
            var wx = cx - ax;
            var wy = cy - ay;
            var t = (wx * sy - wy * sx) / den;
            var u = (wx * ry - wy * rx) / den;
            // Both parameters within [0, 1] means the segments meet.
            if (t >= 0 && t <= 1 && u >= 0 && u <= 1) return 0;
        }
        // Segments that do not meet are closest at an endpoint of one of them, so the four
        // endpoint-to-segment distances cover every case, including collinear overlap.
        return Math.Min(Math.Min(
            CookieCutterPlanar.SegmentDistance(ax, ay, cx, cy, dx, dy),
            CookieCutterPlanar.SegmentDistance(bx, by, cx, cy, dx, dy)),
            Math.Min(CookieCutterPlanar.SegmentDistance(cx, cy, ax, ay, bx, by),
                CookieCutterPlanar.SegmentDistance(dx, dy, ax, ay, bx, by)));
    }

    /// <summary>
    /// Copies tuple points into CookieCutterPoint values in the same order.
    /// </summary>
    private static Core.Templates.CookieCutterPoint[] ToPoints(
        IReadOnlyList<(double X, double Y)> ring)
    {
        var ps = new Core.Templates.CookieCutterPoint[ring.Count];
        for (int i = 0; i < ps.Length; i++)
            ps[i] = new Core.Templates.CookieCutterPoint(ring[i].X, ring[i].Y);
        return ps;
    }
}
