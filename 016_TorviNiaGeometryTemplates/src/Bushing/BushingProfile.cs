/*
 * Of checks a BushingChain's sizes and records one message per failed rule, and it builds the
 * meridian polygon only when no rule fails. Non-finite sizes return at once with empty lists. For
 * any finite chain, the turning points and the minimum wall come from BushingMechanics, so they
 * remain available on a failed profile. The Z plane lists are derived from the points or turning
 * points, and radius queries pass straight through.
 */
using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bushing;

public readonly record struct BushingProfilePoint(double R, double Z, bool Inner);

public sealed record BushingProfile
{
    public required BushingChain Chain { get; init; }

    public required IReadOnlyList<BushingProfilePoint> Points { get; init; }

    public required IReadOnlyList<BushingWallPoint> TurningPoints { get; init; }

    public BushingWallMinimum? WallMinimum { get; init; }

    public required IReadOnlyList<string> Problems { get; init; }

    /// <summary>轮廓净、壁厚为正时为真。</summary>
    public bool Supported => Problems.Count == 0;

    public double ZA => Chain.ZA;

    public double ZB => Chain.ZB;

    public double MaxRadius => Math.Max(Chain.R, Chain.Rf);

    public IReadOnlyList<double> VertexPlanes =>
        DistinctSorted(Points.Select(p => p.Z));

    /// <summary>切片边界：所有转折点 Z 与两端面 Z 之并集，去重升序。</summary>
    public IReadOnlyList<double> BreakPlanes =>
        DistinctSorted(TurningPoints.Select(e => e.Z).Concat([Chain.ZA, Chain.ZB]));

    /// <summary>任意 Z 处内孔半径 Rin(z)。</summary>
    public double RinAt(double z) => BushingMechanics.RinAt(Chain, z);

    /// <summary>任意 Z 处外半径 Rout(z)：在法兰段区分法兰一侧 / 套筒一侧。</summary>
    public double RoutAt(double z, BushingProfileSide side) =>
        BushingMechanics.RoutAt(Chain, z, side);

