/*
 * Turns a scribble document of freehand strokes, rectangles, ellipses and eraser strokes into
 * closed millimetre contours, and Build extrudes them to a given thickness. BuildContours scales
 * canvas coordinates to the target size, flips Y so it points up, and turns each element into
 * Clipper integer paths at 10000 units per millimetre. Drawing paths are unioned, the union of
 * eraser paths is subtracted, and the result is converted back to millimetres. Tiny contours are
 * then dropped and the rest are centred on their bounding box. Simplify is a separate
 * Douglas–Peucker polyline reducer that shares no state with the rest.
 */
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using System.Numerics;

namespace TorviNia.Geometry;

public static class CadScribbleGeometryBuilder
{
    /// <summary>
    /// One millimetre maps to 10000 Clipper units, a resolution of 0.0001 mm; the same value also
    /// serves as the 10000 mm limit on sizes.
    /// </summary>
    private const double IntegerUnitsPerMillimeter = 10000;
    private const double MinimumAreaSquareMillimeters = 0.01;
    private const double MinimumEdgeLengthMillimeters = 0.01;

    public static CadMeshData Build(
        CadScribbleDocument document,
        double targetWidth,
        double targetHeight,
        double thickness)
    {
        // Thickness must lie in (0, 10000] mm, and NaN or infinity fails IsFinitePositive.
        if (!IsFinitePositive(thickness) || thickness > IntegerUnitsPerMillimeter)
        {
            throw new InvalidDataException("手绘厚度必须位于 0 到 10000 mm。");
        }

        return CadContourExtruder.Extrude(BuildContours(document, targetWidth, targetHeight), thickness, SvgFillRule.NonZero);
    }

    public static Vector2[][] BuildContours(
        CadScribbleDocument document,
        double targetWidth,
        double targetHeight,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Validation runs before document.Width and document.Height are used as divisors below.
        CadGeneratedSourceValidator.Validate(document);
        if (!IsFinitePositive(targetWidth) || !IsFinitePositive(targetHeight) ||
            targetWidth > IntegerUnitsPerMillimeter || targetHeight > IntegerUnitsPerMillimeter)
        {
            throw new InvalidDataException("手绘成品宽、高和厚度必须位于 0 到 10000 mm。");
        }

        // Example: a 200-unit-wide canvas with a 100 mm target gives scaleX 0.5 mm per canvas
        // unit.
        var scaleX = targetWidth / document.Width;
        var scaleY = targetHeight / document.Height;
        // Stroke widths use one averaged scale, so with scaleX 0.5 and scaleY 1.5 a stroke is
        // widened by 1.0 in both directions.
        var strokeScale = (scaleX + scaleY) / 2;
        var paths = new Paths64();
        var erasePaths = new Paths64();
        foreach (var element in document.Elements)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var elementPaths = CreateElementPaths(element, document.Mode, document.Height, scaleX, scaleY, strokeScale);
            // Erasers are collected apart from the other elements, so they cut the union of all
            // drawn shapes whatever their drawing order.
            if (element.Tool == CadScribbleTool.Eraser)
            {
                erasePaths.AddRange(elementPaths);
            }
            else
            {
                paths.AddRange(elementPaths);
            }
        }

        if (paths.Count == 0)
        {
            throw new InvalidDataException("手绘没有可生成的正轮廓。");
        }

        // A NonZero union merges overlapping strokes and shapes into single outlines before any
        // erasing.
        var result = Clipper.Union(paths, FillRule.NonZero);
        if (erasePaths.Count > 0)
        {
            var erasers = Clipper.Union(erasePaths, FillRule.NonZero);
            result = Clipper.Difference(result, erasers, FillRule.NonZero);
        }

        if (result.Count == 0)
        {
            throw new InvalidDataException("橡皮擦移除了全部手绘轮廓。");
        }

        // Contours with fewer than 3 points or an absolute area under 0.01 mm² are dropped; the
        // absolute value keeps holes of either winding.
        var contours = result
            .Select(ToMillimeterContour)
            .Where(contour => contour.Length >= 3 &&
                              Math.Abs(SignedArea(contour)) >= MinimumAreaSquareMillimeters)
            .ToArray();

        if (contours.Length == 0)
        {
            throw new InvalidDataException("手绘轮廓面积过小或已经退化。");
        }

