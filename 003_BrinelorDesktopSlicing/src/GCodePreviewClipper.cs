/*
 * Clips preview geometry against one plane, keeping the side where the signed distance is
 * non-negative within a small tolerance. GCodePreviewClipPlane.TryCreate validates and normalizes
 * the plane once, and TryClipSegment and ClipMesh then call SignedDistance for each point.
 * ClipMesh returns the whole mesh or an empty one when all vertices lie on one side. Otherwise it
 * clips each triangle as a polygon with ClipPolygon, interpolates positions and normals at
 * crossings through Interpolate, and fan-triangulates the result into new, unshared vertices.
 */
using System.Numerics;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// 世界坐标裁剪平面，法向为单位向量，用于预览切面。
/// </summary>
public sealed class GCodePreviewClipPlane
{
    private GCodePreviewClipPlane(Vector3 normal, float offset)
    {
        Normal = normal;
        Offset = offset;
    }

    public Vector3 Normal { get; }

    public float Offset { get; }

    /// <summary>
    /// Returns false, with plane set to null, for non-finite input, a near-zero normal, or an
    /// offset whose scaled size exceeds 1e9. The offset is divided by the normal's length so the
    /// plane itself is unchanged: normal (0,0,2) with offset 4 becomes (0,0,1) with offset 2, the
    /// plane z = 2.
    /// </summary>
    public static bool TryCreate(
        double normalX,
        double normalY,
        double normalZ,
        double offset,
        out GCodePreviewClipPlane? plane)
    {
        plane = null;
        if (!double.IsFinite(normalX) || !double.IsFinite(normalY) ||
            !double.IsFinite(normalZ) || !double.IsFinite(offset))
        {
            return false;
        }

        // 在 double 中单位化，避免归一化小法向时先被 float 截断或变为非有限值。
        var length = Math.Sqrt(normalX * normalX + normalY * normalY + normalZ * normalZ);
        if (!double.IsFinite(length) || length <= 0.000001)
        {
            return false;
        }

        var normalizedOffset = offset / length;
        if (!double.IsFinite(normalizedOffset) || Math.Abs(normalizedOffset) > 1e9)
        {
            return false;
        }
        var unitNormal = new Vector3(
            (float)(normalX / length),
            (float)(normalY / length),
            (float)(normalZ / length));
        // Checks the narrowed float values once more before the plane is built.
        var unitOffset = (float)normalizedOffset;
        if (!IsFinite(unitNormal) || !float.IsFinite(unitOffset))
        {
            return false;
        }

        plane = new GCodePreviewClipPlane(unitNormal, unitOffset);
        return true;
    }

    /// <summary>
    /// The distance is positive on the kept side. With the plane z = 2, a point at z = 5 gives 3
    /// and a point at z = 1 gives -1.
    /// </summary>
    public float SignedDistance(Vector3 point) => Vector3.Dot(Normal, point) - Offset;

    private static bool IsFinite(Vector3 vector) =>
        float.IsFinite(vector.X) && float.IsFinite(vector.Y) && float.IsFinite(vector.Z);
}

/// <summary>
/// 对实体挤出网格做平面裁剪，保留平面正侧的部分及其顶点法向。
/// </summary>
public static class GCodePreviewClipper
{
    // 世界坐标单位为毫米；该容差消除边缘浮点误差。
    private const float PlaneTolerance = 0.00001f;

    /// <summary>
    /// Returns true with the inputs unchanged when both ends are kept. Returns false when both ends
    /// are cut or either end is non-finite. Otherwise it moves the cut end onto the plane.
    /// </summary>
    public static bool TryClipSegment(
        Vector3 start,
        Vector3 end,
        GCodePreviewClipPlane plane,
        out Vector3 clippedStart,
        out Vector3 clippedEnd)
    {
        ArgumentNullException.ThrowIfNull(plane);
        clippedStart = start;
        clippedEnd = end;
        if (!IsFinite(start) || !IsFinite(end))
        {
            return false;
        }

        var startDistance = plane.SignedDistance(start);
        var endDistance = plane.SignedDistance(end);
        var startIncluded = startDistance >= -PlaneTolerance;
        var endIncluded = endDistance >= -PlaneTolerance;
        if (startIncluded && endIncluded)
        {
            return true;
        }
        if (!startIncluded && !endIncluded)
        {
            return false;
        }

        // Example: distances 2 and -2 give a denominator of 4 and a fraction of 0.5, so the cut
        // end moves to the midpoint. Near-zero denominators are rejected before the division.
        var denominator = startDistance - endDistance;
        if (!float.IsFinite(denominator) || MathF.Abs(denominator) <= PlaneTolerance)
        {
            return false;
        }

        var fraction = Math.Clamp(startDistance / denominator, 0f, 1f);
        var intersection = Vector3.Lerp(start, end, fraction);
        if (startIncluded)
        {
            clippedEnd = intersection;
        }
        else
        {
            clippedStart = intersection;
        }

        return true;
    }

    /// <summary>
    /// Throws when positions and normals differ in count or the indices are not whole triangles. A
    /// mesh wholly on the kept side is returned as the same instance. A mesh wholly removed keeps
    /// its other properties and gets empty arrays.
    /// </summary>
    public static GCodeExtrusionMeshData ClipMesh(
        GCodeExtrusionMeshData mesh,
        GCodePreviewClipPlane plane)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(plane);
        if (mesh.Positions.Length != mesh.Normals.Length || mesh.TriangleIndices.Length % 3 != 0)
        {
            throw new ArgumentException("实体走线网格顶点、法向或三角索引不完整。", nameof(mesh));
        }
        if (mesh.Positions.Length == 0)
        {
            return mesh;
        }

