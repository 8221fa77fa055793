/*
 * Builds closed 2D outlines in the X–Z plane for a rod, an S03 slot, an S01 slip and its round
 * hole, and turns each into a Clipper Paths64 region through NapkinRingPlanar.Region. Each outline
 * is a list of points built from straight corners or arcs from BookmarkPlanar.Arc. Radius checks
 * every corner radius against a geometric limit first. Dedupe then drops repeated points, and Ccw
 * makes the winding counterclockwise. The rod and slot outlines rest on Z = 0 or on the chain's
 * own heights, while the slip is shifted to be centred in X with its bottom at Z = 0.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;
using static TorviNia.Geometry.Templates.NapkinRing.NapkinRingPlanar;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>Analytic planar profiles for the rod, the S01 slip and hole, plus the S03 slot. All 2D coordinates are
/// shared-plane X right and Z up.</summary>
public static class BookmarkSlot
{
    /// <summary>
    /// A tail corner can't exceed half the width or half the height; for width 4 and top 6 the
    /// limit is min(2, 3) = 2.
    /// </summary>
    public static double TailLimit(double width, double top) => Math.Min(width / 2.0, top / 2.0);
    public static double SlipCornerLimit(double width, double length) => Math.Min(width, length) / 2.0;
    public static double SlotCornerLimit(BookmarkChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        return chain.G / 2.0;
    }

    public static double TipLimit(BookmarkChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // The tip radius is limited by half the opening T and by Ls − G less the ear radius
        // (negative ear radii count as zero).
        return Math.Min(chain.T / 2.0, chain.Ls - chain.G - Math.Max(0.0, chain.Urc));
    }

    public static IReadOnlyList<(double X, double Z)> RodRing(double width, double top, double tailRadius)
    {
        if (!(width > 0.0) || !double.IsFinite(width)) throw new ArgumentOutOfRangeException(nameof(width), width, null);
        if (!(top > 0.0) || !double.IsFinite(top)) throw new ArgumentOutOfRangeException(nameof(top), top, null);
        double half = width / 2.0;
        double radius = Radius(tailRadius, TailLimit(width, top), nameof(tailRadius));
        List<(double X, double Z)> raw = new(24);
        if (radius > 1.0e-9)
        {
            // The two arcs round only the bottom corners, so the bottom edge lies on Z = 0; for
            // width 4 and radius 1 they are centred at (−1, 1) and (1, 1).
            raw.AddRange(BookmarkPlanar.Arc(-half + radius, radius, radius, Math.PI, 3.0 * Math.PI / 2.0));
            raw.AddRange(BookmarkPlanar.Arc(half - radius, radius, radius, 3.0 * Math.PI / 2.0, 2.0 * Math.PI));
        }
        else { raw.Add((-half, 0.0)); raw.Add((half, 0.0)); }
        raw.Add((half, top)); raw.Add((-half, top));
        return Ccw(Dedupe(raw));
    }

    public static Clipper2Lib.Paths64 Rod(BookmarkChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        if (chain.IsS01) throw new ArgumentOutOfRangeException(nameof(chain));
        return NapkinRingPlanar.Region(RodRing(chain.W, chain.Yj + chain.Ov, chain.Rt));
    }

    public static IReadOnlyList<(double X, double Z)> SlotRing(BookmarkChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // The slot needs a positive opening and wall, and Ls must exceed G, otherwise TipLimit has
        // no room.
        if (!chain.IsS03 || !chain.Ok || !(chain.T > 0.0) || !(chain.G > 0.0) || !(chain.Ls > chain.G + 1e-9))
            throw new ArgumentOutOfRangeException(nameof(chain));
        double ear = Radius(chain.Urc, SlotCornerLimit(chain), nameof(chain));
        double tip = Radius(chain.Utr, TipLimit(chain), nameof(chain));
        // The outer edges sit G beyond the half-opening, so each arm is G wide; this is why
        // SlotCornerLimit is G/2, with two ears per arm.
        double outer = chain.T / 2.0 + chain.G, inner = chain.T / 2.0;
        double yu = chain.Yu, yl = chain.Yl, yt = chain.Tip;
        List<(double X, double Z)> raw = new(96);
        // Adds either an arc from a0 to a1 about (cx, cy) or the single sharp point (x, y), so
        // each corner stays in the same place in the point order.
        void Corner(bool round, double cx, double cy, double radius, double a0, double a1, double x, double y)
        {
            if (round) raw.AddRange(BookmarkPlanar.Arc(cx, cy, radius, a0, a1));
            else raw.Add((x, y));
        }
        bool ears = ear > 1.0e-9, tipRound = tip > 1.0e-9;
        // The trace runs down the left outer edge, across Z = yl, up the right side, then in along
        // yu, down the opening to the tip at yt and back up, giving a U shape.
        Corner(ears, -outer + ear, yu - ear, ear, Math.PI / 2.0, Math.PI, -outer, yu);
        Corner(ears, -outer + ear, yl + ear, ear, Math.PI, 3.0 * Math.PI / 2.0, -outer, yl);
        Corner(ears, outer - ear, yl + ear, ear, 3.0 * Math.PI / 2.0, 2.0 * Math.PI, outer, yl);
        Corner(ears, outer - ear, yu - ear, ear, 0.0, Math.PI / 2.0, outer, yu);
        Corner(ears, inner + ear, yu - ear, ear, Math.PI / 2.0, Math.PI, inner, yu);
        // The tip arcs run with decreasing angles, rounding the bottom of the opening rather than
        // the arm tops.
        Corner(tipRound, inner - tip, yt + tip, tip, 0.0, -Math.PI / 2.0, inner, yt);
        Corner(tipRound, -inner + tip, yt + tip, tip, -Math.PI / 2.0, -Math.PI, -inner, yt);
        Corner(ears, -inner - ear, yu - ear, ear, 0.0, Math.PI / 2.0, -inner, yu);
        return Ccw(Dedupe(raw));
    }

    public static Clipper2Lib.Paths64 Slot(BookmarkChain chain) => NapkinRingPlanar.Region(SlotRing(chain));

    public static Clipper2Lib.Paths64 Slip(BookmarkChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        if (!chain.IsS01 || !(chain.W > 0.0) || !(chain.L > 0.0) || !double.IsFinite(chain.W) || !double.IsFinite(chain.L))
            throw new ArgumentOutOfRangeException(nameof(chain));
        double limit = SlipCornerLimit(chain.W, chain.L);
        // RoundEnd takes the full limit, half the shorter side, with no check on Brc.
        double radius = chain.RoundEnd ? limit : Radius(chain.Brc, limit, nameof(chain));
        IReadOnlyList<(double X, double Z)> local = NapkinRingPlanar.RoundRect(chain.W, chain.L, radius, 0.01);
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity, minZ = double.PositiveInfinity;
        foreach ((double x, double z) in local) { minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minZ = Math.Min(minZ, z); }
        // For example, local X from 0 to 10 and lowest Z of −5 give dx = −5 and dz = 5, which
        // centres the outline on X = 0 with its bottom on Z = 0.
        double dx = -(minX + maxX) / 2.0, dz = -minZ;
        List<(double X, double Z)> ring = new(local.Select(q => (q.X + dx, q.Z + dz)));
        return NapkinRingPlanar.Region(ring);
    }

    public static (double X, double Z) HoleCenter(BookmarkChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // With L = 30 and Hy = 5 the centre is (0, 25).
        return (0.0, chain.L - chain.Hy);
    }

    public static Clipper2Lib.Paths64 Hole(BookmarkChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        if (!(chain.Hd > 0.0) || !double.IsFinite(chain.Hd) || !double.IsFinite(chain.Hy) || !double.IsFinite(chain.L))
            throw new ArgumentOutOfRangeException(nameof(chain));
        (double x, double z) = HoleCenter(chain);
        return NapkinRingPlanar.Region(NapkinRingPlanar.Circle(x, z, chain.Hd / 2.0, 0.02));
    }

    private static double Radius(double value, double limit, string name)
    {
        if (!double.IsFinite(value) || value < 0.0 || value > limit + 1e-9) throw new ArgumentOutOfRangeException(name, value, null);
        // Values up to 1e-9 above the limit are accepted and then clamped down to it; a negative
        // limit clamps to zero.
        return Math.Min(value, Math.Max(0.0, limit));
    }
    private static List<(double X, double Z)> Dedupe(List<(double X, double Z)> raw)
    {
        List<(double X, double Z)> ring = new(raw.Count);
        foreach ((double x, double z) in raw)
            if (ring.Count == 0 || Hypot(ring[^1].X - x, ring[^1].Z - z) > 1e-9) ring.Add((x, z));
        return ring;
    }
    private static List<(double X, double Z)> Ccw(List<(double X, double Z)> ring)
    {
        // A negative signed area means clockwise order, so reversing the points gives
        // counterclockwise order.
        if (SignedArea(ring) < 0.0) ring.Reverse();
        return ring;
    }
}
