namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// <c>I(s_d,z,t)</c>, the nominal inner radius of the penetration domain at the plate offset.
/// <para>
///     The diameter, axis and height errors are taken at the envelope level: an error on the
///     outer face is an error on the inner face (the wall thickness is constant), an error on the
///     axis is a translation, and an error on the height moves the crossing of <c>z_t</c>. The
///     domain is the set of plate offsets at which at least one boundary point can touch the
///     absolute domain:
/// </para>
/// <code>
/// below structure   sd - R_maxC - l &gt; 0  →  separated
/// below domain      sd - R_maxI - l &lt; 0  →  penetrating
/// on structure      sd - R_minC + l &lt; 0  or  sd - R_maxC - l &gt; 0
/// on domain         sd - R_minI + l &gt; 0  or  sd - R_maxI - l &lt; 0
/// </code>
/// <para>
///     <b>The tolerance <c>l</c> is in the class, not in every threshold.</b> The risk asymmetry
///     (missing a touch is unsafe, a flagged point is corrective) is resolved by making the
///     tolerance ENLARGE these two regions — <c>within_structure = sd &lt; R_minC + l</c>,
///     <c>outside_structure = sd &gt; R_maxC - l</c> — which acquits a point only when the sign is
///     unambiguous despite <c>l</c>. Adding <c>± l</c> to each threshold instead would do the
///     inverse, and would mark separated every point for which no valid form of the geometry
///     exists: the empty set is the NEAREST admissible half-space to the intersection from each
///     side — <c>sd = inf(within_tolerated) = R_minC + l</c> from the inside, and
///     <c>sd = sup(outside_tolerated) = R_maxC - l</c> from the outside — so defining it with
///     <c>-l</c> and <c>+l</c> respectively makes it cover the whole span between the boundaries.
/// </para>
/// <para>
///     The penetrating and separated classes keep the unshifted thresholds on purpose
///     (Section 5.8.3: the 0 in the test is the penetration tolerance itself, not
///     <c>geometry_tol</c>). Written without <c>l</c>, the same expressions derive the classical
///     arrangement of thresholds for the structure alone, i.e. zero thickness: where the
///     structure is infinitely thin, a finite plate offset
///     cannot touch it, and the separated interval is empty.
/// </para>
/// <para>
///     At the exact sign change <c>s_d* = R_minI - l</c> (= <c>R_maxI + l</c> at zero thickness)
///     the plate transects the nominal cut section along a zero-width chord: the square
///     <c>delta = max(R_maxI - s_d, s_d - R_minI, 0)</c> passes through zero (so does the minimum
///     distance), the generation rule degenerates and the patch formula becomes singular, while
///     the hollow-stressed and unilaterality criteria still hold on the recipe's <c>epsilon</c>
///     neighbourhood. This valid/singular duality is intentional: the table is
///     valid after the consistency correction there, the recipe belongs to the opening case and
///     only covers <c>delta_min &lt;= geometry_tol</c>, which it refuses (R2202). The classification
///     must report it — SINGULAR, never valid — so <see cref="StencilPenClass"/> has no class
///     for it and
///     <c>Library.Classify</c> unions its reason with the consistency result.
/// </para>
/// <para>
///     The lower bound of the added material depends on the class. Let
///     <c>R_n(z) = I + e_D</c> be the deterministic envelope of the nominal geometry, with no
///     tolerance added (Section 5.8.3). If the segment is cylindrical or below
///     <c>z_t + e_z</c> at the plate offset, the boundary
///     <c>D = l</c> is the maximum material addition that always remains penetrating. It becomes
///     conditionally admissible only below <c>R_n - l</c>; below <c>R_n</c> it can never be a
///     touching point. Tapered, conical and reversed-taper segments use
///     <c>R_minP = min_{|z-z*| &lt;= l} R_n(z)</c>, which preserves the same arithmetic with the
///     age inclination at both extremes of the vertical spread.
/// </para>
/// <para>
///     With a shifted vertical axis the structure ends near <c>z_t</c> and points below it are
///     penetrating, so the single-plate interval of Section 5.8.4 does not apply; penetration is
///     then also tested over <c>_deltaGrid</c> near <c>z_t</c>.
/// </para>
/// </summary>
public sealed class StencilPenDomain
{
    private StencilPenDomain(
        double z, double zTop, double t,
        double ed, double exy, double ez, bool insertion,
        StencilPenEnvelope nominal)
    {
        Z = z;
        ZTop = zTop;
        T = t;
        DiameterError = ed;
        AxisError = exy;
        HeightError = ez;
        Insertion = insertion;
        Nominal = nominal;
        // Lateral spread adds half the diameter error to the axis error, e.g. e_D = 0.4 and e_xy =
        // 0.1 give l = 0.3.
        Lateral = ed / 2 + exy;
    }

