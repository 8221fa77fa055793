/*
 * Builds the body outline as an ellipse with semi-axes a and b, pushed outward along its normal by
 * an offset, and measures signed distance to the bare ellipse. PointCount picks a sample count for
 * Points, which calls Point at evenly spaced parameter angles. Normal gives the same unit
 * direction that Point offsets along.
 */
using System.Collections.Generic;
using System;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>本体の輪郭（楕円とその外側オフセット）。 外側オフセット方式で、端で角を作らない。</summary>
public static class NapkinRingEllipse
{
    public const double ArcTol = 0.01;

    /// <summary>
    /// The step is the angle whose chord sag on a circle of radius outer, about outer·step²/8,
    /// equals 0.01. For example, a=b=50 with offset 0 gives step 0.04 and 2π/0.04 ≈ 157.1, which is
    /// rounded up to a multiple of 8 (160); the count is never below 64.
    /// </summary>
    public static int PointCount(double a, double b, double offset)
    {
        var outer = Math.Max(a, b) + Math.Max(0d, double.IsFinite(offset) ? offset : 0d);
        var step = Math.Sqrt(0.08d / outer);
        var count = 8 * (int)Math.Ceiling(2 * Math.PI / step / 8d);
        return Math.Max(64, count);
    }

    public static (double X, double Y) Point(double a, double b, double offset, double theta)
    {
        var (cos, sin) = (Math.Cos(theta), Math.Sin(theta));
        var (ex, ey) = (cos / a, sin / b);
        var length = Math.Sqrt(ex * ex + ey * ey);
        return (a * cos + offset * ex / length, b * sin + offset * ey / length);
    }

    public static (double X, double Y) Normal(double a, double b, double theta)
    {
        var (nx, ny) = (Math.Cos(theta) / a, Math.Sin(theta) / b);
        var length = Math.Sqrt(nx * nx + ny * ny);
        return (nx / length, ny / length);
    }

    public static IReadOnlyList<(double X, double Y)> Points(double a, double b, double offset, int count)
    {
        // At least 3 points are required, and they are spaced evenly in the parameter angle, not
        // by arc length.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 3);
        var result = new (double X, double Y)[count];
        for (var i = 0; i < count; i++) result[i] = Point(a, b, offset, 2 * Math.PI * i / count);
        return result;
    }

    public static double SignedDistance(double a, double b, double x, double y)
    {
        // Swapping makes a the major semi-axis, so the rest can assume a ≥ b; the result is
        // negative inside the ellipse.
        if (a < b) (a, b, x, y) = (b, a, y, x);
        if (Math.Abs(a - b) < 1e-12) return Math.Sqrt(x * x + y * y) - a;
        var px = Math.Abs(x);
        var py = Math.Abs(y);
        if (py > 0d)
        {
            if (px <= 0d) return py - b;
            var tx = px / a;
            var ty = py / b;
            var g = tx * tx + ty * ty - 1d;
            if (g == 0d) return 0d;
            var r = a / b * (a / b);
            var q = r * tx;
            var lower = ty - 1d;
            var upper = g < 0d ? 0d : Math.Sqrt(q * q + ty * ty) - 1d;
            var root = 0d;
            // Bisects for the root t where (q/(t+r))² + (ty/(t+1))² = 1, starting between ty−1 and
            // either 0 (inside) or √(q²+ty²)−1 (outside). The loop stops once the midpoint can no
            // longer move in floating point.
            for (var i = 0; i < 200; i++)
            {
                root = (lower + upper) / 2d;
                if (root == lower || root == upper) break;
                var vx = q / (root + r);
                var vy = ty / (root + 1d);
                var value = vx * vx + vy * vy - 1d;
                if (value > 0d) lower = root;
                else if (value < 0d) upper = root;
                else break;
            }
            var closestX = r * px / (root + r);
            var closestY = py / (root + 1d);
            var distance = Math.Sqrt((closestX - px) * (closestX - px) + (closestY - py) * (closestY - py));
            return g < 0d ? -distance : distance;
        }
        // On the major axis (py = 0), the nearest point lies off the axis when a·px < a²−b². For
        // example, a=2, b=1 and point (0.5, 0) give cos 1/3, nearest point (0.667, 0.943) and
        // distance −0.957; the centre gives −b.
        var f = a * px;
        var c = a * a - b * b;
        if (f < c)
        {
            var cos = f / c;
            var closestX = a * cos;
            var closestY = b * Math.Sqrt(Math.Max(0d, 1d - cos * cos));
            return -Math.Sqrt((closestX - px) * (closestX - px) + closestY * closestY);
        }
        return px - a;
    }
}
