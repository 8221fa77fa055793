/*
 * Builds and checks the rod-and-sleeve form of the clip model and judges slider poses along its
 * path. BuildRod reads the rod and sleeve parameters and derives the bore and sleeve radii. It
 * stores them on the model and raises errors and warnings against fixed limits. It adds final keys
 * and conflicts, adds the parts as extruded solids and fills the radius table. PathSlide scores
 * one slider pose through its four callbacks. CheckPath runs the path check and turns its hits,
 * maybes and close pass into issues, using the Issues, Contexts and FinalKeys already gathered on
 * the model.
 */
namespace TorviNia.Core.Templates;

public static partial class BagClipParameterResolver
{
    /// <summary>
    /// Reports, for slider pose t, each slider piece moved by ps.Dx along x that overlaps a base
    /// piece, and for a flat bag how far each bag zone and the zip exceed the gap under the slider.
    /// Results go out only through the four callbacks; the model is read, not changed.
    /// </summary>
    private static void PathSlide(
        BagClipModel m, BagClipPathPose ps, int t,
        Action<string, int, string, bool, string?, string?, string?> hit,
        Action<string, int, string, string?, string?> maybe,
        Action<string, int, double, string?> press,
        Action<int, double, string, string?> near)
    {
        BagClipBag b = m.Bag;
        BagClipPart[] bh = m.MemberParts("slider").ToArray();
        BagClipPart[] c = m.MemberParts("base").ToArray();

        foreach (BagClipPart i in bh)
            foreach (BagClipSolid dj in i.Pieces)
            {
                // Each slider piece is shifted by the pose offset along x only and then tested
                // against every piece of every base part.
                BagClipSolid k = dj.Move(ps.Dx, 0, 0);
                foreach (BagClipPart o in c)
                    foreach (BagClipSolid q in o.Pieces)
                    {
                        // Overlaps deeper than 5e-3 are hits. A negative result between -0.1 and
                        // -5e-3 is passed to near as the clearance -r. So r = -0.05 reports a 0.05
                        // near pass, while r = -0.2 and r = 0.003 report nothing.
                        double r = BagClipSolid.Hit(k, q);
                        if (r > 5e-3)
                            hit("rigid:" + o.Tag, t, o.Tag == "bump" ? Phrase("path.bumpHit", PartName(i.Tag), PartName(o.Tag), R(r, 3)) : Phrase("path.slideHit", PartName(i.Tag), PartName(o.Tag), R(r, 3)), true, "slider:" + i.Tag + "|base:" + o.Tag, o.Tag == "bump" ? "l.hb" : "l.cg", o.Tag == "bump" ? "detent" : null);
                        else if (r > -0.1 && r < -5e-3)
                            near(t, -r, Phrase("path.nearSlide", PartName(i.Tag), PartName(o.Tag)), "l.cg");
                    }
            }

        // The bag check needs a bag in use, the flat pose and a known bag span from u0 to u1;
        // otherwise only the rigid checks above apply.
        if (!b.Use || ps.Bag != "flat" || m.BagSpan is not (var u0, var u1))
            return;
        // x0 and x1 bound the slider along the bag at this pose. Bag positions and zone bounds are
        // compared in the same x.
        double x0 = m.SliderStart + ps.Dx;
        double x1 = x0 + m.SliderLength;
        double ls = m.SliderLength, ld = m.Lead, za0 = m.ArmBottom, h = m.ClampGap;

        double? GapAt(double bw) // the wall's gap at bag position bw: linear in the lead-in and lead-out.
        {
            // bx is the position measured from the slider's start. Outside 0..ls the slider does
            // not cover the point, so no gap applies there.
            double bx = bw - x0;
            if (bx < 0 || bx > ls)
                return null;
            // The gap falls from za0 at the slider's ends to h over a lead of length ld, and is h
            // in between. With za0 = 4, h = 1 and ld = 2, bx = 1 gives 4 - 3 * 1 / 2 = 2.5.
            // Math.Max with Eps keeps a zero lead from dividing by zero.
            return bx < ld ? za0 - (za0 - h) * bx / Math.Max(Eps, ld)
                : bx > ls - ld ? za0 - (za0 - h) * (ls - bx) / Math.Max(Eps, ld) : h;
        }

        List<BagClipZone> zones = [new(0, b.W, b.T, "band")]; // the band is checked as a zone over its width.
        zones.AddRange(b.Zones);
        foreach (BagClipZone z in zones) // the gap at a zone is its minimum over the zone's samples, the
        {                                // bounds included.
            // The zone's own bounds are shifted by u0 into slider x and clipped to the slider's
            // reach. An empty overlap, beyond Eps, skips the zone.
            double w0 = Math.Max(u0 + z.U0, x0), w1 = Math.Min(u0 + z.U1, x1);
            if (w1 < w0 - Eps)
                continue; // the slider is outside the zone.
            double gap = double.PositiveInfinity;
            // About 40 samples across the overlap, but no closer than 0.25. A 4-wide overlap is
            // sampled every 0.25 (17 points); a 20-wide one every 0.5.
            double step = Math.Max(0.25, (w1 - w0) / 40);
            for (double bw = w0; bw <= w1 + Eps; bw += step)
                if (GapAt(bw) is {} gw)
                    gap = Math.Min(gap, gw);
            // The ends are added explicitly because the stepped loop can stop short of w1 by up to
            // one step.
            foreach (double bw in new[] { w0, w1 })
                if (GapAt(bw) is {} gw2)
                    gap = Math.Min(gap, gw2);
            // An infinite gap means no sample fell under the slider, so the zone cannot be judged.
            if (!double.IsFinite(gap))
                continue;
            string what = FeatureName(new BagClipFeature(0, 0, z.T, z.Kind), b);
            // A zone with no thickness can only be flagged as a possible overrun, naming the seal
            // or bag thickness field. A known thickness T is reported as pressed by T - gap once
            // that exceeds 5e-4.
            if (z.T is not {} T)
                maybe(z.Kind, t, Phrase("path.ribOver", what), what, z.Kind == "seal" ? "edge.sT" : "bag.T");
            else if (T - gap > 5e-4)
                press(z.Kind, t, T - gap, z.Kind);
        }

        if (b.Zip is {} zip) // the zip is checked while the slider is over the bag.
        {
            // The zip counts as under the rib when its y range overlaps the rib row centred on
            // RibY with width RibWidth. It then meets the clamp gap h; otherwise it meets the arm
            // bottom za0.
            bool inRow = zip.Y1 > m.RibY - m.RibWidth / 2 && zip.Y0 < m.RibY + m.RibWidth / 2;
            // Only a zip starting inside the band width, with the slider overlapping the bag span,
            // is judged. Unlike the zones, it takes a single gap with no lead-in taper.
            if (zip.Y0 < m.BandWidth && x1 > u0 && x0 < u1)
            {
                double gap = inRow ? h : za0;
                string what = FeatureName(new BagClipFeature(0, 0, zip.T, "zip"), b);
                if (zip.T is not {} T)
                    maybe("zip", t, Phrase(inRow ? "path.ribOver" : "path.armOver", what), what, "edge.zT");
                else if (T - gap > 5e-4)
                    press("zip", t, T - gap, "zip");
            }
        }
    }

