/*
 * Builds and checks the screw thread at a lidded box's mouth. Layout turns wall, pitch, depth and
 * clearance inputs into diameters and heights, then swaps its placeholder gap for the result of
 * Check. ExternalRadius and InternalRadius give trapezoid radius profiles over one pitch, scaled
 * by an amplitude such as Amplitude returns near tapered ends. Check samples both profiles at
 * several amplitudes to find and grade the smallest radial gap.
 */
using System;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Profiled lid/base mouth thread: external and internal radius profiles, clearance check and layout.
/// </summary>
public static class LiddedBoxThreadProfile
{
    public static double ExternalRadius(LiddedBoxThreadLayout t, double u, double amplitude = 1)
    {
        double u0 = t.P;
        // Folds u into (-P/2, P/2] around a crest centre, negative u included: with P = 2, u =
        // -0.5 gives 1.5, then -0.5.
        u = ((u % u0) + u0) % u0;
        if (u > u0 / 2) u -= u0;
        double nominal = t.Dr / 2, reel = t.Hd * amplitude;
        // The crest widens by Hd - reel as amplitude drops, so with Be = Flat/2 + Hd the
        // unit-slope flank still meets nominal + reel at the crest edge.
        double crest = t.Flat / 2 + (t.Hd - reel), root = t.Be;
        double m = Math.Abs(u);
        if (m <= crest) return nominal + reel;
        if (m >= root) return nominal;
        return nominal + (root - m);
    }

    public static double InternalRadius(LiddedBoxThreadLayout t, double u, double amplitude = 1)
    {
        double u0 = t.P;
        // The half-pitch shift centres the internal root at u = P/2, where the external profile is
        // at its nominal radius.
        double c = u - u0 / 2;
        c = ((c % u0) + u0) % u0;
        if (c > u0 / 2) c -= u0;
        double nominal = t.Dma / 2, reel = t.Hd * amplitude;
        double root = t.Flat / 2 + t.Cr - t.Cf + (t.Hd - reel), crest = t.Bi, m = Math.Abs(c);
        if (m <= root) return nominal - reel;
        if (m >= crest) return nominal;
        return nominal - (crest - m);
    }

    public static LiddedBoxThreadGap Check(LiddedBoxThreadLayout t, int? segments = null)
    {
        double worst = double.PositiveInfinity, at = 0;
        // Nine amplitude pairs cover full and tapered ends of both threads meeting; 0.05 matches
        // the floor in Amplitude.
        double[] qs = new[] { 1, 0.5, 0.05 };
        for (int i = 0; i <= 600; i++)
        {
            double u = i / 600.0 * t.P;
            foreach (double q0 in qs) foreach (double q1 in qs)
            {
                double g = InternalRadius(t, u, q1) - ExternalRadius(t, u, q0);
                if (g < worst) { worst = g; at = u; }
            }
        }
        int n = segments ?? LiddedBoxTemplateDefinition.Thread.Segments(t.Dma, t.Cr, t.Cf);
        double err = LiddedBoxTemplateDefinition.Thread.Sag(t.Dma / 2, n);
        double lipSolid = worst - err;
        // A gap at or below zero fails; a positive gap passes only if at least 0.05 remains after
        // subtracting err, otherwise it is unverified.
        string status = worst <= 1e-9 ? "fail" : lipSolid >= 0.05 - 1e-12 ? "pass" : "unverified";
        return new LiddedBoxThreadGap(worst, at, n, err, lipSolid, status);
    }

    public static LiddedBoxThreadLayout Layout(double h0, double dm, double tw, double p, double le, double hd,
        double cr, double cf, double trw, double tL, double tT, int? segments = null)
    {
        double din = dm - 2 * tw;
        double dr = din + 2 * trw;
        double dc = dr + 2 * hd;
        double dmi = dr + 2 * cr;
        double dma = dc + 2 * cr;
        double dlid = dma + 2 * tL;
        // Example: p = 4 and hd = 1 give flat = 1 and be = 1.5.
        double flat = (p - 2 * hd) / 2;
        double be = flat / 2 + hd;
        double bi = be + cr - cf;
        double overlapTop = h0 - 0.5 - be;
        double overlapBottom = overlapTop - p / 2;
        double zi1 = overlapBottom - le;
        double zi0 = zi1 - p / 2;
        double zSkirt = h0 - 0.3 - bi;
        double z = zi0 - (be + 0.5) - 0.4;
        double zShoulder = z - 1.0;
        double z0 = zShoulder + 1.0 + be;
        var result = new LiddedBoxThreadLayout
        {
            P = p, Le = le, Hd = hd, Cr = cr, Cf = cf, Trw = trw, TL = tL, TT = tT,
            Din = din, Dr = dr, Dc = dc, Dmi = dmi, Dma = dma, Dlid = dlid,
            Flat = flat, Be = be, Bi = bi, CrestIn = flat + 2 * cr - 2 * cf, RootIn = flat - 2 * cr + 2 * cf,
            Ze0 = z0, Ze1 = overlapTop, Zi0 = zi0, Zi1 = zSkirt,
            OverlapTop = overlapBottom, OverlapBottom = zi1,
            ZSkirt = z, Skirt = h0 - z, ZShoulder = zShoulder, Neck = h0 - zShoulder,
            ZTop = h0 + tT,
            Travel = overlapTop - zi0 + be + bi,
            Gap = new LiddedBoxThreadGap(0, 0, 72, 0, 0, "pass"),
        };
        // Check reads the finished record, so it runs after construction and a copy carries its
        // result.
        return result with { Gap = Check(result, segments) };
    }

    /// <summary>Amplitude tapered over half a turn at the start and/or end.</summary>
    public static double Amplitude(double phi, double phi0, double phi1, bool taper0, bool taper1)
    {
        double q = 1, span = Math.PI;
        if (taper0) q = Math.Min(q, (phi - phi0) / span);
        if (taper1) q = Math.Min(q, (phi1 - phi) / span);
        // Within half a turn of a tapered end q rises linearly, e.g. π/2 past phi0 gives 0.5; the
        // clamp keeps it in [0.05, 1].
        return Math.Max(0.05, Math.Min(1, q));
    }
}
