using Clipper2Lib;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>Builds the closed triangle mesh for one member from its Y slabs and Z-blocks: faces on
/// the same plane are merged, near-coincident points are welded, shared edges are refined, and the
/// result goes through the shared hand-stamp watertight/signed-volume/connected-component checks.</summary>
public static class BearingHousingSolid
{
    /// <summary>The welding tolerance, in integer grid units.</summary>
    private const long WeldUnits = 4;

    /// <summary>
    /// Returns a result rather than throwing for unsupported input: when the cells already carry
    /// problems, the mesh is empty, volume and box are NaN, and the signature is empty.
    /// </summary>
    public static BearingHousingSolidResult Build(
        BearingHousingMemberCells cells, CancellationToken token = default)
    {
        // A null argument throws; every other failure is reported through Problems and Faults on
        // the result.
        ArgumentNullException.ThrowIfNull(cells);
        var problems = cells.Problems;
        if (problems.Count > 0)
            return new BearingHousingSolidResult(
                cells.Role, new CadMeshData([], []), false, 0, 0, double.NaN,
                new HandStampBox3(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN),
                string.Empty, problems)
            { Faults = ["mesh.unsupported"], Supported = false };

        // Y slabs go in before Z-blocks, but order has no effect on the mesh because faces are
        // grouped by plane in Join and merged there.
        var builder = new Builder(token);
        builder.AddYStack(cells.YSegments);
        foreach (var block in cells.ZBlocks)
            builder.AddZBlock(block);
        // Runs after both kinds of cell are added, so an overlap fault sits next to any faults
        // found while building faces.
        builder.CheckCellOverlap(cells);

        // The signature is kept only for a valid mesh, so an invalid build never yields a
        // signature that looks usable.
        var check = HandStampSolid.Check(builder.Mesh(), builder.Problems, token);
        return new BearingHousingSolidResult(
            cells.Role, check.Mesh, check.Valid, check.Components, check.Volume,
            cells.AnalyticVolume, check.Box, check.Valid ? check.Signature : string.Empty,
            check.Problems)
        { Faults = check.Faults };
    }

    // ---- coordinates and orientation ---------------------------------------

    /// <summary>Exact integer point in grid units.</summary>
    private readonly record struct P3(long X, long Y, long Z)
    {
        /// <summary>
        /// Axis 0 is X, 1 is Y, and any other value is Z; callers pass only 0, 1 or 2.
        /// </summary>
        public long this[int a] => a == 0 ? X : a == 1 ? Y : Z;
    }

    /// <summary>Projects a point onto the plane perpendicular to the given axis, in that plane's
    /// UV frame.</summary>
    private static Point64 ToUv(P3 p, int axis) => axis switch
    {
        0 => new(p.Y, p.Z),
        1 => new(p.Z, p.X),
        _ => new(p.X, p.Y),
    };

    /// <summary>
    /// Inverse of ToUv for the same axis: FromUv(a, p[a], ToUv(p, a)) == p. Example: axis 1, c = 5,
    /// q = (7, 9) gives (9, 5, 7).
    /// </summary>
    private static P3 FromUv(int axis, long c, Point64 q) => axis switch
    {
        0 => new(c, q.X, q.Y),
        1 => new(q.Y, c, q.X),
        _ => new(q.X, q.Y, c),
    };

    private static CadVector3 Mm(P3 p) => new(
        CookieCutterPlanar.U(p.X), CookieCutterPlanar.U(p.Y), CookieCutterPlanar.U(p.Z));

    /// <summary>Swaps the two coordinates of every point, so a section region lands in the UV
    /// frame of its Y plane.</summary>
    private static Paths64 SwapXz(Paths64 region)
    {
        // An empty region comes back as the same instance, not normalized.
        if (region.Count == 0) return region;
        var swapped = new Paths64(region.Count);
        foreach (var path in region)
        {
            var s = new Path64(path.Count);
            foreach (var p in path) s.Add(new Point64(p.Y, p.X));
            swapped.Add(s);
        }
        // Swapping the coordinates mirrors the polygon and reverses its winding, so normalizing is
        // required to restore positive outer rings.
        return CookieCutterPlanar.Normalize(swapped, FillRule.NonZero);
    }

    // ---- face generation ---------------------------------------------------

    /// <summary>One planar patch of the boundary: a region in the UV frame of the plane axis = C,
    /// with outward sign +1/-1. Patches on the same plane are merged before triangulation.</summary>
    private sealed record AxisFace(int Axis, long C, int Sign, Paths64 Region);

    /// <summary>A non-planar quad between two section loops: A0→A1 lies on the start section,
    /// B0→B1 on the end section. Its sides are refined against the welded points when it is
    /// triangulated, so it shares exact edges with its neighbours.</summary>
    private sealed record Quad(P3 A0, P3 A1, P3 B0, P3 B1);

    /// <summary>A coplanar piece of a face: the outer ring first (positive area in the UV frame),
    /// then its holes.</summary>
    private sealed record Piece(int Axis, long C, int Sign, List<Path64> Rings);

    /// <summary>
    /// Gathers planar faces and curved quads and, in Mesh, welds, refines and triangulates them. A
    /// builder is built once per member and is not shared.
    /// </summary>
    private sealed class Builder
    {
        private readonly List<AxisFace> _faces = new();
        private readonly List<Quad> _quads = new();
        private readonly List<string> _problems = new();
        private CancellationToken _token;

        public Builder(CancellationToken token) => _token = token;
        /// <summary>
        /// The same fault key can be added once per piece or quad, so duplicates are dropped here
        /// while first-seen order is kept.
        /// </summary>
        public IReadOnlyList<string> Problems => _problems.Distinct(StringComparer.Ordinal).ToArray();

