using System.Numerics;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Geometry.Contours;

namespace TorviNia.Geometry.Templates.Creative;

public static class OrnamentGenerator
{
    public static CadMeshData Generate(
        IReadOnlyList<Vector2[]> contours,
        double border,
        double thickness,
        double holeDiameter,
        CancellationToken cancellationToken = default)
    {
        var expanded = CadContourOperations.Offset(contours, border, JoinType.Round, cancellationToken: cancellationToken);
        var points = expanded.SelectMany(item => item).ToArray();
        var top = points.Max(point => point.Y);
        // Points within one border width of the top, or 0.1 if the border is smaller, taken along the
        // unbroken run of the outline through its highest point, set the span whose middle centres the hole.
        var threshold = top - Math.Max((float)border, 0.1f);
        var topContour = expanded.Select(item => item.ToArray()).First(item => item.Any(point => point.Y == top));
        var peak = Array.FindIndex(topContour, point => point.Y == top);
        var topPoints = new List<Vector2>();
        for (var step = 0; step < topContour.Length && topContour[(peak + step) % topContour.Length].Y >= threshold; step++)
        {
            topPoints.Add(topContour[(peak + step) % topContour.Length]);
        }

        for (var step = 1; step < topContour.Length && topContour[(peak - step + topContour.Length) % topContour.Length].Y >= threshold; step++)
        {
            topPoints.Add(topContour[(peak - step + topContour.Length) % topContour.Length]);
        }
        var centerX = (topPoints.Min(point => point.X) + topPoints.Max(point => point.X)) / 2f;
        var radius = holeDiameter / 2.0;
        // The border must leave at least 0.8 beyond the hole radius, and the hole radius must be
        // at least 0.8.
        if (border < radius + 0.8 || thickness < 0.6 || radius < 0.8)
        {
            throw new ArgumentException("挂孔与边框尺寸冲突。", nameof(holeDiameter));
        }

        // The hole is a 48-sided circle whose centre sits below the top by the larger of radius
        // plus 0.4 and the smaller of 60 percent of the border and the border less radius plus 0.4.
        var hole = Enumerable.Range(0, 48)
            .Select(index => index * Math.PI * 2 / 48)
            .Select(angle => new Vector2(
                centerX + (float)(radius * Math.Cos(angle)),
                top - (float)Math.Max(radius + 0.4, Math.Min(border * 0.6, border - radius - 0.4)) + (float)(radius * Math.Sin(angle))))
            .ToArray();
        var contoursWithHole = expanded.Concat([hole]).ToArray();
        return CadContourExtruder.Extrude(contoursWithHole, thickness, SvgFillRule.EvenOdd, cancellationToken: cancellationToken);
    }
}
