/*
 * Builds the solids of a cookie cutter from outline contours: a thin cutting wall, a wider, lower
 * grip ring and an optional embossing wall further inside. Each solid is made the same way: the
 * outline is offset outward and inward with round joins, both offset sets are joined, and the pair
 * is extruded with even-odd fill so only the band between them is solid.
 */
using System.Numerics;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Geometry.Contours;

namespace TorviNia.Geometry.Templates.Creative;

public sealed record CookieCutterResult(CadMeshData CuttingWall, CadMeshData? EmbossingWall, CadMeshData GripRing);

public static class CookieCutterWallGenerator
{
    public static CookieCutterResult Generate(
        IReadOnlyList<Vector2[]> contours,
        double wallThickness,
        double wallHeight,
        double gripWidth,
        double gripHeight,
        double embossInset = 0,
        double embossHeight = 0,
        CancellationToken cancellationToken = default)
    {
        // Accepts wall thickness 0.4 to 5, wall height 2 to 80, grip width from the wall thickness
        // up to 12, and grip height from 0.8 up to the wall height; anything else throws.
        if (wallThickness is < 0.4 or > 5.0 || wallHeight < 2 || wallHeight > 80 || gripWidth < wallThickness || gripWidth > 12 || gripHeight < 0.8 || gripHeight > wallHeight)
        {
            throw new ArgumentOutOfRangeException(nameof(wallThickness));
        }

        // Offsets of plus and minus half the thickness centre the wall on the outline: thickness 1
        // gives a band from 0.5 inside to 0.5 outside.
        var outerContours = CadContourOperations.Offset(contours, wallThickness / 2, JoinType.Round, cancellationToken: cancellationToken);
        var innerContours = CadContourOperations.Offset(contours, -wallThickness / 2, JoinType.Round, cancellationToken: cancellationToken);
        var ring = outerContours.Concat(innerContours).ToArray();
        var cuttingWall = CadContourExtruder.Extrude(ring, wallHeight, SvgFillRule.EvenOdd, cancellationToken: cancellationToken);
        var gripOuter = CadContourOperations.Offset(contours, gripWidth, JoinType.Round, cancellationToken: cancellationToken);
        // The grip reaches inward by the larger of the wall thickness and half the grip width:
        // grip 6 with wall 1 spans from 3 inside to 6 outside.
        var gripInner = CadContourOperations.Offset(contours, -Math.Max(wallThickness, gripWidth / 2), JoinType.Round, cancellationToken: cancellationToken);
        var gripRing = CadContourExtruder.Extrude(gripOuter.Concat(gripInner).ToArray(), gripHeight, SvgFillRule.EvenOdd, cancellationToken: cancellationToken);

        CadMeshData? embossingWall = null;
        // Setting either emboss value turns the embossing wall on, so both must then be valid.
        if (embossInset > 0 || embossHeight > 0)
        {
            if (embossInset < wallThickness * 2 || embossHeight <= 0 || embossHeight >= wallHeight)
            {
                throw new ArgumentException("压印壁必须与切割壁保持足够间距且低于切割壁。", nameof(embossInset));
            }

            // The embossing wall is a band one wall thick centred on the outline shrunk by the
            // inset.
            var embossOuter = CadContourOperations.Offset(contours, -embossInset, JoinType.Round, cancellationToken: cancellationToken);
            var embossInner = CadContourOperations.Offset(embossOuter, wallThickness / 2, JoinType.Round, cancellationToken: cancellationToken);
            var embossOuterLine = CadContourOperations.Offset(embossOuter, -wallThickness / 2, JoinType.Round, cancellationToken: cancellationToken);
            embossingWall = CadContourExtruder.Extrude(embossInner.Concat(embossOuterLine).ToArray(), embossHeight, SvgFillRule.EvenOdd, cancellationToken: cancellationToken);
        }

        return new(cuttingWall, embossingWall, gripRing);
    }
}
