using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

// FIXED RADIAL ENVELOPES of a pen assembly, measured from the STABILISED pen axis.
public sealed record StencilPenEnvelope(
    double? R, double? Rc, double? ZAt, double? UAt, StencilPenEndFace? Face,
    string? Unknown, bool Top, bool Above)
{
    /// <summary>
    /// The reach is a plain section extent with no end face standing out beyond it (Rc = R), so
    /// the radial outline over the run is a rectangle; a sample with an end face is not.
    /// </summary>
    public bool Rectangle => R is not null && Face is null;

    /// <summary>
    /// Reports the widest radial reach of the pen when its tip sits at zTip; a tip above T yields
    /// an empty envelope flagged Above.
    /// </summary>
    public static StencilPenEnvelope At(StencilPenProfile p, double zTip)
    {
        ArgumentNullException.ThrowIfNull(p);
        const double E = 1e-9;
        double T = p.T;
        if (zTip > T + E) return new(null, null, null, null, null, null, false, Above: true);
        // Within E of T the tip counts as at the top, so only sections beginning exactly at T are
        // treated as end faces.
        bool atTop = zTip >= T - E;
        if (atTop) zTip = T;                 // float noise must not shift who owns the tip
        // At the top only the point T is scanned; below it the scan starts at zTip, clamped to
        // zero.
        double from = atTop ? T : Math.Max(0, zTip);

        double? taper = p.Taper?.Z0;

        double? r = null;                    // R : the pen-wide maximum radial extent
        double? zAt = null, uAt = null;      // its witness, on the nominal pen
        StencilPenEndFace? face = null;
        string? unknown = null;

        // Known-length rule: a stated length that does not reach the top of the pen leaves the
        // rest of it unaccounted for. That is an Unknown, never an obstacle.
        if (zTip + p.KnownLength < T - E)
            unknown = StencilParameterResolver.Phrase("pen.range",
                StencilParameterResolver.R(p.KnownLength, 3),
                StencilParameterResolver.R(zTip + p.KnownLength, 3),
                StencilParameterResolver.R(T, 3));

        foreach (var sg in p.Segments)
        {
            void Consider(double z)
            {
                // The radius is reduced by the taper evaluated at absolute height zTip + z, so the
                // same section reaches less where the taper applies.
                double rr = sg.RadiusAt(z) - p.TaperAt(zTip + z);
                if (r is not { } cur || rr > cur) { r = rr; zAt = zTip + z; uAt = z; }
            }

            // [a, b] is the part of the section, shifted by zTip, that lies inside [from, T]; a
            // run shorter than E is not scanned.
            double a = Math.Max(from, zTip + sg.U0), b = Math.Min(T, zTip + sg.U1);
            bool ran = b - a > E;                       // a limited RUN of the section
            bool ownsTip = Math.Abs(zTip + sg.U0 - T) <= E;  // its piece begins exactly at T
            if (sg.Unknown)
            {
                if (ran) unknown = Join(unknown, StencilParameterResolver.Phrase("pen.seg", sg.Name,
                    StencilParameterResolver.R(a, 3), StencilParameterResolver.R(b, 3)));
                else if (ownsTip) unknown = Join(unknown, StencilParameterResolver.Phrase("pen.top", sg.Name,
                    StencilParameterResolver.R(T, 3)));
            }
            else if (ran)
            {
                // Only the run ends are sampled, which finds the maximum only if the radius minus
                // the taper is monotone on the run.
                Consider(a - zTip); Consider(b - zTip);
                // A taper start inside the run can hold the maximum, so it is sampled as well.
                if (taper is { } z0 && z0 > a && z0 < b) Consider(z0 - zTip);  // interior kink/extremum
            }
            else if (ownsTip)
            {
                // A zero-length section starting at T is kept as an end face, not as extent; only
                // the largest such face survives.
                double rf = sg.RadiusAt(sg.U0) - p.TaperAt(T);
                if (face is null || rf > face.Radius) face = new(sg.U0, rf, sg.Name);
            }
        }

        // Rc: the larger of the section extent and the end face radius.
        double? rcFull = r is null ? face?.Radius : face is null ? r : Math.Max(r.Value, face.Radius);
        // A face no larger than the section extent adds nothing and is dropped.
        if (face is not null && r is { } family && face.Radius <= family + 1e-12) face = null;

        return new(r, rcFull,
                   zAt, uAt, face,
                   unknown ?? (r is null && rcFull is null ? StencilParameterResolver.Phrase("pen.none") : null),
                   atTop, Above: false);
    }

    // Insertion: admits only the LARGER of the already-inserted portion and the inserted
    // volume's stabilised extent — not the stabilised envelope of the whole pen.
    public static StencilPenEnvelope Insertion(StencilPenProfile p, double zEnd)
    {
        ArgumentNullException.ThrowIfNull(p);
        // At or above the top nothing more is inserted, so the plain envelope is returned.
        if (zEnd >= p.T - 1e-9) return At(p, zEnd);
        var first = At(p, zEnd);
        double? rc = first.R, rcF = first.Rc, zAt = first.ZAt, uAt = first.UAt;
        string? unknown = first.Unknown;
        // Each break between zEnd and T is checked as a tip position, and the largest Rc found
        // replaces the witness.
        foreach (double b in p.Breaks(zEnd, p.T))
        {
            if (b <= zEnd + 1e-9) continue;
            var e = At(p, b);
            unknown ??= e.Unknown;
            // The witness moves to the top of the pen, with u measured back from T to the break.
            if (e.Rc is { } f && (rc is null || f > rc)) { rc = f; zAt = p.T; uAt = p.T - b; }
            if (e.Rc is { } fc && (rcF is null || fc > rcF)) rcF = fc;
        }
        return new(rc, rcF is null ? rc : Math.Max(rcF.Value, rc ?? double.MinValue),
                   zAt, uAt, first.Face, unknown, false, false);
    }

    /// <summary>
    /// Unknown phrases are joined in the order they are found, with a full-width semicolon between
    /// them.
    /// </summary>
    static string? Join(string? a, string b) => a is null ? b : a + "；" + b;
}

// The ABSOLUTE radial disc of one physical end face, in the pen plane.
public static class StencilPenFace
{
    // Classifies the face along the axis by the gap, and across it by the gap against the
    // lateral offset.
    public static StencilFaceRelation Relate(StencilPenEndFace face, double gap, double lateral)
    {
        ArgumentNullException.ThrowIfNull(face);
        const double E = 1e-7;
        // Lateral clearance is clear only when the gap exceeds the offset; for example gap 0.3
        // with offset 0.5 gives a = -0.2 and b = 0.8, which is mixed.
        double a = gap - lateral, b = gap + lateral;     // gᵢ ∓ ε
        string axial = gap > E ? "clear" : gap >= -E ? "edge" : "over";
        string lat = a > E ? "clear" : b < -E ? "over"
                   : Math.Abs(a) <= E && Math.Abs(b) <= E ? "edge" : "mixed";
        return new(face.Name, face.Diameter, axial, lat, gap, lateral);
    }

    // The complete line for a face with no driven path.
    public static string NoPathText(StencilPenEndFace face, double thickness)
    {
        ArgumentNullException.ThrowIfNull(face);
        return StencilParameterResolver.Phrase("penFace.none", face.Name,
            StencilParameterResolver.R(face.Diameter, 3), StencilParameterResolver.R(thickness, 3));
    }
}