    /// <summary>Plate offset (within the single-plate-thickness interval).</summary>
    public double Z { get; }

    /// <summary>
    /// Plate offset after shifting the structure by the height error (Section 5.8.2): the
    /// structure's geometry at this offset is the nominal profile's at
    /// <c>Z - HeightError</c>.
    /// </summary>
    public double ZTop { get; }

    /// <summary>Plate thickness <c>t</c>.</summary>
    public double T { get; }

    /// <summary>Worst-case outer-diameter error <c>e_D</c> (both signs).</summary>
    public double DiameterError { get; }

    /// <summary>Worst-case axis error <c>e_xy</c> in radius units.</summary>
    public double AxisError { get; }

    /// <summary>Worst-case height error <c>e_z</c> (sign known).</summary>
    public double HeightError { get; }

    /// <summary>Lateral spread <c>l = e_D/2 + e_xy</c>.</summary>
    public double Lateral { get; }

    /// <summary>
    /// Use the insertion envelope (R2310) instead of the contact one for the in-pipe
    /// segments. The consistency correction of Section 9.3 is dimensionally wrong below the
    /// chamfer; contact is its dense side and is the fallback here.
    /// </summary>
    public bool Insertion { get; }

    /// <summary>The deterministic penetration envelope before material tolerances are added.</summary>
    public StencilPenEnvelope Nominal { get; }

    /// <summary><c>true</c> iff <c>Z &lt; t</c>: the plate exists over part of the tolerance axial range.</summary>
    public bool HasIn { get; private set; }

    /// <summary><c>true</c> iff the plate exists at the top of the tolerance axial range.</summary>
    public bool HasTop { get; private set; }

    /// <summary><c>true</c> iff the top of the absolute axial range lies above the plate.</summary>
    public bool HasAbove { get; private set; }

    /// <summary>Upper bound of the outer radius over the in-plate part of the range; null iff <c>!HasIn</c>.</summary>
    public double? RmaxIn { get; private set; }

    /// <summary>Lower bound of the inner radius over the in-plate part of the range; null iff nothing known or top beyond plate/range.</summary>
    public double? RminIn { get; private set; }

    /// <summary>Upper bound of the structure's outer radius; null iff the range lies entirely above the plate.</summary>
    public double? RmaxC { get; private set; }

    /// <summary>Lower bound of the structure's offset inner radius; null iff it cannot be bounded below.</summary>
    public double? RminC { get; private set; }

    /// <summary>The structure's radius at the top of the axial range; null iff <c>HasAbove</c>.</summary>
    public double? Rtop { get; private set; }

    /// <summary>
    /// The inner radii of the structure as checked by the gates: the nominal profile where the
    /// plate exists, the finite-magnitude—but unquantified—estimate above it (the ±∞ above the
    /// stencil plate, R2815), the structure's radius at its largest offset where the range lies
    /// above the plate (Section 5.8.4). Null over an interval the structure cannot reach, e.g.
    /// the body's pending line.
    /// </summary>
    public double? Rn => Nominal.Above ? null : Nominal.R;

    /// <summary>End face of the structure's axial cut containing <c>Z</c>.</summary>
    public StencilPenEndFace Face => Nominal.Face;

    /// <summary>Reason when the segment could not be evaluated; null otherwise.</summary>
    public string? Unknown { get; private set; }

    /// <summary>Section 5.7 OFF_PLATE: part of the plate is above the structure at this offset.</summary>
    public bool OffPlate => HasAbove;
    /// <summary>The top of the plate is inside the axial range.</summary>
    public bool TopIn => HasTop;
    /// <summary>The plate is entirely above the structure's valid range.</summary>
    public bool IsAbove => !HasIn && !HasTop && RmaxC is null;

    /// <summary>Lower spacing <c>d_low = R_maxI - R_n + l</c> (Section 5.8.4.2).</summary>
    public double DeltaLow => (RmaxIn is { } a && Rn is { } b) ? a - b + Lateral : Lateral;

    /// <summary>Upper spacing <c>d_high = R_n - R_minI + l</c> (Section 5.8.4.2).</summary>
    public double DeltaHigh => (RmaxIn is not null && Rn is { } b && RminIn is { } c) ? b - c + Lateral : Lateral;