        public void AddYStack(IReadOnlyList<BearingHousingYSegment> segs)
        {
            for (int s = 0; s < segs.Count; s++)
            {
                // Checked once per slab; a cancellation throws OperationCanceledException and does
                // not give a partial result.
                _token.ThrowIfCancellationRequested();
                var seg = segs[s];
                long c0 = CookieCutterPlanar.Q(seg.A0), c1 = CookieCutterPlanar.Q(seg.A1);
                // Side skin: one quad per ring edge, between the start and end sections.
                foreach (var ring in seg.Loft.Rings)
                {
                    // Start and End are indexed together, so each ring's two sections are expected
                    // to hold the same vertex count and correspondence.
                    int n = ring.Start.Count;
                    for (int v = 0; v < n; v++)
                    {
                        var a0 = ring.Start[v];
                        // The modulo closes the ring: the last vertex is paired with the first.
                        var a1 = ring.Start[(v + 1) % n];
                        var b0 = ring.End[v];
                        var b1 = ring.End[(v + 1) % n];
                        // Section points (x, y) map to 3-D (x, c, y), which is the reverse of the
                        // Y-plane UV order (Z, X); this is the reason caps go through SwapXz.
                        AddQuad(new P3(a0.X, c0, a0.Y), new P3(a1.X, c0, a1.Y),
                                new P3(b0.X, c1, b0.Y), new P3(b1.X, c1, b1.Y));
                    }
                }
                // Front cap: where the previous slab ends on this plane, only the parts the two
                // sections do not share remain, each facing its own way.
                Paths64 prevEnd = s > 0 && CookieCutterPlanar.Q(segs[s - 1].A1) == c0
                    ? segs[s - 1].EndSection : null;
                // With no slab ending on this plane the whole start section becomes an outward cap
                // on the −Y side.
                if (prevEnd is null) AddCap(1, c0, -1, SwapXz(seg.StartSection));
                else
                {
                    // Start-section area not covered by the previous end faces −Y, and previous
                    // end area not covered by this start faces +Y; the area both share stays
                    // inside the solid and gets no face.
                    AddCap(1, c0, -1, SwapXz(CookieCutterPlanar.Difference(seg.StartSection, prevEnd)));
                    AddCap(1, c0, +1, SwapXz(CookieCutterPlanar.Difference(prevEnd, seg.StartSection)));
                }
                // Back cap, unless the next slab starts on this plane and handles the seam.
                if (!(s + 1 < segs.Count && CookieCutterPlanar.Q(segs[s + 1].A0) == c1))
                    AddCap(1, c1, +1, SwapXz(seg.EndSection));
            }
        }

        public void AddZBlock(BearingHousingZBlock block)
        {
            // Layers with zero or negative thickness or an empty region are dropped, and the rest
            // are sorted by Z0 so a layer's neighbours in the list are its neighbours in height.
            var layers = block.Layers.Where(l => l.Z1 > l.Z0 && l.Region.Count > 0)
                .OrderBy(l => l.Z0).ToList();
            for (int z = 0; z < layers.Count; z++)
            {
                _token.ThrowIfCancellationRequested();
                var layer = layers[z];
                long h0 = CookieCutterPlanar.Q(layer.Z0), h1 = CookieCutterPlanar.Q(layer.Z1);
                foreach (var ring in layer.Region)
                {
                    int n = ring.Count;
                    for (int v = 0; v < n; v++)
                    {
                        var p0 = ring[v];
                        var p1 = ring[(v + 1) % n];
                        // The top edge is the A side and the bottom edge the B side, which is the
                        // reverse of the Y-slab order; together with the ring winding this sets
                        // which way the side faces.
                        AddQuad(new P3(p0.X, p0.Y, h1), new P3(p1.X, p1.Y, h1),
                                new P3(p0.X, p0.Y, h0), new P3(p1.X, p1.Y, h0));
                    }
                }
                // Where this layer sits directly on the previous one, only the non-shared parts of
                // its bottom and of the previous top remain.
                Paths64 prevTop = z > 0 && CookieCutterPlanar.Q(layers[z - 1].Z1) == h0
                    ? layers[z - 1].Region : null;
                // Same seam rule as for the Y caps: a bottom with no layer directly beneath is a
                // complete −Z cap.
                if (prevTop is null) AddCap(2, h0, -1, layer.Region);
                else
                {
                    AddCap(2, h0, -1, CookieCutterPlanar.Difference(layer.Region, prevTop));
                    AddCap(2, h0, +1, CookieCutterPlanar.Difference(prevTop, layer.Region));
                }
                // The top cap is left out when the next layer begins exactly at h1, since the seam
                // is handled by that layer's bottom difference.
                if (!(z + 1 < layers.Count && CookieCutterPlanar.Q(layers[z + 1].Z0) == h1))
                    AddCap(2, h1, +1, layer.Region);
            }
        }

        /// <summary>Flags a Y slab and a Z-block layer whose material overlaps across their shared
        /// band: such overlap would produce coincident faces the weld cannot remove.</summary>
        public void CheckCellOverlap(BearingHousingMemberCells cells)
        {
            foreach (var seg in cells.YSegments)
            foreach (var block in cells.ZBlocks)
            foreach (var layer in block.Layers)
            {
                _token.ThrowIfCancellationRequested();
                // Degenerate layers or slabs never overlap, and skipping them keeps empty
                // rectangles out of the intersection.
                if (layer.Z1 <= layer.Z0 || seg.A1 <= seg.A0) continue;
                // Clip each to the other's extent so only the shared band is compared.
                var capMat = CookieCutterPlanar.Intersect(
                    seg.MaxMaterial, BearingHousingCurves.Rect(-1000, 1000, layer.Z0, layer.Z1));
                var blockMat = CookieCutterPlanar.Intersect(
                    layer.Region, BearingHousingCurves.Rect(-1000, 1000, seg.A0, seg.A1));
                if (capMat.Count == 0 || blockMat.Count == 0) continue;
                // Only the X extents of the pieces' bounding boxes are compared, so overlap is
                // tested per interval and not by exact area.
                var a = CookieCutterPlanar.Pieces(capMat).Select(p => CookieCutterPlanar.Bounds(p.Region))
                    .OfType<CookieCutterBounds>().ToList();
                var b = CookieCutterPlanar.Pieces(blockMat).Select(p => CookieCutterPlanar.Bounds(p.Region))
                    .OfType<CookieCutterBounds>().ToList();
                // Intervals that only touch, or overlap by 1e-7 or less, are not counted as
                // overlap.
                if (a.Any(u => b.Any(w => Math.Min(u.X1, w.X1) - Math.Max(u.X0, w.X0) > 1e-7)))
                {
                    _problems.Add("mesh.overlap");
                    // A single overlap is enough, so scanning stops at the first one found.
                    return;
                }
            }
        }

