/*
 * Works out the spin angles at which the roller relief reaches the height Yb, and classifies a
 * single angle against that result. Blocks compares the core radius Rc and the tip radius Rt with
 * Yb and reports the whole turn, nothing, or per-relief angle intervals. Add folds those intervals
 * into the range -2π to 0, and they are then merged. ClassAt reads the intervals, preferring the
 * unmerged HitRaw list when it holds any.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// Azimuth intervals (radians) at which the roller relief reaches the height Yb.
/// </summary>
public sealed record EmbossToolSpinBlocks(double Yb, double Rt, double Rc, bool All, IReadOnlyList<(double T0, double T1)> Hit, IReadOnlyList<(double T0, double T1)> Touch, double Gap, double Core)
{
    public IReadOnlyList<(double, double)> HitRaw { get; init; } = Array.Empty<(double, double)>();
}

public static class EmbossToolSpin
{
    private const double Tol = 1e-12;

    public static EmbossToolSpinBlocks Blocks(EmbossToolRollerBody body)
    {
        ArgumentNullException.ThrowIfNull(body);
        var chain = body.Chain;
        var rc = body.Rc;
        var rt = body.Rt;
        var yb = chain.Yb;
        var zh = chain.Zh;
        const double tolerance = 1e-7;
        // The core already lies above Yb, so every angle penetrates: All is set and Hit covers a
        // full turn.
        if (rc > yb + tolerance) return new EmbossToolSpinBlocks(yb, rt, rc, true, [(0, Math.PI * 2)], Array.Empty<(double, double)>(), yb - rt, yb - rc);
        if (rt < yb - tolerance) return new EmbossToolSpinBlocks(yb, rt, rc, false, Array.Empty<(double, double)>(), Array.Empty<(double, double)>(), yb - rt, yb - rc);
        // Half-angle around straight up within which the tip rises above Yb, capped by the angle
        // whose sine is Zh over Rt, and zero when the tip just meets Yb. For example, Rt 10, Yb 8
        // and a large Zh give acos 0.8, about 0.6435.
        var angle = Math.Abs(rt - yb) <= tolerance ? 0 : Math.Min(Math.Acos(Math.Min(1, yb / rt)), Math.Asin(Math.Min(1, zh / rt)));
        var hit = new List<(double, double)>();
        var touch = new List<(double, double)>();
        var raw = new List<(double, double)>();
        foreach (var (i0, i1) in body.ReliefU)
        {
            var t0 = i0 / chain.R0;
            var t1 = i1 / chain.R0;
            // Each relief arc widens by that half-angle around π/2; with t0 0 and t1 0.2 the hit
            // runs from about 0.727 to 2.214, which Add stores as -5.556 to -4.069.
            if (angle > 0) { Add(hit, Math.PI / 2 - angle - t1, Math.PI / 2 + angle - t0); raw.Add((Math.PI / 2 - angle - t1, Math.PI / 2 + angle - t0)); }
            else Add(touch, Math.PI / 2 - t1, Math.PI / 2 - t0);
        }
        return new EmbossToolSpinBlocks(yb, rt, rc, false, EmbossToolIntervals.Merge(hit, Tol), EmbossToolIntervals.Merge(touch, Tol), yb - rt, yb - rc) { HitRaw = raw };
    }

    /// <summary>Relation at azimuth a (radians): inside a hit interval, on the edge of one
    /// or within a touch interval, or clear of the relief.</summary>
    public static EmbossToolRelationClass ClassAt(EmbossToolSpinBlocks blocks, double a)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        if (blocks.All) return EmbossToolRelationClass.Pen;
        var contact = false;
        // Each interval is also tried shifted by whole turns, k from -2 to 2, so the angle need
        // not be reduced first.
        foreach (var (i0, i1) in blocks.HitRaw.Count > 0 ? blocks.HitRaw : blocks.Hit)
            for (var k = -2; k <= 2; k++)
            {
                var x0 = i0 + Math.PI * 2 * k;
                var x1 = i1 + Math.PI * 2 * k;
                if (a > x0 + Tol && a < x1 - Tol) return EmbossToolRelationClass.Pen;
                if (Math.Abs(a - x0) <= Tol || Math.Abs(a - x1) <= Tol) contact = true;
            }
        if (contact) return EmbossToolRelationClass.Touch;
        // Touch intervals are compared without shifting, and a core exactly at Yb counts as
        // touching at every angle.
        return blocks.Touch.Any(i => a >= i.Item1 - Tol && a <= i.Item2 + Tol) || Math.Abs(blocks.Core) <= 1e-7 ? EmbossToolRelationClass.Touch : EmbossToolRelationClass.Sep;
    }

    internal static void Add(List<(double, double)> list, double a, double b)
    {
        for (var k = -2; k <= 1; k++)
        {
            var x0 = a + Math.PI * 2 * k;
            var x1 = b + Math.PI * 2 * k;
            var lo = Math.Max(x0, -Math.PI * 2);
            var hi = Math.Min(x1, 0);
            // Keeps pieces longer than Tol, and keeps zero-length pieces inside the range, so a
            // touch point at an edge is not lost.
            if (hi - lo > Tol || Math.Abs(hi - lo) <= Tol && hi >= -6.283185307180586 && lo <= Tol) list.Add((lo, hi));
        }
    }
}
