/*
 * Relates obstacle boxes and supports to the layers of a cookie cutter as intervals along a travel
 * axis. BoxRelation walks the layers and tests the box footprint against each layer's Clipper
 * region through quantized rectangle overlap, boundary distance and containment on a cached edge
 * index. It turns the layer and box Z ranges into open, closed or point intervals clipped to the
 * travel, and CrossLayer then adds intervals that only a group of stacked layers covers.
 * SupportPath and SupportStatic classify a support plane by its height gap and Z error, and
 * UnknownWhy names the reason when a reference is unknown. The edge-index cache is static and
 * shared by every call.
 */
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.CookieCutter;

public static class CookieCutterReferences
{
    /// <summary>
    /// Tolerance for widths, gaps and endpoint comparisons; anything at or below it counts as zero,
    /// so a Z error of 1e-13 is treated as no Z error.
    /// </summary>
    private const double Tol = 1e-12;
    /// <summary>
    /// Edge indices keyed by a geometry key of the region, so a region seen again, in this call or
    /// a later one, reuses its index instead of rebuilding it.
    /// </summary>
    private static readonly CookieCutterLruCache<CookieCutterEdgeIndex> IndexCache = new(64);

    private readonly record struct Rect(double X0, double X1, double Y0, double Y1)
    {
        /// <summary>
        /// Corners are quantized with CookieCutterPlanar.Q in the order (X0,Y0), (X1,Y0), (X1,Y1),
        /// (X0,Y1); callers pair corner i with (i+1)%4 to walk the four edges, and Inside reads
        /// cs[0] and cs[2] as the low and high corners.
        /// </summary>
        public (long X, long Y)[] Corners() => new[]
        {
            (CookieCutterPlanar.Q(X0), CookieCutterPlanar.Q(Y0)),
            (CookieCutterPlanar.Q(X1), CookieCutterPlanar.Q(Y0)),
            (CookieCutterPlanar.Q(X1), CookieCutterPlanar.Q(Y1)),
            (CookieCutterPlanar.Q(X0), CookieCutterPlanar.Q(Y1))
        };
    }

