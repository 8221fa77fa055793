using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Geometry;

public static partial class CadAdvancedMeshModifier
{
    /// <summary>
    /// Bridge: the mesh's two open boundary loops are joined by a band of triangles, in rows at most
    /// Distance apart along the widest gap. The second loop is walked against the first (so the band
    /// keeps the mesh's winding) from its point nearest the first loop's start, both by arc length.
    /// </summary>
    private static CadMeshData Bridge(CadMeshData mesh, CadAdvancedGeometryDefinition definition, CancellationToken token)
    {
        if (!double.IsFinite(definition.Distance) || definition.Distance <= 0)
            throw new InvalidDataException("参数超出桥接支持范围。");
        var welded = Weld(mesh, token);
        var directed = new HashSet<(int, int)>();
        for (var offset = 0; offset < welded.Triangles.Length; offset += 3)
            for (var corner = 0; corner < 3; corner++)
                directed.Add((welded.Triangles[offset + corner], welded.Triangles[offset + (corner + 1) % 3]));
        // Boundary edges are directed edges whose reverse no triangle uses; each must chain into a loop.
        var next = new Dictionary<int, int>();
        foreach (var (a, b) in directed)
            if (!directed.Contains((b, a)) && !next.TryAdd(a, b)) throw new InvalidDataException("桥接要求网格恰有两条开放边界环。");
        var loops = new List<List<P3>>();
        while (next.Count > 0 && loops.Count < 3)
        {
            var start = next.Keys.First(); var at = start; var loop = new List<P3>();
            while (next.Remove(at, out var to)) { loop.Add(welded.Points[at]); at = to; }
            if (at != start) throw new InvalidDataException("桥接要求网格恰有两条开放边界环。");
            loops.Add(loop);
        }
        if (loops.Count != 2 || next.Count > 0) throw new InvalidDataException("桥接要求网格恰有两条开放边界环。");
        var first = loops[0];
        var second = Enumerable.Reverse(loops[1]).ToList();
        var nearest = Enumerable.Range(0, second.Count).MinBy(index => (second[index] - first[0]).Length);
        second = [.. second.Skip(nearest), .. second.Take(nearest)];
        static double[] Along(List<P3> loop)
        {
            var at = new double[loop.Count + 1];
            for (var index = 0; index < loop.Count; index++) at[index + 1] = at[index] + (loop[(index + 1) % loop.Count] - loop[index]).Length;
            return [.. at.Select(value => value / at[^1])];
        }
        double[] fa = Along(first), fb = Along(second);
        // Rungs from the first loop to the second; each step moves one end on by one point.
        var rungs = new List<(P3 A, P3 B)> { (first[0], second[0]) };
        for (int i = 0, j = 0; i < first.Count || j < second.Count;)
        {
            if (j == second.Count || i < first.Count && fa[i + 1] <= fb[j + 1]) i++; else j++;
            rungs.Add((first[i % first.Count], second[j % second.Count]));
        }
        var rows = Math.Max(1, (int)Math.Ceiling(rungs.Max(rung => (rung.B - rung.A).Length) / definition.Distance));
        if ((long)rows * rungs.Count * 2 + welded.Triangles.Length / 3 > MaximumTriangles)
            throw new InvalidDataException("网格超过三角形预算。");
        var builder = new CadAdvancedSurfaceBuilder.SurfaceMesh(token);
        for (var offset = 0; offset < welded.Triangles.Length; offset += 3)
            builder.Triangle(welded.Points[welded.Triangles[offset]].Vector, welded.Points[welded.Triangles[offset + 1]].Vector,
                welded.Points[welded.Triangles[offset + 2]].Vector);
        P3 At(int rung, int row) => rungs[rung].A + (rungs[rung].B - rungs[rung].A) * ((double)row / rows);
        for (var rung = 0; rung + 1 < rungs.Count; rung++)
            for (var row = 0; row < rows; row++)
            {
                // Coincident corners (where only one loop stepped) leave a degenerate triangle the builder drops.
                builder.Triangle(At(rung + 1, row).Vector, At(rung, row).Vector, At(rung, row + 1).Vector);
                builder.Triangle(At(rung + 1, row).Vector, At(rung, row + 1).Vector, At(rung + 1, row + 1).Vector);
            }
        return builder.Finish();
    }
}
