/*
 * Converts float contours to exact integer coordinates, then checks or repairs a triangulation
 * against the contour boundary. Scale picks one power-of-two factor from every coordinate. Key
 * applies that factor and refuses any result that is not a bounded exact integer.
 * PreserveAndValidateBoundary splits triangles where dropped contour vertices lie along a triangle
 * edge. It then compares the directed edge weights of the triangles with those of the contours and
 * throws InvalidDataException on any mismatch.
 */
using System.Numerics;
using Clipper2Lib;

namespace TorviNia.Geometry;

/// <summary>
/// 将有限的 IEEE 754 float2 坐标按同一个 2 的幂缩放成整数。这是从精确二进制表示到整数坐标的
/// 无损转换，因此动态范围本身不会构成数学退化。只有当坐标的动态范围过大、使精确整数坐标超出
/// 安全编码上限时，Key 才会拒绝；这并不引入容差或近似。
/// </summary>
internal static class CadExactContourTriangulation
{
    internal static double Scale(IReadOnlyList<Vector2[]> contours)
    {
        // Starts at zero, so the factor is never below 1 and integer-only input is left unscaled.
        int shift = 0;
        void Include(float value)
        {
            if (value == 0 || !float.IsFinite(value)) return;
            uint bits = BitConverter.SingleToUInt32Bits(value) & 0x7fffffff;
            // A normal float's last mantissa bit is worth 2^(exponent-150). Subnormals use the
            // fixed 2^-149 and have no implicit leading bit.
            int exponent = (int)(bits >> 23), binary = exponent == 0 ? -149 : exponent - 127 - 23;
            uint mantissa = bits & 0x007fffff;
            if (exponent != 0) mantissa |= 0x00800000;
            // Power is the exponent of the lowest set bit. For 0.75 the biased exponent is 126, so
            // binary is -24, and mantissa 0xC00000 has 22 trailing zeros, giving power -2, shift 2
            // and scale 4.
            int power = binary + BitOperations.TrailingZeroCount(mantissa);
            shift = Math.Max(shift, -power);
        }

        foreach (Vector2[] contour in contours)
            if (contour is not null) foreach (Vector2 p in contour) { Include(p.X); Include(p.Y); }
        return Math.ScaleB(1, shift);
    }

    internal static (long X, long Y) Key(Vector2 point, double scale)
    {
        double x = point.X * scale, y = point.Y * scale;
        // Rejects non-finite products, magnitudes above 2^49 and any fractional part, so the long
        // cast loses nothing.
        if (!double.IsFinite(x) || !double.IsFinite(y) || Math.Abs(x) > 562949953421312.0 || Math.Abs(y) > 562949953421312.0 || x != Math.Truncate(x) || y != Math.Truncate(y))
            throw new InvalidDataException("三角化轮廓动态范围超出无损整数编码的安全上限。");
        return ((long)x, (long)y);
    }

