/*
 * Builds a triangle mesh for a stacked solid made of horizontal layers, where each layer is a
 * polygon region between heights Z0 and Z1. Build unions each layer and then, at every distinct
 * height, computes an upward cap and a downward cap and checks them for touching or crossing
 * rings. All vertices found at a height go into a SortedPoints index. Cap rings and wall edges are
 * split at those shared points, so cap and wall triangles meet at the same vertices. Walls are
 * stitched between the split lower and upper edges, and MeshWriter.Analyze then derives open and
 * duplicate edge counts, connected parts and signed volume.
 */
using Clipper2Lib;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.PlantLabel;

public sealed class PlantLabelSolid
{
    /// <summary>
    /// Largest allowed difference, in Clipper area units, between a face's area and the area of its
    /// NonZero union before Check reports "mesh.cross".
    /// </summary>
    private const double AreaTolerance = 1152921504606.847;

    public required IReadOnlyList<PlantLabelLayer> Layers { get; init; }
    public required IReadOnlyList<PlantLabelWall> Walls { get; init; }
    public required IReadOnlyList<PlantLabelCap> Caps { get; init; }
    public required CadMeshData Mesh { get; init; }
    public int OpenEdges { get; init; }
    public int DuplicateEdges { get; init; }
    public int Components { get; init; }
    public double Volume { get; init; }
    public required IReadOnlyList<string> Problems { get; init; }
    /// <summary>
    /// Closed holds when every directed edge is matched by its reverse the same number of times.
    /// </summary>
    public bool Closed => OpenEdges == 0;
    public bool Valid => Closed && DuplicateEdges == 0 && Problems.Count == 0;
    public (CadVector3 Min, CadVector3 Max) Bounds
    {
        get
        {
            // a, b and c track the minimum X, Y and Z, while d, e and f track the maximum. On an
            // empty mesh the result stays at +infinity and -infinity.
            double a = double.PositiveInfinity, b = a, c = a, d = double.NegativeInfinity, e = d, f = d;
            foreach (CadMeshVertex v in Mesh.Vertices)
            {
                a = Math.Min(a, v.Position.X);
                d = Math.Max(d, v.Position.X);
                b = Math.Min(b, v.Position.Y);
                e = Math.Max(e, v.Position.Y);
                c = Math.Min(c, v.Position.Z);
                f = Math.Max(f, v.Position.Z);
            }

            return (new CadVector3(a, b, c), new CadVector3(d, e, f));
        }
    }

