/*
 * Turns a G2/G3 arc move into a center, radius, start angle, signed sweep and segment count for
 * drawing a preview polyline. Create checks the inputs and finds the center from either R or I/J.
 * It then sets the sweep sign from the direction, adds any extra full turns, and picks a segment
 * count. PointAt walks indices 0 to SegmentCount.
 */
using System.IO;
using System.Linq;

namespace Brinelor.Desktop.Slicing;

internal sealed record GCodeArcGeometry(
    double CenterX,
    double CenterY,
    double Radius,
    double StartAngle,
    double Sweep,
    double EndX,
    double EndY,
    int SegmentCount)
{
    /// <summary>
    /// The arc length includes any extra full circles, because they are part of Sweep.
    /// </summary>
    internal double Length => Radius * Math.Abs(Sweep);

    /// <summary>
    /// The last index returns the stored end point, so the polyline ends exactly there and not at a
    /// rounded trig result.
    /// </summary>
    internal (double X, double Y) PointAt(int index) => index == SegmentCount
        ? (EndX, EndY)
        : (CenterX + Radius * Math.Cos(StartAngle + Sweep * index / SegmentCount),
            CenterY + Radius * Math.Sin(StartAngle + Sweep * index / SegmentCount));

    internal static GCodeArcGeometry Create(
        double startX, double startY, double endX, double endY,
        double? i, double? j, double? r, bool clockwise,
        bool absoluteCenter, double extraCircles)
    {
        // Rejects non-finite values and values above 1e6, extra circles that are not whole numbers
        // from 0 to 100, moves giving both R and I/J, and moves giving neither.
        if (new[] { startX, startY, endX, endY, i ?? 0, j ?? 0, r ?? 0, extraCircles }
                .Any(value => !double.IsFinite(value) || Math.Abs(value) > 1e6)
            || extraCircles is < 0 or > 100 || extraCircles != Math.Floor(extraCircles)
            || (r is not null && (i is not null || j is not null))
            || (r is null && i is null && j is null))
        { throw new InvalidDataException("G2/G3 圆弧的圆心、半径或圈数无效。"); }
        double centerX, centerY, radius;
        var chordX = endX - startX;
        var chordY = endY - startY;
        var chord = Math.Sqrt(chordX * chordX + chordY * chordY);
        if (r is not null)
        {
            radius = Math.Abs(r.Value);
            // A zero-length chord has no unique center for R. Chords up to 3e-3 longer than the
            // diameter are allowed, and the radius is then raised to half the chord.
            if (radius <= 0 || chord <= 1e-6 || chord > 2 * radius + 3e-3)
            { throw new InvalidDataException("G2/G3 的 R 半径不能连接给定起点和终点。"); }
            radius = Math.Max(radius, chord / 2);
            var offset = Math.Sqrt(Math.Max(0, radius * radius - chord * chord / 4));
            var direction = clockwise ? -1.0 : 1.0;
            if (r.Value < 0) { direction = -direction; }
            // The center sits offset along the normal to the chord; a negative R moves it to the
            // other side. Example: start (0,0), end (6,0), R=5, counter-clockwise gives offset 4
            // and center (3,4).
            centerX = (startX + endX) / 2 - direction * chordY / chord * offset;
            centerY = (startY + endY) / 2 + direction * chordX / chord * offset;
        }
        else
        {
            centerX = absoluteCenter ? i.GetValueOrDefault(startX) : startX + i.GetValueOrDefault();
            centerY = absoluteCenter ? j.GetValueOrDefault(startY) : startY + j.GetValueOrDefault();
            radius = Math.Sqrt(Math.Pow(startX - centerX, 2) + Math.Pow(startY - centerY, 2));
            var endRadius = Math.Sqrt(Math.Pow(endX - centerX, 2) + Math.Pow(endY - centerY, 2));
            // The end point may sit off the circle by up to the larger of 0.05 and 0.1% of the
            // radius.
            if (radius <= 1e-6 || Math.Abs(endRadius - radius) > Math.Max(0.05, radius * 1e-3))
            { throw new InvalidDataException("G2/G3 的 I/J 圆心与起终点不一致。"); }
        }

        var start = Math.Atan2(startY - centerY, startX - centerX);
        var sweep = Math.Atan2(endY - centerY, endX - centerX) - start;
        // 终点同角只视为完整圆；弦长已由上述容差校验。
        if (clockwise) { if (sweep >= -1e-9) { sweep -= 2 * Math.PI; } }
        else if (sweep <= 1e-9) { sweep += 2 * Math.PI; }
        // Each extra circle adds one full turn in the direction of travel.
        sweep += (clockwise ? -1.0 : 1.0) * 2 * Math.PI * extraCircles;
        // This is the largest angle whose arc bulges at most 0.01 from its chord, capped at a
        // quarter turn. The clamp covers radii under 0.005.
        var maximumStep = Math.Min(Math.PI / 2, 2 * Math.Acos(Math.Clamp(1 - 0.01 / radius, -1, 1)));
        // There is also at least one segment per unit of arc length. Example: radius 10 with a
        // quarter turn gives a step of about 0.0894, so 17.56 rounds up to 18, which beats a
        // length of 15.7.
        var exact = Math.Ceiling(Math.Max(Math.Abs(sweep) / maximumStep, radius * Math.Abs(sweep)));
        if (!double.IsFinite(exact) || exact > 16384)
        { throw new InvalidDataException("单条 G2/G3 圆弧超出预览离散预算。"); }
        return new(centerX, centerY, radius, start, sweep, endX, endY, Math.Max(1, (int)exact));
    }
}
