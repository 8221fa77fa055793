/*
 * Turns resolved extrusion segments into triangle meshes for a G-code preview.
 * TryResolveDimensions works out each segment's bead width and height, either from explicit values
 * or from the extruded filament volume. Build then appends each prism to shared position, normal
 * and index lists. Each prism becomes an octagonal tube with smooth side normals and flat end
 * caps. BuildBatches splits a long stream into chunks and builds them one at a time, checking for
 * cancellation between chunks.
 */
using System.Numerics;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Positions and Normals are parallel arrays, and TriangleIndices holds triples of indices into
/// them. Skipped prisms are those that failed validation and added no geometry.
/// </summary>
public sealed record GCodeExtrusionMeshData(
    Vector3[] Positions,
    Vector3[] Normals,
    int[] TriangleIndices,
    int BuiltSegmentCount,
    int SkippedSegmentCount,
    bool WasTruncated);

public static class GCodeExtrusionMeshBuilder
{
    /// <summary>
    /// IsSupportedDimension accepts widths and heights only within 0.01–20 mm. MinimumPathLength is
    /// shared by the double 3D check and the float XY check.
    /// </summary>
    private const double MinimumDimension = 0.01;
    private const double MaximumDimension = 20;
    private const double MaximumCoordinate = 1_000_000;
    private const double MinimumPathLength = 0.000_001;

    /// <summary>
    /// As an iterator, argument checks run only when enumeration begins, not at the call.
    /// </summary>
    public static IEnumerable<GCodeExtrusionMeshData> BuildBatches(
        IEnumerable<GCodeExtrusionPrism> prisms,
        int batchSize = 2048,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prisms);
        if (batchSize is <= 0 or > 25_000)
        {
            throw new ArgumentOutOfRangeException(nameof(batchSize));
        }

        foreach (var batch in prisms.Chunk(batchSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each chunk holds at most batchSize prisms, so passing batchSize as the limit means a
            // batch never reports WasTruncated.
            yield return Build(batch, batchSize);
        }
    }

    /// <summary>
    /// 解析单段实体几何：显式宽高优先，缺一则用层高/筷宽经验式。任一不可用返回 false。
    /// </summary>
    public static bool TryResolveDimensions(
        GCodePreviewSegment segment,
        double layerHeightMillimeters,
        double filamentDiameterMillimeters,
        out GCodeExtrusionDimensions? dimensions)
    {
        dimensions = null;
        if (segment.Feature == GCodeFeatureKind.Travel)
        {
            return false;
        }

        // Z counts toward the length only when both ends have a finite Z; otherwise only the XY
        // distance is used.
        var pathLength = Math.Sqrt(
            Math.Pow(segment.X2 - segment.X1, 2)
            + Math.Pow(segment.Y2 - segment.Y1, 2)
            + (double.IsFinite(segment.Z1)
               && double.IsFinite(segment.Z2)
                ? Math.Pow(segment.Z2 - segment.Z1, 2)
                : 0));
        if (!double.IsFinite(pathLength) || pathLength <= MinimumPathLength)
        {
            return false;
        }

        // A missing or out-of-range explicit height falls back to the layer height, and that value
        // must also pass the range check.
        var height = IsSupportedDimension(segment.ExtrusionHeightMillimeters)
            ? segment.ExtrusionHeightMillimeters
            : layerHeightMillimeters;
        if (!IsSupportedDimension(height))
        {
            return false;
        }

        var hasExplicitWidth = IsSupportedDimension(segment.LineWidthMillimeters);
        var width = segment.LineWidthMillimeters;
        if (!hasExplicitWidth)
        {
            if (!double.IsFinite(segment.ExtrusionDeltaMillimeters)
                || segment.ExtrusionDeltaMillimeters <= 0
                || !double.IsFinite(filamentDiameterMillimeters)
                || filamentDiameterMillimeters is < 0.5 or > 5)
            {
                return false;
            }

            var filamentArea = Math.PI * filamentDiameterMillimeters * filamentDiameterMillimeters / 4;
            // Treats the bead cross-section as a rectangle with semicircular ends, whose area is
            // (w−h)·h + πh²/4, and solves for w. Example: E=0.4, 1.75 mm filament (area ≈2.405),
            // length 10, height 0.2 gives 0.481 + 0.043 ≈ 0.52 mm.
            width = segment.ExtrusionDeltaMillimeters * filamentArea / pathLength / height
                    + height * (1 - Math.PI / 4);
        }

        if (!IsSupportedDimension(width))
        {
            return false;
        }

        dimensions = new GCodeExtrusionDimensions(width, height, hasExplicitWidth);
        return true;
    }