    /// <summary>
    /// Relates one obstacle box, shifted by a movement offset, to the layers of a cutter: the travel intervals
    /// in which the box overlaps, is buffered by or touches each layer, and the layers that take part.
    /// </summary>
    public static CookieCutterBoxRelation BoxRelation(IReadOnlyList<CookieCutterLayer> layers,
        double vx, double vy, double evx, double evy, double zBase, double travel,
        CookieCutterObstacleBox box, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(box);
        // An intersection must exceed 1e-6 in area to count as overlap, and a boundary within 1e-7
        // counts as adjacent.
        double overlapArea = 1e-6, adjacencyDistance = 1e-7;
        var baseIntervals = new List<CookieCutterInterval>();
        var shoulderIntervals = new List<CookieCutterInterval>();
        var bufferIntervals = new List<CookieCutterInterval>();
        var errorBufferIntervals = new List<CookieCutterInterval>();
        var errorSkidIntervals = new List<CookieCutterInterval>();
        var errorFreeIntervals = new List<CookieCutterInterval>();
        var usedLayers = new List<CookieCutterLayerRef>();
        // Z ranges of the covering layers relative to the box, used by the cross-layer check.
        var upDefs = new List<(double ZLo, double ZHi, CookieCutterLayerRef Ref)>();
        // The box centre shifted by the movement offset, its half sizes, and the error pads of box and movement.
        double x0 = box.X - vx, y0 = box.Y - vy, z0 = box.Z, hx = box.HalfX, hy = box.HalfY, hz = box.HalfZ;
        // The XY pads add the box and movement errors, while the Z pad comes from the box alone.
        double ex = box.ErrorX + evx, ey = box.ErrorY + evy, ez = box.ErrorZ;
        // errAny is also true for a Z-only error; it gates the buffer and error-buffer intervals
        // and the error record in the result.
        bool errXY = ex > Tol || ey > Tol, errAny = errXY || ez > Tol;
        var nominal = new Rect(x0 - hx, x0 + hx, y0 - hy, y0 + hy);
        // The stretched footprint grows by the error on each side, e.g. x0=0, hx=1, ex=0.25 spans
        // -1.25 to 1.25.
        var xyStretch = new Rect(x0 - hx - ex, x0 + hx + ex, y0 - hy - ey, y0 + hy + ey);

        foreach (CookieCutterLayer layer in layers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (layer.Region.Count == 0)
            {
                continue;
            }
            CookieCutterEdgeIndex idx = Index(layer.Region);
            // A layer that neither overlaps the stretched footprint nor comes within adjacency distance of it
            // has no relation with the box.
            double stretchOverlap = OverlapArea(xyStretch, layer.Region);
            // The boundary distance is only computed when the stretched footprint does not
            // overlap; otherwise 0 is stored so the adjacency tests below pass.
            double stretchBorder = stretchOverlap > overlapArea ? 0 : BoundaryDistance(xyStretch, idx);
            if (stretchOverlap <= overlapArea && stretchBorder > adjacencyDistance)
            {
                continue;
            }
            double bzLo = zBase + layer.Z0, bzHi = zBase + layer.Z1;
            double overlap = OverlapArea(nominal, layer.Region);
            bool errorCovered = false;
            string? generosity = null;
            // Without XY error, overlap of the nominal footprint alone decides coverage.
            if (!errXY)
            {
                errorCovered = overlap > overlapArea;
            }
            else
            {
                // The footprint is inset by the error; if the inset part still overlaps, the layer
                // counts as covered. With hx=1 and ex=0.25 the inset is 1.5 wide, while ex of 1 or
                // more leaves no width and falls through to the cover test.
                var shrink = new Rect(x0 - hx + ex, x0 + hx - ex, y0 - hy + ey, y0 + hy - ey);
                if (shrink.X1 - shrink.X0 > Tol && shrink.Y1 - shrink.Y0 > Tol && OverlapArea(shrink, layer.Region) > overlapArea)
                {
                    errorCovered = true;
                    generosity = "shrink";
                }
                else
                {
                    // Fallback coverage: the box centre must be inside the region and the whole
                    // rectangle of error half-sizes around it must lie inside as well.
                    var coveredBox = new Rect(x0 - ex, x0 + ex, y0 - ey, y0 + ey);
                    if (idx.Locate(CookieCutterPlanar.Q(x0), CookieCutterPlanar.Q(y0)) == CookieCutterPointLocation.Inside && Inside(coveredBox, idx))
                    {
                        errorCovered = true;
                        generosity = "cover";
                    }
                }
            }
            bool stretchHit = stretchOverlap > overlapArea;
            // Contact exists only without XY error: the nominal footprint does not overlap, yet
            // its outline lies within adjacency distance of the region.
            bool contact = !errXY && overlap <= overlapArea && BoundaryDistance(nominal, idx) <= adjacencyDistance;
            // With Z error the interval is open and narrowed by ez at each end, e.g. z0=5, hz=1,
            // layer 0..2, ez=0.5 gives (2.5, 5.5); without Z error ZOverlap works on the unpadded
            // ranges.
            var baseIv = ez > Tol ? CookieCutterInterval.Open(z0 + ez - hz - bzHi, z0 - ez + hz - bzLo)
                : CookieCutterIntervals.ZOverlap(z0 - hz, z0 + hz, bzLo, bzHi);
            // The buffer range pads the box Z extent by ez on both sides.
            var bufIv = CookieCutterIntervals.ZOverlap(z0 - ez - hz, z0 + ez + hz, bzLo, bzHi);
            var layerRef = CookieCutterLayerRef.Of(layer);
            if (errorCovered)
            {
                // The range is stored relative to the box centre and half-height, for CrossLayer;
                // every covered layer is recorded, even one whose own base interval is too narrow
                // to use.
                upDefs.Add((bzLo - z0 - hz, bzHi - z0 + hz, layerRef));
            }
            // The base interval must be wider than Tol to be recorded.
            if (errorCovered && baseIv.Hi - baseIv.Lo > Tol)
            {
                var clipped = CookieCutterIntervals.ClipTravel(new[] { baseIv }, travel);
                baseIntervals.AddRange(clipped);
                (generosity == "cover" || (generosity == null && ez > Tol) ? shoulderIntervals : errorSkidIntervals).AddRange(clipped);
                if (!usedLayers.Contains(layerRef))
                {
                    usedLayers.Add(layerRef);
                }
                // With no error of any kind, both endpoints of the base interval are recorded as
                // error-free points.
                if (!errAny)
                {
                    errorFreeIntervals.AddRange(CookieCutterIntervals.ClipTravel(new[] { CookieCutterInterval.Point(baseIv.Lo), CookieCutterInterval.Point(baseIv.Hi) }, travel));
                }
            }
            // The buffer records layers that the stretched footprint actually overlaps.
            if (errAny && stretchHit && bufIv.Hi - bufIv.Lo > Tol)
            {
                bufferIntervals.AddRange(CookieCutterIntervals.ClipTravel(new[] { bufIv }, travel));
            }
            // The error buffer records layers that the stretched footprint only reaches within
            // adjacency distance, as a closed interval.
            if (errAny && !stretchHit && stretchBorder <= adjacencyDistance)
            {
                errorBufferIntervals.AddRange(CookieCutterIntervals.ClipTravel(
                    new[] { CookieCutterInterval.Closed(bufIv.Lo, bufIv.Hi) }, travel));
            }
            // Closed interval from the box bottom meeting the layer top to the box top meeting the
            // layer bottom, e.g. z0=5, hz=1, layer 0..2 gives [2, 6].
            if (contact && ez <= Tol)
            {
                errorFreeIntervals.AddRange(CookieCutterIntervals.ClipTravel(
                    new[] { CookieCutterInterval.Closed(z0 - hz - bzHi, z0 + hz - bzLo) }, travel));
            }
        }
        // CrossLayer gets the merged base intervals before the joint ones are added, so its
        // containment test compares only against per-layer coverage.
        var (joint, jointLayers) = CrossLayer(upDefs, ez, travel, CookieCutterIntervals.Merge(baseIntervals));
        baseIntervals.AddRange(joint);
        // Every list is merged before it is returned, and the error record is present only when
        // errAny holds.
        return new CookieCutterBoxRelation(
            CookieCutterIntervals.Merge(baseIntervals).AsReadOnly(),
            CookieCutterIntervals.Merge(bufferIntervals).AsReadOnly(),
            CookieCutterIntervals.Merge(errorFreeIntervals).AsReadOnly(),
            CookieCutterIntervals.Merge(errorBufferIntervals).AsReadOnly(),
            CookieCutterIntervals.Merge(shoulderIntervals).AsReadOnly(),
            CookieCutterIntervals.Merge(errorSkidIntervals).AsReadOnly(),
            usedLayers.AsReadOnly(),
            errAny ? new CookieCutterRelationError(ex, ey, ez) : null)
        { Joint = CookieCutterIntervals.Merge(joint).AsReadOnly(), JointLayers = jointLayers.AsReadOnly() };
    }

