/*
 * Derives the radial and axial dimensions of an emboss roller assembly from roller, yoke and
 * hardware specs. Chain finds the roller's textured radii and stacks the yoke offsets on them.
 * HwChain lays the hardware along an axis centered on that chain's outer width. MotionRadius and
 * CircumferentialPitch read values from a chain, so Chain has to run first.
 */
using System;

namespace TorviNia.Core.Templates;

public sealed record EmbossToolChain(double R0, double B, double A, bool Neg,
    double Rmax, double Rmin, double C0, double Db, double Df,
    double Ga, double Tf, double Gr, double Bd, double Zh, double Yf, double Hw, double Hl, double Ho,
    double G, double S, double Yb, double Yk, double Yh, double H0);

public sealed record EmbossToolHwChain(double ArmL, double ArmR,
    double Xh, double Xs, double Xe,
    EmbossToolSpan Head, EmbossToolSpan WL, EmbossToolSpan WR, EmbossToolSpan Nut,
    double Rest, double Eng);

public static class EmbossToolMechanics
{
    public static EmbossToolChain Chain(EmbossToolSpec spec, bool hasTexture = true)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Takes the texture amplitude and sign from spec.Tool and forwards them with the roller
        // and yoke.
        return Chain(spec.Roller, spec.Yoke, spec.Tool.A, spec.Tool.Neg, hasTexture);
    }

    public static EmbossToolChain Chain(
        EmbossToolRollerSpec roller,
        EmbossToolYokeSpec yoke,
        double a,
        bool neg,
        bool hasTexture = true)
    {
        ArgumentNullException.ThrowIfNull(roller);
        ArgumentNullException.ThrowIfNull(yoke);

        var r0 = roller.R0;
        var b = roller.B;
        // Positive texture raises only the outer radius, and negative texture lowers only the
        // inner one; with no texture both stay at r0. Example: r0=20, a=0.5, neg=false gives rmax
        // 20.5 and rmin 20.
        var rmax = !neg && hasTexture ? r0 + a : r0;
        var rmin = neg && hasTexture ? r0 - a : r0;

        // Widths grow symmetrically: a gap on each side of the roller, then a frame thickness on
        // each side.
        var yw = b + 2 * yoke.Ga;
        var ob = yw + 2 * yoke.Tf;
        // The radial stack starts at rmax, so texture height pushes every later radius outward.
        var g = rmax + yoke.Gr;
        var s = g + yoke.Bd;
        var w = s + yoke.Hl;

        return new EmbossToolChain(
            R0: r0,
            B: b,
            A: a,
            Neg: neg,
            Rmax: rmax,
            Rmin: rmin,
            C0: 2 * Math.PI * r0,
            Db: roller.Db,
            Df: yoke.Df,
            Ga: yoke.Ga,
            Tf: yoke.Tf,
            Gr: yoke.Gr,
            Bd: yoke.Bd,
            Zh: yoke.Zh,
            Yf: yoke.Yf,
            Hw: yoke.Hw,
            Hl: yoke.Hl,
            Ho: 1,
            G: yw,
            S: ob,
            Yb: g,
            Yk: s,
            Yh: w,
            H0: s - 1);
    }

    public static EmbossToolHwChain HwChain(EmbossToolHardwareSpec hardware, EmbossToolChain chain)
    {
        ArgumentNullException.ThrowIfNull(hardware);
        ArgumentNullException.ThrowIfNull(chain);

        // Arms sit at ±S/2, so S=30 puts them at -15 and 15.
        var awa = chain.S / 2;
        var awb = -chain.S / 2;
        var wta = hardware.Wt;
        var wib = awb - wta;
        var wim = wib + hardware.Ls;
        var qna = wib + hardware.L;
        var nux = new EmbossToolSpan(awa + wta, awa + wta + hardware.Nt);

        return new EmbossToolHwChain(
            ArmL: awb,
            ArmR: awa,
            Xh: wib,
            Xs: wim,
            Xe: qna,
            Head: new EmbossToolSpan(wib - hardware.Th, wib),
            WL: new EmbossToolSpan(awb - wta, awb),
            WR: new EmbossToolSpan(awa, awa + wta),
            Nut: nux,
            Rest: qna - nux.Hi,
            Eng: Math.Min(qna, nux.Hi) - Math.Max(wim, nux.Lo));
    }

    public static double MotionRadius(EmbossToolMotionSpec motion, EmbossToolChain chain)
    {
        ArgumentNullException.ThrowIfNull(motion);
        ArgumentNullException.ThrowIfNull(chain);
        // Manual motion uses its own radius Rk; otherwise the textured outer radius is used.
        return motion.Manual ? motion.Rk : chain.Rmax;
    }

    public static double CircumferentialPitch(EmbossToolChain chain, double nTheta)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // Counts below 1, or NaN, return NaN. Example: r0=20 gives C0≈125.66, so nTheta=100 gives
        // ≈1.257.
        return nTheta >= 1 ? chain.C0 / nTheta : double.NaN;
    }
}
