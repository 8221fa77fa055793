/*
 * Computes smoothed per-corner normals for a list of preview triangles on the CPU. Build first
 * derives each face's unit normal and an area-weighted copy. It then welds corners into vertex ids
 * keyed by object index and position rounded to 1e-4, and lists the faces at each id in a
 * prefix-sum index. Each corner averages the weighted normals of faces at its vertex whose
 * direction is within the crease angle of its own face, and the result is stored at 10 bits per
 * axis by Pack.
 */
using System.Numerics;
using System.Threading;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// CPU側でオブジェクトごとに重複頂点を統合し、折れ角以内の隣接面だけを面積加重で平均した頂点法線を求める。
/// 辺の接続性を使わないため、別部品の同一座標頂点を誤って平滑化しない。
/// </summary>
internal static class SoftwareVertexNormals
{
    /// <summary>
    /// Faces whose unit normal differs from the corner's face by more than this are left out of its
    /// average; the cosine threshold is about 0.819.
    /// </summary>
    internal const float CreaseAngleDegrees = 35f;
    /// <summary>
    /// Larger inputs and empty inputs make Build return null.
    /// </summary>
    internal const int MaximumTriangles = 2_000_000;
    /// <summary>
    /// Vertices shared by more faces than this skip averaging and keep the flat face normal.
    /// </summary>
    private const int MaximumGroupFaces = 512;

    /// <summary>
    /// Linear estimate of 108 bytes per triangle, so the 2,000,000-triangle maximum gives
    /// 216,000,000 bytes; widened to long before multiplying.
    /// </summary>
    internal static long EstimateBytes(int triangleCount)
        => (long)triangleCount * 108L;