    private static void CheckPath(BagClipModel m, Collector w, CancellationToken token)
    {
        // The path result is stored on the model before any issues are raised from it.
        BagClipPath ph = PathCheck(m, token);
        m.Path = ph;

        // An issue whose context names a path key takes the progress of that key's hit.
        for (int d = 0; d < m.Issues.Count && d < m.Contexts.Count; d++)
        {
            string? key = m.Contexts[d].PathKey;
            // Path-hit issues are skipped, so only other issues tied to a path key take the
            // progress of the first hit with that key. Issues and contexts are paired by index up
            // to the shorter list.
            if (key is null || m.Issues[d].Code == "C-BGC-PATH-HIT" )
                continue;
            BagClipPathHit? r = ph.Hits.FirstOrDefault(r => r.Key == key);
            if (r is not null)
                m.Contexts[d] = m.Contexts[d] with { Progress = r.Progress };
        }

        // Only hits on final keys are reported, at most three.
        HashSet<string> finals = m.FinalKeys.ToHashSet(StringComparer.Ordinal);
        foreach (BagClipPathHit h in ph.Hits.Where(r => finals.Contains(r.Key)).Take(3))
        {
            m.Conflicts.Add(new BagClipConflict("path", null, null, h.Key));
            // The message variant depends on whether any possible overrun happens at or before the
            // hit's progress.
            bool reaches = ph.Maybes.Any(mb => mb.Progress <= h.Progress);
            w.Error("C-BGC-PATH-HIT", Phrase(reaches ? "C-BGC-PATH-HIT" : "C-BGC-PATH-HIT.2", h.Progress, PhaseName(m.Style, h.Phase), h.Message), h.Field, new BagClipIssueContext(null, h.Fix, h.Key, h.Progress));
        }
        // At most two possible overruns are warned, in the order the path check lists them.
        foreach (BagClipPathMaybe x in ph.Maybes.Take(2))
            w.Warn("N-BGC-PATH-MAYBE", Phrase("N-BGC-PATH-MAYBE", x.Progress, PhaseName(m.Style, x.Phase), x.Message, x.With), x.Field);
        if (ph.Close is {} cl && ph.Hits.Count == 0) // a close pass is only noted when nothing hits.
            w.Warn("N-BGC-PATH-CLOSE", Phrase("N-BGC-PATH-CLOSE", cl.Progress, PhaseName(m.Style, cl.Phase), cl.What, R(cl.Gap, 3), R(0.1, 2)), cl.Field);
    }