    // Covering layers whose relative Z ranges overlap are grouped; a group of two or more yields a travel interval,
    // and the parts of it not already contained in a per-layer interval are reported as joint, together with the
    // group members they reach.
    private static (List<CookieCutterInterval> Joint, List<CookieCutterLayerRef> JointLayers) CrossLayer(List<(double ZLo, double ZHi, CookieCutterLayerRef Ref)> defs,
        double ez, double travel, List<CookieCutterInterval> perLayer)
    {
        var jointIntervals = new List<CookieCutterInterval>();
        var jointLayers = new List<CookieCutterLayerRef>();
        var groups = new List<(double Lo, double Hi, List<(double ZLo, double ZHi, CookieCutterLayerRef Ref)> Items)>();
        // Sorting by ZLo lets one pass build the groups: each range either overlaps the last
        // group's running Hi by more than Tol or starts a new group. Example: (0,2), (1.5,4),
        // (5,6) give (0,4) with two members and (5,6) with one.
        foreach ((double ZLo, double ZHi, CookieCutterLayerRef Ref) in defs.OrderBy(s => s.ZLo).ThenBy(s => s.ZHi))
        { // Union layers whose ranges overlap into one group.
            if (groups.Count > 0 && ZLo < groups[^1].Hi - Tol)
            {
                var last = groups[^1];
                last.Items.Add((ZLo, ZHi, Ref));
                groups[^1] = (last.Lo, Math.Max(last.Hi, ZHi), last.Items);
            }
            else
            {
                groups.Add((ZLo, ZHi, new List<(double, double, CookieCutterLayerRef)> { (ZLo, ZHi, Ref) }));
            }
        }
        foreach (var g in groups)
        { // A group with a single layer adds nothing beyond the per-layer intervals.
            if (g.Items.Count < 2)
            {
                continue;
            }
            // The relative range maps back to travel the same way as the base interval, narrowed
            // by ez; e.g. Lo=-3, Hi=1, ez=0.5 gives (-0.5, 2.5).
            double guard = ez - g.Hi, floor = -ez - g.Lo;
            // The Z error can consume the whole range, which leaves nothing to report for the
            // group.
            if (floor - guard <= Tol)
            {
                continue;
            }
            var cand = CookieCutterIntervals.ClipTravel(new[] { CookieCutterInterval.Open(guard, floor) }, travel);
            foreach (var iv in cand)
            { // Skip intervals already contained in a per-layer interval.
                if (perLayer.Any(h => Contains(h, iv)))
                {
                    continue;
                }
                jointIntervals.Add(iv);
                // Members are those whose own padded range (-ez-ZHi, ez-ZLo) overlaps the
                // candidate by more than Tol; each reference is added once.
                foreach (var m in g.Items.Where(m => -ez - m.ZHi < iv.Hi - Tol && ez - m.ZLo > iv.Lo + Tol))
                {
                    if (!jointLayers.Contains(m.Ref))
                    {
                        jointLayers.Add(m.Ref);
                    }
                }
            }
        }
        return (jointIntervals, jointLayers);
    }