        // ---- mesh assembly -----------------------------------------------

        public CadMeshData Mesh()
        {
            // Faces are merged before welding, so cancelled seams never reach the weld and never
            // become vertices.
            var faces = Join();
            var weld = new Welder();
            // Snap quad corners and face rings into shared weld cells before triangulation, so
            // near-identical points become one vertex.
            var quads = _quads.Select(q => new Quad(weld.Get(q.A0), weld.Get(q.A1),
                weld.Get(q.B0), weld.Get(q.B1))).ToList();
            var pieces = new List<Piece>();
            foreach (var f in faces)
            {
                foreach (var r in PiecesOf(f.Region))
                {
                    var rings = new List<Path64>();
                    foreach (var ring in r)
                    {
                        // Snap in 3-D on the face's own plane, then project back.
                        var p3 = new Path64(ring.Select(p => ToUv(weld.Get(FromUv(f.Axis, f.C, p),
                            f.Axis), f.Axis)));
                        var clean = Clean(p3);
                        if (clean.Count >= 3) rings.Add(clean);
                    }
                    // A piece whose outer ring was cleaned away or reversed by snapping is dropped
                    // without notice; the watertight check later reports the resulting gap.
                    if (rings.Count > 0 && Clipper.Area(rings[0]) > 0)
                        pieces.Add(new Piece(f.Axis, f.C, f.Sign, rings));
                }
            }

            // Index the welded points by plane so shared edges can be refined.
            var planes = PlaneIndex(weld.All);
            var tris = new List<(P3, P3, P3)>();
            foreach (var p in pieces)
            {
                _token.ThrowIfCancellationRequested();
                var tri = TriangulatePiece(p, planes, out var why);
                if (tri is null)
                {
                    _problems.Add("mesh.triangulate");
                    // The second entry records the axis, the plane position in mm ("R" format,
                    // invariant culture) and the ring count, so the failing face can be located.
                    _problems.Add(BearingHousingGeometryText.T("bhm.planar",
                        p.Axis,
                        CookieCutterPlanar.U(p.C).ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        p.Rings.Count, why));
                }
                else tris.AddRange(RepairSlivers(tri));
            }
            // Quads are triangulated after faces, but both refine against the same plane index, so
            // their shared edges split at the same points.
            foreach (var q in quads)
            {
                _token.ThrowIfCancellationRequested();
                var tri = TriangulateQuad(q, planes);
                if (tri is null) _problems.Add("mesh.triangulate");
                else tris.AddRange(RepairSlivers(tri));
            }

            var vertices = new List<CadMeshVertex>(tris.Count * 3);
            var indices = new List<int>(tris.Count * 3);
            foreach (var (pa, pb, pc) in tris)
            {
                // Triangles that have repeated corners after welding are skipped, since they have
                // no area and no normal.
                if (pa == pb || pb == pc || pa == pc) continue;
                var a = Mm(pa);
                var b = Mm(pb);
                var c = Mm(pc);
                // A triangle with no computable normal is still emitted, with a zero normal, so
                // the surface stays closed.
                if (!CadTriangleGeometry.TryGetUnitNormal(a, b, c, out var normal)) normal = CadVector3.Zero;
                // Vertices are not shared; each triangle has three of its own so each can carry a
                // flat normal. The index buffer is therefore 0, 1, 2, 3, …
                int i = vertices.Count;
                vertices.Add(new CadMeshVertex(a, normal));
                vertices.Add(new CadMeshVertex(b, normal));
                vertices.Add(new CadMeshVertex(c, normal));
                indices.AddRange([i, i + 1, i + 2]);
            }
            return new CadMeshData(vertices.ToArray(), indices.ToArray());
        }

        private void AddQuad(P3 a0, P3 a1, P3 b0, P3 b1)
        {
            // Loop order a0, b0, b1, a1 makes the quad's winding follow the ring direction from
            // the start section to the end section.
            var raw = new[] { a0, b0, b1, a1 };
            var loop = Distinct(raw);
            if (loop.Count < 3) return;
            // A quad lying in one axis plane becomes a planar face on that plane; a zero-area one
            // is dropped.
            for (int a = 0; a < 3; a++)
            {
                long c = loop[0][a];
                // A loop counts as axis-planar only when every point has exactly the same integer
                // coordinate on that axis.
                if (!loop.All(p => p[a] == c)) continue;
                // Its signed area in the plane's UV frame gives the outward sign.
                var path = new Path64(loop.Select(p => ToUv(p, a)));
                double area = Clipper.Area(path);
                // A zero-area planar loop is dropped without being added as a quad, because of the
                // return that follows.
                if (area != 0)
                    _faces.Add(new AxisFace(a, c, area > 0 ? 1 : -1,
                        CookieCutterPlanar.Normalize(new Paths64 { path })));
                return;
            }
            var nrm = Newell(loop);
            // A zero Newell normal means the loop has no area, for example all points collinear,
            // so it makes no surface.
            if (Math.Abs(nrm.Item1) + Math.Abs(nrm.Item2) + Math.Abs(nrm.Item3) == 0) return;
            // The original corners are stored, not the deduplicated loop, so that TriangulateQuad
            // can tell collapsed sides apart through A0 == A1 and B0 == B1.
            _quads.Add(new Quad(a0, a1, b0, b1));
        }

        private void AddCap(int axis, long c, int sign, Paths64 region)
        {
            if (region.Count > 0) _faces.Add(new AxisFace(axis, c, sign, region));
        }