    /// <summary>
    /// <c>I(s_d, z, t)</c>. The envelope treats <c>Z</c> as an absolute coordinate, so the
    /// structure is evaluated at <c>Z - HeightError</c>.
    /// </summary>
    public static StencilPenDomain At(StencilPenProfile p, double z, bool insertion = false)
    {
        ArgumentNullException.ThrowIfNull(p);
        double t = p.T;
        const double ze = 1e-9;
        // zTop adds the signed height error, so a negative error can drop the range top below the
        // plate top even when z is below it.
        double zTop = z + p.HeightError;

        // The sample above the plate belongs to the absolute axial range (Section 5.8.2 loops
        // over every sample of the nominal structure). R2815 defines no bound: ±∞ is admissible,
        // value propagation returns null, and the gates return OUTSIDE — false in both directions.
        StencilPenEnvelope Env(double q) => insertion ? StencilPenEnvelope.Insertion(p, q) : StencilPenEnvelope.At(p, q);

        var nominal = Env(z);
        // The three flags use a 1e-9 band around t so an offset equal to t within rounding counts
        // as HasTop rather than HasIn or HasAbove.
        StencilPenDomain d = new(z, zTop, t, p.DiameterError, p.AxisError, p.HeightError, insertion, nominal)
        {
            HasIn = z < t - ze,
            HasTop = z <= t + ze && zTop >= t - ze,
            HasAbove = zTop > t + ze
        };

        string? unknown = d.Nominal.Unknown;

        // The params file fixes the axial extent of every segment, so the range is partitioned at
        // its cut planes: the siphon's reversed-taper ring only reaches 12.604mm below the chamfer,
        // which is not within eps of t=24mm and must not be sampled into the plate itself.
        double top = Math.Min(zTop, t);
        // Below the plate top the range is split at the profile's cut planes; a plate whose offset
        // is within 1e-9 of t samples only t, and one above t samples nothing.
        List<double> zs = z < t - ze ? p.Breaks(z, top) : z <= t + ze ? [t] : [];

        double overshoot = 0;
        if (p.Taper is { } tap && top > z)
        {
            // Tapered segments add 199 interior samples on top of the break points, so the
            // extremes below may come from a grid point rather than an exact extremum.
            for (int q = 1; q < 200; q++) zs.Add(z + (top - z) * q / 200.0);
            // Between samples the radial gradient is bounded by the age inclination plus the
            // exact cylinder inclination at that sample; the grid error is added to the extremes.
            overshoot = (p.MaxSlope + Math.Abs(tap.K)) * (top - z) / 200.0;
        }

        var env = zs.Select(q => (q, e: Env(q))).ToList();
        // Only the first unknown reason is kept: the nominal one wins, then samples in order, then
        // the top sample.
        foreach (var x in env) if (x.e.Unknown is not null && unknown is null) unknown = x.e.Unknown;

        // inSk collects rectangle samples at or below the offset; cyl and tap2 collect samples
        // strictly inside (z, t), so the top sample at t never enters them.
        var inSk = env.Where(x => x.q <= z + ze && x.e.Rectangle).Select(x => x.e.R!.Value).ToList();
        var cyl = env.Where(x => x.q > z + ze && x.e.Rc.HasValue && x.q < t - ze).Select(x => x.e.Rc!.Value).ToList();
        var tap2 = env.Where(x => x.q > z + ze && x.q < t - ze && !x.e.Rectangle && x.e.Rc.HasValue).Select(x => x.e.Rc!.Value).ToList();

        d.RmaxIn = d.HasIn && (inSk.Count > 0 || cyl.Count > 0)
            ? inSk.Concat(cyl).Max() : null;
        // HasIn is cleared when no in-plate sample supplied a radius, keeping it consistent with
        // RmaxIn being null.
        d.HasIn = d.HasIn && (inSk.Count > 0 || cyl.Count > 0);

        bool flat = zTop >= t - ze;
        // the in-plate minimum is lowered by the grid error
        d.RminIn = !d.HasIn || flat || inSk.Count != env.Count ? null : inSk.Min() - overshoot;

        // RmaxC takes the larger of the tapered maximum and RmaxIn, so it is never below the
        // in-plate bound when both exist.
        if (tap2.Count > 0) d.RmaxC = Math.Max(tap2.Max(), d.RmaxIn ?? double.NegativeInfinity);

        // RminC likewise needs every sample to be a non-rectangle interior sample and no part of
        // the range above the plate.
        d.RminC = !d.HasAbove && tap2.Count > 0 && tap2.Count == env.Count ? tap2.Min() - overshoot : null;

        if (d.HasTop)
        {
            // The top sample always lies in the plate's own segment, t ∈ [t_{i-1}, t_i) — chamfer
            // included — `Convention 4. Axial segmentation of the internal profile`.
            var env2 = StencilPenEnvelope.At(p, t);
            if (env2.Unknown is not null && unknown is null) unknown = env2.Unknown;
            d.Rtop = env2.Rc;
            if (env2.Rc is { } outed)
            {
                // The top radius widens RmaxC, and narrows RminC only when RminC already exists;
                // it never creates RminC.
                d.RmaxC = Math.Max(d.RmaxC ?? outed, outed);
                if (d.RminC is { } mc) d.RminC = Math.Min(mc, outed);
            }
            else
            {
                // unknown geometry below the valid range: the tolerance axis is promoted (R2815)
                d.HasTop = false;
            }
        }

        d.Unknown = unknown;
        return d;
    }

