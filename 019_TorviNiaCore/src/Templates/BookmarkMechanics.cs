namespace TorviNia.Core.Templates;

/// <summary>
/// The bookmark mechanics as PURE FUNCTIONS of resolved scalars.
/// </summary>
public static class BookmarkMechanics
{
    /// <summary>Guards the numerically-zero ramp denominator (a flat envelope).</summary>
    private const double RampEps = 1e-12;

    /// <summary>
    /// Resolves one chain. A single NaN or infinite value among the inputs the
    /// style uses resolves <see cref="BookmarkChain.Ok"/> <c>false</c>.
    /// </summary>
    /// <param name="input">The document's values for one bookmark.</param>
    public static BookmarkChain Chain(BookmarkChainInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var isS01 = input.Style == BookmarkStyle.S01;
        var isS03 = input.Style == BookmarkStyle.S03;

        var l = input.L;
        var ts = input.Ts;
        var th = isS01 ? ts : input.Th;
        var h = isS01 ? 0.0 : input.H;
        var lam = isS01 ? 0.0 : input.Lam;
        var ov = isS01 ? 0.0 : input.Ov;
        var wq = isS01 ? 0.0 : input.PlaqueW;
        var w = isS01 ? input.SlipW : input.RodW;
        var t = isS03 ? input.T : 0.0;
        var g = isS03 ? input.G : 0.0;
        var ls = isS03 ? input.Ls : 0.0;
        var gr = isS03 ? input.Gr : 0.0;
        var m = input.M;

        // Relief and engrave depth are exclusive: the one the profile sign does not use is forced
        // to 0, so Relief reads a single value.
        var relief = input.Neg ? 0.0 : input.ReliefH;
        var engrave = input.Neg ? input.EngraveD : 0.0;

        // On S01 both Yj and Y0 collapse to L, so the thickness stays Ts over the whole length.
        var yj = isS01 ? l : l - h;
        var y0 = isS01 ? l : yj - lam;
        var yu = isS03 ? y0 - gr : double.NaN;
        var yl = isS03 ? yu - ls : double.NaN;
        // Example: W 10, T 4, G 1 gives A = (10 − 4 − 2)/2 = 2.
        var a = isS03 ? (w - t - 2.0 * g) / 2.0 : double.NaN;

        // Only inputs the style uses are checked, because the zeroed S01 values are finite anyway.
        // Ok does not prevent any derived values from being built.
        var ok = double.IsFinite(l)
            && double.IsFinite(ts)
            && double.IsFinite(w)
            && double.IsFinite(m)
            && (isS01
                || (double.IsFinite(th)
                    && double.IsFinite(h)
                    && double.IsFinite(lam)
                    && double.IsFinite(ov)
                    && double.IsFinite(wq)))
            && (!isS03
                || (double.IsFinite(t)
                    && double.IsFinite(g)
                    && double.IsFinite(ls)
                    && double.IsFinite(gr)));

        return new BookmarkChain(
            ok,
            input.Style,
            l,
            ts,
            th,
            w,
            wq,
            h,
            lam,
            ov,
            t,
            g,
            ls,
            gr,
            m,
            input.Neg,
            relief,
            engrave,
            yj,
            y0,
            yu,
            yl,
            a,
            isS03 ? yl + g : double.NaN,
            isS03 ? ls - g : double.NaN,
            input.TMin,
            input.AMin,
            isS03 ? OrZero(input.Urc) : 0.0,
            isS03 ? OrZero(input.Utr) : 0.0,
            OrZero(input.Rt),
            input.Rc,
            input.Nt,
            input.RoundEnd,
            OrZero(input.Brc),
            input.Tz,
            isS01 && input.HoleOn,
            input.Hd,
            input.Hy);
    }

    /// <summary>
    /// The spine thickness at progress <paramref name="y"/>.
    /// </summary>
    /// <remarks>
    /// S01 is constant <see cref="BookmarkChain.Ts"/>. S03 is
    /// <see cref="BookmarkChain.Ts"/> up to <see cref="BookmarkChain.Y0"/>,
    /// <see cref="BookmarkChain.Th"/> from <see cref="BookmarkChain.Yj"/> on, and
    /// a straight ramp over <see cref="BookmarkChain.Lam"/> in between.
    /// </remarks>
    public static double ThicknessAt(BookmarkChain chain, double y)
    {
        ArgumentNullException.ThrowIfNull(chain);

        // S01 always returns Ts, whatever Y0 holds.
        if (chain.IsS01 || y <= chain.Y0)
        {
            return chain.Ts;
        }

        if (y >= chain.Yj)
        {
            return chain.Th;
        }

        // Reached only on a non-S01 style with Y0 < y < Yj, so Lam is positive here. Example: Ts
        // 2, Th 4, Y0 10, Lam 5, y 12.5 gives 2 + 2·2.5/5 = 3.
        return chain.Ts + (chain.Th - chain.Ts) * (y - chain.Y0) / chain.Lam;
    }

    /// <summary>
    /// The inverse of <see cref="ThicknessAt"/> — the progress Y at which the
    /// spine reaches thickness <paramref name="z"/>, or <c>null</c> off the ramp.
    /// Only the open ramp itself is invertible: <see cref="BookmarkChain.Ts"/> &lt;
    /// thickness &lt; <see cref="BookmarkChain.Th"/>.
    /// </summary>
    public static double? YAtThickness(BookmarkChain chain, double z)
    {
        ArgumentNullException.ThrowIfNull(chain);

        // Written as a negated comparison so a NaN Th or Ts returns null. A flat or falling
        // envelope (Th not above Ts by more than RampEps) has no invertible ramp and would divide
        // by a near-zero span.
        if (chain.IsS01 || !(chain.Th > chain.Ts + RampEps))
        {
            return null;
        }

        // The ends are excluded because every y up to Y0 gives Ts and every y from Yj gives Th, so
        // neither has a single answer. Example: Ts 2, Th 4, Y0 10, Lam 5, z 3 gives 12.5.
        return z <= chain.Ts || z >= chain.Th
            ? null
            : chain.Y0 + chain.Lam * (z - chain.Ts) / (chain.Th - chain.Ts);
    }

    private static double OrZero(double v) => double.IsFinite(v) ? v : 0.0;
}