        private List<AxisFace> Join()
        {
            // Faces on one plane are merged per sign; where opposite-facing faces overlap they
            // cancel, so only each side's difference remains.
            var outFaces = new List<AxisFace>();
            // The sort makes face order, and so triangle order, deterministic whatever order the
            // cells were added in.
            foreach (var g in _faces.GroupBy(f => (f.Axis, f.C)).OrderBy(g => g.Key.Axis).ThenBy(g => g.Key.C))
            {
                _token.ThrowIfCancellationRequested();
                var pos = g.Where(f => f.Sign > 0).Select(f => f.Region).ToList();
                var neg = g.Where(f => f.Sign < 0).Select(f => f.Region).ToList();
                var P = Merge(pos);
                var Q = Merge(neg);
                // Example: a +1 face of 10 mm² and a −1 face of 4 mm² lying inside it leave only a
                // +1 face of 6 mm².
                var keepP = Q.Count == 0 ? P : CookieCutterPlanar.Difference(P, Q);
                var keepQ = P.Count == 0 ? Q : CookieCutterPlanar.Difference(Q, P);
                if (keepP.Count > 0) outFaces.Add(new AxisFace(g.Key.Axis, g.Key.C, +1, keepP));
                if (keepQ.Count > 0) outFaces.Add(new AxisFace(g.Key.Axis, g.Key.C, -1, keepQ));
            }
            return outFaces;
        }

        /// <summary>Union of cell faces. Material input is already partition-aligned, so overlap
        /// beyond numerical fuzz is a fault (never fused into doubled dimensions).</summary>
        private Paths64 Merge(List<Paths64> regions)
        {
            if (regions.Count == 0) return new Paths64();
            // A single region is returned as is, without going through Union.
            var u = regions.Count == 1 ? regions[0] : CookieCutterPlanar.Union(regions);
            if (regions.Count > 1)
            {
                double sum = regions.Sum(CookieCutterPlanar.Area);
                double merged = CookieCutterPlanar.Area(u);
                // Union area less than the sum of the parts means the parts overlapped. Example:
                // two 100 mm² squares sharing 10 mm² union to 190 mm², so 10 mm² counts as
                // overlap.
                if (sum - merged > 1e-6 + 1e-9 * Math.Abs(sum)) _problems.Add("mesh.overlap");
            }
            return u;
        }

        /// <summary>Drops repeated points and collinear spikes so every ring is a simple polygon the
        /// ear clipper and the weld both accept.</summary>
        private static Path64 Clean(Path64 ring)
        {
            var pts = new List<Point64>(ring.Count);
            foreach (var p in ring)
                if (pts.Count == 0 || pts[^1] != p) pts.Add(p);
            bool changed = true;
            while (changed && pts.Count >= 3)
            {
                changed = false;
                while (pts.Count > 1 && pts[0] == pts[^1]) { pts.RemoveAt(pts.Count - 1); changed = true; }
                for (int i = 0; i < pts.Count && pts.Count >= 3; i++)
                {
                    int n = pts.Count;
                    var a = pts[(i + n - 1) % n];
                    var c = pts[(i + 1) % n];
                    // When the neighbours on both sides are equal, point i is the tip of a
                    // zero-width spike.
                    if (a != c) continue;
                    // Removed as a pair: the spike tip and the repeated point after it.
                    pts.RemoveAt(Math.Max(i, (i + 1) % n));
                    pts.RemoveAt(Math.Min(i, (i + 1) % n));
                    changed = true;
                    // Stepping back two allows a spike exposed by this removal to be found in the
                    // next iteration.
                    i = Math.Max(-1, i - 2);
                }
            }
            return new Path64(pts);
        }

        private static List<P3> Distinct(IReadOnlyList<P3> loop)
        {
            var pts = new List<P3>(loop.Count);
            foreach (var p in loop)
                if (pts.Count == 0 || pts[^1] != p) pts.Add(p);
            while (pts.Count > 1 && pts[0] == pts[^1]) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        private static (double, double, double) Newell(IReadOnlyList<P3> loop)
        {
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                double ay = a.Y, az = a.Z, ax = a.X;
                double by = b.Y, bz = b.Z, bx = b.X;
                // Newell's method: each component is twice the signed projected area, so the
                // result is zero for any loop with no area.
                nx += (ay - by) * (az + bz);
                ny += (az - bz) * (ax + bx);
                nz += (ax - bx) * (ay + by);
            }
            return (nx, ny, nz);
        }

        /// <summary>Connected coplanar pieces, each positive outer ring with the negative rings
        /// strictly inside it — the input shape ear clipping accepts.</summary>
        private static List<List<Path64>> PiecesOf(Paths64 region)
        {
            var tree = new PolyTree64();
            // A union with an empty clip set is used only to get the nesting of rings as a tree
            // under NonZero filling.
            Clipper.BooleanOp(ClipType.Union, region, new Paths64(), tree, FillRule.NonZero);
            var pieces = new List<List<Path64>>();
            void Walk(PolyPath64 node)
            {
                for (int i = 0; i < node.Count; i++)
                {
                    var c = node[i];
                    // Islands inside a hole are found by recursing into the hole, and each becomes
                    // its own piece.
                    if (c.IsHole) { Walk(c); continue; }
                    var rings = new List<Path64> { c.Polygon! };
                    for (int j = 0; j < c.Count; j++)
                    {
                        // Only direct children (holes) go with their outer ring; what lies inside
                        // them starts a new piece.
                        rings.Add(c[j].Polygon!);
                        Walk(c[j]);
                    }
                    pieces.Add(rings);
                }
            }
            Walk(tree);
            return pieces;
        }

        // ---- exact surface welding ---------------------------------------

        private static Dictionary<(int, long), PlanePoints> PlaneIndex(IEnumerable<P3> points)
        {
            var byPlane = new Dictionary<(int, long), List<Point64>>();
            foreach (var p in points)
                for (int axis = 0; axis < 3; axis++)
                {
                    // Every point is listed on all three axis planes through it, so a lookup works
                    // from any face or edge that shares a coordinate.
                    var key = (axis, p[axis]);
                    if (!byPlane.TryGetValue(key, out var list)) byPlane[key] = list = new();
                    list.Add(ToUv(p, axis));
                }
            return byPlane.ToDictionary(kv => kv.Key, kv => new PlanePoints(kv.Value));
        }