    public static PlantLabelSolid Build(IReadOnlyList<PlantLabelLayer> source, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The union merges overlaps inside each layer. Layers with an empty region or with Z1 <=
        // Z0 are dropped.
        List<PlantLabelLayer> layers = source.Select(l => l with { Region = Clipper.Union(l.Region, FillRule.NonZero) })
            .Where(l => l.Region.Count > 0 && l.Z1 > l.Z0).ToList();
        // Heights are compared with exact double equality, so two layers share a plane only when
        // their Z values are identical.
        List<double> planes = layers.SelectMany(l => new[] { l.Z0, l.Z1 }).Distinct().Order().ToList();
        List<string> problems = [];
        List<PlantLabelCap> caps = [];
        Dictionary<double, SortedPoints> planePoints = [];
        foreach (double z in planes)
        {
            token.ThrowIfCancellationRequested();
            // "above" is the union of layers ending at z, which is solid lying under the plane.
            // "below" is the union of layers starting at z.
            Paths64 above = Clipper.Union(new Paths64(layers.Where(l => l.Z1 == z).SelectMany(l => l.Region)), FillRule.NonZero);
            Paths64 below = Clipper.Union(new Paths64(layers.Where(l => l.Z0 == z).SelectMany(l => l.Region)), FillRule.NonZero);
            // For example, take a 10×10 layer from 0 to 2 with a 4×4 layer from 2 to 3 on top. At
            // z=2, top is the 10×10 square minus the 4×4 and bottom is empty. At z=3, top is the
            // 4×4.
            Paths64 top = Clipper.Difference(above, below, FillRule.NonZero);
            Paths64 bottom = Clipper.Difference(below, above, FillRule.NonZero);
            foreach (Paths64 face in new[] { top, bottom })
                if (face.Count > 0)
                    Check(face, problems);
            if (top.Count > 0)
                caps.Add(new PlantLabelCap(z, true, top));
            if (bottom.Count > 0)
                caps.Add(new PlantLabelCap(z, false, bottom));
            // Every vertex at this height, from both sides of the plane, is indexed so that caps
            // and walls get split at the same points.
            planePoints[z] = new SortedPoints(above.Concat(below).Concat(top).Concat(bottom).SelectMany(p => p));
        }

        var walls = new List<PlantLabelWall>();
        var mesh = new MeshWriter();
        foreach (PlantLabelCap cap in caps)
        {
            token.ThrowIfCancellationRequested();
            // Split inserts the plane's points that lie inside cap edges, so cap triangle edges
            // line up with the wall triangles that end there.
            var exact = new Paths64(cap.Region.Select(r => planePoints[cap.Z].Split(r)));
            Paths64 triangles;
            try
            {
                // When triangulation fails, the cap is skipped and a problem is recorded, which
                // leaves its wall edges open in Analyze.
                triangles = CadContourExtruder.TriangulateExactPaths(exact, true);
            }
            catch (InvalidDataException)
            {
                problems.Add("mesh.triangulate");
                continue;
            }

            foreach (Path64 t in triangles)
            {
                Point64 a, b, c;
                // Swapping the last two vertices reverses the winding for downward caps, to match
                // the -Z normal.
                if (!cap.Up)
                {
                    a = t[0];
                    c = t[1];
                    b = t[2];
                }
                else (a, b, c) = (t[0], t[1], t[2]);

                mesh.Triangle(V(a, cap.Z), V(b, cap.Z), V(c, cap.Z), new CadVector3(0, 0, cap.Up ? 1 : -1));
            }
        }

        foreach (PlantLabelLayer layer in layers)
            foreach (Path64 ring in layer.Region)
                for (int i = 0; i < ring.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    Point64 a = ring[i];
                    Point64 b = ring[(i + 1) % ring.Count];
                    // Zero-length edges from repeated consecutive points are skipped. Param and
                    // Normal would divide by zero on them.
                    if (a == b)
                        continue;

                    walls.Add(new PlantLabelWall(a, b, layer.Z0, layer.Z1));
                    // These are the points at each plane that lie strictly inside segment a-b,
                    // ordered from a toward b.
                    List<Point64> lower = planePoints[layer.Z0].OnSegment(a, b);
                    List<Point64> upper = planePoints[layer.Z1].OnSegment(a, b);
                    CadVector3 normal = Normal(a, b);
                    int u = 0;
                    int v = 0;
                    var lowerPath = new List<Point64> { a };
                    lowerPath.AddRange(lower);
                    lowerPath.Add(b);
                    var upperPath = new List<Point64> { a };
                    upperPath.AddRange(upper);
                    upperPath.Add(b);
                    // This walk merges the two split polylines, advancing whichever next point is
                    // nearer a (the lower one on ties) and emitting one triangle per step.
                    // Example: lower is a,b and upper is a,m,b with m at the midpoint. This gives
                    // (a0,m1,a1), then (a0,b0,m1), then (b0,b1,m1).
                    while (u < lowerPath.Count - 1 || v < upperPath.Count - 1)
                    {
                        if (v >= upperPath.Count - 1 || u < lowerPath.Count - 1 && Param(a, b, lowerPath[u + 1]) <= Param(a, b, upperPath[v + 1]))
                        {
                            mesh.Triangle(V(lowerPath[u], layer.Z0), V(lowerPath[u + 1], layer.Z0), V(upperPath[v], layer.Z1), normal);
                            u++;
                        }
                        else
                        {
                            mesh.Triangle(V(lowerPath[u], layer.Z0), V(upperPath[v + 1], layer.Z1), V(upperPath[v], layer.Z1), normal);
                            v++;
                        }
                    }
                }

        (int open, int duplicate, int components, double volume) = mesh.Analyze();
        // Problem codes are deduplicated because each plane can report the same code.
        return new PlantLabelSolid { Layers = layers, Walls = walls, Caps = caps, Mesh = mesh.Build(), OpenEdges = open, DuplicateEdges = duplicate, Components = components, Volume = volume, Problems = problems.Distinct().ToArray() };
    }

