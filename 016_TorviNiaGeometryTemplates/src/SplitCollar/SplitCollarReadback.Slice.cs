using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SplitCollar;

public static partial class SplitCollarReadback
{
    /// <summary>
    /// Cuts a welded mesh with the plane coordinate[axis] = value and chains the crossing segments
    /// into loops. Loop points are (coordinate[axis + 1], coordinate[axis + 2]) cyclically, so the
    /// Z = const plane gives (X, Y) and the Y = const plane gives (Z, X). Segments follow the
    /// outward face normals, so material outlines have positive signed area and holes negative.
    /// A vertex lying on the plane counts as above it, so every crossing is met on exactly two edges.
    /// </summary>
    public static SplitCollarSlice Slice(SplitCollarIndexedMesh mesh, int axis, double value)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        int u = (axis + 1) % 3, v = (axis + 2) % 3;
        var pos = mesh.Positions;
        double D(int i) => pos[i * 3 + axis] - value;
        CadVector2 Cross(int i, int j)
        {
            if (i > j) (i, j) = (j, i);
            double di = D(i), dj = D(j), t = di / (di - dj);
            return new CadVector2(pos[i * 3 + u] + t * (pos[j * 3 + u] - pos[i * 3 + u]),
                pos[i * 3 + v] + t * (pos[j * 3 + v] - pos[i * 3 + v]));
        }
        static (int, int) Key(int i, int j) => i < j ? (i, j) : (j, i);

        var next = new Dictionary<(int, int), (int, int)>();
        var point = new Dictionary<(int, int), CadVector2>();
        var tri = mesh.Triangles;
        for (var f = 0; f < mesh.TriangleCount; f++)
        {
            int a = tri[f * 3], b = tri[f * 3 + 1], c = tri[f * 3 + 2];
            int[] idx = [a, b, c];
            var cuts = new List<(int, int)>(2);
            for (var k = 0; k < 3; k++)
            {
                int i = idx[k], j = idx[(k + 1) % 3];
                if ((D(i) >= 0) != (D(j) >= 0)) cuts.Add(Key(i, j));
            }
            if (cuts.Count != 2) continue;
            foreach (var e in cuts) point.TryAdd(e, Cross(e.Item1, e.Item2));
            // The face normal's in-plane part, turned a quarter left about the plane normal, gives
            // the direction an outline runs counter-clockwise.
            double[] n = Normal(pos, a, b, c);
            var dir = new CadVector2(-n[v], n[u]);
            var p0 = point[cuts[0]];
            var p1 = point[cuts[1]];
            var seg = (p1.X - p0.X) * dir.X + (p1.Y - p0.Y) * dir.Y >= 0 ? (cuts[0], cuts[1]) : (cuts[1], cuts[0]);
            next[seg.Item1] = seg.Item2;
        }

        var loops = new List<SplitCollarSliceLoop>();
        var used = new HashSet<(int, int)>();
        foreach (var start in next.Keys)
        {
            if (used.Contains(start)) continue;
            var pts = new List<CadVector2>();
            var at = start;
            var closed = false;
            while (used.Add(at))
            {
                pts.Add(point[at]);
                if (!next.TryGetValue(at, out var to)) break;
                if (to == start) { closed = true; break; }
                at = to;
            }
            double area = 0;
            for (var i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                var q = pts[(i + 1) % pts.Count];
                area += p.X * q.Y - q.X * p.Y;
            }
            loops.Add(new SplitCollarSliceLoop(pts, area / 2, closed));
        }
        return new SplitCollarSlice(axis, value, loops);
    }

    static double[] Normal(IReadOnlyList<double> p, int a, int b, int c)
    {
        double ux = p[b * 3] - p[a * 3], uy = p[b * 3 + 1] - p[a * 3 + 1], uz = p[b * 3 + 2] - p[a * 3 + 2];
        double vx = p[c * 3] - p[a * 3], vy = p[c * 3 + 1] - p[a * 3 + 1], vz = p[c * 3 + 2] - p[a * 3 + 2];
        return [uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx];
    }
}