        // The centre is the middle of the bounding box, not the centroid: an X range of 10..30
        // gives 20, so the result spans -10..10.
        var all = contours.SelectMany(contour => contour).ToArray();
        var center = new Vector2(
            (all.Min(point => point.X) + all.Max(point => point.X)) / 2,
            (all.Min(point => point.Y) + all.Max(point => point.Y)) / 2);
        var centred = contours.Select(contour => contour
            .Select(point => point - center)
            .ToArray()).ToArray();
        cancellationToken.ThrowIfCancellationRequested();
        return centred;
    }

    /// <summary>
    /// Runs iterative Douglas–Peucker with an explicit stack: the endpoints are always kept, and
    /// within each span the farthest point is kept if it lies beyond tolerance from the chord,
    /// which then splits the span.
    /// </summary>
    public static CadVector2[] Simplify(
        IReadOnlyList<CadVector2> points,
        double tolerance)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (!double.IsFinite(tolerance) || tolerance < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance));
        }

        if (points.Count <= 2)
        {
            return points.ToArray();
        }

        var keep = new bool[points.Count];
        keep[0] = true;
        keep[^1] = true;
        var stack = new Stack<(int first, int last)>();
        stack.Push((0, points.Count - 1));
        var toleranceSquared = tolerance * tolerance;

        while (stack.Count > 0)
        {
            var (first, last) = stack.Pop();
            var farthestDistance = 0.0;
            var farthestIndex = -1;
            for (var index = first + 1; index < last; index++)
            {
                var distance = DistanceToSegmentSquared(points[index], points[first], points[last]);
                if (distance > farthestDistance)
                {
                    farthestDistance = distance;
                    farthestIndex = index;
                }
            }

            // An index of -1 means the span has no interior points or all of them lie exactly on
            // the chord.
            if (farthestIndex < 0 || farthestDistance <= toleranceSquared)
            {
                continue;
            }

            keep[farthestIndex] = true;
            stack.Push((first, farthestIndex));
            stack.Push((farthestIndex, last));
        }

        // Kept points come back in their original order.
        return points.Where((_, index) => keep[index]).ToArray();
    }

    private static Paths64 CreateElementPaths(
        CadScribbleElement element,
        CadScribbleMode mode,
        double canvasHeight,
        double scaleX,
        double scaleY,
        double strokeScale)
    {
        var points = element.Points;
        if (points.Length < 2)
        {
            throw new InvalidDataException("手绘元素至少需要两个点。");
        }

        // Rectangles and ellipses use only the first and last points as opposite corners; any
        // points in between are ignored.
        if (element.Tool is CadScribbleTool.Rectangle or CadScribbleTool.Ellipse)
        {
            var shape = element.Tool == CadScribbleTool.Rectangle
                ? CreateRectangle(points[0], points[^1], canvasHeight, scaleX, scaleY)
                : CreateEllipse(points[0], points[^1], canvasHeight, scaleX, scaleY);
            return [shape];
        }

        var path = ToPath(points, canvasHeight, scaleX, scaleY);
        // Eraser strokes never take this branch, so in contour mode they are still inflated like
        // ordinary strokes.
        if (mode == CadScribbleMode.Contour && element.Tool != CadScribbleTool.Eraser)
        {
            // Closing tolerance is the scaled stroke width, at least 0.2 mm; for example, width 4
            // at scale 0.5 allows a 2 mm gap between start and end.
            var closingDistance = Math.Max(element.StrokeWidth * strokeScale, 0.2);
            var start = ToMillimeter(path[0]);
            var end = ToMillimeter(path[^1]);
            if (Vector2.Distance(start, end) > closingDistance)
            {
                throw new InvalidDataException("轮廓模式的开放轨迹没有闭合。");
            }

            // Snapping the last point onto the first closes the ring exactly;
            // ValidateSimpleContour counts edges as Count - 1 on that basis.
            path[^1] = path[0];
            ValidateSimpleContour(path);
            // Reversal gives every contour-mode outline the same positive winding as the
            // rectangles and ellipses.
            if (!Clipper.IsPositive(path))
            {
                path.Reverse();
            }
            return [path];
        }

        // Radius is half the scaled width in mm; for example, width 0.04 at scale 0.5 gives 0.01
        // and is rejected.
        var radius = element.StrokeWidth * strokeScale / 2;
        if (radius <= MinimumAreaSquareMillimeters)
        {
            throw new InvalidDataException("手绘笔画宽度过小。");
        }

        // Offsets in integer units with round joins and ends, so each polyline becomes a
        // capsule-shaped band around its path.
        return Clipper.InflatePaths(
            [path],
            radius * IntegerUnitsPerMillimeter,
            JoinType.Round,
            EndType.Round,
            miterLimit: 2);
    }

    private static Path64 CreateRectangle(
        CadVector2 first,
        CadVector2 second,
        double canvasHeight,
        double scaleX,
        double scaleY)
    {
        var left = Math.Min(first.X, second.X) * scaleX;
        var right = Math.Max(first.X, second.X) * scaleX;
        // Y is flipped as canvasHeight - y: on a 100-high canvas, y 20 becomes 80 before scaling.
        var top = (canvasHeight - first.Y) * scaleY;
        var bottom = (canvasHeight - second.Y) * scaleY;
        var minimumY = Math.Min(top, bottom);
        var maximumY = Math.Max(top, bottom);
        // Each side must be at least 0.1 mm after scaling.
        if (right - left < 0.1 ||
            maximumY - minimumY < 0.1)
        {
            throw new InvalidDataException("矩形轮廓过小。");
        }

        // Vertex order runs counterclockwise in Y-up space, which gives positive area.
        return
        [
            ToPoint(left, minimumY),
            ToPoint(right, minimumY),
            ToPoint(right, maximumY),
            ToPoint(left, maximumY)
        ];
    }

    private static Path64 CreateEllipse(
        CadVector2 first,
        CadVector2 second,
        double canvasHeight,
        double scaleX,
        double scaleY)
    {
        var centerX = (first.X + second.X) * scaleX / 2;
        var firstY = (canvasHeight - first.Y) * scaleY;
        var secondY = (canvasHeight - second.Y) * scaleY;
        var centerY = (firstY + secondY) / 2;
        var radiusX = Math.Abs(second.X - first.X) * scaleX / 2;
        // The absolute value is needed because the flipped Y values may come in either order.
        var radiusY = Math.Abs(secondY - firstY) / 2;
        if (radiusX < 0.05 || radiusY < 0.05)
        {
            throw new InvalidDataException("椭圆轮廓过小。");
        }

        // A fixed 64-vertex counterclockwise polygon, starting at the rightmost point,
        // approximates the ellipse.
        var path = new Path64(64);
        for (var index = 0; index < 64; index++)
        {
            var angle = Math.PI * 2 * index / 64;
            path.Add(ToPoint(centerX + radiusX * Math.Cos(angle), centerY + radiusY * Math.Sin(angle)));
        }

        return path;
    }

    private static Path64 ToPath(
        IEnumerable<CadVector2> points,
        double canvasHeight,
        double scaleX,
        double scaleY)
    {
        var path = new Path64();
        Point64? previous = null;
        foreach (var point in points)
        {
            var converted = ToPoint(point.X * scaleX, (canvasHeight - point.Y) * scaleY);
            // Consecutive points that round to the same integer point, closer than about 0.0001
            // mm, are collapsed.
            if (previous is not null && previous.Value.X == converted.X && previous.Value.Y == converted.Y)
            {
                continue;
            }

            path.Add(converted);
            previous = converted;
        }

        // A stroke that collapses to a single point is rejected here, before it can be offset or
        // closed.
        if (path.Count < 2)
        {
            throw new InvalidDataException("手绘轨迹去重后不足两个点。");
        }

        return path;
    }

    private static Point64 ToPoint(double x, double y)
    {
        var scaledX = x * IntegerUnitsPerMillimeter;
        var scaledY = y * IntegerUnitsPerMillimeter;
        // Coordinates are bounds-checked before conversion, and checked makes any remaining long
        // overflow throw instead of wrapping.
        if (!double.IsFinite(scaledX) || !double.IsFinite(scaledY) ||
            Math.Abs(scaledX) > 2.305843009213694E18 || Math.Abs(scaledY) > 2.305843009213694E18)
        {
            throw new InvalidDataException("手绘坐标超出安全整数范围。");
        }

        return checked(new Point64((long)Math.Round(scaledX), (long)Math.Round(scaledY)));
    }

    private static Vector2[] ToMillimeterContour(Path64 path) =>
        path.Select(ToMillimeter).ToArray();

    /// <summary>
    /// Casting to float keeps only about seven significant digits, so large coordinates lose
    /// sub-unit precision.
    /// </summary>
    private static Vector2 ToMillimeter(Point64 point) =>
        new((float)(point.X / IntegerUnitsPerMillimeter), (float)(point.Y / IntegerUnitsPerMillimeter));

    /// <summary>
    /// Shoelace formula, positive for counterclockwise order; the unit square
    /// (0,0),(1,0),(1,1),(0,1) gives 1.
    /// </summary>
    private static double SignedArea(Vector2[] contour)
    {
        var area = 0.0;
        for (var index = 0; index < contour.Length; index++)
        {
            var first = contour[index];
            var second = contour[(index + 1) % contour.Length];
            area += first.X * second.Y - second.X * first.Y;
        }

        return area / 2;
    }

    /// <summary>
    /// Expects a closed path whose last point equals its first, and checks every non-adjacent pair
    /// of edges, which takes quadratic time.
    /// </summary>
    private static void ValidateSimpleContour(Path64 path)
    {
        var edgeCount = path.Count - 1;
        if (edgeCount < 3)
        {
            throw new InvalidDataException("轮廓模式至少需要三个有效边。");
        }

        // 100 integer units equal 0.01 mm, matching MinimumEdgeLengthMillimeters.
        var minimumEdgeLength = 100.0;
        for (var firstIndex = 0; firstIndex < edgeCount; firstIndex++)
        {
            var firstStart = path[firstIndex];
            var firstEnd = path[firstIndex + 1];
            if (Distance(firstStart, firstEnd) < minimumEdgeLength)
            {
                throw new InvalidDataException("轮廓包含过短或重复的边。");
            }

            for (var secondIndex = firstIndex + 1; secondIndex < edgeCount; secondIndex++)
            {
                // Neighbouring edges, including the first and last edges joined at the closing
                // vertex, share a vertex and would always register as touching.
                if (secondIndex == firstIndex + 1 ||
                    (firstIndex == 0 && secondIndex == edgeCount - 1))
                {
                    continue;
                }

                if (SegmentsIntersect(firstStart, firstEnd, path[secondIndex], path[secondIndex + 1]))
                {
                    throw new InvalidDataException("轮廓存在自相交。");
                }
            }
        }
    }

    private static double Distance(Point64 first, Point64 second)
    {
        var deltaX = second.X - (double)first.X;
        var deltaY = second.Y - (double)first.Y;
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }

    /// <summary>
    /// Reports a proper crossing when each segment's endpoints lie on opposite sides of the other;
    /// otherwise a near-zero orientation plus OnSegment catches touching and collinear overlap.
    /// </summary>
    private static bool SegmentsIntersect(Point64 first, Point64 second, Point64 third, Point64 fourth)
    {
        var firstOrientation = Orientation(first, second, third);
        var secondOrientation = Orientation(first, second, fourth);
        var thirdOrientation = Orientation(third, fourth, first);
        var fourthOrientation = Orientation(third, fourth, second);
        if ((firstOrientation > 0.000001 && secondOrientation < -0.000001 ||
             firstOrientation < -0.000001 && secondOrientation > 0.000001) &&
            (thirdOrientation > 0.000001 && fourthOrientation < -0.000001 ||
             thirdOrientation < -0.000001 && fourthOrientation > 0.000001))
        {
            return true;
        }

        return Math.Abs(firstOrientation) <= 0.000001 && OnSegment(first, second, third) ||
                Math.Abs(secondOrientation) <= 0.000001 && OnSegment(first, second, fourth) ||
                Math.Abs(thirdOrientation) <= 0.000001 && OnSegment(third, fourth, first) ||
                Math.Abs(fourthOrientation) <= 0.000001 && OnSegment(third, fourth, second);
    }

    /// <summary>
    /// The cross product, twice the signed triangle area, is positive when third lies left of the
    /// line from first to second.
    /// </summary>
    private static double Orientation(Point64 first, Point64 second, Point64 third) =>
        (second.X - (double)first.X) * (third.Y - (double)first.Y) -
        (second.Y - (double)first.Y) * (third.X - (double)first.X);

    /// <summary>
    /// Only a bounding-box test, so it is meaningful just when collinearity has already been
    /// established.
    /// </summary>
    private static bool OnSegment(Point64 first, Point64 second, Point64 point) =>
        point.X >= Math.Min(first.X, second.X) && point.X <= Math.Max(first.X, second.X) &&
        point.Y >= Math.Min(first.Y, second.Y) && point.Y <= Math.Max(first.Y, second.Y);

    /// <summary>
    /// The projection is clamped to the segment ends; a near-zero-length segment is measured as a
    /// point.
    /// </summary>
    private static double DistanceToSegmentSquared(CadVector2 point, CadVector2 first, CadVector2 second)
    {
        var deltaX = second.X - first.X;
        var deltaY = second.Y - first.Y;
        var lengthSquared = deltaX * deltaX + deltaY * deltaY;
        if (lengthSquared <= 0.000000000001)
        {
            var pointDeltaX = point.X - first.X;
            var pointDeltaY = point.Y - first.Y;
            return pointDeltaX * pointDeltaX + pointDeltaY * pointDeltaY;
        }

        var ratio = Math.Clamp(
            ((point.X - first.X) * deltaX + (point.Y - first.Y) * deltaY) / lengthSquared,
            0,
            1);
        var closestX = first.X + ratio * deltaX;
        var closestY = first.Y + ratio * deltaY;
        var finalDeltaX = point.X - closestX;
        var finalDeltaY = point.Y - closestY;
        return finalDeltaX * finalDeltaX + finalDeltaY * finalDeltaY;
    }

    /// <summary>
    /// NaN, infinities, zero and negative values all return false.
    /// </summary>
    private static bool IsFinitePositive(double value) => double.IsFinite(value) && value > 0;
}