    public static GCodeExtrusionMeshData Build(
        IReadOnlyList<GCodeExtrusionPrism> prisms,
        int maximumSegmentCount = 25_000)
    {
        ArgumentNullException.ThrowIfNull(prisms);
        if (maximumSegmentCount <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumSegmentCount),
                maximumSegmentCount,
                "实体走线段数上限必须大于零。");
        }

        // Each prism adds 32 vertices: 16 for the tube sides and 16 duplicated for the caps. It
        // also adds 84 indices: 48 for the sides and 36 for the two caps.
        var positions = new List<Vector3>(Math.Min(prisms.Count, maximumSegmentCount) * 32);
        var normals = new List<Vector3>(positions.Capacity);
        var indices = new List<int>(Math.Min(prisms.Count, maximumSegmentCount) * 84);
        var builtSegmentCount = 0;
        var skippedSegmentCount = 0;
        var truncated = false;

        foreach (var prism in prisms)
        {
            // Truncation is flagged only when another prism remains after the limit is reached;
            // skipped prisms do not count toward the limit.
            if (builtSegmentCount >= maximumSegmentCount)
            {
                truncated = true;
                break;
            }

            if (!TryAppendPrism(prism, positions, normals, indices))
            {
                skippedSegmentCount++;
                continue;
            }

            builtSegmentCount++;
        }

        return new GCodeExtrusionMeshData(
            positions.ToArray(),
            normals.ToArray(),
            indices.ToArray(),
            builtSegmentCount,
            skippedSegmentCount,
            truncated);
    }

    private static bool TryAppendPrism(
        GCodeExtrusionPrism prism,
        List<Vector3> positions,
        List<Vector3> normals,
        List<int> indices)
    {
        var segment = prism.Segment;
        var width = prism.Dimensions.WidthMillimeters;
        var height = prism.Dimensions.HeightMillimeters;
        if (!IsSupportedDimension(width)
            || !IsSupportedDimension(height)
            || !IsRenderableCoordinate(segment.X1)
            || !IsRenderableCoordinate(segment.Y1)
            || !IsRenderableCoordinate(segment.X2)
            || !IsRenderableCoordinate(segment.Y2)
            || !double.IsFinite(prism.LayerZ)
            || prism.LayerZ is < 0 or > MaximumCoordinate)
        {
            return false;
        }

        var start = new Vector2((float)segment.X1, (float)segment.Y1);
        var end = new Vector2((float)segment.X2, (float)segment.Y2);
        var direction = end - start;
        // Only the XY length matters here, so a segment that moves purely along Z is skipped even
        // if TryResolveDimensions accepted it.
        var directionLength = direction.Length();
        if (!float.IsFinite(directionLength) || directionLength <= MinimumPathLength)
        {
            return false;
        }

        direction /= directionLength;
        // Left-hand perpendicular of the travel direction, which spreads the width across the
        // path.
        var side = new Vector2(-direction.Y, direction.X);
        // The Z fallback order is the segment Z, then a positive LayerZ, then the bead height. A
        // resulting zero is replaced by the height so the bead sits on the bed.
        var startZ = (float)(double.IsFinite(segment.Z1) ? segment.Z1
            : prism.LayerZ > 0 ? prism.LayerZ : height);
        var endZ = (float)(double.IsFinite(segment.Z2) ? segment.Z2
            : prism.LayerZ > 0 ? prism.LayerZ : height);
        if (startZ == 0)
        {
            startZ = (float)height;
        }

        if (endZ == 0)
        {
            endZ = (float)height;
        }

        // The bottom is clamped at 0, so a top below 0.001 mm leaves too thin a bead and the prism
        // is rejected, as does a negative top.
        var bottomStartZ = Math.Max(0, startZ - (float)height);
        var bottomEndZ = Math.Max(0, endZ - (float)height);
        if (!IsRenderableCoordinate(startZ)
            || !IsRenderableCoordinate(endZ)
            || startZ - bottomStartZ < 0.001
            || endZ - bottomEndZ < 0.001)
        {
            return false;
        }

        // 八边形断面；按走线方向展开宽度（法线投影）后直上直下拉高度。
        ReadOnlySpan<Vector2> profile =
        [
            new(1, 0),
            new(0.707_106_77f, 0.707_106_77f),
            new(0, 1),
            new(-0.707_106_77f, 0.707_106_77f),
            new(-1, 0),
            new(-0.707_106_77f, -0.707_106_77f),
            new(0, -1),
            new(0.707_106_77f, -0.707_106_77f)
        ];
        var sideVector = new Vector3(side, 0);
        var halfWidth = (float)(width / 2);
        // The start end uses halfTopHeight and the end uses halfBottomHeight, so a segment whose Z
        // changes gets a different thickness at each end.
        var halfTopHeight = (startZ - bottomStartZ) / 2;
        var halfBottomHeight = (endZ - bottomEndZ) / 2;
        var startCenter = new Vector3(start, (startZ + bottomStartZ) / 2);
        var endCenter = new Vector3(end, (endZ + bottomEndZ) / 2);
        var baseIndex = positions.Count;
        foreach (var offset in profile)
        {
            var startVertex = startCenter
                              + sideVector * (halfWidth * offset.X)
                              + Vector3.UnitZ * (halfTopHeight * offset.Y);
            var endVertex = endCenter
                            + sideVector * (halfWidth * offset.X)
                            + Vector3.UnitZ * (halfBottomHeight * offset.Y);
            var axis = endVertex - startVertex;
            // The first Cross argument is the tangent of the ellipse through the profile point,
            // which makes the normals smooth rather than per-face. At offset (1,0) it reduces to Z
            // × direction, which equals side and so points outward.
            var normal = Vector3.Normalize(Vector3.Cross(
                sideVector * (-halfWidth * offset.Y) + Vector3.UnitZ * (halfTopHeight * offset.X),
                axis));
            var endNormal = Vector3.Normalize(Vector3.Cross(
                sideVector * (-halfWidth * offset.Y) + Vector3.UnitZ * (halfBottomHeight * offset.X),
                axis));
            positions.Add(startVertex);
            positions.Add(endVertex);
            normals.Add(normal);
            normals.Add(endNormal);
        }

        for (var index = 0; index < profile.Length; index++)
        {
            // Vertices are interleaved, so index 2i is the start copy and 2i+1 is the end copy of
            // profile point i.
            var first = baseIndex + index * 2;
            // % and * bind left to right, so index 7 gives (8%8)*2 = 0 and the last quad wraps
            // back to the first vertex pair.
            var second = baseIndex + (index + 1) % profile.Length * 2;
            AddTriangle(indices, first, second, second + 1);
            AddTriangle(indices, first, second + 1, first + 1);
        }

        var capBaseIndex = positions.Count;
        var capNormal = new Vector3(direction, 0);
        for (var index = 0; index < profile.Length; index++)
        {
            // Vertices are copied rather than shared so the caps get flat normals along ∓direction
            // instead of the smooth side normals.
            positions.Add(positions[baseIndex + index * 2]);
            positions.Add(positions[baseIndex + index * 2 + 1]);
            normals.Add(-capNormal);
            normals.Add(capNormal);
        }

        // Each cap is a fan from profile point 0 over points i and i+1, making six triangles per
        // octagon. The end cap uses reversed order so both caps face outward.
        for (var index = 1; index < profile.Length - 1; index++)
        {
            var cap = capBaseIndex + index * 2;
            AddTriangle(indices, capBaseIndex, cap + 2, cap);
            AddTriangle(indices, capBaseIndex + 1, cap + 1, cap + 3);
        }

        return true;
    }

    private static void AddTriangle(List<int> indices, int first, int second, int third)
    {
        indices.Add(first);
        indices.Add(second);
        indices.Add(third);
    }

    private static bool IsSupportedDimension(double value)
    {
        // NaN and infinities fail IsFinite before the range test.
        return double.IsFinite(value) && value is >= MinimumDimension and <= MaximumDimension;
    }

    private static bool IsRenderableCoordinate(double value)
    {
        // Coordinates are limited to ±1,000,000 before they are cast to float.
        return double.IsFinite(value) && Math.Abs(value) <= MaximumCoordinate;
    }
}
