using System.Numerics;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Geometry.Contours;

namespace TorviNia.Geometry;

/// <summary>
/// Turns closed 2-D contours into prism meshes and triangulated faces. Coordinates go through the
/// lossless integer encoding of <see cref="CadExactContourTriangulation"/>, so caps and walls meet
/// on exactly the same points.
/// </summary>
public static class CadContourExtruder
{
    private static readonly CadContourLimits Limits = new();

    public static CadMeshData Extrude(IReadOnlyList<Vector2[]> contours, double height,
        SvgFillRule fillRule = SvgFillRule.NonZero, CancellationToken cancellationToken = default)
        => Extrude(contours, height, fillRule, true, cancellationToken);

    /// <summary>
    /// With <paramref name="resolveOverlaps"/> false the rings are taken as already disjoint and
    /// only nested and oriented, so their points stay exactly as given.
    /// </summary>
    public static CadMeshData Extrude(IReadOnlyList<Vector2[]> contours, double height, SvgFillRule fillRule,
        bool resolveOverlaps, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(contours);
        if (!double.IsFinite(height) || height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        CheckLimits(contours);
        double scale = ScaleOf(contours);
        Paths64 paths = ToPaths(contours, scale);
        if (resolveOverlaps) paths = Clipper.Union(paths, FillRuleOf(fillRule));
        paths = Orient(paths);
        if (paths.Count == 0) throw new InvalidDataException("轮廓没有可拉伸的面积。");

        var vertices = new List<CadMeshVertex>();
        var indices = new List<int>();
        foreach (var (outer, holes) in Group(paths))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Paths64 section = [outer, .. holes];
            Paths64 triangles = Triangulate(section, cancellationToken);
            AddCap(triangles, scale, height, up: true, vertices, indices);
            AddCap(triangles, scale, 0, up: false, vertices, indices);
            foreach (var ring in section) AddWalls(ring, scale, height, vertices, indices);
        }
        return new CadMeshData(vertices.ToArray(), indices.ToArray());
    }

