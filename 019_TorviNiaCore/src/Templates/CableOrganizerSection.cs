using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// One cable rectangle's 2D profile in XZ: a circular cable arc through the bottom, straight side walls
/// and rounded top corners.
/// </summary>
public sealed record CableOrganizerSection
{
    /// <summary>Rectangle node X.</summary>
    public required double X { get; init; }

    /// <summary>Cable radius D/2.</summary>
    public required double R { get; init; }

    /// <summary>Straight cable-surface half width `min(w/2, D/2)`.</summary>
    public required double A { get; init; }

    /// <summary>Cable center Z.</summary>
    public required double Zc { get; init; }

    /// <summary>Top end of the cable arc: `Zc+sqrt(r^2-A^2)`.</summary>
    public required double ZUp { get; init; }

    /// <summary>Rounded top-corner radius.</summary>
    public required double Re { get; init; }

    /// <summary>Straight side-wall length `H - re - ZUp`.</summary>
    public required double Lip { get; init; }

    /// <summary>Profile top Z.</summary>
    public required double Top { get; init; }

    /// <summary>Cable bottom Z.</summary>
    public required double Bottom { get; init; }

    /// <summary>Open profile polyline with consecutive duplicate points removed.</summary>
    public required IReadOnlyList<CadVector2> Notch { get; init; }

    /// <summary>
    /// Width at the top: flat half-width A plus one corner radius on each side.
    /// </summary>
    public double OuterWidth => 2.0 * (A + Re);

    /// <summary>
    /// Builds the profile: rounded top corner, straight wall, cable arc through the bottom, straight wall,
    /// rounded top corner.
    /// </summary>
    public static CableOrganizerSection Build(double x, double D, double w, double H, double tb, double re)
    {
        var r = D / 2.0;
        // The flat half-width never exceeds the cable radius, so the square root below stays real;
        // with w >= D, a = r and the arc tops out at yc.
        var a = Math.Min(w / 2.0, r);
        var yc = tb + r;
        // With w = 4 and D = 6, r = 3, a = 2 and zUp = yc + sqrt(5).
        var zUp = yc + Math.Sqrt(Math.Max(0.0, r * r - a * a));
        // The corner radius is capped by the room left above the arc and floored at 0 when the arc
        // rises past H.
        var rr = Math.Max(0.0, Math.Min(re, H - zUp));
        // t0 is the angle of the arc's right end point (a, zUp - yc) about the cable center.
        var t0 = Math.Atan2(zUp - yc, a);
        var points = new List<CadVector2>();
        if (rr > 1e-9)
        {
            points.AddRange(Arc(x + a + rr, H - rr, rr, Math.PI / 2.0, Math.PI, System.Array.Empty<double>()));
        }
        else
        {
            points.Add(new CadVector2(x + a, H));
        }
        points.Add(new CadVector2(x + a, zUp));
        // The arc runs clockwise from t0 to -π - t0, through the bottom, to the mirrored left end.
        // Keeping 0, -π/2 and -π puts the exact rightmost, lowest and leftmost points on the
        // polyline.
        points.AddRange(Arc(x, yc, r, t0, -Math.PI - t0, new[] { 0.0, -Math.PI / 2.0, -Math.PI }));
        points.Add(new CadVector2(x - a, zUp));
        if (rr > 1e-9)
        {
            points.AddRange(Arc(x - a - rr, H - rr, rr, 0.0, Math.PI / 2.0, System.Array.Empty<double>()));
        }
        else
        {
            points.Add(new CadVector2(x - a, H));
        }
        return new CableOrganizerSection
        {
            X = x,
            R = r,
            A = a,
            Zc = yc,
            ZUp = zUp,
            Re = rr,
            Lip = H - re - zUp,
            Top = H,
            Bottom = tb,
            Notch = Clean(points),
        };
    }

