using System;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>
/// The napkin placard rig's dimension budget: the plain blank's block, the
/// plaque enlargement, a cascade's depth, and the dead stock beneath the bore.
/// Pure of OpenCascade. Every dimension is a derived property on the chain —
/// one formula, many expressions, no drift to transcribe.
/// </summary>
public sealed record NapkinRingChain
    (bool Ok,
     bool Ellipse,
     double A,
     double B,
     double T,
     double L,
     bool Round,
     double R,
     bool Plain,
     double W,
     double H,
     double Tp,
     double Ov,
     double Rw,
     double Rh,
     double M,
     double Xo,
     double Yo,
     double Y0,
     double Y1,
     bool Neg,
     double Hr,
     double D,
     double Bn,
     double Rc,
     double Nt)
{
    /// <summary>OuterX/OuterY — the plain block, and the plaque's footprint.</summary>
    public (double X, double Y) OuterSize => (2 * Xo, 2 * Yo);

    /// <summary>EntranceX/EntranceY — the bore plus its counterbore ledge.</summary>
    public (double X, double Y) Entrance => (2 * (A + R), 2 * (B + R));

    /// <summary>Depth — the deeper of the tube reach and the cascade setback.</summary>
    public double Depth => System.Math.Max(L, Tp + Hr);

    /// <summary>
    /// BudgetX/BudgetY/BudgetZ — what the rig carves and pads: the plain stock
    /// (the block, the plug grip, the blank-stop climb), else the plaque's body,
    /// lathe chuck landing, and cascade down-slope.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<double> Budget => Plain
        ? [2 * Xo, 2 * Yo, Depth]
        : [System.Math.Max(2 * Xo, W), System.Math.Max(Yo, Y1) + Yo, Depth];
}

public static class NapkinRingMechanics
{
    /// <summary>
    /// The full dimension chain as pure math, with ContentOn's relief height
    /// and depth read from the spec. Every dimension is a function of the spec.
    /// </summary>
    public static NapkinRingChain Chain(NapkinRingSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var bore = spec.Bore;
        var a = bore.A;
        var b = bore.B;
        var t = bore.T;
        var l = bore.L;
        // A square bore has no ledge, so Entrance reduces to 2A by 2B.
        var r = bore.Round ? bore.R : 0.0;
        // A null plaque is treated as plain, even when IsPlain is false.
        var plain = spec.IsPlain || spec.Plaque == null;
        // A plain chain reads none of the plaque's fields, and Ok falls
        // straight to plain.
        var p = plain ? null : spec.Plaque!;
        var w = plain ? double.NaN : p!.W;
        var h = plain ? double.NaN : p!.H;
        // Tp is 0, not NaN, on a plain chain so that Depth = Max(L, Tp + Hr) stays finite.
        var tp = plain ? 0.0 : p!.Tp;
        var ov = plain ? double.NaN : p!.Ov;
        var rw = plain ? double.NaN : p!.Rw;
        var rh = plain ? double.NaN : p!.Rh;
        var m = plain ? double.NaN : p!.M;
        // With a = 20 and t = 3, xo = 23, so OuterSize.X = 46.
        var xo = a + t;
        var yo = b + t;
        // With yo = 23 and ov = 5, y0 = 18; with h = 12, Y1 = 30.
        var y0 = plain ? double.NaN : yo - ov;
        var neg = spec.Neg;
        // Relief height counts only for a raised, enabled relief; a missing height becomes NaN,
        // which Math.Max passes on into Depth, and Ok never checks it.
        var hr = !neg && spec.ContentOn ? spec.Relief.Height ?? double.NaN : 0.0;
        // Relief depth counts only for a negative, enabled relief; a missing depth becomes NaN,
        // and Ok never checks it.
        var d = neg && spec.ContentOn ? spec.Relief.Depth ?? double.NaN : 0.0;
        // Ok checks only finiteness, and checks the plaque fields only when the chain isn't plain.
        var ok =
            new[] { a, b, t, l, r }.All(double.IsFinite) &&
            (plain || new[] { w, h, tp, ov, rw, rh, m }.All(double.IsFinite));
        // A non-finite Bn falls back to 0 rather than NaN, and Bn is left out of Ok.
        var bn = plain || !double.IsFinite(p!.Bn) ? 0.0 : p.Bn;
        // A missing Rc or Nt becomes NaN, and neither is part of Ok.
        var rc = plain ? double.NaN : p!.Rc ?? double.NaN;
        var nt = plain ? double.NaN : p!.Nt ?? double.NaN;
        return new NapkinRingChain(
            ok,
            bore.Ellipse,
            a,
            b,
            t,
            l,
            bore.Round,
            r,
            plain,
            w,
            h,
            tp,
            ov,
            rw,
            rh,
            m,
            xo,
            yo,
            y0,
            plain ? double.NaN : y0 + h,
            neg,
            hr,
            d,
            bn,
            rc,
            nt);
    }

    /// <summary>The chain a caller would build <c>values</c> into.</summary>
    public static NapkinRingChain Chain(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? raw = null) =>
        Chain(NapkinRingParameterResolver.Resolve(values, raw));
}