    /// <summary>
    /// Converts an integer point to a mesh position at height z by applying PlantLabelPlanar.U to X
    /// and Y.
    /// </summary>
    private static CadVector3 V(Point64 p, double z) => new(PlantLabelPlanar.U(p.X), PlantLabelPlanar.U(p.Y), z);
    /// <summary>
    /// Returns the projection parameter of p along a-b: 0 at a and 1 at b. a and b must differ.
    /// </summary>
    private static double Param(Point64 a, Point64 b, Point64 p) { double dx = b.X - a.X, dy = b.Y - a.Y; return ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy); }
    /// <summary>
    /// Gives the unit vector (dy, -dx), which is the direction a→b turned a quarter turn clockwise
    /// in the XY plane.
    /// </summary>
    private static CadVector3 Normal(Point64 a, Point64 b) { double dx = b.X - a.X, dy = b.Y - a.Y, l = Math.Sqrt(dx * dx + dy * dy); return new CadVector3(dy / l, -dx / l, 0); }
    /// <summary>
    /// Computes the 2D cross product in Int128 so that products of 64-bit coordinates cannot
    /// overflow. A result of zero means p is collinear with a-b.
    /// </summary>
    private static Int128 Cross(Point64 a, Point64 b, Point64 c) => ((Int128)b.X - a.X) * ((Int128)c.Y - a.Y) - ((Int128)b.Y - a.Y) * ((Int128)c.X - a.X);

    /// <summary>
    /// Records at most one problem per face and returns at the first one found.
    /// </summary>
    private static void Check(Paths64 face, List<string> problems)
    {
        var ids = new Dictionary<Point64, int>();
        for (int r = 0; r < face.Count; r++)
            foreach (Point64 p in face[r])
            {
                // A point repeated within one ring means "mesh.self". A point shared with another
                // ring means "mesh.touch".
                if (ids.TryGetValue(p, out int old))
                {
                    problems.Add(old == r ? "mesh.self" : "mesh.touch");
                    return;
                }

                ids[p] = r;
            }

        var points = new SortedPoints(face.SelectMany(p => p));
        for (int r = 0; r < face.Count; r++)
            for (int i = 0; i < face[r].Count; i++)
            {
                // A vertex lying strictly inside some edge means two boundaries touch.
                if (points.OnSegment(face[r][i], face[r][(i + 1) % face[r].Count]).Count > 0)
                {
                    problems.Add("mesh.touch");
                    return;
                }
            }

        // Unioning a face without crossings keeps its area. A larger change means the rings
        // overlap or cross.
        Paths64 closed = Clipper.Union(face, FillRule.NonZero);
        if (Math.Abs(Clipper.Area(closed) - Clipper.Area(face)) > AreaTolerance)
            problems.Add("mesh.cross");
    }

    private sealed class SortedPoints
    {
        private readonly Point64[] _points;

        /// <summary>
        /// Points are deduplicated and sorted by X, then Y, so that Lower can binary-search on X.
        /// </summary>
        public SortedPoints(IEnumerable<Point64> points) => _points = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();

        public List<Point64> OnSegment(Point64 a, Point64 b)
        {
            long minX = Math.Min(a.X, b.X), maxX = Math.Max(a.X, b.X), minY = Math.Min(a.Y, b.Y), maxY = Math.Max(a.Y, b.Y);
            int i = Lower(minX);
            var found = new List<Point64>();
            // The scan covers the X range of the segment starting from the first X >= minX. A
            // Y-range test comes before the exact collinearity test, and the endpoints themselves
            // are excluded.
            for (; i < _points.Length && _points[i].X <= maxX; i++)
            {
                Point64 p = _points[i];
                if (p.Y >= minY && p.Y <= maxY && p != a && p != b && Cross(a, b, p) == 0)
                    found.Add(p);
            }

            if (found.Count > 1)
                found.Sort((p, q) => Param(a, b, p).CompareTo(Param(a, b, q)));

            return found;
        }

        public Path64 Split(Path64 ring)
        {
            var result = new Path64(ring.Count);
            for (int i = 0; i < ring.Count; i++)
            {
                result.Add(ring[i]);
                result.AddRange(OnSegment(ring[i], ring[(i + 1) % ring.Count]));
            }

            return result;
        }

        /// <summary>
        /// Returns the first index whose X is &gt;= x, or the array length if there is none.
        /// </summary>
        private int Lower(long x)
        {
            int lo = 0, hi = _points.Length;
            while (lo < hi)
            {
                int m = (lo + hi) / 2;
                if (_points[m].X < x) lo = m + 1; else hi = m;
            }

            return lo;
        }
    }

    private sealed class MeshWriter
    {
        private readonly List<CadMeshVertex> _vertices = [];
        private readonly List<int> _indices = [];

        public void Triangle(CadVector3 a, CadVector3 b, CadVector3 c, CadVector3 normal)
        {
            // Each triangle gets three fresh vertices carrying its own normal. Nothing is shared,
            // so Analyze re-identifies vertices by position.
            int old = _vertices.Count;
            _vertices.Add(new CadMeshVertex(a, normal, new CadVector2()));
            _vertices.Add(new CadMeshVertex(b, normal, new CadVector2()));
            _vertices.Add(new CadMeshVertex(c, normal, new CadVector2()));
            _indices.AddRange(new[] { old, old + 1, old + 2 });
        }

        public CadMeshData Build() => new(_vertices.ToArray(), _indices.ToArray());

        public (int OpenEdges, int DuplicateEdges, int Components, double Volume) Analyze()
        {
            var ids = new Dictionary<CadVector3, int>();
            // Assigns dense ids by exact position equality. These ids index parent.
            int V(CadVector3 p) { if (!ids.TryGetValue(p, out int id)) ids[p] = id = ids.Count; return id; }
            var edges = new Dictionary<(int, int), int>();
            var parent = new List<int>();
            int Root(int x)
            {
                // Union-find lookup with path halving, where each visited node is pointed at its
                // grandparent.
                while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
                return x;
            }

            double volume = 0;
            for (int i = 0; i < _indices.Count; i += 3)
            {
                CadVector3 p = _vertices[_indices[i]].Position, q = _vertices[_indices[i + 1]].Position, r = _vertices[_indices[i + 2]].Position;
                int a = V(p), b = V(q), c = V(r);
                // Each newly seen position starts as its own root.
                while (parent.Count < ids.Count)
                    parent.Add(parent.Count);

                foreach ((int From, int To)e in new[] { (a, b), (b, c), (c, a) })
                {
                    // Counts directed edges, so a-b and b-a are kept apart.
                    edges[(e.From, e.To)] = edges.GetValueOrDefault((e.From, e.To)) + 1;
                    int ra = Root(e.From), rb = Root(e.To);
                    if (ra != rb)
                        parent[ra] = rb;
                }

                // Adds the scalar triple product p·(q×r). Summed over a closed mesh and divided by
                // 6 this is the enclosed volume, with a sign that follows the winding.
                volume += p.X * (q.Y * r.Z - q.Z * r.Y) - p.Y * (q.X * r.Z - q.Z * r.X) + p.Z * (q.X * r.Y - q.Y * r.X);
            }

            int open = 0, duplicate = 0;
            foreach (KeyValuePair<(int, int), int> edge in edges)
            {
                if (edge.Value > 1) duplicate++;
                // A direction counts as open when its reverse occurs a different number of times.
                // An unmatched pair therefore counts once, and a mismatched pair counts once from
                // each side.
                if (edges.GetValueOrDefault((edge.Key.Item2, edge.Key.Item1)) != edge.Value) open++;
            }

            // The component count is the number of distinct union-find roots over all vertex ids.
            return (open, duplicate, Enumerable.Range(0, parent.Count).Select(Root).Distinct().Count(), volume / 6);
        }
    }
}