    /// <summary>
    /// Resolves the contours with the fill rule and returns each filled region as its outer ring
    /// followed by its holes.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Vector2[]>> ExtractSections(IReadOnlyList<Vector2[]> contours,
        SvgFillRule fillRule = SvgFillRule.NonZero, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(contours);
        CheckLimits(contours);
        double scale = ScaleOf(contours);
        var paths = Orient(Clipper.Union(ToPaths(contours, scale), FillRuleOf(fillRule)));
        var sections = new List<IReadOnlyList<Vector2[]>>();
        foreach (var (outer, holes) in Group(paths))
        {
            cancellationToken.ThrowIfCancellationRequested();
            sections.Add([ToVectors(outer, scale), .. holes.Select(h => ToVectors(h, scale))]);
        }
        return sections;
    }

    /// <summary>Unions the contours under the fill rule; an empty result means nothing is filled.</summary>
    public static Vector2[][] ResolveOverlaps(IReadOnlyList<Vector2[]> contours, SvgFillRule fillRule)
    {
        ArgumentNullException.ThrowIfNull(contours);
        double scale = ScaleOf(contours);
        return Clipper.Union(ToPaths(contours, scale), FillRuleOf(fillRule)).Select(p => ToVectors(p, scale)).ToArray();
    }

    /// <summary>Orients resolved contours by nesting: outer rings counter-clockwise, holes clockwise.</summary>
    public static Vector2[][] OrientResolvedContours(IReadOnlyList<Vector2[]> contours, SvgFillRule fillRule)
    {
        ArgumentNullException.ThrowIfNull(contours);
        double scale = ScaleOf(contours);
        var paths = ToPaths(contours, scale);
        if (fillRule == SvgFillRule.EvenOdd) paths = Clipper.Union(paths, FillRule.EvenOdd);
        return Orient(paths).Select(p => ToVectors(p, scale)).ToArray();
    }

    /// <summary>
    /// Triangulates exact rings with Clipper's triangulator and checks that the triangles cover the
    /// rings' boundary exactly. Clipper's triangulator (a beta) drops vertices of some valid rings;
    /// those rings go to the ear clipper. Throws <see cref="InvalidDataException"/> when that fails.
    /// </summary>
    public static Paths64 TriangulateExactPaths(Paths64 paths, bool useDelaunay)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var oriented = Orient(paths);
        if (Clipper.Triangulate(oriented, out Paths64 triangles, useDelaunay) != TriangulateResult.success)
            throw new InvalidDataException("轮廓无法三角化。");
        foreach (var t in triangles)
            if (t.Count == 3 && Cross(t[0], t[1], t[2]) < 0) t.Reverse();
        try { return CadExactContourTriangulation.PreserveAndValidateBoundary(oriented, triangles); }
        catch (InvalidDataException) { return TriangulateExactPathsByEarClipping(oriented); }
    }

    /// <summary>
    /// Ear-clips each outer ring with its holes. Throws <see cref="InvalidDataException"/> when a
    /// region cannot be clipped or the triangles do not match the rings' boundary.
    /// </summary>
    public static Paths64 TriangulateExactPathsByEarClipping(Paths64 paths, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var oriented = Orient(paths);
        var triangles = new Paths64();
        foreach (var (outer, holes) in Group(oriented))
        {
            var clipped = CadEarClipTriangulator.Triangulate(outer, holes, cancellationToken)
                ?? throw new InvalidDataException("轮廓无法用切耳法三角化。");
            foreach (var (a, b, c) in clipped) triangles.Add([a, b, c]);
        }
        return CadExactContourTriangulation.PreserveAndValidateBoundary(oriented, triangles);
    }

    /// <summary>
    /// Triangulates the polygons (outer rings with their holes) and returns the input points
    /// themselves as vertices, so callers can find them again by exact value.
    /// </summary>
    public static void TriangulatePreservingCoordinates(IReadOnlyList<Vector2[]> polygons,
        out List<Vector2> vertices, out List<int> indices)
    {
        ArgumentNullException.ThrowIfNull(polygons);
        double scale = ScaleOf(polygons);
        var original = new Dictionary<Point64, Vector2>();
        foreach (var ring in polygons)
            foreach (var p in ring)
                if (!original.TryAdd(ToPoint(p, scale), p) && original[ToPoint(p, scale)] != p)
                    throw new InvalidDataException("两个不同的轮廓点落在同一整数坐标上。");
        var triangles = Triangulate(ToPaths(polygons, scale), CancellationToken.None);
        vertices = [];
        indices = [];
        var index = new Dictionary<Point64, int>();
        foreach (var triangle in triangles)
            foreach (var point in triangle)
            {
                if (!index.TryGetValue(point, out int i))
                {
                    if (!original.TryGetValue(point, out var source))
                        throw new InvalidDataException("三角化产生了输入中没有的顶点。");
                    index[point] = i = vertices.Count;
                    vertices.Add(source);
                }
                indices.Add(i);
            }
    }

    private static Paths64 Triangulate(Paths64 paths, CancellationToken cancellationToken)
    {
        try
        {
            return TriangulateExactPathsByEarClipping(paths, cancellationToken);
        }
        catch (InvalidDataException)
        {
            return TriangulateExactPaths(paths, true);
        }
    }

    private static void AddCap(Paths64 triangles, double scale, double z, bool up,
        List<CadMeshVertex> vertices, List<int> indices)
    {
        var normal = new CadVector3(0, 0, up ? 1 : -1);
        var index = new Dictionary<Point64, int>();
        foreach (var t in triangles)
        {
            var corners = up ? new[] { t[0], t[1], t[2] } : new[] { t[0], t[2], t[1] };
            foreach (var p in corners)
            {
                if (!index.TryGetValue(p, out int i))
                {
                    index[p] = i = vertices.Count;
                    vertices.Add(new CadMeshVertex(new CadVector3(p.X / scale, p.Y / scale, z), normal));
                }
                indices.Add(i);
            }
        }
    }

    private static void AddWalls(Path64 ring, double scale, double height, List<CadMeshVertex> vertices, List<int> indices)
    {
        for (int i = 0; i < ring.Count; i++)
        {
            Point64 a = ring[i], b = ring[(i + 1) % ring.Count];
            if (a == b) continue;
            double ax = a.X / scale, ay = a.Y / scale, bx = b.X / scale, by = b.Y / scale;
            double dx = bx - ax, dy = by - ay, length = Math.Sqrt(dx * dx + dy * dy);
            // Rings run counter-clockwise around filled area, so the outside is on the right.
            var normal = new CadVector3(dy / length, -dx / length, 0);
            int first = vertices.Count;
            vertices.Add(new CadMeshVertex(new CadVector3(ax, ay, 0), normal));
            vertices.Add(new CadMeshVertex(new CadVector3(bx, by, 0), normal));
            vertices.Add(new CadMeshVertex(new CadVector3(bx, by, height), normal));
            vertices.Add(new CadMeshVertex(new CadVector3(ax, ay, height), normal));
            indices.AddRange([first, first + 1, first + 2, first, first + 2, first + 3]);
        }
    }

    /// <summary>
    /// Gives every ring the winding its nesting depth calls for: even depth counter-clockwise,
    /// odd depth clockwise. Rings without area are dropped.
    /// </summary>
    private static Paths64 Orient(Paths64 paths)
    {
        var rings = paths.Select(Clean).Where(r => r.Count >= 3 && Clipper.Area(r) != 0).ToList();
        var result = new Paths64(rings.Count);
        for (int i = 0; i < rings.Count; i++)
        {
            var ring = new Path64(rings[i]);
            bool outer = Depth(rings, i) % 2 == 0;
            if (Clipper.IsPositive(ring) != outer) ring.Reverse();
            result.Add(ring);
        }
        return result;
    }

    /// <summary>Pairs each outer ring with the holes directly inside it; rings must be oriented.</summary>
    private static List<(Path64 Outer, List<Path64> Holes)> Group(Paths64 oriented)
    {
        var groups = new List<(Path64 Outer, List<Path64> Holes)>();
        var outers = new List<int>();
        for (int i = 0; i < oriented.Count; i++)
            if (Clipper.IsPositive(oriented[i])) { outers.Add(i); groups.Add((oriented[i], [])); }
        for (int i = 0; i < oriented.Count; i++)
        {
            if (Clipper.IsPositive(oriented[i])) continue;
            // The parent is the smallest outer ring that holds the hole.
            int best = -1;
            double bestArea = double.MaxValue;
            for (int g = 0; g < outers.Count; g++)
            {
                if (!Inside(oriented[i], oriented[outers[g]])) continue;
                double area = Math.Abs(Clipper.Area(oriented[outers[g]]));
                if (area < bestArea) { bestArea = area; best = g; }
            }
            if (best < 0) throw new InvalidDataException("轮廓的孔不在任何外轮廓内。");
            groups[best].Holes.Add(oriented[i]);
        }
        return groups;
    }

    private static int Depth(List<Path64> rings, int index)
    {
        int depth = 0;
        for (int j = 0; j < rings.Count; j++)
            if (j != index && Inside(rings[index], rings[j])) depth++;
        return depth;
    }

    private static bool Inside(Path64 ring, Path64 container)
    {
        foreach (var p in ring)
        {
            var result = Clipper.PointInPolygon(p, container);
            if (result != PointInPolygonResult.IsOn) return result == PointInPolygonResult.IsInside;
        }
        // Every point lies on the container: the rings coincide, so the smaller one counts as inside.
        return Math.Abs(Clipper.Area(ring)) < Math.Abs(Clipper.Area(container));
    }

    private static Path64 Clean(Path64 ring)
    {
        var points = new Path64(ring.Count);
        foreach (var p in ring)
            if (points.Count == 0 || points[^1] != p) points.Add(p);
        while (points.Count > 1 && points[0] == points[^1]) points.RemoveAt(points.Count - 1);
        return points;
    }

    private static void CheckLimits(IReadOnlyList<Vector2[]> contours)
    {
        if (contours.Count > Limits.MaximumContours || contours.Sum(c => (long)(c?.Length ?? 0)) > Limits.MaximumPoints)
            throw new InvalidDataException("轮廓数量或顶点数量超过上限。");
    }

    private static Paths64 ToPaths(IReadOnlyList<Vector2[]> contours, double scale)
    {
        var paths = new Paths64(contours.Count);
        foreach (var contour in contours)
        {
            if (contour is null) continue;
            if (contour.Any(p => !float.IsFinite(p.X) || !float.IsFinite(p.Y)))
                throw new InvalidDataException("轮廓包含非有限坐标。");
            paths.Add(new Path64(contour.Select(p => ToPoint(p, scale))));
        }
        return paths;
    }

    /// <summary>
    /// The lossless power-of-two scale when the coordinates fit it, otherwise the largest power of
    /// two that keeps every coordinate within 2^40 (points are then rounded onto that grid).
    /// </summary>
    private static double ScaleOf(IReadOnlyList<Vector2[]> contours)
    {
        double exact = CadExactContourTriangulation.Scale(contours);
        double max = 0;
        foreach (var contour in contours)
            if (contour is not null)
                foreach (var p in contour)
                    if (float.IsFinite(p.X) && float.IsFinite(p.Y)) max = Math.Max(max, Math.Max(Math.Abs(p.X), Math.Abs(p.Y)));
        if (max == 0 || exact * max <= 562949953421312.0) return exact;
        return Math.ScaleB(1, (int)Math.Floor(Math.Log2(1099511627776.0 / max)));
    }

    private static Point64 ToPoint(Vector2 p, double scale)
        => new((long)Math.Round(p.X * scale), (long)Math.Round(p.Y * scale));

    private static Vector2[] ToVectors(Path64 path, double scale)
        => path.Select(p => new Vector2((float)(p.X / scale), (float)(p.Y / scale))).ToArray();

    private static FillRule FillRuleOf(SvgFillRule rule) => rule == SvgFillRule.EvenOdd ? FillRule.EvenOdd : FillRule.NonZero;

    private static Int128 Cross(Point64 a, Point64 b, Point64 c)
        => (Int128)(b.X - a.X) * (c.Y - a.Y) - (Int128)(b.Y - a.Y) * (c.X - a.X);
}
