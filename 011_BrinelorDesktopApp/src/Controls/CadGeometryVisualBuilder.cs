/*
 * Turns an indexed triangle mesh into fill and line data for a CAD view. Build projects each
 * triangle with the given matrix and clips it against the camera plane. It records each triangle's
 * welded edges with their screen winding to extract boundary and silhouette outline segments. When
 * hatching, it also slices each triangle into alternating screen-space stripes whose pieces keep
 * world coordinates and are tagged with the source triangle index. Dash cuts line-list segments
 * into dashes of fixed screen length, and GroundDepthBias estimates a depth offset for points
 * lying on the Y = 0 plane.
 */
using System.Numerics;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// 按屏幕空间斜线带裁剪三角形生成交替填充，并提取轮廓边与虚线。
/// </summary>
internal static class CadGeometryVisualBuilder
{
    internal static CadGeometryVisualData Build(
        Vector3[] positions, int[] indices, Matrix4x4 projection, float dpiX, float dpiY,
        float angle, float band, bool hatch, int maximumVertices, CancellationToken cancellationToken)
    {
        // The index count must be a multiple of three, and the vertex budget must hold at least
        // one triangle.
        if (dpiX <= 0 || dpiY <= 0 || band <= 0 || maximumVertices < 3 || indices.Length % 3 != 0)
            throw new ArgumentOutOfRangeException(nameof(band));
        var orange = new List<Vector3>();
        var white = new List<Vector3>();
        var whiteSources = new List<int>();
        var orangeSources = new List<int>();
        var edges = new Dictionary<(Vector3 A, Vector3 B), Edge>();
        double radians = angle * Math.PI / 180d;
        // Unit normal of the stripe direction, with each screen axis divided by its dpi value;
        // dotting a projected point with it gives the coordinate that is cut into bands of width
        // band.
        float screenUx = (float)-Math.Sin(radians) / dpiX;
        float screenUy = (float)Math.Cos(radians) / dpiY;
        for (int i = 0; i < indices.Length; i += 3)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var polygon = new List<Vertex>(3);
            for (int j = 0; j < 3; j++)
            {
                var world = positions[indices[i + j]];
                var clip = Vector4.Transform(new Vector4(world, 1), projection);
                if (!float.IsFinite(clip.X) || !float.IsFinite(clip.Y) || !float.IsFinite(clip.W))
                    throw new InvalidOperationException("几何视觉投影包含非有限数值。");
                polygon.Add(new Vertex(world, clip));
            }
            // Keeps only the part with W at or above 1e-5 so the divides by W below stay finite;
            // one vertex behind the camera turns the triangle into a quad, and a triangle entirely
            // behind is skipped.
            polygon = ClipCameraPlane(polygon);
            if (polygon.Count < 3) continue;
            var a = Screen(polygon[0]); var b = Screen(polygon[1]); var c = Screen(polygon[2]);
            // Sign of the screen-space winding of the first three vertices, which marks each edge
            // as seen from a front or back face.
            var cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            for (int j = 0; j < polygon.Count; j++)
            {
                // Endpoints are rounded and ordered so two triangles sharing an edge produce the
                // same key whichever way they traverse it.
                var left = Weld(polygon[j].World); var right = Weld(polygon[(j + 1) % polygon.Count].World);
                if (Compare(left, right) > 0) (left, right) = (right, left);
                if (!edges.TryGetValue((left, right), out var edge)) edges[(left, right)] = edge = new(left, right);
                edge.Count++; edge.Positive |= cross > 0; edge.Negative |= cross < 0;
            }
            if (!hatch) continue;
            float minimum = polygon.Min(v => (v.Clip.X * screenUx + v.Clip.Y * screenUy) / v.Clip.W);
            float maximum = polygon.Max(v => (v.Clip.X * screenUx + v.Clip.Y * screenUy) / v.Clip.W);
            // Band indices the triangle covers; with band 10 and a range of -3 to 25 this gives
            // bands -1 through 2.
            double first = Math.Floor(minimum / band), last = Math.Floor(maximum / band);
            if (last - first > maximumVertices || Math.Abs(first) > int.MaxValue || Math.Abs(last) > int.MaxValue)
                throw new InvalidOperationException("孔洞视觉几何超过预算。");
            for (int lower = (int)first; lower <= (int)last; lower++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Clips to the slab between lower*band and (lower+1)*band in homogeneous form,
                // with the threshold scaled by W, so no division is needed and world positions
                // interpolate with the same factor as clip positions.
                var clipped = ClipLine(ClipLine(polygon.ToList(), lower * band, true, screenUx, screenUy), (lower + 1d) * band, false, screenUx, screenUy);
                // lower & 1 also works for negatives, so bands -1, 0, 1 and 2 go white, orange,
                // white, orange and stripes keep alternating across zero.
                var target = (lower & 1) == 0 ? orange : white;
                // Fan triangulation of the convex clipped polygon; a slab that misses the triangle
                // leaves fewer than three vertices and adds nothing.
                for (int k = 1; k + 1 < clipped.Count; k++)
                {
                    if (orange.Count + white.Count + 3 > maximumVertices)
                        throw new InvalidOperationException("孔洞视觉几何超过预算。");
                    target.Add(clipped[0].World);
                    target.Add(clipped[k].World);
                    target.Add(clipped[k + 1].World);
                    (((lower & 1) == 0) ? orangeSources : whiteSources).Add(i / 3);
                }
                // Stops before lower++ would overflow.
                if (lower == int.MaxValue) break;
            }
        }
        // An edge used by only one triangle is a boundary, and an edge shared by front- and
        // back-facing triangles is a silhouette; each kept edge becomes one pair in a line list.
        var outline = edges.Values
            .Where(e => e.Count == 1 || e.Positive && e.Negative)
            .SelectMany(e => new[] { e.A, e.B })
            .ToArray();
        return new([.. orange], [.. white], outline, [.. orangeSources], [.. whiteSources]);
    }

    internal static Vector3[] Dash(Vector3[] lines, Matrix4x4 projection, float dpiX, float dpiY, float on, float off)
    {
        if (on <= 0 || off <= 0) throw new ArgumentOutOfRangeException(nameof(on));
        var result = new List<Vector3>();
        for (int index = 0; index + 1 < lines.Length; index += 2)
        {
            var start = lines[index]; var end = lines[index + 1];
            var pa = Vector4.Transform(new Vector4(start, 1), projection);
            var pb = Vector4.Transform(new Vector4(end, 1), projection);
            // If both ends are behind the plane W = 0.0001, the segment is dropped; otherwise the
            // end behind it is moved to where W reaches that value, in world and clip space alike.
            if (pa.W < 0.0001f && pb.W < 0.0001f) continue;
            if (pa.W < 0.0001f) { var u = (0.0001f - pa.W) / (pb.W - pa.W); start = Vector3.Lerp(start, end, u); pa = Vector4.Lerp(pa, pb, u); }
            else if (pb.W < 0.0001f) { var u = (0.0001f - pb.W) / (pa.W - pb.W); end = Vector3.Lerp(end, start, u); pb = Vector4.Lerp(pb, pa, u); }
            // Screen length in dpi-scaled units, the same units as on and off.
            var length = Vector2.Distance(new(pa.X / pa.W / dpiX, pa.Y / pa.W / dpiY), new(pb.X / pb.W / dpiX, pb.Y / pb.W / dpiY));
            if (!float.IsFinite(length) || length > 1_000_000) continue;
            // Maps a screen-linear fraction to a world fraction, since 1/W varies linearly on
            // screen; with pa.W = 1 and pb.W = 3, t = 0.5 gives 0.25.
            Vector3 Point(float t) => Vector3.Lerp(start, end, t * pa.W / ((1 - t) * pb.W + t * pa.W));
            // Each step emits one dash as a start/end pair, and the last dash is cut at the
            // segment end.
            for (float point = 0; point < length; point += on + off)
            {
                result.Add(Point(point / length)); result.Add(Point(Math.Min(point + on, length) / length));
            }
        }
        return result.ToArray();
    }

    private static Vector2 Screen(Vertex v) => new(v.Clip.X / v.Clip.W, v.Clip.Y / v.Clip.W);

    internal static float GroundDepthBias(
        Vector3[] positions, Matrix4x4 projection, float dpiX, float dpiY, float extent)
    {
        // Without an inverse nothing can be unprojected, so the minimum bias is returned.
        if (!Matrix4x4.Invert(projection, out var inverse))
            return 0.00001f;

        float bias = 0.00001f;
        // Only points within 0.05 of the Y = 0 plane contribute.
        foreach (var point in positions.Where(point => Math.Abs(point.Y) <= 0.05f))
        {
            var clip = Vector4.Transform(new Vector4(point, 1), projection);
            if (clip.W <= 0.00001f)
                continue;
            float x = clip.X / clip.W, y = clip.Y / clip.W, z = clip.Z / clip.W;
            foreach (int sx in new[] { -1, 1 })
                foreach (int sy in new[] { -1, 1 })
                {
                    // Unprojects the offset screen position at depths 0 and 1 to get a world ray
                    // through it.
                    var nearValue = Vector4.Transform(
                        new Vector4(x + sx * extent * dpiX, y + sy * extent * dpiY, 0, 1), inverse);
                    var farValue = Vector4.Transform(
                        new Vector4(x + sx * extent * dpiX, y + sy * extent * dpiY, 1, 1), inverse);
                    if (Math.Abs(nearValue.W) < 0.00001f || Math.Abs(farValue.W) < 0.00001f)
                        continue;
                    var near = new Vector3(nearValue.X, nearValue.Y, nearValue.Z) / nearValue.W;
                    var far = new Vector3(farValue.X, farValue.Y, farValue.Z) / farValue.W;
                    if (Math.Abs(far.Y - near.Y) < 0.00001f)
                        continue;
                    // Point where that ray meets Y = 0; reprojecting it gives the ground depth
                    // beside the point, and the bias becomes the largest gap between the point's
                    // depth and those depths, plus 1e-5.
                    var worldZero = near + (far - near) * (-near.Y / (far.Y - near.Y));
                    var zeroClip = Vector4.Transform(new Vector4(worldZero, 1), projection);
                    if (zeroClip.W <= 0.00001f)
                        continue;
                    float bound = z - zeroClip.Z / zeroClip.W + 0.00001f;
                    if (float.IsFinite(bound))
                        bias = Math.Max(bias, bound);
                }
        }
        return bias;
    }

    /// <summary>
    /// Keeps world and clip positions together so the clippers interpolate both with one factor.
    /// </summary>
    private readonly record struct Vertex(Vector3 World, Vector4 Clip);

    /// <summary>
    /// Holds the number of triangles that use the edge, and whether any of them faced front or back
    /// on screen.
    /// </summary>
    private sealed class Edge(Vector3 a, Vector3 b) { public Vector3 A = a, B = b; public int Count; public bool Positive, Negative; }

    private static List<Vertex> ClipCameraPlane(List<Vertex> polygon)
    {
        var result = new List<Vertex>(4);
        for (int index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var previous = polygon[(index + polygon.Count - 1) % polygon.Count];
            bool currentInside = current.Clip.W >= 1e-5f;
            bool previousInside = previous.Clip.W >= 1e-5f;
            if (currentInside != previousInside)
            {
                float number = (1e-5f - previous.Clip.W) / (current.Clip.W - previous.Clip.W);
                var clip = Vector4.Lerp(previous.Clip, current.Clip, number);
                // Pins W to the threshold so Lerp rounding cannot leave the new vertex just behind
                // the plane.
                clip.W = 1e-5f;
                result.Add(new(Vector3.Lerp(previous.World, current.World, number), clip));
            }
            if (currentInside) result.Add(current);
        }
        return result;
    }

    private static List<Vertex> ClipLine(List<Vertex> polygon, double threshold, bool above, float ux, float uy)
    {
        var result = new List<Vertex>();
        for (int index = 0; index < polygon.Count; index++)
        {
            var current = polygon[index];
            var previous = polygon[(index + polygon.Count - 1) % polygon.Count];
            double currentValue = current.Clip.X * ux + current.Clip.Y * uy - threshold * current.Clip.W;
            double previousValue = previous.Clip.X * ux + previous.Clip.Y * uy - threshold * previous.Clip.W;
            bool currentInside = above ? currentValue >= 0 : currentValue <= 0;
            bool previousInside = above ? previousValue >= 0 : previousValue <= 0;
            if (currentInside != previousInside)
            {
                // Zero crossing of the signed distance, which is linear along the edge; because
                // the two ends lie on different sides, the denominator is not zero.
                float number = (float)(previousValue / (previousValue - currentValue));
                result.Add(new(Vector3.Lerp(previous.World, current.World, number), Vector4.Lerp(previous.Clip, current.Clip, number)));
            }
            if (currentInside) result.Add(current);
        }
        return result;
    }

    /// <summary>
    /// Rounds to five decimals so endpoints differing only by float noise share one edge key.
    /// </summary>
    private static Vector3 Weld(Vector3 v) => new(MathF.Round(v.X, 5), MathF.Round(v.Y, 5), MathF.Round(v.Z, 5));
    /// <summary>
    /// Orders lexicographically on X, then Y, then Z.
    /// </summary>
    private static int Compare(Vector3 a, Vector3 b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.Z.CompareTo(b.Z);
}