    public static BushingProfile Of(BushingChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        List<string> problems = [];
        BushingChain c = chain;
        const double eps = 1e-9;

        // Flange sizes Df and Tf are checked only for S02 chains.
        if (!(double.IsFinite(c.Dh) && double.IsFinite(c.D) && double.IsFinite(c.L)
            && double.IsFinite(c.ChamferA) && double.IsFinite(c.ChamferB)
            && (!c.IsS02 || (double.IsFinite(c.Df) && double.IsFinite(c.Tf)))))
        {
            problems.Add("轮廓尺寸不是有限数值：不回转实体");
            // Returns before calling BushingMechanics, so no turning points or wall minimum are
            // reported.
            return new BushingProfile
            {
                Chain = c,
                Points = [],
                TurningPoints = [],
                WallMinimum = null,
                Problems = problems,
            };
        }

        if (c.ChamferA < 0 || c.ChamferB < 0) { problems.Add("孔口倒角为负：不回转实体"); }
        // The negated comparisons also report NaN in derived values such as Lb.
        if (!(c.Dh > eps)) { problems.Add("最终净孔 Dh 不为正：不回转实体"); }
        if (!(c.D - c.Dh > eps)) { problems.Add("外径 D 不大于最终净孔 Dh（没有壁）：不回转实体"); }
        if (c.IsS02)
        {
            if (!(c.Tf > eps)) { problems.Add("法兰厚度 tf 不为正：不回转实体"); }
            if (!(c.Lb > eps)) { problems.Add("套筒段 Lb＝L−tf 不为正：不回转实体"); }
            if (!(c.Df - c.D > eps)) { problems.Add("法兰外径 Df 不大于套筒外径 D（没有法兰肩面）：不回转实体"); }
        }
        // For example, L = 10 with cA = cB = 5 gives 10 < 10 − 1e-9, which is false, so it is
        // reported.
        if (!(c.ChamferA + c.ChamferB < c.L - eps)) { problems.Add("两端倒角 cA＋cB 不小于总长（没有直孔段）：不回转实体"); }

        IReadOnlyList<BushingWallPoint> entries = BushingMechanics.WallProfile(c);
        BushingWallMinimum? wallMinimum = BushingMechanics.WallMin(c);
        // Wall thickness at each turning point is checked only once every size rule passes.
        if (problems.Count == 0)
        {
            foreach (BushingWallPoint entry in entries)
            {
                if (!(entry.W > eps))
                {
                    problems.Add($"转折点 Z＝{entry.Z.ToString("0.######", CultureInfo.InvariantCulture)} 处内孔半径 {entry.Rin.ToString("0.######", CultureInfo.InvariantCulture)} 不小于外半径 {entry.Rout.ToString("0.######", CultureInfo.InvariantCulture)}（轮廓自交）：不回转实体");
                }
            }
        }

        List<BushingProfilePoint> points = problems.Count == 0 ? Polygon(c) : [];
        return new BushingProfile
        {
            Chain = c,
            Points = points,
            TurningPoints = entries,
            WallMinimum = wallMinimum,
            Problems = problems,
        };
    }

    /// <summary>构造顺时针子午轮廓（R 向上、Z 向右为正）。</summary>
    private static List<BushingProfilePoint> Polygon(BushingChain c)
    {
        // Capacity 8 is the most points the steps below can add: two per end face, two at the
        // flange shoulder, and one per chamfer.
        List<BushingProfilePoint> p = new(8);
        const double eps = 1e-12;
        // Skips a point within eps of the previous one in both R and Z, so no zero-length edge is
        // emitted.
        static void Add(double r, double z, bool inner, ref List<BushingProfilePoint> p, double eps)
        {
            if (p.Count > 0)
            {
                BushingProfilePoint last = p[^1];
                if (Math.Abs(last.R - r) < eps && Math.Abs(last.Z - z) < eps) { return; }
            }

            p.Add(new BushingProfilePoint(r, z, inner));
        }

        Add(BushingMechanics.RinAt(c, c.ZA), c.ZA, inner: true, ref p, eps);
        // Out to the flange radius for S02, else the sleeve radius, then along the flange rim to Z
        // = 0 and in to the sleeve radius there.
        Add(c.IsS02 ? c.Rf : c.R, c.ZA, inner: false, ref p, eps);
        if (c.IsS02)
        {
            Add(c.Rf, 0, inner: false, ref p, eps);
            Add(c.R, 0, inner: false, ref p, eps);
        }

        Add(c.R, c.ZB, inner: false, ref p, eps);

        // Back along the bore: end face B's inner radius, then the chamfer end points at Rh, B
        // side first.
        Add(BushingMechanics.RinAt(c, c.ZB), c.ZB, inner: true, ref p, eps);
        if (c.ChamferB > eps)
        {
            Add(c.Rh, c.ZB - c.ChamferB, inner: true, ref p, eps);
        }

        if (c.ChamferA > eps)
        {
            Add(c.Rh, c.ZA + c.ChamferA, inner: true, ref p, eps);
        }

        // The loop closes implicitly, so a last point equal to the first is dropped.
        if (p.Count > 1 && Math.Abs(p[0].R - p[^1].R) < eps && Math.Abs(p[0].Z - p[^1].Z) < eps)
        {
            p.RemoveAt(p.Count - 1);
        }

        return p;
    }

    private static List<double> DistinctSorted(IEnumerable<double> zs)
    {
        List<double> list = [];
        // Non-finite values are dropped, and after sorting, a value within 1e-12 of the last kept
        // one merges into it, so 0, 1e-13, 5 gives 0, 5.
        foreach (double z in zs.Where(double.IsFinite).Order())
        {
            if (list.Count == 0 || z - list[^1] > 1e-12) { list.Add(z); }
        }

        return list;
    }
}
