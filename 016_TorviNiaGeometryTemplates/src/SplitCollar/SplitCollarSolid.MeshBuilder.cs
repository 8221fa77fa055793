/*
 * Builds a closed triangle mesh for one role of a split collar by extruding a 2D section outline
 * along Z and boring the screw holes across it, and offers checks on the result. Build first
 * rejects sections that are unsupported or whose holes break out of their faces, returning an
 * empty mesh with fault codes and messages. Otherwise Builder quantizes and welds the outline on
 * an integer grid, ear-clips the end caps, and emits side walls, holed walls and hole bores, each
 * batch with one flat normal. Check and Topology then measure edges, duplicates, signed volume,
 * components and bounds. Congruence tests whether two meshes match under a half-turn.
 */
using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.SplitCollar;

public static partial class SplitCollarSolid
{
    /// <summary>
    /// Clearance that HoleBreakProblems requires between a hole polygon and each edge of its face;
    /// the test is strict, so a margin equal to this value, or NaN, fails.
    /// </summary>
    public const double HoleFaceMarginMin = 0.0001;
    /// <summary>
    /// Coordinates are multiplied by this and rounded to long before Congruence compares them, so
    /// only points that land on the same integer triple match.
    /// </summary>
    public const double CongruenceScale = 1e9;
    /// <summary>
    /// Cell scale used by Same to decide that two grid points weld into one.
    /// </summary>
    public const double ExportGridPerMm = 1e6;

    /// <summary>
    /// Returns either an empty, unsupported result carrying fault codes, or a mesh together with
    /// its check; sections that fail only on hole placement still report the holes, side count and
    /// expected volume.
    /// </summary>
    public static SplitCollarSolidResult Build(SplitCollarChain chain, string role, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(role);
        var section = SplitCollarSection.Of(chain, role);
        if (!section.Supported)
        {
            // A detached lug gets its own fault code and flag so callers can tell it apart from
            // other unsupported sections.
            var detached = section.Fault == SplitCollarSectionFault.LugDetached;
            return Unsupported(
                role,
                section,
                detached ? "mesh.lugDetached" : "mesh.unsupported",
                [section.Problem]) with { LugDetached = detached };
        }
        token.ThrowIfCancellationRequested();
        var radius = chain.HoleDiameter / 2.0;
        var sides = SplitCollarProfile.HoleSides(radius, 0.005);
        var vr = SplitCollarProfile.HoleVertexRadius(radius, sides);
        var holes = section.Holes.Select(h => new SplitCollarSolidHole(h.Index, h.Xc, h.Zc, h.Y0, h.Y1, h.Radius, vr, sides)).ToArray();
        // Expected volume is section area times W, minus one regular n-gon of circumradius vr per
        // hole times TEar; for example n = 4 and vr = 1 gives 2 · 1 · sin(π/2) = 2 per unit of
        // TEar.
        var polygonVolume = section.SignedArea * chain.W - holes.Length * (sides / 2.0) * vr * vr * Math.Sin(2 * Math.PI / sides) * chain.TEar;
        var problems = HoleBreakProblems(section, holes, chain);
        if (problems.Count > 0)
        {
            return Unsupported(role, section, "mesh.holeBreak", problems) with { HoleBreak = true, Holes = holes, HoleSides = sides, PolygonVolume = polygonVolume };
        }
        var builder = new Builder(section, holes, chain, token);
        var mesh = builder.Mesh();
        // The builder's problems are passed in so they reach the final problem list next to those
        // from the checks.
        var check = Check(mesh, builder.Problems, token);
        // The signature is exposed only for a valid mesh; the volume and box come from the gate
        // check either way.
        return new SplitCollarSolidResult(role, mesh, check.Valid, check.Components, check.Gate.Volume, check.Gate.Box, check.Valid ? check.Gate.Signature : string.Empty, check.Problems)
        {
            Faults = check.Faults, Section = section, Holes = holes, HoleSides = sides, PolygonVolume = polygonVolume, Check = check,
        };
    }

