/*
 * Derives a Z section view that hides everything above a height, set as a percentage of the
 * model's Z extent measured down from the top and capped at 95. Cutoff and IsCentroidVisible both
 * normalize the percentage and turn it into a height. IsTriangleVisible reduces a triangle to its
 * centroid height to decide whether to keep or hide it. ClipBelow instead cuts mesh triangles
 * exactly at a given cutoff, adds vertices where edges cross it, and keeps a map from each output
 * triangle to its source triangle.
 */
using System.Numerics;
using global::Telrabex.SharpEngine.Common;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// 全局截面视图是展示派生，不是设备或内容权威：沿 Z 方向切除截面以上部分，
/// 截面百分比上限为 95%。
/// </summary>
internal static class WorkspaceSectionViewPolicy
{
    internal const double MaximumPercent = 95d;

    internal static double NormalizePercent(double percent)
    {
        // Non-finite input such as NaN or infinity is treated as 0, meaning no section; Math.Clamp
        // alone would pass NaN through.
        if (!double.IsFinite(percent))
        {
            return 0d;
        }
        return Math.Clamp(percent, 0d, MaximumPercent);
    }

    internal static bool IsTriangleVisible(
        ModelBounds bounds,
        WorkspacePoint3 first,
        WorkspacePoint3 second,
        WorkspacePoint3 third,
        double percent) =>
        IsCentroidVisible(bounds, (first.Z + second.Z + third.Z) / 3d, percent);

    internal static double? Cutoff(ModelBounds bounds, double percent)
    {
        var normalized = NormalizePercent(percent);
        var height = Math.Max(0d, bounds.MaxZ - bounds.MinZ);
        // Null means no clipping, which happens for a zero percentage or a flat model (height of
        // at most 1e-6). Example: MinZ 0, MaxZ 40 and percent 25 give 40 - 40·25/100 = 30.
        if (normalized <= 0d || height <= 0.000001d)
        {
            return null;
        }
        return bounds.MaxZ - height * normalized / 100d;
    }

    internal static (PositionNormalTextureVertex[] Vertices, int[] Indices, int[] SourceTriangleIndices) ClipBelow(
        PositionNormalTextureVertex[] vertices,
        int[] indices,
        Func<int, double> worldZ,
        double cutoff,
        Func<int, int> sourceOf)
    {
        // The output vertex list starts as a copy of all input vertices, so original indices stay
        // valid; crossing points are appended after them.
        var clippedVertices = new List<PositionNormalTextureVertex>(vertices);
        var clippedIndices = new List<int>(indices.Length);
        var sourceTriangles = new List<int>(indices.Length / 3);
        // worldZ is called once per original vertex. Heights are read only for original indices,
        // because appended vertices never appear as corners of input triangles.
        var heights = new double[vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            heights[i] = worldZ(i);
        }

        var polygon = new List<(int Index, double Z)>(4);
        for (var i = 0; i < indices.Length; i += 3)
        {
            var a = indices[i];
            var b = indices[i + 1];
            var c = indices[i + 2];
            var za = heights[a];
            var zb = heights[b];
            var zc = heights[c];
            // Triangles lying fully at or below the cutoff are kept unchanged, and triangles fully
            // above it are dropped.
            if (za <= cutoff && zb <= cutoff && zc <= cutoff)
            {
                clippedIndices.Add(a);
                clippedIndices.Add(b);
                clippedIndices.Add(c);
                sourceTriangles.Add(sourceOf(i / 3));
                continue;
            }
            if (za > cutoff && zb > cutoff && zc > cutoff)
            {
                continue;
            }

            // For a triangle that straddles the cutoff, the loop walks its three edges in order.
            // It keeps inside corners and inserts a crossing point on each edge whose ends lie on
            // opposite sides, so the polygon ends up with 3 or 4 corners.
            polygon.Clear();
            var corners = new[] { (Index: a, Z: za), (Index: b, Z: zb), (Index: c, Z: zc) };
            for (var corner = 0; corner < 3; corner++)
            {
                var current = corners[corner];
                var next = corners[(corner + 1) % 3];
                var currentInside = current.Z <= cutoff;
                var nextInside = next.Z <= cutoff;

                if (currentInside)
                {
                    polygon.Add((current.Index, current.Z));
                }
                if (currentInside != nextInside)
                {
                    // The ratio gives where the cutoff falls along the edge: current Z 10, next Z
                    // 30 and cutoff 15 give 0.25. The denominator is never zero, because one end
                    // is at or below the cutoff and the other is above it.
                    var ratio = (float)((cutoff - current.Z) / (next.Z - current.Z));
                    var left = clippedVertices[current.Index];
                    var right = clippedVertices[next.Index];
                    var normal = Vector3.Lerp(left.Normal, right.Normal, ratio);
                    // The normal is normalized only when the interpolated vector is not near zero,
                    // which happens when the two end normals point roughly opposite ways.
                    if (normal.LengthSquared() > 1e-12f)
                    {
                        normal = Vector3.Normalize(normal);
                    }
                    // A crossing vertex is created per edge per triangle, so neighbouring
                    // triangles that share a cut edge each get their own copy.
                    clippedVertices.Add(new PositionNormalTextureVertex(
                        Vector3.Lerp(left.Position, right.Position, ratio),
                        normal,
                        Vector2.Lerp(left.TextureCoordinate, right.TextureCoordinate, ratio)));
                    polygon.Add((clippedVertices.Count - 1, cutoff));
                }
            }

            // Fans the polygon out from its first corner: 3 corners give one triangle and 4 give
            // two, each tagged with the same source triangle.
            for (var fan = 1; fan + 1 < polygon.Count; fan++)
            {
                clippedIndices.Add(polygon[0].Index);
                clippedIndices.Add(polygon[fan].Index);
                clippedIndices.Add(polygon[fan + 1].Index);
                sourceTriangles.Add(sourceOf(i / 3));
            }
        }

        return (
            clippedVertices.ToArray(),
            clippedIndices.ToArray(),
            sourceTriangles.ToArray());
    }

    /// <summary>
    /// 按三角形重心判定可见性：重心不高于截面高度（含按模型高度缩放的微小容差）即保留；
    /// 百分比为 0 或模型没有高度时全部可见。该判定只决定渲染可见性，不改动几何数据。
    /// </summary>
    internal static bool IsCentroidVisible(ModelBounds bounds, double centroidZ, double percent)
    {
        var normalized = NormalizePercent(percent);
        if (normalized <= 0d)
        {
            return true;
        }
        var height = Math.Max(0d, bounds.MaxZ - bounds.MinZ);
        if (height <= 0.000001d)
        {
            return true;
        }
        var cutoff = bounds.MaxZ - height * normalized / 100d;
        // The tolerance scales with model height and has a floor of 1e-6, so centroids lying on
        // the cutoff are not hidden by rounding; a height of 100 gives a tolerance of 0.0001.
        var centroidTolerance = Math.Max(0.000001d, height * 0.000001d);
        return centroidZ <= cutoff + centroidTolerance;
    }
}