        /// <summary>Welded 3-D points lying in the open interior of the segment, ordered from a.</summary>
        private static List<P3> OnEdge(P3 a, P3 b, Dictionary<(int, long), PlanePoints> planes)
        {
            // Any common axis works; pick the first one carrying both endpoints.
            for (int axis = 0; axis < 3; axis++)
            {
                if (a[axis] != b[axis]) continue;
                // A plane with no welded points means there is nothing to insert on that edge.
                if (!planes.TryGetValue((axis, a[axis]), out var plane)) return [];
                return plane
                    .OnSegment(ToUv(a, axis), ToUv(b, axis), WeldUnits)
                    .Select(q => FromUv(axis, a[axis], q)).ToList();
            }
            // Edges not parallel to any axis plane (both endpoints differ on every axis) are never
            // refined.
            return [];
        }

        private static List<(P3, P3, P3)>? TriangulatePiece(Piece p, Dictionary<(int, long), PlanePoints> planes,
            out string why)
        {
            why = null!;
            // Always present, because a piece's ring points are themselves welded points on this
            // plane.
            var pl = planes[(p.Axis, p.C)];
            // Refine every ring edge with the welded points that lie on it, so the triangles share
            // those exact points with the quads and the neighbouring faces.
            var rings = new Paths64(p.Rings.Count);
            foreach (var ring in p.Rings)
            {
                // Refining inserts each edge's interior weld points in order from its start, which
                // keeps the ring's winding.
                var refined = new Path64(ring.Count * 2);
                for (int v = 0; v < ring.Count; v++)
                {
                    refined.Add(ring[v]);
                    refined.AddRange(pl.OnSegment(ring[v], ring[(v + 1) % ring.Count], WeldUnits));
                }
                var clean = Clean(refined);
                if (clean.Count >= 3) rings.Add(clean);
            }
            // If the outer ring has collapsed or turned over after refinement, the piece cannot be
            // ear-clipped.
            if (rings.Count == 0 || Clipper.Area(rings[0]) <= 0)
            {
                why = BearingHousingGeometryText.T("bhm.weld");
                return null;
            }
            Paths64 tri;
            try
            {
                tri = CadContourExtruder.TriangulateExactPathsByEarClipping(rings);
            }
            catch (InvalidDataException exc)
            {
                // Rings that touch themselves or each other are rejected by the ear clipper; retry
                // by cutting at the touching points before giving up, since a dropped face leaves
                // an open hole in the solid.
                var recovered = TriangulateTouching(rings);
                if (recovered is not null) tri = recovered;
                else
                {
                    why = exc.Message;
                    return null;
                }
            }

            var result = new List<(P3, P3, P3)>(tri.Count);
            foreach (var path in tri)
            {
                // Results that are not triangles are skipped rather than reported.
                if (path.Count != 3) continue;
                var a = FromUv(p.Axis, p.C, path[0]);
                var b = FromUv(p.Axis, p.C, path[1]);
                var c = FromUv(p.Axis, p.C, path[2]);
                // CCW in the UV plane is outward for +1 and inward for -1, so reverse the negatives.
                result.Add(p.Sign > 0 ? (a, b, c) : (a, c, b));
            }
            return result;
        }

        /// <summary>Triangulates a piece whose rings touch themselves or each other. Rings are split
        /// at repeated points, each hole goes to the smallest outer ring containing it, rings that
        /// share a vertex are spliced together, and each outer ring is cut into lobes at repeated
        /// vertices before ear clipping. null when a hole fits no ring or ear clipping still fails.</summary>
        private static Paths64? TriangulateTouching(Paths64 paths)
        {
            // Split every ring at its repeated points first, then classify the loops by winding.
            var split = paths.SelectMany(SplitAtRepeats).ToList();
            // Zero-area loops are neither outer rings nor holes, so they are discarded here.
            var outers = split.Where(l => Clipper.Area(l) > 0).ToList();
            var holes = split.Where(l => Clipper.Area(l) < 0).ToList();
            if (outers.Count == 0) return null;
            var owned = outers.Select(_ => new List<Path64>()).ToList();
            foreach (var h in holes)
            {
                int idx = -1;
                double best = double.PositiveInfinity;
                for (int i = 0; i < outers.Count; i++)
                {
                    double ar = Clipper.Area(outers[i]);
                    // The smallest containing outer ring is chosen so a hole inside nested islands
                    // goes to the innermost one.
                    if (ar < best && InsideLoop(h, outers[i])) { best = ar; idx = i; }
                }
                if (idx < 0) return null;
                owned[idx].Add(h);
            }

            var result = new Paths64();
            for (int i = 0; i < outers.Count; i++)
            {
                var outer = outers[i];
                var mine = owned[i];
                // Splice holes sharing a vertex with the outer ring into it, and holes sharing a
                // vertex with each other together, until nothing more joins.
                bool more = true;
                while (more)
                {
                    more = false;
                    for (int h = 0; h < mine.Count && !more; h++)
                    {
                        // Splicing a hole at a shared vertex turns a touching hole into a notch in
                        // the outer ring, which the ear clipper accepts.
                        var merged = Splice(outer, mine[h]);
                        if (merged is null) continue;
                        outer = merged;
                        mine.RemoveAt(h);
                        more = true;
                    }
                    for (int a = 0; a < mine.Count && !more; a++)
                        for (int b = a + 1; b < mine.Count && !more; b++)
                        {
                            var merged = Splice(mine[a], mine[b]);
                            if (merged is null) continue;
                            mine[a] = merged;
                            mine.RemoveAt(b);
                            more = true;
                        }
                }
                // Cut the outer ring into lobes and give each remaining hole to the lobe holding it.
                var peeled = LobeSplit(outer);
                var lobeOwned = peeled.Select(_ => new List<Path64>()).ToList();
                foreach (var r in mine)
                {
                    // A hole is given to the first lobe that contains it; a hole in no lobe
                    // abandons the whole piece.
                    int at = peeled.FindIndex(l => InsideLoop(r, l));
                    if (at < 0) return null;
                    lobeOwned[at].Add(r);
                }
                for (int k = 0; k < peeled.Count; k++)
                {
                    var c = new Paths64 { peeled[k] };
                    c.AddRange(lobeOwned[k]);
                    try { result.AddRange(CadContourExtruder.TriangulateExactPathsByEarClipping(c)); }
                    catch (InvalidDataException) { return null; }
                }
            }
            return result;
        }

