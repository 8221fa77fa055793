/*
 * Builds an extruded mesh object from a profile's outer and hole SVG path strings. Create checks
 * path counts and text size, flattens every path into contours, and checks the raw point total. It
 * then centers and scales the points so the outline spans the target width and height in
 * millimetres. The copied contours go to the extruder with the nonzero fill rule, and the mesh is
 * wrapped with the given name, role and a transform sized to the profile dimensions.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace TorviNia.Importing.Svg;

public static class AiProfileGeometryFactory
{
    public const int MaximumSourcePoints = 50_000;
    public const int MaximumPersistedContourPoints = 20_000;
    public const int MaximumPathBytes = 4096;

    public static CadObject Create(
        CadProfileDefinition profile,
        string name,
        CadObjectRole role,
        CadTransform? requestedTransform)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var paths = profile.OuterPaths.Concat(profile.HolePaths).ToArray();
        // Accepts 1 to 8 outer paths and at most 16 holes, with all path text together no larger
        // than 4096 UTF-8 bytes.
        if (paths.Length == 0 ||
            profile.OuterPaths.Count is < 1 or > 8 ||
            profile.HolePaths.Count > 16 ||
            Encoding.UTF8.GetByteCount(string.Concat(paths)) > MaximumPathBytes)
            throw new InvalidDataException("AI 轮廓数量或文本大小超过安全上限。");
        Vector2[][] contours = paths.SelectMany(SvgPathFlattener.Flatten).ToArray();
        var rawSourcePoints = contours.Sum(static contour => contour.Length);
        // Fewer than 3 points in total cannot enclose any area.
        if (rawSourcePoints is < 3 or > MaximumSourcePoints)
            throw new InvalidDataException(
                $"AI 轮廓原始点数超过 {MaximumSourcePoints} 安全上限。");
        var points = contours.SelectMany(static contour => contour).ToArray();
        var minX = points.Min(static point => point.X);
        var maxX = points.Max(static point => point.X);
        var minY = points.Min(static point => point.Y);
        var maxY = points.Max(static point => point.Y);
        double sourceWidth = maxX - minX;
        double sourceHeight = maxY - minY;
        // A zero extent would divide by zero in the scale factors below.
        if (sourceWidth <= 0 || sourceHeight <= 0)
            throw new InvalidDataException("AI 轮廓宽度或高度已经退化。");
        var centerX = (minX + maxX) / 2d;
        var centerY = (minY + maxY) / 2d;
        // The axes scale independently, so the aspect ratio may change: a 200 by 100 source with a
        // 50 by 50 target gives scaleX 0.25 and scaleY 0.5.
        var scaleX = profile.TargetWidthMm / sourceWidth;
        var scaleY = profile.TargetHeightMm / sourceHeight;
        // Points end up centered on the origin, spanning half the target size each way, with Y
        // negated because SVG's Y axis points down.
        var normalizedContours = contours.Select(contour => contour.Select(point =>
            new Vector2((float)((point.X - centerX) * scaleX),
                (float)(-(point.Y - centerY) * scaleY))).ToArray()).ToArray();
        var persisted = SimplifyToPersistedLimit(normalizedContours);
        var geometry = CadContourExtruder.Extrude(
            persisted,
            profile.ThicknessMm,
            SvgFillRule.NonZero);
        var imported = ImportedMeshFactory.Create(geometry, name.Trim());
        var size = new CadVector3(
            profile.TargetWidthMm,
            profile.TargetHeightMm,
            profile.ThicknessMm);
        // Size always comes from the profile, even when a transform was requested.
        var transform = (requestedTransform ?? imported.Transform) with { Size = size };
        return imported with { Name = name.Trim(), Role = role, Transform = transform };
    }

    /// <summary>
    /// Copies each contour and returns the copies without removing points, rejecting totals over
    /// 20,000 or any contour under 3 points.
    /// </summary>
    private static Vector2[][] SimplifyToPersistedLimit(
        IReadOnlyList<Vector2[]> contours)
    {
        var owned = contours
            .Select(static contour => contour.ToArray())
            .ToArray();
        if (owned.Sum(static contour => contour.Length) > MaximumPersistedContourPoints)
            throw new InvalidDataException("AI 轮廓超过 20000 点安全上限。");
        if (owned.Any(static contour => contour.Length < 3))
            throw new InvalidDataException("AI 轮廓已经退化。");
        return owned;
    }
}
