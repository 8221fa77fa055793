using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Derived profile of the thick pen (D0/ConeLength/ConeDiameter/KnownLength/shoulder as
/// math radial functions). Not a new input model — selects and normalizes members of the
/// product <see cref="Core.Templates.StencilPenSpec"/>.
/// <para>
/// Error fields: the heavier of the two ± belongs to each side —
/// radial (<see cref="DiameterError"/>) to every shape, axial (<see cref="AxisError"/>)
/// to the cone, height (<see cref="HeightError"/>) to the shoulder position.
/// Source of the known profile: <c>BrushProfiles</c>; the per-point
/// availability decision is the generator's (<c>NibR</c>), this class only
/// reports how unknown it is in total.
/// </para>
/// </summary>
public sealed class StencilPenProfile
{
    private StencilPenProfile(double thickness, double tipDiameter, double knownLength,
        double ed, double exy, double ez, StencilTaper? taper,
        bool ok, bool off, bool unknownSource, bool unsupported, bool bad,
        IReadOnlyList<string> reasons, IReadOnlyList<StencilPenSegment> segments)
    {
        T = thickness; TipDiameter = tipDiameter; KnownLength = knownLength;
        DiameterError = ed; AxisError = exy; HeightError = ez; Taper = taper;
        Ok = ok; Off = off; UnknownSource = unknownSource; Unsupported = unsupported; Bad = bad;
        Reasons = reasons; Segments = segments;
    }

    /// <summary>Card thickness [mm].</summary>
    public double T { get; }
    /// <summary>Round tip / cone small end diameter [mm] (D0).</summary>
    public double TipDiameter { get; }
    /// <summary>Known length from the tip [mm].</summary>
    public double KnownLength { get; }
    /// <summary>Diameter ± [mm] (radial, heavier of the two).</summary>
    public double DiameterError { get; }
    /// <summary>Axial ± [mm] (heavier of the two; cone).</summary>
    public double AxisError { get; }
    /// <summary>Height ± [mm] (heavier of the two; shoulder).</summary>
    public double HeightError { get; }
    /// <summary>Taper; <c>null</c> if no cut data — Z-face fails then.</summary>
    public StencilTaper? Taper { get; }

    /// <summary>Radial function resolved: known or uncertainty band.</summary>
    public bool Ok { get; }
    /// <summary>You don't need to know → the whole algorithm is off (zero).</summary>
    public bool Off { get; }
    /// <summary>The source of the known profile is unknown.</summary>
    public bool UnknownSource { get; }
    /// <summary>Shape other → unsupported.</summary>
    public bool Unsupported { get; }
    /// <summary>NaN/Inf → bad input.</summary>
    public bool Bad { get; }

    /// <summary>Every malformed phrase.</summary>
    public IReadOnlyList<string> Reasons { get; }
    /// <summary>Known radial segments from the tip to the known end; empty if not <see cref="Ok"/>.</summary>
    public IReadOnlyList<StencilPenSegment> Segments { get; }

    /// <summary>
    /// The profile of the pen. <paramref name="thickness"/>/<paramref name="taper"/>
    /// belong to the design, outside the pen.
    /// </summary>
    public static StencilPenProfile Of(StencilPenSpec pen, double thickness, StencilTaper? taper = null)
    {
        ArgumentNullException.ThrowIfNull(pen);

        double ed = Err(pen.DiameterError), exy = Err(pen.AxisError), ez = Err(pen.HeightError);
        double d0 = pen.D0, cl = pen.ConeLength, cd = pen.ConeDiameter, uk = pen.KnownLength;

        // Every early exit keeps the raw inputs and cleaned errors but reports ok false with no
        // segments.
        StencilPenProfile Dly(bool off = false, bool unknownSource = false, bool unsupported = false, bool bad = false,
            string[]? why = null) =>
            new(thickness, d0, uk, ed, exy, ez, taper, ok: false, off, unknownSource, unsupported, bad, why ?? [], []);

        // Use is checked first, so a disabled pen reports Off even if its other fields are unknown
        // or non-finite.
        if (!pen.Use) return Dly(off: true);
        if (!StencilParameterResolver.SourceKnown(pen.Source)) return Dly(unknownSource: true, why: [StencilParameterResolver.Phrase("penUnk.source")]);
        if (pen.Shape == "other") return Dly(unsupported: true, why: [StencilParameterResolver.Phrase("penUnk.shape")]);
        // The shoulder values are only checked for finiteness further down, when a shoulder is
        // actually used.
        if (!double.IsFinite(d0) || !double.IsFinite(cl) || !double.IsFinite(cd)
            || !double.IsFinite(uk)) return Dly(bad: true, why: [StencilParameterResolver.Phrase("penUnk.number")]);

        var segs = new List<StencilPenSegment>();
        // The cone segment stops at the known length; its end radius is interpolated along the
        // full cone, e.g. d0 = 1, cd = 3, cl = 4, uk = 2 gives radii 0.5 → 1.0 over u ∈ [0, 2].
        double kc = Math.Min(cl, uk);                       // known part of the cone
        if (kc > 1e-12) segs.Add(new StencilPenSegment(0, kc, d0 / 2, d0 / 2 + (cd / 2 - d0 / 2) * kc / cl, false, "pen.seg.cone"));
        if (uk > kc + 1e-12) segs.Add(new StencilPenSegment(kc, uk, cd / 2, cd / 2, false, "pen.seg.straight"));

        if (pen.Shoulder is "known" or "unk")
        {
            double sh = pen.ShoulderStart, sd = pen.ShoulderDiameter;
            if (!double.IsFinite(sh)) return Dly(bad: true, why: [StencilParameterResolver.Phrase("penUnk.shoulderStart")]);
            // A shoulder starting at or beyond the known length changes nothing, so the segments
            // stay as built.
            if (sh < uk - 1e-12)
            {
                var cut = new List<StencilPenSegment>();
                foreach (var s in segs)
                {
                    // The 1e-12 slack keeps a segment ending exactly at sh whole rather than
                    // trimming it to zero length.
                    if (s.U1 <= sh + 1e-12) { cut.Add(s); continue; }
                    // A segment straddling the shoulder start is trimmed to end at sh, with R1
                    // re-interpolated linearly; segments wholly past sh are dropped.
                    if (s.U0 < sh) cut.Add(s with { U1 = sh, R1 = s.R0 + (s.R1 - s.R0) * (sh - s.U0) / (s.U1 - s.U0) });
                }
                if (pen.Shoulder == "known")
                {
                    if (!double.IsFinite(sd)) return Dly(bad: true, why: [StencilParameterResolver.Phrase("penUnk.shoulderDiameter")]);
                    cut.Add(new StencilPenSegment(sh, uk, sd / 2, sd / 2, false, "pen.seg.shoulder"));
                }
                else cut.Add(new StencilPenSegment(sh, uk, 0, 0, true, "pen.seg.shoulderUnk"));
                segs = cut;
            }
        }

        return new StencilPenProfile(thickness, d0, uk, ed, exy, ez, taper,
            ok: true, false, false, false, false, [], segs);
    }

    /// <summary>
    /// Nib radius half-extent at parameter <c>u</c> ∈ [0, T] (0 = tip). null = unknown
    /// at that height (fail-open output); <c>NaN</c> = beyond the known length (≤ measure-zero).
    /// </summary>
    public double? RadiusAt(double u)
    {
        // Segments are searched in order, so at a shared boundary the earlier (tip-side) segment
        // wins.
        foreach (var seg in Segments)
            if (!(u < seg.U0 - 1e-12) && !(u > seg.U1 + 1e-12)) return seg.Unknown ? null : seg.RadiusAt(u);
        // Reached when u is outside every segment, including whenever Segments is empty because
        // the profile is not Ok.
        return double.NaN;
    }

    /// <summary>
    /// Taper shift at height <c>z</c> [mm, intrinsic] = outward displacement of the
    /// surface. 0 for z ≤ Z0; upper cut case.
    /// Diameter is twice this.
    /// </summary>
    public double TaperAt(double z)
    {
        var tp = Taper;
        // Linear above Z0: with K = 0.1 and Z0 = 2, z = 5 gives a shift of 0.3.
        return tp is not null && z > tp.Z0 ? tp.K * (z - tp.Z0) : 0;
    }

    /// <summary>
    /// Global breakpoints of parameter <c>v</c> ∈ (a,b) on the path: level
    /// breakpoints of the nested universe v = T − u (u ∈ {0, known-shoulder end})
    /// and the Z0 breakpoints of the projected layer.
    /// </summary>
    public List<double> Breaks(double a, double b)
    {
        // The endpoints a and b are always present; added breaks must lie strictly inside (a, b),
        // and the set removes duplicates and sorts them.
        var set = new SortedSet<double> { a, b };
        void Add(double z) { if (z > a && z < b) set.Add(z); }

        // Pen parameter u maps to path parameter v = T − u, so each segment end becomes a break at
        // T − U0 and T − U1.
        foreach (var seg in Segments) { Add(T - seg.U0); Add(T - seg.U1); }
        if (Taper is { } tpr)
        {
            Add(tpr.Z0);
            // With a taper, the same segment ends are also shifted against Z0, in addition to Z0
            // itself.
            foreach (var seg in Segments) { Add(tpr.Z0 - seg.U0); Add(tpr.Z0 - seg.U1); }
        }
        return [.. set];
    }

    /// <summary>
    /// Non-finite errors count as 0 and negative ones are clamped to 0, so error fields are never
    /// negative or NaN.
    /// </summary>
    private static double Err(double v) => double.IsFinite(v) ? Math.Max(0, v) : 0;

    /// <summary>
    /// Maximum slope among known segments — only for the Ok calibration radius
    /// lower bound <c>r − ezMax/cos θ</c> when the radial part is uncertain.
    /// </summary>
    internal double MaxSlope =>
        Segments.Where(s => !s.Unknown).Aggregate(0.0, (m, s) =>
            s.U1 - s.U0 < 1e-12 ? m : Math.Max(m, Math.Abs(s.R1 - s.R0) / (s.U1 - s.U0)));
}
