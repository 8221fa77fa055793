/*
 * Turns SVG path data into polylines: a regex tokenizes the string, then one loop walks the tokens
 * and keeps a current point, the subpath start and the last control points. Curves become fixed
 * runs of sampled points, and arcs become a sampled ellipse sweep. Local helpers read numbers and
 * flags from the shared token index and append points to the open contour. A contour is finished
 * by Z, by a new M, or at the end of input. A point cap and a finiteness check guard every
 * appended point.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace TorviNia.Importing.Svg;

public static partial class SvgPathFlattener
{
    /// <summary>
    /// Each Bézier is sampled at t = 1/16 … 16/16, so every C, S, Q or T adds up to 16 points.
    /// </summary>
    private const int CurveSegments = 16;
    /// <summary>
    /// The cap counts the open contour plus all finished ones, so it bounds the whole result and
    /// not one subpath.
    /// </summary>
    private const int MaximumPoints = 200_000;

    /// <summary>
    /// Open subpaths are kept too, but only those with three or more points, since fewer cannot
    /// enclose an area.
    /// </summary>
    public static IReadOnlyList<Vector2[]> Flatten(string pathData)
    {
        var contours = FlattenSubpaths(pathData)
            .Where(item => item.Points.Length >= 3)
            .Select(item => item.Points)
            .ToArray();
        if (contours.Length == 0)
            throw new InvalidDataException("SVG path 没有形成至少三点的填充轮廓。");

        return contours;
    }

    /// <summary>
    /// Returns every subpath of at least two points, with a flag saying whether Z closed it or its
    /// end repeated its start.
    /// </summary>
    public static IReadOnlyList<(Vector2[] Points, bool Closed)> FlattenSubpaths(string pathData)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pathData);
        var tokenPattern = PathTokenRegex();
        // Stripping every recognized token leaves only characters the grammar cannot read.
        // Whitespace and commas are the only separators allowed to remain.
        var unsupported = tokenPattern.Replace(pathData, "");
        if (unsupported.Any(character => !char.IsWhiteSpace(character) && character != ','))
            throw new InvalidDataException($"SVG path 包含不支持的命令或字符：{unsupported.Trim()}。");

        var tokens = tokenPattern.Matches(pathData).Select(match => match.Value).ToArray();
        if (tokens.Length == 0)
            throw new InvalidDataException("SVG path 不包含可解析命令。");

        List<(Vector2[] Points, bool Closed)> contours = [];
        List<Vector2> currentContour = [];
        var index = 0;
        var command = '\0';
        var current = Vector2.Zero;
        var start = Vector2.Zero;
        var previousControl = Vector2.Zero;
        var previousQuadraticControl = Vector2.Zero;
        var previousCommand = '\0';

        while (index < tokens.Length)
        {
            // Tokens that are not commands reuse the last command, which is how SVG lets "L 1 2 3
            // 4" draw two lines.
            if (IsCommand(tokens[index]))
            {
                command = tokens[index++][0];
                if (char.ToUpperInvariant(command) == 'Z')
                {
                    // After Z the path restarts at the subpath start. Seeding the new contour with
                    // that point lets drawing continue without an M.
                    FinishContour(true);
                    current = start;
                    AddPoint(start);
                    previousCommand = command;
                    command = '\0';
                    continue;
                }
            }
            else if (command == 0)
            {
                throw new InvalidDataException("SVG path 数值前缺少命令。");
            }

            var relative = char.IsLower(command);
            var upper = char.ToUpperInvariant(command);
            switch (upper)
            {
                case 'M':
                    // Relative coordinates resolve against the point before the segment, which is
                    // why `current` is only updated after reading.
                    var moveTarget = ReadPoint(relative, current);
                    // A lone moveto point with nothing drawn from it is dropped, not emitted as a
                    // contour.
                    if (currentContour.Count >= 2)
                        FinishContour(false);
                    currentContour.Clear();
                    AddPoint(moveTarget);
                    current = moveTarget;
                    start = moveTarget;
                    // Coordinate pairs after a moveto are implicit line commands in the same
                    // relative or absolute mode.
                    command = relative ? 'l' : 'L';
                    break;
                case 'L':
                    var lineTarget = ReadPoint(relative, current);
                    AddPoint(lineTarget);
                    current = lineTarget;
                    break;
                case 'H':
                    var x = Number();
                    if (relative) x += current.X;
                    current = new Vector2(x, current.Y);
                    AddPoint(current);
                    break;
                case 'V':
                    var y = Number();
                    if (relative) y += current.Y;
                    current = new Vector2(current.X, y);
                    AddPoint(current);
                    break;
                case 'C':
                    // All three points of one C are relative to the same start, not chained to
                    // each other.
                    var control1 = ReadPoint(relative, current);
                    var control2 = ReadPoint(relative, current);
                    var cubicTarget = ReadPoint(relative, current);
                    var p0 = current;
                    // Step 0 is skipped because t = 0 equals `current`, which is already the
                    // contour's last point.
                    for (var step = 1; step <= CurveSegments; step++)
                    {
                        var t = step / (float)CurveSegments;
                        var omt = 1 - t;
                        AddPoint(omt * omt * omt * p0 +
                                 3 * omt * omt * t * control1 +
                                 3 * omt * t * t * control2 +
                                 t * t * t * cubicTarget);
                    }

                    current = cubicTarget;
                    // The second control is kept so a following S can mirror it.
                    previousControl = control2;
                    break;
                case 'S':
                    // The first control mirrors the previous second control only after C or S;
                    // otherwise it equals the current point. For example, current (10,10) and
                    // previous control (8,6) give (12,14).
                    var s2 = char.ToUpperInvariant(previousCommand) is 'C' or 'S';
                    var reflected = s2 ? current * 2 - previousControl : current;
                    var secondControl = ReadPoint(relative, current);
                    var secondTarget = ReadPoint(relative, current);
                    var s = current;
                    for (var step = 1; step <= CurveSegments; step++)
                    {
                        var t = step / (float)CurveSegments;
                        var omt = 1 - t;
                        AddPoint(omt * omt * omt * s +
                                 3 * omt * omt * t * reflected +
                                 3 * omt * t * t * secondControl +
                                 t * t * t * secondTarget);
                    }

                    current = secondTarget;
                    previousControl = secondControl;
                    break;
                case 'Q':
                    var quadraticControl = ReadPoint(relative, current);
                    var quadraticTarget = ReadPoint(relative, current);
                    var q = current;
                    for (var step = 1; step <= CurveSegments; step++)
                    {
                        var t = step / (float)CurveSegments;
                        var omt = 1 - t;
                        AddPoint(omt * omt * q + 2 * omt * t * quadraticControl + t * t * quadraticTarget);
                    }

                    current = quadraticTarget;
                    previousQuadraticControl = quadraticControl;
                    break;
                case 'T':
                    // Same rule as S, but for quadratics. A T's own reflected control is stored so
                    // that a chain of T commands keeps reflecting.
                    var t2 = char.ToUpperInvariant(previousCommand) is 'Q' or 'T';
                    var reflectedQuadratic = t2 ? current * 2 - previousQuadraticControl : current;
                    var smoothTarget = ReadPoint(relative, current);
                    var smoothStart = current;
                    for (var step = 1; step <= CurveSegments; step++)
                    {
                        var value = step / (float)CurveSegments;
                        var omt = 1 - value;
                        AddPoint(omt * omt * smoothStart + 2 * omt * value * reflectedQuadratic +
                                 value * value * smoothTarget);
                    }

                    current = smoothTarget;
                    previousQuadraticControl = reflectedQuadratic;
                    break;
                case 'A':
                    // Negative radii are taken by magnitude.
                    var rx = MathF.Abs(Number());
                    var ry = MathF.Abs(Number());
                    var rotation = Number();
                    var largeArc = Flag();
                    var sweep = Flag();
                    var arcTarget = ReadPoint(relative, current);
                    FlattenArc(current, arcTarget, rx, ry, rotation, largeArc, sweep, AddPoint);
                    current = arcTarget;
                    break;
                default:
                    throw new InvalidDataException($"SVG path 命令 {command} 尚不支持。");
            }

            previousCommand = command;
        }

        FinishContour(false);
        return contours;

        float Number()
        {
            // Running into a command letter or the end means the current command got too few
            // numbers.
            if (index >= tokens.Length || IsCommand(tokens[index]))
                throw new InvalidDataException($"SVG path 命令 {command} 参数不足。");

            if (!float.TryParse(tokens[index++], NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
                !float.IsFinite(number))
                throw new InvalidDataException("SVG path 包含无效数值。");

            return number;
        }

        bool Flag()
        {
            // A flag is a single digit, so "01" or "11.5" carries the next values after it.
            if (index < tokens.Length && !IsCommand(tokens[index]))
            {
                var token = tokens[index];
                // Splitting works only on a leading 0 or 1 followed by more number text. For
                // example, "11.5" yields flag 1, leaves "1.5", and that in turn yields 1 and ".5".
                // A token like "1." or "1e3" is parsed whole instead.
                if (token.Length > 1 && token[0] is '0' or '1' && token[1..] != "." && !char.IsAsciiLetter(token[1]))
                {
                    tokens[index] = token[1..];
                    return token[0] == '1';
                }
            }

            return Number() != 0;
        }

        Vector2 ReadPoint(bool isRelative, Vector2 origin)
        {
            var point = new Vector2(Number(), Number());
            return isRelative ? origin + point : point;
        }

        void AddPoint(Vector2 point)
        {
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y))
                throw new InvalidDataException("SVG path 计算得到无效坐标。");

            // Points within 1e-4 of the previous one are dropped. This keeps zero-length segments
            // and repeated curve samples from creating duplicates.
            if (currentContour.Count != 0 && Vector2.DistanceSquared(currentContour[^1], point) <= 0.00000001f)
                return;

            currentContour.Add(point);
            if (currentContour.Count + contours.Sum(item => item.Points.Length) > MaximumPoints)
                throw new InvalidDataException("SVG path 超过 200000 点安全上限。");
        }

        void FinishContour(bool closed)
        {
            // A final point equal to the first is removed, so closed contours never list their
            // start twice.
            var duplicateEnd = currentContour.Count > 1 &&
                               Vector2.DistanceSquared(currentContour[0], currentContour[^1]) <= 0.00000001f;
            if (duplicateEnd)
                currentContour.RemoveAt(currentContour.Count - 1);

            if (currentContour.Count >= 2)
                contours.Add((currentContour.ToArray(), closed || (duplicateEnd && currentContour.Count >= 3)));

            currentContour.Clear();
        }
    }

    /// <summary>
    /// Converts the endpoint form of an elliptical arc to center form, then samples the sweep.
    /// Points are delivered through `addPoint`, so they go through the same checks as every other
    /// point.
    /// </summary>
    private static void FlattenArc(
        Vector2 start,
        Vector2 end,
        float radiusX,
        float radiusY,
        float rotationDegrees,
        bool largeArc,
        bool sweep,
        Action<Vector2> addPoint)
    {
        // Zero radii or coinciding endpoints degrade to a straight line to the end.
        if (radiusX <= 0.000001f || radiusY <= 0.000001f || Vector2.DistanceSquared(start, end) <= 0.00000001f)
        {
            addPoint(end);
            return;
        }

        var angle = rotationDegrees * Math.PI / 180.0;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        var dx = (start.X - end.X) / 2.0;
        var dy = (start.Y - end.Y) / 2.0;
        // (x1, y1) is the half-chord rotated into the ellipse's own axes.
        var x1 = cos * dx + sin * dy;
        var y1 = -sin * dx + cos * dy;
        var rx = (double)radiusX;
        var ry = (double)radiusY;
        var lambda = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
        // Radii too small to span the endpoints are scaled up just enough. For example, start
        // (0,0), end (10,0) and radius 1 give lambda 25, so the radii become 5 and the center
        // lands at (5,0).
        if (lambda > 1)
        {
            var scale = Math.Sqrt(lambda);
            rx *= scale;
            ry *= scale;
        }

        var numerator = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
        var denominator = rx * rx * y1 * y1 + ry * ry * x1 * x1;
        var sign = largeArc == sweep ? -1 : 1;
        // A zero or slightly negative numerator from rounding is clamped to 0 so the square root
        // stays real. The sign picks which of the two candidate centers matches the large-arc and
        // sweep flags.
        var coefficient = denominator <= double.Epsilon ? 0 : sign * Math.Sqrt(Math.Max(0, numerator / denominator));
        var cx1 = coefficient * rx * y1 / ry;
        var cy1 = coefficient * -ry * x1 / rx;
        var centerX = cos * cx1 - sin * cy1 + (start.X + end.X) / 2.0;
        var centerY = sin * cx1 + cos * cy1 + (start.Y + end.Y) / 2.0;
        var startAngle = VectorAngle(1, 0, (x1 - cx1) / rx, (y1 - cy1) / ry);
        var deltaAngle = VectorAngle((x1 - cx1) / rx, (y1 - cy1) / ry, (-x1 - cx1) / rx, (-y1 - cy1) / ry);
        // The raw angle lies within ±π. It is shifted by a full turn when its direction disagrees
        // with the sweep flag, which yields the large or small arc as required.
        if (!sweep && deltaAngle > 0)
            deltaAngle -= 2 * Math.PI;
        else if (sweep && deltaAngle < 0)
            deltaAngle += 2 * Math.PI;

        // One segment per π/16 of sweep, clamped to 4–128. For example, a half turn gives 16
        // segments and a full turn gives 32.
        var segments = Math.Clamp((int)Math.Ceiling(Math.Abs(deltaAngle) / (Math.PI / 16)), 4, 128);
        for (var step = 1; step <= segments; step++)
        {
            var point = startAngle + deltaAngle * step / segments;
            var cosPoint = Math.Cos(point);
            var sinPoint = Math.Sin(point);
            addPoint(new Vector2(
                (float)(centerX + cos * rx * cosPoint - sin * ry * sinPoint),
                (float)(centerY + sin * rx * cosPoint + cos * ry * sinPoint)));
        }
    }

    /// <summary>
    /// Signed angle from u to v. The acos input is clamped because rounding can push the cosine
    /// slightly past ±1. The cross product's sign gives the direction.
    /// </summary>
    private static double VectorAngle(double ux, double uy, double vx, double vy)
    {
        var dot = ux * vx + uy * vy;
        var length = Math.Sqrt((ux * ux + uy * uy) * (vx * vx + vy * vy));
        var angle = Math.Acos(Math.Clamp(dot / length, -1.0, 1.0));
        return ux * vy - uy * vx < 0 ? -angle : angle;
    }

    /// <summary>
    /// A token is a command only when it is a single ASCII letter. The regex never produces longer
    /// letter tokens.
    /// </summary>
    private static bool IsCommand(string token) => token.Length == 1 && char.IsAsciiLetter(token[0]);

    /// <summary>
    /// Numbers may run together without separators: "10-5" splits into "10" and "-5", and ".5.5"
    /// into ".5" and ".5".
    /// </summary>
    [GeneratedRegex(@"[AaCcHhLlMmQqSsTtVvZz]|[-+]?(?:\d*\.\d+|\d+\.?)(?:[eE][-+]?\d+)?",
        RegexOptions.CultureInvariant)]
    private static partial Regex PathTokenRegex();
}

/// <summary>
/// Holds one flattened subpath together with the element it came from, whether it is closed or
/// filled, and its stroke width.
/// </summary>
public sealed record SvgSourceSubpath(
    string ElementName,
    string Kind,
    int ElementIndex,
    Vector2[] Points,
    bool Closed,
    bool Filled,
    double StrokeWidth);

/// <summary>
/// Groups all subpaths of one source with its unit, millimeters per unit, viewBox numbers and
/// diagnostic messages.
/// </summary>
public sealed record SvgSourceDocument(
    IReadOnlyList<SvgSourceSubpath> Subpaths,
    string Unit,
    double UnitMillimeters,
    double[] ViewBox,
    IReadOnlyList<string> Diagnostics);
