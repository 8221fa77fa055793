/*
 * Builds the polyline geometry for a split collar cross-section: an outer arc sampled from inside
 * within a tolerance, an inner arc sampled as an outside polygon, and a regular hole polygon with
 * symmetric vertex directions. Arc sampling splits at every multiple of π/2 and snaps those points
 * to exact axis coordinates, so arcs sharing such an endpoint produce identical points. The two
 * step formulas set how many subdivisions an arc or hole needs for the tolerance. Small records
 * carry slice loops, readback input taken from a solid, and encoded STL members with their holes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>SplitCollar 开口横截面截面与孔截面的精确几何。</summary>
public static class SplitCollarProfile
{
    /// <summary>
    /// Angle slack for deciding whether an angle sits on a multiple of π/2 and for rounding step
    /// counts, so rounding noise adds no extra split or step.
    /// </summary>
    public const double ArcAngleEps = 1e-12;
    public const int HoleMinSides = 16;
    public const int HoleSideMultiple = 8;
    private const double Quadrant = Math.PI / 2;

    /// <summary>从内侧量取误差的最大合法圆周步长：步长两端弧点间的径向落差 r(1 - cos(Δ/2)) 不大于 tol。</summary>
    public static double InscribedMaxStep(double radius, double tol) => 2 * Math.Acos(Math.Max(-1, 1 - tol / radius));

    /// <summary>从外侧量取误差的最大合法圆周步长：外接圆环半径 r/cos(Δ/2) 超出理论半径不大于 tol。</summary>
    public static double CircumscribedMaxStep(double radius, double tol) => 2 * Math.Acos(radius / (radius + tol));

    // ---- 外弧与内弦 ----------------------------------------------------
    /// <summary>外弧原始串：<paramref name="radius"/> 取 <paramref name="t0"/>→<paramref name="t1"/> 之间的弧。区间内每个 π/2 整倍数是相邻弧段共有的精确端点。</summary>
    public static IReadOnlyList<CadVector2> OuterArc(double radius, double t0, double t1, double tol)
    {
        var output = new List<CadVector2>();
        var direction = t1 > t0 ? 1 : -1;
        var angles = new List<(double Angle, int? Quadrant)> { (t0, null) };
        // Index of the first multiple strictly past t0 in the travel direction; the eps makes a t0
        // lying on a multiple count as that multiple, e.g. t0 = 0 going up gives k = 1 (π/2).
        var k = direction > 0 ? (int)Math.Floor(t0 / Quadrant + ArcAngleEps) + 1 : (int)Math.Ceiling(t0 / Quadrant - ArcAngleEps) - 1;
        // Multiples within eps of t1 are left out here because t1 is tagged by NearQuadrant
        // instead, so no point is duplicated.
        while (direction > 0 ? k * Quadrant < t1 - ArcAngleEps : k * Quadrant > t1 + ArcAngleEps)
        {
            angles.Add((k * Quadrant, k));
            k += direction;
        }
        angles.Add((t1, NearQuadrant(t1)));

        var maxStep = InscribedMaxStep(radius, tol);
        for (var segment = 0; segment + 1 < angles.Count; segment++)
        {
            var a = angles[segment].Angle;
            var b = angles[segment + 1].Angle;
            // Example: radius 10, tol 0.01 gives maxStep = 2·acos(0.999) ≈ 0.0894, so a quarter
            // arc of 1.5708 takes ceil(17.56) = 18 steps.
            var count = Math.Max(1, (int)Math.Ceiling(Math.Abs(b - a) / maxStep - ArcAngleEps));
            // Starting at i = 1 means t0 itself is never emitted; each segment adds its end point,
            // and t0 equal to t1 yields one point at t1.
            for (var i = 1; i <= count; i++)
            {
                // Axis end points take exact coordinates instead of cos/sin, which would leave
                // tiny non-zero components.
                if (i == count && angles[segment + 1].Quadrant is { } quadrant)
                {
                    output.Add(QuadrantPoint(radius, quadrant));
                    continue;
                }
                var t = a + (b - a) * i / count;
                output.Add(new CadVector2(radius * Math.Cos(t), radius * Math.Sin(t)));
            }
        }
        return output;
    }

    /// <summary>内弦原始串：内侧圆外切多边形的顶点，末尾补上精确终点。</summary>
    public static IReadOnlyList<CadVector2> InnerArc(double radius, double t0, double t1, double tol)
    {
        var count = Math.Max(1, (int)Math.Ceiling(Math.Abs(t1 - t0) / CircumscribedMaxStep(radius, tol) - ArcAngleEps));
        var delta = (t1 - t0) / count;
        var span = Math.Abs(delta);
        // Each vertex sits at radius/cos(span/2) on the middle angle of its step, so the segment
        // between neighbours touches the circle and the polygon lies outside it within tol.
        var apothem = radius / Math.Cos(span / 2);
        var output = new List<CadVector2>(count + 1);
        for (var i = 0; i < count; i++)
        {
            var t = t0 + delta / 2 + i * delta;
            output.Add(new CadVector2(apothem * Math.Cos(t), apothem * Math.Sin(t)));
        }
        // As in OuterArc the start point is not emitted; this exact point on the circle ends the
        // string.
        output.Add(new CadVector2(radius * Math.Cos(t1), radius * Math.Sin(t1)));
        return output;
    }

    /// <summary>孔多边形的边数：外接误差不大于 tol，取 8 的倍数且不少于最小边数。</summary>
    public static int HoleSides(double rho, double tol)
    {
        // Same bound as CircumscribedMaxStep, full turn divided by that step; e.g. ρ 5, tol 0.01:
        // acos(0.998) ≈ 0.0632, π/0.0632 ≈ 49.7 → 50, rounded up to 56.
        var raw = (int)Math.Ceiling(Math.PI / Math.Acos(1 / (1 + tol / rho)));
        var sides = (int)Math.Ceiling(raw / (double)HoleSideMultiple) * HoleSideMultiple;
        return Math.Max(HoleMinSides, sides);
    }

    /// <summary>正多边形外接半径：使半径 <paramref name="rho"/> 的孔圆内切于多边形。</summary>
    public static double HoleVertexRadius(double rho, int sides) => rho / Math.Cos(Math.PI / sides);

    /// <summary>孔多边形顶点方向，由第一象限镜像得到；精确轴向点取自轴点而非 cos/sin 求值。</summary>
    public static IReadOnlyList<CadVector2> HoleDirections(int sides)
    {
        // A multiple of 8 keeps quarter even, so the 45° diagonal falls on a vertex index and the
        // quadrant can be mirrored about it.
        if (sides <= 0 || sides % 8 != 0) throw new ArgumentOutOfRangeException(nameof(sides), "孔多边形边数必须是 8 的正整数倍。");
        var quarter = sides / 4;
        var quadrant = new CadVector2[quarter + 1];
        // Only directions below 45° use cos/sin; sides 16 gives quarter 4, indices 0 and 1
        // computed, 2 the diagonal, 3 and 4 mirrored.
        for (var i = 0; i < quarter / 2; i++)
        {
            var angle = Math.Tau * i / sides;
            quadrant[i] = i == 0 ? new CadVector2(1, 0) : new CadVector2(Math.Cos(angle), Math.Sin(angle));
        }
        var c = Math.Cos(Math.PI / 4);
        quadrant[quarter / 2] = new CadVector2(c, c);
        // Swapping X and Y reflects across the diagonal, making index quarter − i the exact mirror
        // of index i.
        for (var i = quarter / 2 + 1; i <= quarter; i++)
        {
            var s = quadrant[quarter - i];
            quadrant[i] = new CadVector2(s.Y, s.X);
        }

        var output = new CadVector2[sides];
        // The other quadrants are quarter turns done by swaps and sign changes, keeping exact
        // symmetry; vertices run counterclockwise from +X.
        for (var i = 0; i < quarter; i++)
        {
            output[i] = quadrant[i];
            output[quarter + i] = new CadVector2(-quadrant[i].Y, quadrant[i].X);
            output[2 * quarter + i] = new CadVector2(-quadrant[i].X, -quadrant[i].Y);
            output[3 * quarter + i] = new CadVector2(quadrant[i].Y, -quadrant[i].X);
        }
        // Rotated copies of (1, 0) carry a negative zero; these overwrite them with plain axis
        // points.
        output[quarter] = new CadVector2(0, 1);
        output[2 * quarter] = new CadVector2(-1, 0);
        output[3 * quarter] = new CadVector2(0, -1);
        return output;
    }

    /// <summary>以 (<paramref name="xc"/>, <paramref name="zc"/>) 为中心的孔多边形。</summary>
    public static IReadOnlyList<CadVector2> HolePolygon(double xc, double zc, double rho, int sides)
    {
        // This radius makes every edge tangent to the hole circle, so the polygon encloses it.
        var rv = HoleVertexRadius(rho, sides);
        return HoleDirections(sides).Select(d => new CadVector2(xc + rv * d.X, zc + rv * d.Y)).ToArray();
    }

    /// <summary>
    /// The double modulo maps negative k onto 0..3, e.g. k = −1 → 3 → (0, −radius).
    /// </summary>
    private static CadVector2 QuadrantPoint(double radius, int k) => ((k % 4 + 4) % 4) switch
    {
        0 => new CadVector2(radius, 0),
        1 => new CadVector2(0, radius),
        2 => new CadVector2(-radius, 0),
        _ => new CadVector2(0, -radius),
    };

    private static int? NearQuadrant(double t)
    {
        var k = Math.Round(t / Quadrant);
        return Math.Abs(t - k * Quadrant) < ArcAngleEps ? (int)k : null;
    }
}

/// <summary>截面角向或固定坐标方向的区间。</summary>
public readonly record struct SplitCollarInterval(double Lo, double Hi)
{
    /// <summary>
    /// Lo ≤ Hi is not enforced, so a reversed interval gives a negative length.
    /// </summary>
    public double Length => Hi - Lo;
}

/// <summary>切面上一条循环及其有向面积。</summary>
public sealed record SplitCollarSliceLoop(IReadOnlyList<CadVector2> Points, double SignedArea, bool Closed);

/// <summary>成员生成后的静态切面；Open 为未闭合的循环数。</summary>
public sealed record SplitCollarSlice(int Axis, double Value, IReadOnlyList<SplitCollarSliceLoop> Loops)
{
    public int Open => Loops.Count(l => !l.Closed);
}

/// <summary>独立回读的单个网格与其孔集合。</summary>
public sealed record SplitCollarReadbackInput(
    string Role,
    SplitCollarIndexedMesh Mesh,
    IReadOnlyList<SplitCollarSolidHole> Holes)
{
    /// <summary>从实体抽取回读所需的字段。</summary>
    public static SplitCollarReadbackInput FromSolid(SplitCollarSolidResult solid)
    {
        ArgumentNullException.ThrowIfNull(solid);
        // A solid whose Indexed is null throws instead of producing an input.
        return new SplitCollarReadbackInput(
            solid.Role,
            solid.Indexed ?? throw new InvalidOperationException("实体未生成网格，不能回读。"),
            solid.Holes);
    }
}

/// <summary>编码后的单个成员 STL 与其孔集合。</summary>
public sealed record SplitCollarStlMember(
    string Role,
    byte[] Stl,
    IReadOnlyList<SplitCollarSolidHole> Holes);
