/*
 * Turns outline contours into a stamp: a rectangular base plate covering the contours plus a
 * margin, and the contours extruded as a separate feature raised in Z. The result says whether the
 * feature is a recess to cut from the base and whether it was mirrored.
 */
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Geometry.Contours;

namespace TorviNia.Geometry.Templates.Creative;

public sealed record StampReliefResult(CadMeshData Base, CadMeshData Feature, bool FeatureIsHole, bool Mirrored);

public static class StampReliefGenerator
{
    public static StampReliefResult Generate(
        IReadOnlyList<Vector2[]> sourceContours,
        double margin,
        double baseThickness,
        double reliefDepth,
        bool mirrored,
        bool recessed,
        CancellationToken cancellationToken = default)
    {
        // Negating X flips each contour's winding, so the point order is reversed to restore it,
        // which keeps nonzero filling of holes intact.
        var features = CadContourOperations.NormalizeAndValidate(sourceContours, cancellationToken: cancellationToken)
            .Select(contour => mirrored
                ? contour.Select(point => new Vector2(-point.X, point.Y)).Reverse().ToArray()
                : contour.ToArray())
            .ToArray();
        var flattenedPoints = features.SelectMany(item => item).ToArray();
        var minX = (double)flattenedPoints.Min(point => point.X) - margin;
        var maxX = (double)flattenedPoints.Max(point => point.X) + margin;
        var minY = (double)flattenedPoints.Min(point => point.Y) - margin;
        var maxY = (double)flattenedPoints.Max(point => point.Y) + margin;
        // Requires margin at least 1, base at least 0.6 and depth at least 0.2; a recess must also
        // be shallower than the base.
        if (margin < 1.0 || baseThickness < 0.6 || reliefDepth < 0.2 || (reliefDepth >= baseThickness && recessed))
        {
            throw new ArgumentOutOfRangeException(nameof(margin));
        }

        var baseRectangle = CadContourExtruder.Extrude(
            [[new((float)minX, (float)minY), new((float)maxX, (float)minY), new((float)maxX, (float)maxY), new((float)minX, (float)maxY)]],
            baseThickness,
            SvgFillRule.NonZero,
            cancellationToken: cancellationToken);
        var feature = CadContourExtruder.Extrude(
            features,
            reliefDepth,
            SvgFillRule.NonZero,
            cancellationToken: cancellationToken);
        // With base 3 and depth 1, a recessed feature moves up 2 and a raised one moves up 3, the
        // full base thickness.
        feature = recessed
            ? TemplateMeshOperations.Translate(feature, 0, 0, baseThickness - reliefDepth)
            : TemplateMeshOperations.Translate(feature, 0, 0, baseThickness);

        return new(baseRectangle, feature, recessed, mirrored);
    }
}
