namespace TorviNia.Geometry.Templates.BearingHousing;

using System;
using System.Collections.Generic;
using Clipper2Lib;

/// <summary>
/// Ring of conical strip: start and end sections must have the same
/// number of points, matched by index. Each point moves linearly between
/// start and end. Normalization preserves holes and interleaved rings
/// (NonZero), positions interpolate.
/// </summary>
public sealed record BearingHousingLoftRing(Path64 Start, Path64 End);

public sealed class BearingHousingLoft
{
    public BearingHousingLoft(IReadOnlyList<BearingHousingLoftRing> rings, bool similar)
    {
        ArgumentNullException.ThrowIfNull(rings);
        Rings = rings;
        Similar = similar;
    }
    public IReadOnlyList<BearingHousingLoftRing> Rings { get; }
    public bool Similar { get; }

    public Paths64 At(double t)
    {
        // Values of t outside [0, 1] reuse the end sections instead of extrapolating.
        t = Math.Clamp(t, 0, 1);
        var raw = new Paths64(Rings.Count);
        foreach (BearingHousingLoftRing ring in Rings) raw.Add(Lerp(ring, t));
        // NonZero normalization keeps holes and overlapping rings consistent after interpolation.
        return CookieCutter.CookieCutterPlanar.Normalize(raw, FillRule.NonZero);
    }

    /// <summary>
    /// Sum of the signed ring areas at t, without normalization, in scaled units.
    /// </summary>
    public double AreaAt(double t)
    {
        t = Math.Clamp(t, 0, 1);
        double v = 0;
        foreach (BearingHousingLoftRing ring in Rings) v += Clipper2Lib.Clipper.Area(Lerp(ring, t));
        // This constant converts the squared scaled integer area into the output units.
        return v / 1152921504606847e3;
    }

    public static Path64 Lerp(BearingHousingLoftRing ring, double t)
    {
        ArgumentNullException.ThrowIfNull(ring);
        var p = new Path64(ring.Start.Count);
        // End is indexed by the same position as Start, so it must have at least as many points.
        for (int i = 0; i < ring.Start.Count; i++)
        {
            Point64 a = ring.Start[i], b = ring.End[i];
            // At t ≤ 0 or t ≥ 1 the exact stored points are returned, which avoids rounding drift.
            // Points in between are rounded half away from zero.
            p.Add(t <= 0 ? a : t >= 1 ? b : new Point64((long)Math.Round(a.X + (b.X - a.X) * t, MidpointRounding.AwayFromZero), (long)Math.Round(a.Y + (b.Y - a.Y) * t, MidpointRounding.AwayFromZero)));
        }
        return p;
    }
}