    /// <summary>
    /// 验证并修复三角化结果的边界。三角化可能省略原轮廓上的共线中间点；这些点只能沿原始约束线恢复，
    /// 否则拒绝。最终三角面边的精确有向权重必须等于原轮廓边的权重。
    /// </summary>
    internal static Paths64 PreserveAndValidateBoundary(Paths64 paths, Paths64 triangles)
    {
        // Every vertex used by any triangle; contour vertices missing here are the ones the
        // triangulation dropped.
        var used = triangles.SelectMany(t => t).Select(Key).ToHashSet();
        var repairs = new Dictionary<Edge, Point64[]>();
        foreach (var contour in paths)
        {
            int original = contour.FindIndex(point => used.Contains(Key(point)));
            if (original < 0) throw new InvalidDataException("三角化省略了完整轮廓。");
            int origin = original;
            List<Point64> removed = new();
            // Offset reaches Count so the walk returns to its used start vertex and closes a
            // dropped run that wraps past the list end.
            for (int offset = 1; offset <= contour.Count; offset++)
            {
                int index = (original + offset) % contour.Count;
                if (!used.Contains(Key(contour[index]))) { removed.Add(contour[index]); continue; }
                if (removed.Count > 0)
                {
                    Point64 a = contour[origin], b = contour[index];
                    // Collinear with a and b and inside their bounding box means each dropped
                    // point lies on segment a–b.
                    if (removed.Any(point => Cross(a, b, point) != 0 || !Between(a, b, point)))
                        throw new InvalidDataException("三角化省略了原轮廓的非共线顶点。");
                    // Keyed by the undirected edge so a triangle can match it in either direction.
                    if (!repairs.TryAdd(Edge.Create(a, b), [a, .. removed, b]))
                        throw new InvalidDataException("三角化边界恢复遇到重复的缺点边。");
                    removed.Clear();
                }
                origin = index;
            }
        }
        if (repairs.Count > 0)
        {
            Paths64 repaired = new();
            foreach (var triangle in triangles)
            {
                List<Path64> pieces = [triangle];
                for (int k = 0; k < 3; k++)
                {
                    Point64 a = triangle[k], b = triangle[(k + 1) % 3];
                    if (!repairs.TryGetValue(Edge.Create(a, b), out var chain)) continue;
                    if (chain[0] != a) chain = Enumerable.Reverse(chain).ToArray();
                    // Finds the piece still holding directed edge a→b; splits on other edges of
                    // this triangle leave that edge in one of their pieces.
                    int p = pieces.FindIndex(piece => Enumerable.Range(0, 3).Any(corner => piece[corner] == a && piece[(corner + 1) % 3] == b));
                    if (p < 0) throw new InvalidDataException("三角化边界恢复无法归属到原面。");
                    Point64 third = pieces[p].Single(point => point != a && point != b);
                    pieces.RemoveAt(p);
                    // Fans the chain toward the opposite corner: chain a,m,b over corner c gives
                    // (a,m,c) and (m,b,c), keeping the winding.
                    for (int left = 0; left + 1 < chain.Length; left++) pieces.Add([chain[left], chain[left + 1], third]);
                }
                repaired.AddRange(pieces);
            }
            triangles = repaired;
        }

        Dictionary<Edge, int> expected = [];
        Dictionary<Edge, (int Faces, int Sum)> actual = [];
        foreach (var contour in paths)
            for (int i = 0; i < contour.Count; i++)
            {
                var a = contour[i]; var b = contour[(i + 1) % contour.Count];
                if (a == b) continue;
                Edge e = Edge.Create(a, b);
                // Adds +1 when walked from the lexicographically smaller endpoint, else -1;
                // coincident edges walked oppositely cancel.
                expected[e] = expected.GetValueOrDefault(e) + e.Direction(a);
            }
        foreach (var triangle in triangles)
        {
            // Triangles must be strictly counterclockwise; zero area or clockwise winding is
            // rejected.
            if (triangle.Count != 3 || Cross(triangle[0], triangle[1], triangle[2]) <= 0) throw new InvalidDataException("三角化产生了退化或反向的整数面。");
            for (int k = 0; k < 3; k++)
            {
                var a = triangle[k]; var b = triangle[(k + 1) % 3]; Edge e = Edge.Create(a, b);
                // An interior edge is walked both ways by its two faces and sums to 0, matching
                // the absent expected entry.
                var old = actual.GetValueOrDefault(e); actual[e] = (old.Faces + 1, old.Sum + e.Direction(a));
            }
        }
        // 每条边至多被两个三角面共享，且其有向权重之和必须与原轮廓一致。
        if (actual.Any(pair => pair.Value.Faces > 2 || pair.Value.Sum != expected.GetValueOrDefault(pair.Key)) ||
            expected.Any(pair => pair.Value != actual.GetValueOrDefault(pair.Key).Sum))
            throw new InvalidDataException("三角化结果与原轮廓的精确有向边界不符。");
        return triangles;
    }

    private static (long X, long Y) Key(Point64 point) => (point.X, point.Y);
    private static bool Between(Point64 a, Point64 b, Point64 point) => point.X >= Math.Min(a.X, b.X) && point.X <= Math.Max(a.X, b.X) && point.Y >= Math.Min(a.Y, b.Y) && point.Y <= Math.Max(a.Y, b.Y);
    /// <summary>
    /// Int128 holds the product of two 64-bit differences; the checked context throws
    /// OverflowException if a difference overflows long.
    /// </summary>
    private static System.Int128 Cross(Point64 a, Point64 b, Point64 c) => checked((System.Int128)(b.X - a.X) * (c.Y - a.Y) - (System.Int128)(b.Y - a.Y) * (c.X - a.X));
    private readonly record struct Edge(long AX, long AY, long BX, long BY)
    {
        /// <summary>
        /// Orders endpoints lexicographically so both directions of a segment give the same key.
        /// </summary>
        internal static Edge Create(Point64 a, Point64 b) => a.X < b.X || (a.X == b.X && a.Y < b.Y) ? new(a.X, a.Y, b.X, b.Y) : new(b.X, b.Y, a.X, a.Y);
        internal int Direction(Point64 from) => from.X == AX && from.Y == AY ? 1 : -1;
    }
}