    /// <summary>
    /// The line naming the progress and phase at which an issue was first seen on the path; null where the
    /// issue carries no finite progress or is itself a path hit.
    /// </summary>
    public static string? FirstSeen(BagClipModel m, int index) =>
        index < m.Contexts.Count && double.IsFinite(m.Contexts[index].Progress) && m.Issues[index].Code != "C-BGC-PATH-HIT"
            ? Phrase("issue.first", (int)m.Contexts[index].Progress, PhaseName(m.Style, BagClipModel.PhaseOf(m.Style, m.Contexts[index].Progress)))
            : null;

    /// <summary>
    /// A part extruded along x from a counter-clockwise outline; each piece, or the outline alone, becomes a solid.
    /// </summary>
    private static BagClipPart PartX(
        string role, string tag, TorviNia.Core.Models.CadVector2[] outline, double a0, double a1,
        IReadOnlyList<TorviNia.Core.Models.CadVector2[]>? pieces = null, bool moving = false,
        double radiusOut = double.NaN, double radiusIn = double.NaN, int index = 0)
    {
        // Only Outline goes through CounterClockwise. Each solid is built from its piece, or the
        // outline when no pieces are given, as passed, spanning a0 to a1 along x.
        BagClipPart p = new() { Role = role, Tag = tag, Axis = 'x', Outline = BagClipPolygons.CounterClockwise(outline), A0 = a0, A1 = a1,
        Pieces = [.. (pieces ?? [outline]).Select(
            piece => BagClipSolid.AlongX(piece, a0, a1))],
        Moving = moving,
        RadiusOut = radiusOut,
        RadiusIn = radiusIn,
        Index = index };
        return p;
    }

    /// <summary>
    /// An axis-aligned box part: its outline is the xy rectangle and its single solid spans z0 to
    /// z1.
    /// </summary>
    private static BagClipPart PartBox(string role, string tag, double x0, double x1, double y0, double y1, double z0, double z1, bool moving = false, int index = 0) =>
        new()
        {
            Role = role,
            Tag = tag,
            Axis = 'z',
            Outline = BagClipPolygons.Rectangle(x0, x1, y0, y1),
            A0 = z0,
            A1 = z1,
            Pieces = [BagClipSolid.Box(x0, x1, y0, y1, z0, z1)],
            Moving = moving,
            Index = index
        };

    /// <summary>
    /// A part extruded along y from a counter-clockwise outline; each piece, or the outline alone, becomes a solid.
    /// </summary>
    private static BagClipPart PartY(
        string role, string tag, TorviNia.Core.Models.CadVector2[] outline, double a0, double a1,
        IReadOnlyList<TorviNia.Core.Models.CadVector2[]>? pieces = null, bool moving = false, int index = 0)
    {
        // Same as PartX, but the solids span a0 to a1 along y and no radii are set.
        BagClipPart p = new() { Role = role, Tag = tag, Axis = 'y', Outline = BagClipPolygons.CounterClockwise(outline), A0 = a0, A1 = a1,
        Pieces = [.. (pieces ?? [outline]).Select(
            piece => BagClipSolid.AlongY(piece, a0, a1))],
        Moving = moving,
        Index = index };
        return p;
    }

