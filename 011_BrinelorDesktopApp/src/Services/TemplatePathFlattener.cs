/*
 * Converts a Skia path into closed polygon rings of Vector2, approximating curves to within the
 * tolerance. Each contour gathers points in ring until Close, which drops a duplicated end point
 * and keeps rings with at least three points. Quadratics are raised to cubics, and cubics are
 * halved by de Casteljau until both control points lie within tolerance of the chord. Conics are
 * split in parameter space using the rational formula. Exceeding 250,000 points or depth 22,
 * non-finite data, a non-positive weight, or an unclosed contour throws InvalidDataException;
 * cancellation is checked once per verb.
 */
using System.Numerics;
using SkiaSharp;

namespace Brinelor.Desktop.App.Services;

public static class TemplatePathFlattener
{
    public static Vector2[][] Flatten(SKPath path, double tolerance, CancellationToken token = default)
    {
        // Rejects NaN, infinity, zero and negative values; a zero tolerance would never satisfy
        // the flatness test.
        if (!double.IsFinite(tolerance) || tolerance <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance));
        }
        var result = new List<Vector2[]>();
        var ring = new List<Vector2>();
        // Counts every point offered to Add, including near-duplicates that are then dropped.
        var points = 0;

        static Vector2 V(SKPoint v) => new(v.X, v.Y);

        void Add(Vector2 v)
        {
            points++;
            if (points > 250_000 || !float.IsFinite(v.X) || !float.IsFinite(v.Y))
            { throw new InvalidDataException("矢量路径无效或超限。"); }
            // A point within 1e-6 of the previous one (squared distance 1e-12) is merged into it.
            if (ring.Count == 0 || Vector2.DistanceSquared(ring[^1], v) > 1e-12) ring.Add(v);
        }

        void Close()
        {
            // A last point within about 1e-5 of the first is dropped as a duplicate closing point.
            // Rings with fewer than three points are discarded silently.
            if (ring.Count > 1 && Vector2.DistanceSquared(ring[0], ring[^1]) < 1e-10) ring.RemoveAt(ring.Count - 1);
            if (ring.Count >= 3) result.Add(ring.ToArray());
            ring.Clear();
        }

        // Perpendicular distance from point to the line through a and b. When a and b nearly
        // coincide, it falls back to the distance from a.
        static double Flat(Vector2 point, Vector2 a, Vector2 b)
        {
            var v = b - a;
            double length = v.Length();
            if (length < 1e-10) return Vector2.Distance(point, a);
            return MathF.Abs(v.X * (a.Y - point.Y) - (a.X - point.X) * v.Y) / length;
        }

        void Cubic(Vector2 a, Vector2 b, Vector2 c, Vector2 d, int depth)
        {
            // Only the end point is added, because the start point is already in ring from the
            // previous verb.
            if (Math.Max(Flat(b, a, d), Flat(c, a, d)) <= tolerance)
            {
                Add(d);
                return;
            }
            if (depth > 22) throw new InvalidDataException("曲线细分超限。");
            var ab = (a + b) / 2f;
            var bc = (b + c) / 2f;
            var cd = (c + d) / 2f;
            var ap = (ab + bc) / 2f;
            var bp = (bc + cd) / 2f;
            var mid = (ap + bp) / 2f;
            Cubic(a, ab, ap, mid, depth + 1);
            Cubic(mid, bp, cd, d, depth + 1);
        }

        void Conic(Vector2 a, Vector2 c, double start, double end, Func<double, Vector2> at, int depth)
        {
            var mid = (start + end) / 2;
            var midPoint = at(mid);
            // Sampling the midpoint and both quarter points gives a flatness check for the conic
            // against its chord.
            if (Math.Max(Flat(midPoint, a, c), Math.Max(Flat(at((start + mid) / 2), a, c), Flat(at((mid + end) / 2), a, c))) <= tolerance)
            {
                Add(c);
                return;
            }
            if (depth > 22) throw new InvalidDataException("有理曲线细分超限。");
            Conic(a, midPoint, start, mid, at, depth + 1);
            Conic(midPoint, c, mid, end, at, depth + 1);
        }

        using var iterator = path.CreateRawIterator();
        var buffer = new SKPoint[4];
        SKPathVerb verb;
        while ((verb = iterator.Next(buffer)) != SKPathVerb.Done)
        {
            token.ThrowIfCancellationRequested();
            switch (verb)
            {
                case SKPathVerb.Move:
                    // Points left over without a Close mean the previous contour was open.
                    if (ring.Count > 1) throw new InvalidDataException("轮廓包含未闭合子路径。");
                    Add(V(buffer[0]));
                    break;
                case SKPathVerb.Line:
                    Add(V(buffer[1]));
                    break;
                case SKPathVerb.Quad:
                    // Degree elevation: each inner control point sits two thirds of the way from
                    // an end point toward the quadratic control point, which gives the same curve
                    // as a cubic.
                    Cubic(V(buffer[0]),
                        V(buffer[0]) + (V(buffer[1]) - V(buffer[0])) * (2f / 3f),
                        V(buffer[2]) + (V(buffer[1]) - V(buffer[2])) * (2f / 3f),
                        V(buffer[2]), 0);
                    break;
                case SKPathVerb.Cubic:
                    Cubic(V(buffer[0]), V(buffer[1]), V(buffer[2]), V(buffer[3]), 0);
                    break;
                case SKPathVerb.Conic:
                    var weight = iterator.ConicWeight();
                    var p0 = V(buffer[0]);
                    var p1 = V(buffer[1]);
                    var p2 = V(buffer[2]);
                    if (!float.IsFinite(weight) || weight <= 0f) throw new InvalidDataException("曲线权重无效。");
                    Conic(p0, p2, 0, 1,
                        t =>
                        {
                            var oneMinusT = 1d - t;
                            // Rational quadratic Bézier. With weight 1 it reduces to an ordinary
                            // quadratic; for example, t=0.5 gives a denominator of
                            // 0.25+0.5+0.25=1.
                            var denominator = oneMinusT * oneMinusT + 2f * weight * oneMinusT * t + t * t;
                            return (p0 * (float)(oneMinusT * oneMinusT)
                                + p1 * (float)(2f * weight * oneMinusT * t)
                                + p2 * (float)(t * t)) / (float)denominator;
                        }, 0);
                    break;
                case SKPathVerb.Close:
                    Close();
                    break;
            }
        }
        // A final contour with more than one point and no Close throws. A trailing lone move point
        // is ignored.
        if (ring.Count > 1) throw new InvalidDataException("轮廓没有闭合。");
        return result.ToArray();
    }
}