    /// <summary>
    /// Half-width of the profile at height `z`: `+inf` at/above the top, `-1` below the cable bottom,
    /// otherwise the cable arc `sqrt(R²-(z-Zc)²)` up to `ZUp`, the flat `A` along the walls, and the
    /// rounded corner above.
    /// </summary>
    public double HalfWidthAt(double z)
    {
        if (z >= Top)
        {
            return double.PositiveInfinity;
        }
        // Below the cable bottom, -1 marks "outside the profile".
        if (z < Zc - R)
        {
            return -1.0;
        }
        if (z <= ZUp)
        {
            var u = z - Zc;
            return Math.Sqrt(Math.Max(0.0, R * R - u * u));
        }
        if (z <= Top - Re)
        {
            return A;
        }
        var d = z - (Top - Re);
        // On the rounded corner the width grows from A at Top - Re to A + Re at the top.
        return A + Re - Math.Sqrt(Math.Max(0.0, Re * Re - d * d));
    }

    /// <summary>
    /// An arc `t0..t1` (CCW when `t0&lt;t1`) around center `(cx,cz)` with radius `r`: chordal steps
    /// of at most 0.002 sag and at most π/30 each, keeping the on-arc angles `keep`.
    /// </summary>
    public static IReadOnlyList<CadVector2> Arc(double cx, double cz, double r, double t0, double t1, IReadOnlyList<double> keep)
    {
        // The step angle gives a chord sag of 0.002: sag = r(1 - cos(step/2)). For r = 3 this is
        // about 0.073 rad, under the π/30 cap. Radii up to 0.002 fall back to π before the cap
        // applies.
        var step = Math.Min(Math.PI / 30.0, r > 0.002 ? 2.0 * Math.Acos(1.0 - 0.002 / r) : Math.PI);
        // The 1e-12 keeps a span that is an exact multiple of step from gaining an extra segment
        // through rounding.
        var segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(t1 - t0) / step - 1e-12));
        var angles = new List<double>(segments + 1 + keep.Count);
        // The last angle is set to t1 exactly to avoid rounding drift at the end point.
        for (var i = 0; i <= segments; i++) angles.Add(i == segments ? t1 : t0 + (t1 - t0) * i / segments);
        foreach (var t in keep)
        {
            // Only keep angles strictly inside the span are added, skipping any already within
            // 1e-9 of an existing angle.
            if ((t - t0) * (t - t1) < 0.0 && !angles.Any(u => Math.Abs(u - t) < 1e-9)) angles.Add(t);
        }
        // Sorting in the direction of travel places the kept angles in sequence.
        if (t1 > t0)  angles.Sort();
        else          angles.Sort((u, v) => v.CompareTo(u));
        var result = new List<CadVector2>();
        result.AddRange(angles.Select(t =>
        {
            var (k, n) = Unit(t);
            return new CadVector2(cx + r * k, cz + r * n);
        }));
        return result.AsReadOnly();
    }

    private static (double K, double N) Unit(double t)
    {
        // Exact values at cardinal angles, where cos/sin would leave tiny residues.
        var quadrant = Math.Round(t / (Math.PI / 2.0));
        if (Math.Abs(t - quadrant * Math.PI / 2.0) < 1e-12)
        {
            // The double mod maps negative quadrants into 0..3; for example t = -π/2 gives
            // quadrant -1, which maps to 3, i.e. (0, -1).
            switch (((int)quadrant % 4 + 4) % 4)
            {
                case 0: return (1.0, 0.0);
                case 1: return (0.0, 1.0);
                case 2: return (-1.0, 0.0);
                default: return (0.0, -1.0);
            }
        }
        return (Math.Cos(t), Math.Sin(t));
    }

    private static CadVector2[] Clean(List<CadVector2> points)
    {
        // Drops consecutive duplicate points; the profile is not closed.
        var result = new List<CadVector2>(points.Count);
        foreach (var point in points)
        {
            // Points within 1e-9 on both axes of the previous point are treated as duplicates; the
            // negated > also treats NaN coordinates as duplicates.
            if (result.Count > 0 && !(Math.Abs(point.X - result[^1].X) > 1e-9) && !(Math.Abs(point.Y - result[^1].Y) > 1e-9)) continue;
            result.Add(point);
        }
        return result.ToArray();
    }
}
