/*
 * Loop subdivision for an existing mesh. The flat-shaded input is first welded into shared
 * vertices. Each level of LoopStep then splits every triangle into four and smooths the points.
 * Emit turns the result back into a flat-shaded mesh. The parameters and the triangle budget are
 * checked before any level runs, so an oversized request fails without doing work. Each level
 * rebuilds its edge table and face normals from the previous level's arrays.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Geometry;

public static partial class CadAdvancedMeshModifier
{
    /// <summary>
    /// Loop subdivision, Levels (1–4) steps. Boundary and non-manifold edges, and with
    /// PreserveHardEdges edges whose faces meet at more than HardEdgeAngleDegrees, are creases:
    /// their new points are midpoints, vertices on exactly two creases follow the crease curve
    /// (3/4, 1/8, 1/8), and vertices on one or more than two creases stay fixed.
    /// </summary>
    private static CadMeshData Subdivide(CadMeshData mesh, CadAdvancedGeometryDefinition definition, CancellationToken token)
    {
        // Levels outside 1..4 are rejected before welding, and so are hard-edge angles that are
        // NaN, infinite or outside 0..180 degrees.
        if (definition.Levels is < 1 or > 4 || !double.IsFinite(definition.HardEdgeAngleDegrees)
            || definition.HardEdgeAngleDegrees is < 0 or > 180)
            throw new InvalidDataException("参数超出细分支持范围。");
        var welded = Weld(mesh, token);
        // Every level makes four triangles from one, so the final count is the welded count
        // shifted left by two bits per level. For example, 1000 triangles at Levels 3 become 1000
        // << 6 = 64000. The long cast keeps the shift from overflowing int.
        if ((long)welded.Triangles.Length / 3 << (2 * definition.Levels) > MaximumTriangles)
            throw new InvalidDataException("细分超过一百万三角形预算。");
        var points = welded.Points; var triangles = welded.Triangles;
        // Two faces meet at more than the hard angle when the dot product of their unit normals is
        // below this cosine; 30 degrees gives about 0.866.
        var hardCos = Math.Cos(definition.HardEdgeAngleDegrees * Math.PI / 180);
        for (var level = 0; level < definition.Levels; level++)
            (points, triangles) = LoopStep(points, triangles, definition.PreserveHardEdges, hardCos, token);
        return Emit(points, triangles, token);
    }

    private static (P3[] Points, int[] Triangles) LoopStep(P3[] points, int[] triangles, bool preserveHard, double hardCos,
        CancellationToken token)
    {
        var triangleCount = triangles.Length / 3;
        var normals = new P3[triangleCount];
        for (var t = 0; t < triangleCount; t++)
        {
            var n = P3.Cross(points[triangles[3 * t + 1]] - points[triangles[3 * t]], points[triangles[3 * t + 2]] - points[triangles[3 * t]]);
            // A degenerate triangle keeps a zero normal instead of dividing by zero. Its dot
            // product with any neighbour is then 0, which counts as hard whenever the angle
            // threshold is under 90 degrees.
            normals[t] = n.Length > 0 ? n.Unit : n;
        }
        // Edge -> (index of its new point, faces using it, opposite corners).
        var edges = new Dictionary<(int, int), (int Id, List<int> Faces, List<int> Opposite)>();
        for (var t = 0; t < triangleCount; t++)
        {
            if ((t & 0xfff) == 0) token.ThrowIfCancellationRequested();
            for (var corner = 0; corner < 3; corner++)
            {
                int a = triangles[3 * t + corner], b = triangles[3 * t + (corner + 1) % 3], c = triangles[3 * t + (corner + 2) % 3];
                var key = a < b ? (a, b) : (b, a);
                // A new edge gets the next id after all existing points, in first-seen order, so
                // edge points are appended behind the old vertices. The lists are references, so
                // adding to the local copy of the tuple also fills the stored entry.
                if (!edges.TryGetValue(key, out var edge)) edges[key] = edge = (points.Length + edges.Count, [], []);
                edge.Faces.Add(t); edge.Opposite.Add(c);
            }
        }
        // Any edge not shared by exactly two faces is a crease, so the smooth-edge rule below only
        // ever reads exactly two opposite corners.
        bool Crease((int A, int B) key, List<int> faces) => faces.Count != 2
            || preserveHard && P3.Dot(normals[faces[0]], normals[faces[1]]) < hardCos;
        var result = new P3[points.Length + edges.Count];
        var ring = new List<int>[points.Length];
        var creases = new List<int>[points.Length];
        for (var v = 0; v < points.Length; v++) { ring[v] = []; creases[v] = []; }
        foreach (var (key, edge) in edges)
        {
            var crease = Crease(key, edge.Faces);
            ring[key.Item1].Add(key.Item2); ring[key.Item2].Add(key.Item1);
            if (crease) { creases[key.Item1].Add(key.Item2); creases[key.Item2].Add(key.Item1); }
            var a = points[key.Item1]; var b = points[key.Item2];
            // A smooth edge point weighs the two ends 3/8 each and the two opposite corners 1/8
            // each; a crease point is the plain midpoint.
            result[edge.Id] = crease
                ? (a + b) * .5
                : (a + b) * .375 + (points[edge.Opposite[0]] + points[edge.Opposite[1]]) * .125;
        }
        for (var v = 0; v < points.Length; v++)
        {
            var p = points[v];
            if (creases[v].Count == 2)
                result[v] = p * .75 + (points[creases[v][0]] + points[creases[v][1]]) * .125;
            else if (creases[v].Count > 0 || ring[v].Count < 3)
                result[v] = p;
            else
            {
                var n = ring[v].Count;
                // Warren's weights: 3/16 for valence 3, 3/(8n) otherwise.
                var beta = n == 3 ? 3.0 / 16 : 3.0 / (8 * n);
                var sum = new P3(0, 0, 0);
                foreach (var neighbour in ring[v]) sum += points[neighbour];
                // Example: valence 6 gives beta 1/16, so the vertex keeps 10/16 of itself and each
                // neighbour adds 1/16; valence 3 keeps 7/16 and each neighbour adds 3/16.
                result[v] = p * (1 - n * beta) + sum * beta;
            }
        }
        // Each parent triangle becomes four children written at 12*t: three at its corners and one
        // in the middle, all in the parent's winding order, so the orientation is kept.
        var output = new int[triangles.Length * 4];
        for (var t = 0; t < triangleCount; t++)
        {
            int a = triangles[3 * t], b = triangles[3 * t + 1], c = triangles[3 * t + 2];
            int ab = edges[a < b ? (a, b) : (b, a)].Id, bc = edges[b < c ? (b, c) : (c, b)].Id, ca = edges[c < a ? (c, a) : (a, c)].Id;
            var o = 12 * t;
            output[o] = a; output[o + 1] = ab; output[o + 2] = ca;
            output[o + 3] = ab; output[o + 4] = b; output[o + 5] = bc;
            output[o + 6] = ca; output[o + 7] = bc; output[o + 8] = c;
            output[o + 9] = ab; output[o + 10] = bc; output[o + 11] = ca;
        }
        return (result, output);
    }
}