        /// <summary>Cuts a ring at a repeated vertex into two positive lobes, recursively. A ring
        /// with no such cut comes back whole.</summary>
        private static List<Path64> LobeSplit(Path64 ring)
        {
            for (int i = 0; i < ring.Count; i++)
                for (int j = i + 1; j < ring.Count; j++)
                {
                    if (ring[j] != ring[i]) continue;
                    // Lobe a is ring[i..j) and lobe b is the rest with its wrap-around; both start
                    // at the shared vertex.
                    var a = new Path64(ring.GetRange(i, j - i));
                    var b = new Path64(ring.GetRange(j, ring.Count - j));
                    b.AddRange(ring.GetRange(0, i));
                    // A split is accepted only if both parts are proper positive loops; otherwise
                    // the search continues to other pairs.
                    if (a.Count >= 3 && b.Count >= 3 && Clipper.Area(a) > 0 && Clipper.Area(b) > 0)
                        return [.. LobeSplit(a), .. LobeSplit(b)];
                }
            return [ring];
        }

        /// <summary>Splits a ring at every repeated point into its loops, preserving winding.
        /// Loops of fewer than three points are dropped.</summary>
        private static List<Path64> SplitAtRepeats(Path64 ring)
        {
            var loops = new List<Path64>();
            var cur = new List<Point64>(ring.Count);
            var seen = new Dictionary<Point64, int>();
            foreach (var p in ring)
            {
                // Revisiting a point closes the loop that runs from its first occurrence. The
                // repeated point stays in cur so the outer walk can continue from there.
                if (seen.TryGetValue(p, out int at))
                {
                    var loop = new Path64(cur.GetRange(at, cur.Count - at));
                    // Points removed from cur are also removed from seen, so they can close a loop
                    // again later.
                    for (int j = at + 1; j < cur.Count; j++) seen.Remove(cur[j]);
                    cur.RemoveRange(at + 1, cur.Count - at - 1);
                    if (loop.Count >= 3) loops.Add(loop);
                    continue;
                }
                seen[p] = cur.Count;
                cur.Add(p);
            }
            if (cur.Count >= 3) loops.Add(new Path64(cur));
            return loops;
        }

        /// <summary>True when the inner ring lies inside the outer ring. Every vertex is tested
        /// until one is strictly off the boundary, so a ring grazing the outer one at a single
        /// welded point still classifies by the rest of it.</summary>
        private static bool InsideLoop(Path64 inner, Path64 outer)
        {
            foreach (var p in inner)
            {
                var r = Clipper.PointInPolygon(p, outer);
                // The first point that is off the boundary decides; a ring that lies entirely on
                // the outer boundary is counted as outside.
                if (r != PointInPolygonResult.IsOn) return r == PointInPolygonResult.IsInside;
            }
            return false;
        }

        /// <summary>Joins two loops at their first shared vertex, so the joint is walked once in each
        /// direction. null when the loops share no vertex.</summary>
        private static Path64? Splice(Path64 a, Path64 b)
        {
            var at = new Dictionary<Point64, int>();
            // TryAdd keeps the first index if b repeats a vertex.
            for (int i = 0; i < b.Count; i++) at.TryAdd(b[i], i);
            for (int i = 0; i < a.Count; i++)
            {
                if (!at.TryGetValue(a[i], out int j)) continue;
                var joined = new Path64(a.Count + b.Count + 1);
                // a up to the shared vertex, then all of b from just after its copy of that vertex
                // round to it again, then the rest of a.
                for (int k = 0; k <= i; k++) joined.Add(a[k]);
                // The walk starts just after b's copy of the shared vertex and ends on it, so the
                // shared vertex appears twice in the joined ring.
                for (int k = 1; k <= b.Count; k++) joined.Add(b[(j + k) % b.Count]);
                for (int k = i + 1; k < a.Count; k++) joined.Add(a[k]);
                return joined;
            }
            return null;
        }

        // ---- curved faces, exactly ---------------------------------------

        private static List<(P3, P3, P3)>? TriangulateQuad(Quad q, Dictionary<(int, long), PlanePoints> planes)
        {
            // Refine each side with the welded points lying on it.
            var bottom = new List<P3> { q.A0 };
            // A collapsed side (A0 == A1) is a single point, which makes the quad a fan-like
            // triangle strip.
            if (q.A0 != q.A1)
            {
                bottom.AddRange(OnEdge(q.A0, q.A1, planes));
                bottom.Add(q.A1);
            }
            var top = new List<P3> { q.B0 };
            if (q.B0 != q.B1)
            {
                top.AddRange(OnEdge(q.B0, q.B1, planes));
                top.Add(q.B1);
            }
            // Rungs left and right are refined too: a welded point on them that is not a vertex of
            // this quad would leave a T-junction and a crack.
            var left = q.A0 != q.B0 ? OnEdge(q.A0, q.B0, planes) : [];
            var right = q.B1 != q.A1 ? OnEdge(q.B1, q.A1, planes) : [];

            // No points on the rungs: zip the two refined sides together.
            if (left.Count == 0 && right.Count == 0) return Zip(bottom, top);
            // Otherwise ear-clip the whole refined boundary loop, so every welded point on the
            // rungs becomes a vertex too.
            var loop = new List<P3> { q.A0 };
            loop.AddRange(left);
            loop.AddRange(top);
            loop.AddRange(right);
            // Bottom is added in reverse and without its first point, A0, so the loop closes back
            // at A0 without a duplicate.
            for (int i = bottom.Count - 1; i >= 1; i--) loop.Add(bottom[i]);
            return EarClip3(Distinct(loop));
        }