    /// <summary>
    /// Endpoints within Tol count as equal, and then h's end must be closed or j's open; e.g. [1,3]
    /// contains (1,3), but (1,3) does not contain [1,3].
    /// </summary>
    private static bool Contains(CookieCutterInterval h, CookieCutterInterval j) =>
        (h.Lo < j.Lo - Tol || (Math.Abs(h.Lo - j.Lo) <= Tol && (h.LoClosed || !j.LoClosed))) &&
        (h.Hi > j.Hi + Tol || (Math.Abs(h.Hi - j.Hi) <= Tol && (h.HiClosed || !j.HiClosed)));

    public static CookieCutterSupportPath SupportPath(double zLow, double travel, double pz, double pez)
    {
        // q is the travel at which the support plane reaches zLow; e.g. zLow=2, pz=5 gives q=3.
        double q = pz - zLow;
        var impossible = CookieCutterInterval.Open(double.NegativeInfinity, q);
        // With Z error the travel splits into shoulders below q-pez and a closed relation band
        // around q; pez=0.5 and q=3 give shoulders up to 2.5 and the band [2.5, 3.5].
        if (pez > Tol)
        {
            var shoulders = CookieCutterIntervals.ClipTravel(new[] { CookieCutterInterval.Open(double.NegativeInfinity, q - pez) }, travel);
            var relation = CookieCutterIntervals.ClipTravel(new[] { CookieCutterInterval.Closed(q - pez, q + pez) }, travel);
            return new CookieCutterSupportPath(
                shoulders.AsReadOnly(), relation.AsReadOnly(), Array.Empty<CookieCutterInterval>(),
                CookieCutterIntervals.ClipTravel(new[] { impossible }, travel).AsReadOnly(),
                CookieCutterIntervals.ClipTravel(new[] { CookieCutterInterval.Point(q) }, travel).AsReadOnly(),
                zLow - pz, new CookieCutterRelationError(0, 0, pez));
        }
        return new CookieCutterSupportPath(
            CookieCutterIntervals.ClipTravel(new[] { impossible }, travel).AsReadOnly(),
            Array.Empty<CookieCutterInterval>(),
            CookieCutterIntervals.ClipTravel(new[] { CookieCutterInterval.Point(q) }, travel).AsReadOnly(),
            null, null, zLow - pz, null);
    }

    public static CookieCutterSupportStatic SupportStatic(double zc, TorviNia.Core.Templates.CookieCutterSupportSpec support,
        IReadOnlyCollection<string> referenceErrors)
    {
        ArgumentNullException.ThrowIfNull(support);
        ArgumentNullException.ThrowIfNull(referenceErrors);
        // Dead band around a zero gap, used for the classification without Z error and widened by
        // ez when there is one.
        double width = 1e-7;
        if (!support.Use)
        {
            return new CookieCutterSupportStatic(CookieCutterSupportClass.Off, null, 0, null);
        }
        if (!support.Known)
        {
            return new CookieCutterSupportStatic(CookieCutterSupportClass.Unknown, null, 0,
                UnknownWhy("sp", support.Source, true, referenceErrors));
        }
        double g = zc - support.Z, ez = support.ErrorZ;
        // Example: g=1 and ez=0.5 is Separated, g=0.3 and ez=0.5 is Unknown because the error band
        // spans zero, and g=0 without error is Touch.
        CookieCutterSupportClass cls = ez > Tol
            ? (g - ez > width ? CookieCutterSupportClass.Separated : g + ez < -width ? CookieCutterSupportClass.Hit : CookieCutterSupportClass.Unknown)
            : (g > width ? CookieCutterSupportClass.Separated : g < -width ? CookieCutterSupportClass.Hit : CookieCutterSupportClass.Touch);
        return new CookieCutterSupportStatic(cls, g, ez, null);
    }