    /// <summary>
    /// The bag fields a wrap or slit conflict depends on: the measured thickness under <c>by: meas</c>, otherwise
    /// the layer thickness and count.
    /// </summary>
    private static string[] StackFields(BagClipBag bag) =>
        bag.By == "meas" ? ["bag.T"] : ["bag.t", "bag.n"];

    /// <summary>
    /// Reads the rod and sleeve parameters, derives the sleeve geometry, checks it and adds the rod
    /// and sleeve parts. In the shown code it always returns true; problems are reported through w,
    /// FinalKeys and Conflicts.
    /// </summary>
    private static bool BuildRod(IReadOnlyDictionary<string, TemplateParameterValue> values, BagClipModel m, Collector w)
    {
        BagClipBag b = m.Bag;
        BagClipLength l = m.Length;
        double D = N(values, "r.d"), tc = N(values, "r.tc"), lt = N(values, "r.lt"), ov = N(values, "r.ov"), ds = N(values, "r.ds"), ls = N(values, "r.ls");
        double hw = N(values, "r.hw"), hh = N(values, "r.hh"), hl = N(values, "r.hl"), hr = N(values, "r.hr");
        double k = N(values, "s.k"), t = N(values, "s.t"), ws = N(values, "s.ws"), sr = N(values, "s.r");
        double fl = N(values, "s.fl"), fe = N(values, "s.fe"), fw = N(values, "s.fw"), fx = N(values, "s.fx");
        // The bore diameter Ds is the rod diameter plus s.k, so the sleeve's inner radius is Ds /
        // 2 and its outer radius adds the wall t. For D = 6, k = 0.4 and t = 1.5, this gives Ds =
        // 6.4, Ri = 3.2 and Ro = 4.7. The sleeve length adds the flare length to l.Le, and the rod
        // end adds r.ov beyond that.
        double Ds = D + k, Le = l.Le + fl, L = Le + ov, Ri = Ds / 2, Ro = Ri + t;
        m.D = D; m.Ds = Ds; m.SleeveLength = Le; m.RodEnd = L; m.Ri = Ri; m.Ro = Ro; m.Slit = ws;
        m.FlareLength = fl; m.Flare = fe; m.SleeveWall = t; m.TipX = L + lt; m.ShoulderDiameter = ds; m.ShoulderLength = ls;

        if (t < 1.2 - Eps)
            w.Error("C-BGC-SLEEVE-THIN", Phrase("C-BGC-SLEEVE-THIN", R(t, 2), R(1.2, 2)), "s.t", new BagClipIssueContext(null, "sleeveThin"));
        if (sr > t / 2 + Eps)
            w.Error("C-BGC-EDGE-R", Phrase("C-BGC-EDGE-R", R(sr, 2), R(t / 2, 2)), "s.r", new BagClipIssueContext(null, "edgeR"));
        if (hr > Math.Min(hw, hh) / 2 + Eps)
            w.Error("C-BGC-EDGE-R", Phrase("C-BGC-EDGE-R.2", R(hr, 2), R(Math.Min(hw, hh) / 2, 2)), "r.hr", new BagClipIssueContext(null, "edgeR"));
        // The tip chamfer must leave at least 0.5 of the rod radius. For D = 6 that allows tc up
        // to 2.5, and the message shows the remaining flat diameter D - 2 * tc.
        if (tc > D / 2 - 0.5 + Eps)
            w.Error("C-BGC-TIP-SHARP", Phrase("C-BGC-TIP-SHARP", R(tc, 2), R(D - 2 * tc, 2)), "r.tc");
        if (fw < 2 * Ro - Eps)
            w.Error("C-BGC-FLANGE-SMALL", Phrase("C-BGC-FLANGE-SMALL", R(fw, 2), R(2 * Ro, 2)), "s.fw", new BagClipIssueContext(null, "flangeSmall"));
        // The flare depth must leave at least 0.8 of sleeve wall. The message gives the wall that
        // would remain, t - fe.
        if (fe > t - 0.8 + Eps)
            w.Error("C-BGC-FLARE-THIN", Phrase("C-BGC-FLARE-THIN", R(fe, 2), R(t - fe, 2), R(0.8, 2)), "s.fe");
        // The grip must end at least 1 short of the flare end of the sleeve: fx may reach Le - fl
        // - 1.
        if (fx > Le - fl - 1 + Eps)
            w.Error("C-BGC-FLANGE-LONG", Phrase("C-BGC-FLANGE-LONG", R(fx, 2), R(Le, 2), R(fl, 2)), "s.fx");
        if (D < 3 - Eps)
            w.Warn("N-BGC-ROD-THIN", Phrase("N-BGC-ROD-THIN", R(D, 2), R(3, 2)), "r.d");

        // ─── the sleeve bore against the rod ───
        if (Ds < D - 0.005)
        {
            m.FinalKeys.Add("rod");
            m.Conflicts.Add(new BagClipConflict("rod", null, null));
            w.Error("C-BGC-ROD-BIG", Phrase("C-BGC-ROD-BIG", R(D, 2), R(Ds, 2), R(D - Ds, 2)), "s.k",
                new BagClipIssueContext(["r.d"], "rodBig", "rod"));
        }

        // ─── the shoulder against the sleeve bore ───
        if (ds < Ds + 1.6 - Eps)
        {
            m.Conflicts.Add(new BagClipConflict("shoulder", null, null));
            w.Error("C-BGC-SHOULDER-SMALL", Phrase("C-BGC-SHOULDER-SMALL", R(ds, 2), R(Ds, 2), R(0.8, 2)), "r.ds", new BagClipIssueContext(null, "shoulderSmall"));
        }

        // ─── the slit against the rod ───
        if (ws > D - 1 + Eps)
        {
            m.Conflicts.Add(new BagClipConflict("slit", null, null));
            w.Error("C-BGC-SLIT-WIDE", Phrase("C-BGC-SLIT-WIDE", R(ws, 2), R(D, 2), R(1, 2)), "s.ws", new BagClipIssueContext(null, "slitWide"));
        }

        // ─── the length needed for one lap of the bag around the rod ───
        m.HneedValue = Math.PI * (D + (b.Use ? b.T : 0)) + t + (Ds - D) / 2 + 2;
        m.ClampDepth = m.HneedValue;

        if (b.Use)
        {
            double T = b.T;
            m.ZipInWrap = b.Zip is {} zw && zw.Y0 < m.HneedValue;
            // The wrapped bag adds T on each side of the rod, and the budget is what the bore
            // leaves over. D = 6, T = 0.2 and Ds = 6.4 give BW = 6.4 and a budget of 0, which is
            // not blocked but is snug, as it is under 0.1.
            double BW = D + 2 * T, budget = Ds - BW;
            m.Wrap = new BagClipWrap(T, T, BW, budget, 2 * T, ws - 2 * T);
            if (budget < -0.005)
            {
                m.FinalKeys.Add("bag");
                m.Conflicts.Add(new BagClipConflict("wrap", null, null));
                w.Error("C-BGC-WRAP-BLOCK", Phrase("C-BGC-WRAP-BLOCK", R(D, 2), R(T, 3), R(BW, 3), R(Ds, 3), R(-budget, 3)), "s.k", new BagClipIssueContext(StackFields(b), "wrapBlock", "bag"));
            }
            else if (budget < 0.1 - Eps)
            {
                w.Warn("N-BGC-WRAP-SNUG", Phrase("N-BGC-WRAP-SNUG", R(BW, 3), R(Ds, 3), R(budget, 3), R(0.1, 2)), "s.k");
            }
            else if (budget > 1.0 + Eps)
                w.Warn("N-BGC-FIT-LOOSE", Phrase("N-BGC-FIT-LOOSE", R(budget, 2), R(1, 2)), "s.k");

            // The slit must pass two bag thicknesses. Less than 0.1 spare over 2 * T is only
            // warned; a shortfall beyond 0.005 is a final error.
            if (ws < 2 * T - 0.005)
            {
                m.FinalKeys.Add("slit");
                m.Conflicts.Add(new BagClipConflict("slit", null, null));
                w.Error("C-BGC-SLIT-TIGHT", Phrase("C-BGC-SLIT-TIGHT", R(ws, 3), R(T, 3), R(2 * T, 3)), "s.ws", new BagClipIssueContext(StackFields(b), "slitTight", "slit"));
            }
            else if (ws - 2 * T < 0.1 - Eps)
            {
                w.Warn("N-BGC-SLIT-SNUG", Phrase("N-BGC-SLIT-SNUG", R(ws, 3), R(2 * T, 3), R(ws - 2 * T, 3)), "s.ws");
            }
        }

        // ─── overall span ───
        m.Space = new BagClipSpace(hl + ls + (L + lt) + 2 + Le, "rod", null);

        // ─── parts ───
        const double setback = 0.3;
        {
            TorviNia.Core.Models.CadVector2[] handle = BagClipPolygons.RoundedRectangle(hw / 2, hh / 2, hr, 0, 0);
            m.Parts.Add(PartX("rod", "handle", handle, -(ls + hl), -ls + setback,
                null, false, BagClipPolygons.Radius(handle), double.NaN, 0));
        }
        m.Parts.Add(PartX("rod", "shoulder", BagClipPolygons.Circle(0, 0, ds / 2, EvaluationCacheCapacity),
            -ls, 0, null, false, ds / 2, double.NaN, 0));
        m.Parts.Add(PartX("rod", "shaft", BagClipPolygons.Circle(0, 0, D / 2, EvaluationCacheCapacity), -setback, L, null, false, D / 2, double.NaN, 0));
        // The tip keeps the rod radius until L and then tapers to D / 2 - tc, but never below 0.2.
        double qr = Math.Max(0.2, D / 2 - tc);
        var tipRings = new[] { (L - setback, D / 2), (L, D / 2), (L + lt, qr) };
        m.Parts.Add(new BagClipPart
        {
            Role = "rod",
            Tag = "tip",
            Axis = 'c',
            A0 = L - setback,
            A1 = L + lt,
            Rings = tipRings,
            Pieces = [BagClipSolid.FrustumX(tipRings, EvaluationCacheCapacity)],
            RadiusOut = D / 2
        });

        // The sleeve: two flare segments where a flare is set, then the tube and the grip.
        double ft = 0;
        // With a flare, the bore steps down toward the tube in two halves: Ri + 0.75 fe near x =
        // 0, then Ri + 0.25 fe. Ri = 3.2 and fe = 0.4 give 3.5, then 3.3, then 3.2 in the tube.
        if (fl > Eps && fe > Eps)
        {
            Seg("flare", Ri + fe * 0.75, Ro, 0, fl / 2 + setback, 0);
            Seg("flare", Ri + fe * 0.25, Ro, fl / 2, fl + setback, 1);
            ft = fl;
        }
        Seg("tube", Ri, Ro, ft, Le - fx + setback);
        // The grip widens to half the flange width only when that exceeds the sleeve's outer
        // radius.
        Seg("grip", Ri, fw / 2 > Ro + Eps ? fw / 2 : Ro, Le - fx, Le);
        // The radius table is built after all rod and sleeve parts are added, since it reads
        // m.Parts.
        m.Radii = RadiusTable(m);
        m.Segment = (fl, Le);
        return true;

        void Seg(string tag, double ri, double ro, double x0e, double x1e, int idx = 0)
        {
            // Every sleeve segment is the same slit ring, of slit width ws and edge radius sr,
            // between its own inner and outer radius.
            var ring = BagClipPolygons.CRing(ri, ro, ws, sr, EvaluationCacheCapacity);
            m.Parts.Add(PartX("sleeve", tag, ring.Outline, x0e, x1e, ring.Pieces, false, ro, ri, idx));
        }
    }

    /// <summary>
    /// The radius table of the settled model: a span per rod part, the tip with its start radius, taper start and
    /// end radius, and a bore span per sleeve part with its index and inner radius.
    /// </summary>
    public static BagClipRadiusTable RadiusTable(BagClipModel m)
    {
        List<BagClipRodSpan> rods = [];
        List<BagClipBoreSpan> bores = [];
        foreach (BagClipPart part in m.Parts)
        {
            // Only a tip with exactly three rings reports a taper. Any other rod part gives its
            // outer radius with NaN for the taper start and end radius. Parts of any other role
            // are left out.
            if (part.Role == "rod")
                rods.Add(part.Tag == "tip" && part.Rings.Count == 3
                    ? new BagClipRodSpan(part.Tag, part.A0, part.A1, part.Rings[0].Item2, part.Rings[1].Item1, part.Rings[2].Item2)
                    : new BagClipRodSpan(part.Tag, part.A0, part.A1, part.RadiusOut, double.NaN, double.NaN));
            else if (part.Role == "sleeve")
                bores.Add(new BagClipBoreSpan(part.Tag, part.Index, part.A0, part.A1, part.RadiusIn));
        }
        return new BagClipRadiusTable { Rods = rods, Bores = bores };
    }
}