    public static IReadOnlyList<SplitCollarSolidResult> BuildMembers(SplitCollarChain chain, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var results = new List<SplitCollarSolidResult>();
        // One result per print role, in the order PrintRoles yields them; the shared token stops
        // the whole batch on cancellation.
        results.AddRange(SplitCollarTemplateDefinition.PrintRoles(chain.Structure).Select(r => Build(chain, r, token)));
        return results;
    }

    public static SplitCollarMeshCheck Check(
        CadMeshData mesh,
        IReadOnlyList<string>? prior = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // Runs the shared gate checks first, then a topology pass on the indexed form of the same
        // mesh.
        var result = HandStampSolid.Check(mesh, prior ?? Array.Empty<string>(), token);
        var indexed = SplitCollarIndexedMesh.FromMesh(mesh);
        var topology = Topology(indexed);
        return new SplitCollarMeshCheck(result, topology, indexed);
    }

    /// <summary>
    /// Pure counting over the index buffer: nothing here rejects a mesh, it only reports figures
    /// for callers to judge.
    /// </summary>
    public static SplitCollarMeshTopology Topology(SplitCollarIndexedMesh m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var p = m.Positions;
        var t = m.Triangles;
        var vc = m.VertexCount;
        var tc = m.TriangleCount;
        var values = false;
        for (var i = 0; i < p.Count; i++)
        {
            if (!double.IsFinite(p[i]))
            {
                values = true;
                break;
            }
        }
        // Key a·vc + b is unique per ordered vertex pair as long as every index lies below vc.
        var directed = new Dictionary<long, int>(tc * 3);
        for (var i = 0; i < tc; i++)
        {
            for (var j = 0; j < 3; j++)
            {
                long a = t[i * 3 + j], b = t[i * 3 + (j + 1) % 3];
                var key = a * vc + b;
                directed[key] = directed.GetValueOrDefault(key) + 1;
            }
        }
        var boundary = 0;
        var nonManifold = 0;
        // In a closed, consistently wound manifold every directed edge occurs once and its reverse
        // exists; a count above one marks a non-manifold edge, a missing reverse a boundary edge.
        foreach (var (key, count) in directed)
        {
            var a = key / vc;
            var b = key % vc;
            if (count > 1)
            {
                nonManifold++;
            }
            if (!directed.ContainsKey(b * vc + a))
            {
                boundary++;
            }
        }
        // Counts triangles whose vertex set repeats an earlier one regardless of winding; (1,2,3)
        // followed by (3,2,1) adds one.
        var seen = new HashSet<(int, int, int)>();
        var degenerate = 0;
        for (var i = 0; i < tc; i++)
        {
            int a = t[i * 3], b = t[i * 3 + 1], c = t[i * 3 + 2];
            var d0 = Math.Min(a, Math.Min(b, c));
            var d1 = Math.Max(a, Math.Max(b, c));
            // Sum minus min minus max leaves the middle index, so the tuple is the sorted triple.
            var d2 = a + b + c - d0 - d1;
            if (!seen.Add((d0, d2, d1)))
            {
                degenerate++;
            }
        }
        // Sum of signed tetrahedra from the origin (triple product / 6); a closed mesh with
        // outward winding gives its positive enclosed volume.
        var volume = 0.0;
        for (var i = 0; i < tc; i++)
        {
            int a = t[i * 3] * 3, b = t[i * 3 + 1] * 3, c = t[i * 3 + 2] * 3;
            volume += (p[a] * (p[b + 1] * p[c + 2] - p[b + 2] * p[c + 1])
                - p[a + 1] * (p[b] * p[c + 2] - p[b + 2] * p[c])
                + p[a + 2] * (p[b] * p[c + 1] - p[b + 1] * p[c])) / 6.0;
        }
        // Union-find over triangles, joined wherever two triangles share an undirected edge, to
        // count connected components.
        var parent = new int[tc];
        int Find(int x)
        {
            while (parent[x] != x)
            {
                // Path halving keeps later lookups short.
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }
        for (var i = 0; i < tc; i++)
        {
            parent[i] = i;
        }
        // Undirected key with the smaller index first, so both windings of an edge meet in one
        // entry.
        var edgeOwner = new Dictionary<long, int>(tc * 2);
        for (var i = 0; i < tc; i++)
        {
            for (var j = 0; j < 3; j++)
            {
                int a = t[i * 3 + j], b = t[i * 3 + (j + 1) % 3];
                var key = (long)Math.Min(a, b) * vc + Math.Max(a, b);
                if (edgeOwner.TryGetValue(key, out var other))
                {
                    var ra = Find(other);
                    var rb = Find(i);
                    if (ra != rb)
                    {
                        parent[ra] = rb;
                    }
                }
                else
                {
                    edgeOwner.Add(key, i);
                }
            }
        }
        // Distinct roots are the component count; a mesh without triangles reports zero.
        var roots = new HashSet<int>();
        for (var i = 0; i < tc; i++)
        {
            roots.Add(Find(i));
        }
        // With no vertices the box keeps its infinite starting bounds.
        var minX = double.PositiveInfinity; var minY = double.PositiveInfinity; var minZ = double.PositiveInfinity;
        var maxX = double.NegativeInfinity; var maxY = double.NegativeInfinity; var maxZ = double.NegativeInfinity;
        for (var i = 0; i < vc; i++)
        {
            var x = p[i * 3]; var y = p[i * 3 + 1]; var z = p[i * 3 + 2];
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
        }
        return new SplitCollarMeshTopology(vc, tc, values, boundary, nonManifold, degenerate, volume, roots.Count, new HandStampBox3(minX, maxX, minY, maxY, minZ, maxZ));
    }

    /// <summary>
    /// Congruent means the negative mesh holds every positive vertex after y → −y and z → (minZ +
    /// maxZ) − z, a half-turn about an X-parallel axis, and both meshes have the same vertex count.
    /// </summary>
    public static SplitCollarCongruence Congruence(CadMeshData positive, CadMeshData negative)
    {
        ArgumentNullException.ThrowIfNull(positive);
        ArgumentNullException.ThrowIfNull(negative);
        var a = SplitCollarIndexedMesh.FromMesh(positive);
        var b = SplitCollarIndexedMesh.FromMesh(negative);
        // An empty side cannot match; every positive vertex is reported missing.
        if (a.VertexCount == 0 || b.VertexCount == 0)
        {
            return new SplitCollarCongruence(false, a.VertexCount, a.VertexCount, b.VertexCount);
        }
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        for (var i = 0; i < a.VertexCount; i++)
        {
            min = Math.Min(min, a.Positions[i * 3 + 2]);
            max = Math.Max(max, a.Positions[i * 3 + 2]);
        }
        // For a Z range of 0 to 10, mirrorZ is 10 and vertex (1, 2, 3) is looked up as (1, −2, 7).
        var mirrorZ = min + max;
        var set = new HashSet<(long, long, long)>();
        for (var i = 0; i < b.VertexCount; i++)
        {
            set.Add(Key(b.Positions[i * 3], b.Positions[i * 3 + 1], b.Positions[i * 3 + 2]));
        }
        var missing = 0;
        for (var i = 0; i < a.VertexCount; i++)
        {
            if (!set.Contains(Key(a.Positions[i * 3], -a.Positions[i * 3 + 1], mirrorZ - a.Positions[i * 3 + 2])))
            {
                missing++;
            }
        }
        return new SplitCollarCongruence(missing == 0 && a.VertexCount == b.VertexCount, missing, a.VertexCount, b.VertexCount);
        static (long, long, long) Key(double x, double y, double z) => ((long)Math.Round(x * CongruenceScale), (long)Math.Round(y * CongruenceScale), (long)Math.Round(z * CongruenceScale));
    }

    private static SplitCollarSolidResult Unsupported(string role, SplitCollarSection section, string fault, IReadOnlyList<string> problems) => new(
        role,
        new CadMeshData(Array.Empty<CadMeshVertex>(), Array.Empty<int>()),
        false,
        0,
        0,
        new HandStampBox3(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN),
        string.Empty,
        problems)
    {
        Faults = [fault],
        Supported = false,
        Section = section,
    };

    /// <summary>
    /// Collects one message per hole whose axis misses its faces, then checks every hole-marked
    /// outline edge for enough clearance around the hole polygon.
    /// </summary>
    private static List<string> HoleBreakProblems(SplitCollarSection section, SplitCollarSolidHole[] holes, SplitCollarChain chain)
    {
        var problems = new List<string>();
        foreach (var index in section.HolesMissingFaces)
        {
            problems.Add(SplitCollarSolidText.Format("螺钉孔 {0} 的孔轴没有严格落在缝面与耳外侧面内（耳端 x1＝{1} ≤ 孔轴 xb＝{2}）：孔破边，网格未生成", index + 1, Fmt(chain.X1), Fmt(chain.Xb)));
        }
        for (var i = 0; i < section.Marks.Count; i++)
        {
            var mark = section.Marks[i];
            if (!mark.HasHole)
            {
                continue;
            }
            var a = section.Points[i];
            var b = section.Points[(i + 1) % section.Points.Count];
            var hole = holes[mark.Hole];
            var x0 = Math.Min(a.X, b.X);
            var x1 = Math.Max(a.X, b.X);
            // Margin is the least gap from the hole's vertex circle to the edge ends in X and to z
            // = 0 and z = W; edge x 0..10, Xc 5, vr 2, Zc 3, W 8 gives min(3, 3, 1, 3) = 1.
            var margin = Math.Min(Math.Min(hole.Xc - hole.VertexRadius - x0, x1 - hole.Xc - hole.VertexRadius), Math.Min(hole.Zc - hole.VertexRadius, chain.W - hole.Zc - hole.VertexRadius));
            if (!(margin > HoleFaceMarginMin))
            {
                // A face at ±HalfGap is named as the seam face, any other as the lug's outer face.
                var seam = Math.Abs(Math.Abs(mark.FaceY) - chain.HalfGap) < 1e-12;
                problems.Add(SplitCollarSolidText.Format("螺钉孔越出{0}（孔边到面边剩余 {1} mm）：网格未生成", seam ? "缝面" : "耳外侧面", Fmt(margin)));
            }
        }
        return problems;
    }

    /// <summary>
    /// Rounds to four decimals and turns a rounded negative zero into 0, so −0.00001 prints as "0",
    /// not "-0".
    /// </summary>
    private static string Fmt(double v) => (Math.Round(v, 4) == 0 ? 0 : Math.Round(v, 4)).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Grid point whose value equality lets Emit drop collapsed triangles and share vertices.
    /// </summary>
    private readonly record struct P3(long X, long Y, long Z);

    private sealed partial class Builder
    {
        private readonly SplitCollarSection _section;
        private readonly IReadOnlyList<SplitCollarSolidHole> _holes;
        private readonly SplitCollarChain _chain;
        private readonly CancellationToken _token;
        /// <summary>
        /// Builder accumulates problems, vertices and indices across one Mesh call, so each
        /// instance serves a single build.
        /// </summary>
        private readonly List<string> _problems = new();
        private readonly List<CadMeshVertex> _vertices = new();
        private readonly List<int> _indices = new();

        public Builder(SplitCollarSection section, IReadOnlyList<SplitCollarSolidHole> holes, SplitCollarChain chain, CancellationToken token)
        {
            _section = section;
            _holes = holes;
            _chain = chain;
            _token = token;
        }

        /// <summary>
        /// Codes such as "mesh.triangulate" can be added once per failing wall, so duplicates are
        /// removed in first-seen order.
        /// </summary>
        public IReadOnlyList<string> Problems => _problems.Distinct(StringComparer.Ordinal).ToArray();

        public CadMeshData Mesh()
        {
            // Top is twice the quantized half width, so the hole rings centred at half sit exactly
            // midway through the extrusion.
            var half = CookieCutterPlanar.Q(_chain.W / 2.0);
            var top = 2 * half;
            var weld = WeldSection();
            var pts = weld.Item1;
            var marks = weld.Item2;
            if (pts.Count < 3)
            {
                _problems.Add("mesh.weld");
                _problems.Add("截面焊接后不足三个顶点：网格未生成");
                return new CadMeshData(Array.Empty<CadMeshVertex>(), Array.Empty<int>());
            }
            var holes = new List<((long, long)[] Hole, int Index)>();
            for (var i = 0; i < _holes.Count; i++)
            {
                var h = _holes[i];
                // Each ring lies in the (x, z) plane: x around Xc, z around half.
                var ring = SplitCollarProfile.HoleDirections(h.Sides).Select(d => (CookieCutterPlanar.Q(h.Xc + h.VertexRadius * d.X), half + CookieCutterPlanar.Q(h.VertexRadius * d.Y))).ToArray();
                holes.Add((ring, i));
            }
            var holeFaceY = new long?[_holes.Count];
            var holeDistantFaceY = new long?[_holes.Count];
            // A marked edge's start point gives the Y of that hole's wall: the face at Y0, or the
            // far face.
            for (var i = 0; i < pts.Count; i++)
            {
                if (marks[i] is not { } mark)
                {
                    continue;
                }
                var hole = _holes[mark.Hole];
                if (Math.Abs(mark.FaceY - hole.Y0) < 1e-12)
                {
                    holeFaceY[mark.Hole] = pts[i].Item2;
                }
                else
                {
                    holeDistantFaceY[mark.Hole] = pts[i].Item2;
                }
            }
            // Bores need both wall heights; if welding removed either marked edge the mesh is
            // abandoned.
            for (var i = 0; i < _holes.Count; i++)
            {
                if (holeFaceY[i] is null || holeDistantFaceY[i] is null)
                {
                    _problems.Add("mesh.weld");
                    _problems.Add("截面焊接后螺钉孔缺少所在面：网格未生成");
                    return new CadMeshData(Array.Empty<CadMeshVertex>(), Array.Empty<int>());
                }
            }
            try
            {
                // The welded outline is ear-clipped once and reused for both caps.
                var input = new Paths64 { new(pts.Select(p => new Point64(p.Item1, p.Item2))) };
                var mesh = CadContourExtruder.TriangulateExactPathsByEarClipping(input);
                var topTriangles = new List<(P3, P3, P3)>(mesh.Count);
                var bottomTriangles = new List<(P3, P3, P3)>(mesh.Count);
                foreach (var path in mesh)
                {
                    if (path.Count != 3)
                    {
                        continue;
                    }
                    topTriangles.Add((new P3(path[0].X, path[0].Y, top), new P3(path[1].X, path[1].Y, top), new P3(path[2].X, path[2].Y, top)));
                    // Bottom triangles swap two corners so their winding faces −Z, matching the
                    // normal given to Emit.
                    bottomTriangles.Add((new P3(path[0].X, path[0].Y, 0), new P3(path[2].X, path[2].Y, 0), new P3(path[1].X, path[1].Y, 0)));
                }
                Emit(topTriangles, new CadVector3(0, 0, 1));
                Emit(bottomTriangles, new CadVector3(0, 0, -1));
                for (var i = 0; i < pts.Count; i++)
                {
                    _token.ThrowIfCancellationRequested();
                    var a = pts[i];
                    var b = pts[(i + 1) % pts.Count];
                    // Walls pierced by a hole are built by HoledFace instead of a plain quad.
                    if (marks[i] is { } mark)
                    {
                        HoledFace(a, b, top, holes[mark.Hole].Item1);
                        continue;
                    }
                    var p0 = new P3(a.Item1, a.Item2, 0);
                    var p1 = new P3(b.Item1, b.Item2, 0);
                    var p2 = new P3(b.Item1, b.Item2, top);
                    var p3 = new P3(a.Item1, a.Item2, top);
                    double dx = b.Item1 - a.Item1;
                    double dy = b.Item2 - a.Item2;
                    var len = Math.Sqrt(dx * dx + dy * dy);
                    // (dy, −dx)/len is the right-hand perpendicular of the edge, outward when the
                    // outline runs counter-clockwise.
                    Emit(new[] { (p0, p1, p2), (p0, p2, p3) }, new CadVector3(dy / len, -dx / len, 0));
                }
                // Each bore is a ring of quads joining the hole polygon on its two walls.
                for (var holeIndex = 0; holeIndex < _holes.Count; holeIndex++)
                {
                    var faceY = holeFaceY[holeIndex]!.Value;
                    var distantFaceY = holeDistantFaceY[holeIndex]!.Value;
                    var ring = holes[holeIndex].Item1;
                    for (var j = 0; j < ring.Length; j++)
                    {
                        var a = ring[j];
                        var b = ring[(j + 1) % ring.Length];
                        var pa = new P3(a.Item1, faceY, a.Item2);
                        var pb = new P3(b.Item1, faceY, b.Item2);
                        var pc = new P3(b.Item1, distantFaceY, b.Item2);
                        var pd = new P3(a.Item1, distantFaceY, a.Item2);
                        double dx = b.Item1 - a.Item1;
                        double dy = b.Item2 - a.Item2;
                        var len = Math.Sqrt(dx * dx + dy * dy);
                        Emit(new[] { (pa, pb, pc), (pa, pc, pd) }, new CadVector3(-dy / len, 0, dx / len));
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                // A cap that cannot be triangulated fails the whole mesh; vertices already emitted
                // are discarded with the builder.
                _problems.Add("mesh.triangulate");
                _problems.Add(SplitCollarSolidText.Format("端盖不能三角化：{0}", ex.Message));
                return new CadMeshData(Array.Empty<CadMeshVertex>(), Array.Empty<int>());
            }
            return new CadMeshData(_vertices.ToArray(), _indices.ToArray());
        }

        /// <summary>
        /// The section outline on the integer grid with the hole mark of each edge (edge i runs from
        /// point i to point i + 1; null where no hole pierces it). A point that matches the one
        /// before it is welded away, and the merged point keeps the mark of the edge leaving it, so a
        /// marked edge of zero length disappears with it.
        /// </summary>
        private (List<(long, long)>, List<SplitCollarEdgeMark?>) WeldSection()
        {
            var pts = new List<(long, long)>(_section.Points.Count);
            var marks = new List<SplitCollarEdgeMark?>(_section.Points.Count);
            for (var i = 0; i < _section.Points.Count; i++)
            {
                // Points are quantized with CookieCutterPlanar.Q before any comparison.
                var p = (CookieCutterPlanar.Q(_section.Points[i].X), CookieCutterPlanar.Q(_section.Points[i].Y));
                // Only marks with a non-negative hole index count; marks beyond the mark list
                // leave the edge unmarked.
                SplitCollarEdgeMark? mark = i < _section.Marks.Count && _section.Marks[i].Hole >= 0 ? _section.Marks[i] : null;
                if (pts.Count > 0 && Same(pts[^1], p))
                {
                    marks[^1] = mark;
                    continue;
                }
                pts.Add(p);
                marks.Add(mark);
            }
            // The closing edge runs from the last point back to the first.
            while (pts.Count > 1 && Same(pts[^1], pts[0]))
            {
                pts.RemoveAt(pts.Count - 1);
                marks.RemoveAt(marks.Count - 1);
            }
            return (pts, marks);
        }

        /// <summary>
        /// Two grid points weld when equal or when Cell maps both coordinates to the same values.
        /// </summary>
        private static bool Same((long, long) a, (long, long) b) => (a == b) || (Cell(a.Item1) == Cell(b.Item1) && Cell(a.Item2) == Cell(b.Item2));

        /// <summary>
        /// Cell rounds CookieCutterPlanar.U of the value times ExportGridPerMm.
        /// </summary>
        private static long Cell(long v) => (long)Math.Round(CookieCutterPlanar.U(v) * ExportGridPerMm);

        /// <summary>
        /// Triangulates the wall at Y = a.Item2 in a plane with z as the first and x as the second
        /// coordinate, cutting the hole ring out of the edge's rectangle; on failure it records a
        /// problem and leaves that wall empty.
        /// </summary>
        private void HoledFace((long, long) a, (long, long) b, long top, (long, long)[] hole)
        {
            var x = a.Item2;
            // Rectangle spans z 0..top and x from a to b.
            var outer = new Path64 { new(0, a.Item1), new(0, b.Item1), new(top, b.Item1), new(top, a.Item1) };
            // Ear clipping is given the outer path with positive area and the hole with negative
            // area, whatever the input winding.
            if (Clipper.Area(outer) < 0)
            {
                outer.Reverse();
            }
            // Ring points are swapped from (x, z) into this plane's (z, x) order.
            var inner = new Path64(hole.Select(p => new Point64(p.Item2, p.Item1)));
            if (Clipper.Area(inner) > 0)
            {
                inner.Reverse();
            }
            Paths64 mesh;
            try
            {
                var input = new Paths64 { outer, inner };
                mesh = CadContourExtruder.TriangulateExactPathsByEarClipping(input);
            }
            catch (InvalidDataException ex)
            {
                _problems.Add("mesh.triangulate");
                _problems.Add(SplitCollarSolidText.Format("Y＝{0} 的带孔面不能三角化：{1}", CookieCutterPlanar.U(x).ToString("R", CultureInfo.InvariantCulture), ex.Message));
                return;
            }
            // The wall faces −Y when the edge runs toward larger x and +Y otherwise, consistent
            // with the right-hand outward rule used for plain walls.
            var outward = b.Item1 > a.Item1 ? -1 : 1;
            var triangles = new List<(P3, P3, P3)>(mesh.Count);
            foreach (var path in mesh)
            {
                if (path.Count != 3)
                {
                    continue;
                }
                // Plane coordinates map back to (x, wall Y, z), with winding flipped to match the
                // outward sign.
                var q0 = new P3(path[0].Y, x, path[0].X);
                var q1 = new P3(path[1].Y, x, path[1].X);
                var q2 = new P3(path[2].Y, x, path[2].X);
                triangles.Add(outward > 0 ? (q0, q1, q2) : (q0, q2, q1));
            }
            Emit(triangles, new CadVector3(0, outward, 0));
        }

        /// <summary>
        /// Each call has its own vertex map, so positions are shared only within one batch;
        /// vertices on a crease are duplicated with each face's normal.
        /// </summary>
        private void Emit(IReadOnlyList<(P3, P3, P3)> tris, CadVector3 normal)
        {
            var local = new Dictionary<P3, int>();
            foreach (var (p0, p1, p2) in tris)
            {
                // Triangles collapsed by quantization are skipped rather than emitted.
                if (p0 == p1 || p1 == p2 || p0 == p2)
                {
                    continue;
                }
                _indices.Add(Index(local, p0, normal));
                _indices.Add(Index(local, p1, normal));
                _indices.Add(Index(local, p2, normal));
            }
        }

        /// <summary>
        /// Returns the existing index for a point in this batch or appends a vertex at its position
        /// converted with CookieCutterPlanar.U and the batch normal.
        /// </summary>
        private int Index(Dictionary<P3, int> local, P3 p, CadVector3 normal)
        {
            if (!local.TryGetValue(p, out var i))
            {
                i = _vertices.Count;
                local.Add(p, i);
                _vertices.Add(new CadMeshVertex(new CadVector3(CookieCutterPlanar.U(p.X), CookieCutterPlanar.U(p.Y), CookieCutterPlanar.U(p.Z)), normal, default));
            }
            return i;
        }
    }
}