        // The minimum and maximum distances decide the two shortcut cases; both read every
        // position, including positions no triangle references.
        var minimum = mesh.Positions.Min(plane.SignedDistance);
        if (minimum >= -PlaneTolerance)
        {
            return mesh;
        }

        var maximum = mesh.Positions.Max(plane.SignedDistance);
        if (maximum < -PlaneTolerance)
        {
            return mesh with
            {
                Positions = [],
                Normals = [],
                TriangleIndices = []
            };
        }

        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var indices = new List<int>();
        for (var triangleStart = 0; triangleStart < mesh.TriangleIndices.Length; triangleStart += 3)
        {
            var i0 = mesh.TriangleIndices[triangleStart];
            var i1 = mesh.TriangleIndices[triangleStart + 1];
            var i2 = mesh.TriangleIndices[triangleStart + 2];
            if (!IsValidIndex(i0, mesh.Positions.Length) ||
                !IsValidIndex(i1, mesh.Positions.Length) ||
                !IsValidIndex(i2, mesh.Positions.Length))
            {
                throw new ArgumentException("实体走线网格包含越界三角索引。", nameof(mesh));
            }

            // Each triangle is clipped with its own copies of its vertices, so vertices shared in
            // the input are duplicated in the output.
            var triangle = new List<ClipVertex>(3)
            {
                new(mesh.Positions[i0], mesh.Normals[i0]),
                new(mesh.Positions[i1], mesh.Normals[i1]),
                new(mesh.Positions[i2], mesh.Normals[i2])
            };
            triangle = ClipPolygon(triangle, plane);
            // A triangle wholly on the removed side yields no vertices and is dropped.
            if (triangle.Count < 3)
            {
                continue;
            }

            // New vertices are appended after all earlier ones. For example, a triangle clipped to
            // four vertices at base 9 becomes triangles (9,10,11) and (9,11,12).
            var baseIndex = positions.Count;
            foreach (var vertex in triangle)
            {
                positions.Add(vertex.Position);
                normals.Add(vertex.Normal);
            }

            // 以第一个顶点扇形三角化裁剪多边形，保持原三角形的绕序。
            for (var index = 1; index < triangle.Count - 1; index++)
            {
                indices.Add(baseIndex);
                indices.Add(baseIndex + index);
                indices.Add(baseIndex + index + 1);
            }
        }

        return mesh with
        {
            Positions = positions.ToArray(),
            Normals = normals.ToArray(),
            TriangleIndices = indices.ToArray()
        };
    }

    /// <summary>
    /// Clips one polygon against the plane in the Sutherland–Hodgman manner. Starting from the last
    /// vertex makes the closing edge the first one processed. Each edge adds its crossing point
    /// when it enters or leaves the kept side, and each kept vertex is added in order. A triangle
    /// cut once gives three or four vertices.
    /// </summary>
    private static List<ClipVertex> ClipPolygon(
        IReadOnlyList<ClipVertex> input,
        GCodePreviewClipPlane plane)
    {
        var output = new List<ClipVertex>(4);
        var previous = input[^1];
        var previousDistance = plane.SignedDistance(previous.Position);
        var previousIncluded = previousDistance >= -PlaneTolerance;

        foreach (var current in input)
        {
            var currentDistance = plane.SignedDistance(current.Position);
            var currentIncluded = currentDistance >= -PlaneTolerance;
            if (currentIncluded)
            {
                if (!previousIncluded)
                {
                    output.Add(Interpolate(previous, current, previousDistance, currentDistance));
                }

                output.Add(current);
            }
            else if (previousIncluded)
            {
                output.Add(Interpolate(previous, current, previousDistance, currentDistance));
            }

            previous = current;
            previousDistance = currentDistance;
            previousIncluded = currentIncluded;
        }

        return output;
    }

    /// <summary>
    /// Called only when one endpoint is kept and the other lies beyond the tolerance, so the
    /// denominator is positive. The fraction marks where the distance reaches zero: distances 1 and
    /// -3 give 0.25, which is used for both position and normal.
    /// </summary>
    private static ClipVertex Interpolate(
        ClipVertex start,
        ClipVertex end,
        float startDistance,
        float endDistance)
    {
        var fraction = Math.Clamp(startDistance / (startDistance - endDistance), 0f, 1f);
        var normal = Vector3.Lerp(start.Normal, end.Normal, fraction);
        // 保持顶点法向为单位向量；长度几乎为零时回退到线性插值，避免产生 NaN。
        if (normal.LengthSquared() > 0.000001f)
        {
            normal = Vector3.Normalize(normal);
        }

        return new ClipVertex(
            Vector3.Lerp(start.Position, end.Position, fraction),
            normal);
    }

    private static bool IsValidIndex(int index, int count) => index >= 0 && index < count;

    private static bool IsFinite(Vector3 vector) =>
        float.IsFinite(vector.X) && float.IsFinite(vector.Y) && float.IsFinite(vector.Z);

    /// <summary>
    /// Pairs a position with its normal so that both move through clipping together.
    /// </summary>
    private readonly record struct ClipVertex(Vector3 Position, Vector3 Normal);
}