    /// <summary>Class membership flags for a stencil point at signed distance <paramref name="sd"/> (Section 5.8.4.4).</summary>
    public (bool pen, bool left, bool right, bool sep) Flags(double sd, double e)
    {
        double l = Lateral;
        // Flags widen each test by e in its own direction: pen and right need sd clear of the
        // threshold by e, while left and sep accept sd up to e past it. Mask passes e = 0,
        // Classify passes 1e-7.
        bool pen = RmaxIn is { } mi && sd - mi - l < -e;
        // A missing RminC makes left true for every sd, so a point can then only be PossibleTouch,
        // never Touch, once it crosses.
        bool left = RminC is not { } mcmin || sd - mcmin + l > e;   // unbounded below → always inside
        bool right = RmaxC is { } rmax && sd - rmax - l <= e;
        // A missing RminIn makes sep true for every sd, so the crossing test then rests on right
        // alone.
        bool sep = RminIn is not { } rmin || sd - rmin + l >= -e;
        return (pen, left, right, sep);
    }

    /// <summary>
    /// Bit mask of the trigger conditions at distance <paramref name="sd"/>; reported as
    /// MaskAtKsd when a point is classified as a touch.
    /// </summary>
    public int Mask(double sd)
    {
        // -1 sets every bit, so callers cannot tell it from a real mask by bit tests alone.
        if (IsAbove) return -1;
        var (pen, left, right, sep) = Flags(sd, 0);
        return (pen ? 1 : 0) | (left ? 2 : 0) | (right ? 4 : 0) | (sep ? 8 : 0);
    }

    /// <summary>
    /// The class of a stencil point at signed distance <paramref name="sd"/>. The 1e-7 in the
    /// acquittals is the recipe's own <c>geometry_tol</c> (R2901), not a ±ε neighbourhood.
    /// </summary>
    public StencilPenClass Classify(double sd)
    {
        const double te = 1e-7;
        var (pen, left, right, sep) = Flags(sd, te);
        // A point counts as crossing the structure boundary only when both the outer-radius and
        // inner-radius tests hold; pen combined with a crossing or with left is reported as
        // Unconfirmed rather than Penetrating.
        bool cross = right && sep;
        if (pen) return cross || left ? StencilPenClass.Unconfirmed : StencilPenClass.Penetrating;
        if (!cross) return StencilPenClass.Separated;
        return left ? StencilPenClass.PossibleTouch : StencilPenClass.Touch;
    }

    /// <summary>
    /// Thresholds in signed distance where the class of the plate point changes:
    /// the four sign-change loci given the envelope spread.
    /// </summary>
    public IReadOnlyList<double> Thresholds()
    {
        const double te = 1e-7;
        double l = Lateral;
        var o = new List<double>(4);
        // Non-finite values and exact duplicates are dropped, so the list can hold fewer than four
        // entries and keeps the order RmaxIn, RminIn, RminC, RmaxC rather than sorted order.
        void Add(double v) { if (double.IsFinite(v) && !o.Contains(v)) o.Add(v); }
        // Each threshold mirrors one test in Flags with the same 1e-7 offset, e.g. RmaxIn = 10, l
        // = 0.5 gives 10.5 - 1e-7, the largest sd at which pen still holds.
        if (RmaxIn is { } mi) Add(mi + l - te);
        if (RminIn is { } ri) Add(ri - l - te);
        if (RminC is { } mc) Add(mc - l + te);
        if (RmaxC is { } mr) Add(mr + l + te);
        return o;
    }
}

/// <summary>
/// One end face of the structure's axial cut: the plane <c>U0</c> normal to the vertical axis and
/// its radius there, the <c>Radius</c> the generation rule imprints (P2.3.1.x). The arithmetic of
/// Section 5.8.4.2 is dimension-blind — <c>R_n</c> and <c>R_«lim»</c> may be crown rays as well as
/// a <c>D_out/2</c> or a <c>D_in/2</c>; <see cref="Diameter"/> is the same quantity, named.
/// </summary>
public sealed record StencilPenEndFace(double U0, double Radius, string Name)
{
    public double Diameter => 2 * Radius;
}