        /// <summary>Zips two open polylines into a strip, each step advancing whichever has its next
        /// point earlier along its own chord.</summary>
        private static List<(P3, P3, P3)> Zip(List<P3> ca, List<P3> cb)
        {
            var tris = new List<(P3, P3, P3)>(ca.Count + cb.Count);
            int j = 0, k = 0;
            while (j < ca.Count - 1 || k < cb.Count - 1)
            {
                // When one side runs out the other must advance; otherwise the side whose next
                // point lies earlier along its chord moves.
                bool advanceA = k >= cb.Count - 1 || (j < ca.Count - 1
                    && Param(ca[0], ca[^1], ca[j + 1]) <= Param(cb[0], cb[^1], cb[k + 1]));
                if (advanceA)
                {
                    // Every triangle keeps the order (ca side, cb side, next), so winding follows
                    // that of the quad's a0, b0, b1, a1 loop.
                    tris.Add((ca[j], cb[k], ca[j + 1]));
                    j++;
                }
                else
                {
                    tris.Add((ca[j], cb[k], cb[k + 1]));
                    k++;
                }
            }
            return tris;
        }

        private static double Param(P3 a, P3 b, P3 p)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            double d2 = dx * dx + dy * dy + dz * dz;
            // The parameter along the chord is 0 at a and 1 at b; a zero-length chord gives 0 for
            // every point.
            return d2 <= 0 ? 0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy + (p.Z - a.Z) * dz) / d2;
        }

        /// <summary>Ear-clips a closed 3-D loop in the axis plane its Newell normal is most aligned
        /// with; the triangles keep the loop's own orientation.</summary>
        private static List<(P3, P3, P3)>? EarClip3(List<P3> loop)
        {
            if (loop.Count < 3) return [];
            var n = Newell(loop);
            // The dropped axis is the one with the largest normal component, so the projection
            // onto the other two keeps the loop as close to non-degenerate as possible.
            int axis = Math.Abs(n.Item1) >= Math.Abs(n.Item2) && Math.Abs(n.Item1) >= Math.Abs(n.Item3)
                ? 0 : Math.Abs(n.Item2) >= Math.Abs(n.Item3) ? 1 : 2;
            double along = axis == 0 ? n.Item1 : axis == 1 ? n.Item2 : n.Item3;
            // When the normal points down the dropped axis, clip the reversed loop and flip the
            // triangles back.
            var order = Enumerable.Range(0, loop.Count).ToList();
            if (along < 0) order.Reverse();
            var tris2 = EarClip2(order.Select(i => ToUv(loop[i], axis)).ToList());
            if (tris2 is null) return null;
            var result = new List<(P3, P3, P3)>(tris2.Count);
            foreach (var (i, j, k) in tris2)
            {
                var a = loop[order[i]];
                var b = loop[order[j]];
                var c = loop[order[k]];
                result.Add(along < 0 ? (a, c, b) : (a, b, c));
            }
            return result;
        }

        /// <summary>2×2 orientation determinant, exact in 128-bit integers.</summary>
        private static Int128 Turn(Point64 a, Point64 b, Point64 c)
            => (Int128)(b.X - a.X) * (c.Y - a.Y) - (Int128)(b.Y - a.Y) * (c.X - a.X);

        private static List<(int, int, int)>? EarClip2(List<Point64> pts)
        {
            var idx = Enumerable.Range(0, pts.Count).ToList();
            var tris = new List<(int, int, int)>();
            while (idx.Count > 3)
            {
                int best = -1;
                double bestRatio = -1;
                for (int i = 0; i < idx.Count; i++)
                {
                    int n = idx.Count;
                    var a = pts[idx[(i + n - 1) % n]];
                    var b = pts[idx[i]];
                    var c = pts[idx[(i + 1) % n]];
                    var t = Turn(a, b, c);
                    // Only strictly convex corners, those turning counter-clockwise, can be ears;
                    // collinear corners wait until later.
                    if (t <= 0) continue;
                    bool ear = true;
                    for (int j = 0; j < n && ear; j++)
                    {
                        if (j == i || j == (i + n - 1) % n || j == (i + 1) % n) continue;
                        var p = pts[idx[j]];
                        // Points equal to a corner (repeated vertices) do not block the ear.
                        if (p == a || p == b || p == c) continue;
                        // Points on an edge of the candidate also block it, because the tests are
                        // non-strict.
                        if (Turn(a, b, p) >= 0 && Turn(b, c, p) >= 0 && Turn(c, a, p) >= 0) ear = false;
                    }
                    // Among the valid ears take the one with the largest area relative to its longest
                    // side, so slivers are left for last.
                    double span = Math.Max(Len2(a, b), Math.Max(Len2(b, c), Len2(c, a)));
                    // Turn is twice the area, so the ratio scales with the triangle's height over
                    // its longest side. Max(1, …) avoids division by zero.
                    double ratio = (double)t / Math.Max(1, span);
                    if (ear && ratio > bestRatio) { bestRatio = ratio; best = i; }
                }
                // Pathological rings (a degenerate closure) leave no valid ear; signal abandonment.
                if (best < 0) return null;
                int m = idx.Count;
                tris.Add((idx[(best + m - 1) % m], idx[best], idx[(best + 1) % m]));
                idx.RemoveAt(best);
            }
            // The last three points are emitted only if they turn counter-clockwise; a collinear
            // remainder is dropped.
            if (Turn(pts[idx[0]], pts[idx[1]], pts[idx[2]]) > 0)
                tris.Add((idx[0], idx[1], idx[2]));
            return tris;
        }

        private static double Len2(Point64 a, Point64 b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>Removes degenerate triangles by flipping their longest edge with the neighbouring
        /// triangle across it. Stops when a sliver has no neighbour on that edge.</summary>
        private static List<(P3, P3, P3)> RepairSlivers(List<(P3, P3, P3)> face)
        {
            if (!face.Any(t => IsSliver(t)))
                return face;
            var work = new List<(P3, P3, P3)>(face);
            // The pass limit bounds the loop when flips keep making new slivers.
            for (int pass = 0; pass < face.Count * 2 + 8; pass++)
            {
                int d = work.FindIndex(t => IsSliver(t));
                if (d < 0) break;
                var (t0, t1, t2) = work[d];
                var e = new[] { t0, t1, t2 };
                var longest = 0;
                double widest = -1;
                for (int k = 0; k < 3; k++)
                {
                    // Edge lengths are measured in mm so slivers are judged at the same scale as
                    // IsSliver.
                    var v = Mm(e[(k + 1) % 3]) - Mm(e[k]);
                    double l2 = v.X * v.X + v.Y * v.Y + v.Z * v.Z;
                    if (l2 > widest) { widest = l2; longest = k; }
                }
                var u = e[longest];
                var v2 = e[(longest + 1) % 3];
                var f = e[(longest + 2) % 3];
                int mate = -1;
                int fwd = 0;
                for (int k = 0; k < work.Count && mate < 0; k++)
                {
                    if (k == d) continue;
                    var m = new[] { work[k].Item1, work[k].Item2, work[k].Item3 };
                    for (int j = 0; j < 3; j++)
                        if (m[j] == v2 && m[(j + 1) % 3] == u) { mate = k; fwd = j; break; }
                }
                if (mate < 0) break;
                // The neighbour runs the same edge the other way; its third corner becomes the far
                // end of the new diagonal.
                var m2 = new[] { work[mate].Item1, work[mate].Item2, work[mate].Item3 };
                var g = m2[fwd];
                var h = m2[(fwd + 2) % 3];
                // The flip replaces the edge u–v2 with the diagonal f–h, and both new triangles
                // keep the winding of the originals.
                work[mate] = (g, f, h);
                work.Add((f, u, h));
                // The removal comes last so that the index of the mate (set before the Add) stays
                // valid.
                work.RemoveAt(d);
            }
            return work;
        }

        private static bool IsSliver((P3, P3, P3) t)
            => CadTriangleGeometry.IsDegenerate(Mm(t.Item1), Mm(t.Item2), Mm(t.Item3));
    }

    /// <summary>Snaps each point to the first point already seen within the weld tolerance.</summary>
    private sealed class Welder
    {
        /// <summary>
        /// Cell is twice WeldUnits, so any point within WeldUnits on an axis falls in the same or
        /// an adjacent cell.
        /// </summary>
        private const long Cell = 8;
        private readonly Dictionary<(long, long, long), List<P3>> _grid = new();
        private readonly List<P3> _all = new();
        public IEnumerable<P3> All => _all;
        public P3 Get(P3 p, int axis = -1)
        {
            // Cells are wider than the tolerance, so any match lies in the 3×3×3 neighbourhood.
            // With an axis given, only points on exactly the same plane match, so a planar face
            // never leaves its plane.
            long cx = Math.DivRem(p.X, Cell).Quotient;
            long cy = Math.DivRem(p.Y, Cell).Quotient;
            long cz = Math.DivRem(p.Z, Cell).Quotient;
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    for (long dz = -1; dz <= 1; dz++)
                        if (_grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var bucket))
                            foreach (var q in bucket)
                                if (Math.Abs(q.X - p.X) <= WeldUnits && Math.Abs(q.Y - p.Y) <= WeldUnits
                                    && Math.Abs(q.Z - p.Z) <= WeldUnits
                                    && (axis < 0 || q[axis] == p[axis])) return q;
            var key = (cx, cy, cz);
            if (!_grid.TryGetValue(key, out var list)) _grid[key] = list = new();
            // Unmatched points become the new representative of their neighbourhood, so later
            // points snap to them.
            list.Add(p);
            _all.Add(p);
            return p;
        }
    }

    /// <summary>The welded points of one plane in its UV frame, sorted by X for range lookups.</summary>
    private sealed class PlanePoints
    {
        private readonly Point64[] _points;

        public PlanePoints(IEnumerable<Point64> points)
        {
            // Sorting by X lets OnSegment find the candidate range with a binary search, and
            // duplicates from several points projecting to the same UV are removed.
            _points = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        }

        /// <summary>Points within tolerance of the open segment a→b, ordered from a.</summary>
        public List<Point64> OnSegment(Point64 a, Point64 b, long tolerance)
        {
            long minX = Math.Min(a.X, b.X) - tolerance;
            long maxX = Math.Max(a.X, b.X) + tolerance;
            long minY = Math.Min(a.Y, b.Y) - tolerance;
            long maxY = Math.Max(a.Y, b.Y) + tolerance;
            var inner = new List<(double t, Point64 p)>();
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length segment has no interior, so it returns nothing.
            if (len <= 0) return [];
            for (int j = Lower(minX); j < _points.Length && _points[j].X <= maxX; j++)
            {
                var q = _points[j];
                if (q.Y < minY || q.Y > maxY || q == a || q == b) continue;
                // Int128 keeps the cross product exact for large coordinates before it is
                // converted to double.
                double cross = (double)((Int128)(b.X - a.X) * (q.Y - a.Y) - (Int128)(b.Y - a.Y) * (q.X - a.X));
                // Distance from the line, within the tolerance.
                if (Math.Abs(cross) > tolerance * len) continue;
                double t = ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / (len * len);
                // Strictly inside: a point at either end is already a corner of this face.
                if (t > 0 && t < 1) inner.Add((t, q));
            }
            return inner.OrderBy(i => i.t).Select(i => i.p).ToList();
        }

        /// <summary>First index whose x is not below x.</summary>
        private int Lower(long x)
        {
            int lo = 0, hi = _points.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (_points[mid].X < x) lo = mid + 1; else hi = mid;
            }
            return lo;
        }
    }
}