    public static string UnknownWhy(string reference, string source, bool sizeKnown, IReadOnlyCollection<string> referenceErrors)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(referenceErrors);
        // A recorded error under this reference's prefix outranks the source checks, except for
        // the key "m.B".
        if (referenceErrors.Any(k => k.StartsWith(reference + ".", StringComparison.Ordinal) && k != "m.B"))
        {
            return "bad";
        }
        if (source == "unk")
        {
            return "unk";
        }
        if (source == "unrec")
        {
            return "unrec";
        }
        // An unknown size is reported only after the source values are ruled out, and any other
        // case ends in "bad".
        if (!sizeKnown)
        {
            return "size";
        }
        return "bad";
    }

    private static CookieCutterEdgeIndex Index(Paths64 region)
    {
        CookieCutterGeometryKey key = new CookieCutterKeyBuilder("idx").Add(region).Build();
        if (IndexCache.TryGet(key, out CookieCutterEdgeIndex? cached))
        {
            return cached!;
        }
        var built = CookieCutterEdgeIndex.Build(region);
        IndexCache.Set(key, built);
        return built;
    }

    private static double OverlapArea(Rect r, Paths64 region)
    {
        // A rectangle that is degenerate in either axis has no area and skips the Clipper
        // intersection.
        if (r.X1 - r.X0 < Tol || r.Y1 - r.Y0 < Tol)
        {
            return 0;
        }
        var quad = new Paths64 { new() { new(CookieCutterPlanar.Q(r.X0), CookieCutterPlanar.Q(r.Y0)), new(CookieCutterPlanar.Q(r.X1), CookieCutterPlanar.Q(r.Y0)), new(CookieCutterPlanar.Q(r.X1), CookieCutterPlanar.Q(r.Y1)), new(CookieCutterPlanar.Q(r.X0), CookieCutterPlanar.Q(r.Y1)) } };
        return CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(quad, region));
    }

    // Distance between the rectangle's outline and the region's boundary: zero when an edge touches it,
    // otherwise the smallest of the corner distances and the vertex-to-edge distances.
    private static double BoundaryDistance(Rect r, CookieCutterEdgeIndex idx)
    {
        (long X, long Y)[] cs = r.Corners();
        for (int i = 0; i < 4; i++)
        {
            (long ax, long ay) = cs[i];
            (long bx, long by) = cs[(i + 1) % 4];
            // If any rectangle edge touches the region boundary, the distance is zero at once.
            if (idx.TouchesSegment(ax, ay, bx, by))
            {
                return 0;
            }
        }
        double best = double.PositiveInfinity;
        foreach ((long cx, long cy) in cs)
        {
            best = Math.Min(best, idx.Distance(cx, cy));
        }
        // Region vertices are measured against each rectangle edge to catch a vertex near the
        // middle of a side, which no corner distance would see.
        for (int i = 0; i < idx.VertexCount; i++)
        {
            long vx = idx.VertexX(i), vy = idx.VertexY(i);
            for (int k = 0; k < 4; k++)
            {
                (long ax, long ay) = cs[k];
                (long bx, long by) = cs[(k + 1) % 4];
                best = Math.Min(best, CookieCutterPlanar.SegmentDistance(vx, vy, ax, ay, bx, by) / 1073741824.0);
            }
        }
        return best;
    }

    // True when the rectangle lies wholly inside the region: every corner inside, no region vertex
    // strictly within it and no edge touching the boundary.
    private static bool Inside(Rect r, CookieCutterEdgeIndex idx)
    {
        (long X, long Y)[] cs = r.Corners();
        foreach ((long x, long y) in cs)
        {
            if (idx.Locate(x, y) != CookieCutterPointLocation.Inside)
            {
                return false;
            }
        }
        // The strict comparisons leave vertices lying on the rectangle's outline to the edge-touch
        // test below.
        long bx0 = cs[0].X, bx1 = cs[2].X, by0 = cs[0].Y, by1 = cs[2].Y;
        for (int i = 0; i < idx.VertexCount; i++)
        {
            long vx = idx.VertexX(i), vy = idx.VertexY(i);
            // A vertex strictly inside means a hole or notch enters the rectangle even though all
            // four corners are inside.
            if (vx > bx0 && vx < bx1 && vy > by0 && vy < by1)
            {
                return false;
            }
        }
        for (int i = 0; i < 4; i++)
        {
            (long ax, long ay) = cs[i];
            (long bx, long by) = cs[(i + 1) % 4];
            if (idx.TouchesSegment(ax, ay, bx, by))
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>A named section plane: the axis it lies on, its coordinate and an optional edge value.</summary>
public sealed record CookieCutterSectionPlane(string Id, char Axis, double C, double? Edge);