    internal static SoftwareSmoothNormals? Build(IReadOnlyList<WorkspacePreviewTriangle> triangles,
        CancellationToken cancellationToken)
    {
        int count = triangles.Count;
        if (count == 0 || count > MaximumTriangles)
        {
            return null;
        }

        Vector3[] unitNormals = new Vector3[count];
        Vector3[] weightedNormals = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            // Cancellation is polled once every 4096 iterations, here and in the later loops, and
            // surfaces as OperationCanceledException.
            if ((i & 4095) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            WorkspacePreviewTriangle triangle = triangles[i];
            Vector3 weightedNormal = Vector3.Cross(
                ToVector(triangle.Second) - ToVector(triangle.First),
                ToVector(triangle.Third) - ToVector(triangle.First));
            // The cross product's length is twice the triangle's area; degenerate or non-finite
            // faces get a zero unit normal and zero weight.
            float area = weightedNormal.Length();
            unitNormals[i] = area > 1e-12f && float.IsFinite(area) ? weightedNormal / area : Vector3.Zero;
            weightedNormals[i] = unitNormals[i] * (float.IsFinite(area) ? area : 0f);
        }

        // Initial capacity is capped at 4,000,000 entries.
        Dictionary<VertexKey, int> ids = new(Math.Min(count * 2, 4_000_000));
        int[] triangleVertices = new int[checked(count * 3)];
        for (int t = 0; t < count; t++)
        {
            if ((t & 4095) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            WorkspacePreviewTriangle triangle = triangles[t];
            for (int corner = 0; corner < 3; corner++)
            {
                WorkspacePoint3 point = corner switch { 0 => triangle.First, 1 => triangle.Second, _ => triangle.Third };
                // Corners of different objects never share an id, and positions equal after
                // rounding to 1e-4 merge, e.g. X = 1.23456 becomes 12346.
                var key = new VertexKey(triangle.ObjectIndex, Quantize(point.X), Quantize(point.Y), Quantize(point.Z));
                if (!ids.TryGetValue(key, out int id))
                {
                    // Ids are handed out densely in first-seen order, starting at 0.
                    ids[key] = id = ids.Count;
                }

                triangleVertices[t * 3 + corner] = id;
            }
        }

        // start becomes a prefix sum: faces[start[id]] through faces[start[id + 1] - 1] list the
        // triangles using vertex id, with a triangle listed twice if two of its corners weld
        // together.
        int[] start = new int[ids.Count + 1];
        foreach (int id in triangleVertices)
        {
            start[id + 1]++;
        }

        for (int i = 0; i < ids.Count; i++)
        {
            start[i + 1] += start[i];
        }

        // fill is a per-id write cursor, so start stays intact for the lookups below.
        int[] fill = (int[])start.Clone();
        int[] faces = new int[triangleVertices.Length];
        for (int i = 0; i < triangleVertices.Length; i++)
        {
            faces[fill[triangleVertices[i]]++] = i / 3;
        }

        float cosine = MathF.Cos(CreaseAngleDegrees * (MathF.PI / 180f));
        uint[] normals = new uint[triangleVertices.Length];
        for (int corner = 0; corner < triangleVertices.Length; corner++)
        {
            if ((corner & 4095) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            int faceIndex = corner / 3;
            Vector3 unit = unitNormals[faceIndex];
            int id = triangleVertices[corner];
            int begin = start[id];
            int end = start[id + 1];
            Vector3 sum = Vector3.Zero;
            // The corner's own face passes the crease test, so a non-degenerate face contributes
            // at least its own weighted normal; degenerate faces and oversized groups fall back to
            // unit.
            if (unit != Vector3.Zero && end - begin <= MaximumGroupFaces)
            {
                for (int cursor = begin; cursor < end; cursor++)
                {
                    int neighbor = faces[cursor];
                    if (Vector3.Dot(unitNormals[neighbor], unit) >= cosine)
                    {
                        sum += weightedNormals[neighbor];
                    }
                }
            }

            // If the filtered sum nearly cancels out, the face's own unit normal is stored
            // instead.
            normals[corner] = Pack(sum.LengthSquared() > 1e-20f ? Vector3.Normalize(sum) : unit);
        }

        return new SoftwareSmoothNormals(normals, unitNormals);
    }

    /// <summary>法線を3軸各10bitへ詰める。</summary>
    internal static uint Pack(Vector3 normal)
    {
        // Maps -1..1 onto 0..1023: 1 gives 1023, -1 gives 0, and 0 gives 511.5, which rounds to
        // even as 512.
        static uint Component(float value)
            => (uint)Math.Clamp((int)MathF.Round((Math.Clamp(value, -1f, 1f) + 1f) * 511.5f), 0, 1023);
        return Component(normal.X) | (Component(normal.Y) << 10) | (Component(normal.Z) << 20);
    }

    /// <summary>復号した値を再正規化せずに返す。</summary>
    internal static Vector3 UnpackRaw(uint packed)
        => new(
            (packed & 0x3FFu) / 511.5f - 1f,
            ((packed >> 10) & 0x3FFu) / 511.5f - 1f,
            ((packed >> 20) & 0x3FFu) / 511.5f - 1f);

    /// <summary>復号した単位法線を返す。長さがほぼゼロなら<see cref="Vector3.Zero"/>を返す。</summary>
    internal static Vector3 Unpack(uint packed)
    {
        // Each 10-bit field decodes as value / 511.5 - 1, so 512 gives about 0.001 and 1023 gives
        // 1.
        static float Component(uint value) => value / 511.5f - 1f;
        Vector3 normal = new(
            Component(packed & 0x3FFu),
            Component((packed >> 10) & 0x3FFu),
            Component((packed >> 20) & 0x3FFu));
        // Renormalizing removes the quantization error; a near-zero result becomes zero.
        float length = normal.Length();
        return length > 1e-6f ? normal / length : Vector3.Zero;
    }

    private static Vector3 ToVector(WorkspacePoint3 point) => new((float)point.X, (float)point.Y, (float)point.Z);
    /// <summary>
    /// Rounds to units of 1e-4, the welding tolerance used in VertexKey.
    /// </summary>
    private static long Quantize(double value) => (long)Math.Round(value * 10_000d);

    private readonly record struct VertexKey(int ObjectIndex, long X, long Y, long Z);
}
