/*
 * Turns a flower-frog model into collision checks along four assembly motions: plate in, plate
 * out, stem in and stem out. Run builds each motion as a list of check items, each tied to a
 * travel interval measured from the seated position. It sorts them into hit, unknown, off and
 * touch lists, sets a state for each process and reports hits through the supplied callback. ProcT
 * and TravelAt map travel to 0–100 progress and back, so EvaluateAt and Label can pick out the
 * items active at one progress value. View and KindText summarise the stored path, and all
 * interval helpers share the tolerance E.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.FlowerFrog;

// 花插 100 格进度的装配路径：0–6 空台，6–30 板进，30–36 落座，36–56 枝进，56–64 使用，64–80 枝出，80–100 板出。
public static class FlowerFrogPaths
{
    // 阶段名经 FlowerFrogParameterResolver.Phrase("phase." + Seg) 取台词。
    public static IReadOnlyList<(double A, double B, string Seg)> Sequence { get; } =
    [
        (0, 6, "open"), (6, 30, "plateIn"), (30, 36, "seat"), (36, 56, "stemIn"),
        (56, 64, "use"), (64, 80, "stemOut"), (80, 100, "plateOut")
    ];
    /// <summary>
    /// Representative progress value for each segment id; each value lies inside its own segment in
    /// Sequence, for example plateIn at 18, halfway through 6–30.
    /// </summary>
    public static IReadOnlyList<(string Id, double T)> Actions { get; } =
    [
        ("open", 0), ("plateIn", 18), ("seat", 33), ("stemIn", 46), ("use", 60), ("stemOut", 72), ("plateOut", 90)
    ];
    /// <summary>
    /// The four motions that get a process; View walks them in this order, and Run and ProgressOf
    /// key on the same strings.
    /// </summary>
    public static IReadOnlyList<string> Kinds { get; } = ["plateIn", "plateOut", "stemIn", "stemOut"];
    /// <summary>
    /// Maps each motion to its progress span and direction. Dir −1 means progress falls from B to A
    /// as travel from the seated position grows from 0 to the full stroke; Dir 1 means it rises
    /// from A to B. For plateIn with stroke 5, travel 0 gives 30% and travel 5 gives 6%.
    /// </summary>
    static readonly Dictionary<string, (double A, double B, int Dir)> ProcT = new(StringComparer.Ordinal)
    {
        ["plateIn"] = (6, 30, -1), ["plateOut"] = (80, 100, 1), ["stemIn"] = (36, 56, -1), ["stemOut"] = (64, 80, 1)
    };
    /// <summary>
    /// Order in which EvaluateAt lists the states present at one progress value.
    /// </summary>
    static readonly string[] StateOrder = ["hit", "unk", "touch", "off"];
    /// <summary>
    /// Half-width of the thin bands built by ZEdge and the inset that trims hit intervals off their
    /// touching ends; it is also the slack added to the obstacle margin.
    /// </summary>
    const double E = 1e-7;

    /// <summary>
    /// Returns the first segment whose closed range holds t, so a shared boundary such as 6 belongs
    /// to the earlier segment (open); values outside 0–100 fall through to the last segment.
    /// </summary>
    public static int SegmentAt(double t)
    { for (int x = 0; x < Sequence.Count; x++) if (t >= Sequence[x].A && t <= Sequence[x].B) return x; return Sequence.Count - 1; }
    /// <summary>
    /// Localised display name of a motion, looked up as proc.&lt;kind&gt;.
    /// </summary>
    public static string ProcName(string kind)
        => FlowerFrogParameterResolver.Phrase("proc." + kind);

    // 与 [lo,hi] 求交，仅在长度明显为正时返回。
    static double[]? And(double a, double b, double lo, double hi)
    {
        // Example: a = −∞ and b = 3 against [0,5] give [0,3]; against [4,5] the upper end 3 is
        // below the lower end 4, so null comes back.
        double u = Math.Max(a, lo), v = Math.Min(b, hi);
        // The 1e-12 margin drops point-sized overlaps, so callers that need a zero-length interval
        // build [0,0] or a ZEdge band themselves.
        return v > u + 1e-12 ? [u, v] : null;
    }

    // 把带与 [lo,hi] 求交，非空时记入。
    static void TouchBand(List<FlowerFrogCheckItem> r, FlowerFrogCheckItem item, double[] band, double lo, double hi)
    {
        // The item object itself is mutated and stored, so each call needs a fresh item.
        double[]? v = And(band[0], band[1], lo, hi);
        if (v is null) return;
        item.Iv = v;
        r.Add(item);
    }
    /// <summary>
    /// Band 2E wide around s, so a touch at a single travel value survives And's positive-length
    /// test.
    /// </summary>
    static double[] ZEdge(double s) => [s - E, s + E];

    // 带剖面信息的孔项副本。
    static FlowerFrogCheckItem WithSection(FlowerFrogCheckItem x, double mesh, FlowerFrogHoleSection sec) => new()
    {
        Name = x.Name, Obj = x.Obj, Seg = x.Seg, Basis = x.Basis, Gap = x.Gap, State = x.State, Iv = x.Iv,
        Mesh = mesh, Dev = FlowerFrogShapes.DiscretizationDeviation(sec.R), Sec = sec.Section, Zs = sec.Z, SecR = sec.R, Face = sec.Face
    };

    // 返回该位置的竖向间隙 gz 与由水平间隙 dxy 合成的三维距离 d3。
    static (double Gz, double D3) At(double s, double a0, double a1, FlowerFrogBox b, double dxy)
    {
        // At travel s the mover spans z from a0+s to a1+s; GapZ gives its vertical gap to the box.
        double gz = FlowerFrogChecks.GapZ(a0 + s, a1 + s, b);
        // Only a positive vertical gap adds to the distance: dxy 3 with gz 4 gives 5, while any gz
        // ≤ 0 leaves d3 equal to dxy.
        return (gz, FlowerFrogParameterResolver.Dec(Math.Sqrt(dxy * dxy + Math.Max(gz, 0) * Math.Max(gz, 0))));
    }
    /// <summary>
    /// Splits the travel range [lo,hi] into obstacle states for a mover whose z extent at travel s
    /// is [a0+s, a1+s]. g is the horizontal gap to the box and gS the gap to the box shrunk by
    /// margin e. When def is not null, it overrides whether the mover reaches into that shrunk box.
    /// The result is one clear entry, one unknown entry, or a hit interval flanked by unknown
    /// bands.
    /// </summary>
    public static IReadOnlyList<(string State, double[]? Iv, bool Chk, bool Band, double Gz, double D3)> ObstacleSpan(
        double? g, double? gS, bool? def, double a0, double a1, FlowerFrogBox b, double e, double lo, double hi)
    {
        // A missing or negative horizontal gap counts as 0, that is, as horizontal overlap.
        double dxy = Math.Max(g ?? 0, 0);
        // Horizontally farther away than the margin: the result is clear, and the interval only
        // records where the heights overlap.
        if (dxy > e + E)
        {
            // Travel range where a0+s < Z1 and a1+s > Z0, i.e. where mover and box overlap in
            // height.
            double[]? v = And(b.Z0 - a1, b.Z1 - a0, lo, hi);
            // Distance is measured at the start of that overlap, or at lo when there is none.
            var n = At(v is null ? lo : v[0], a0, a1, b, dxy);
            return [new("clear", v, true, false, n.Gz, n.D3)];
        }
        // Vertical reach within which the 3D distance stays inside the margin: e = 1 and dxy = 0.6
        // give r0 ≈ 0.8, and at dxy = e+E it is 0.
        double r0 = Math.Sqrt(Math.Max((e + E) * (e + E) - dxy * dxy, 0));
        // Travel range where the mover comes within r0 of the box vertically, the band in which
        // the margin can be breached.
        double[]? inc = And(b.Z0 - r0 - a1, b.Z1 + r0 - a0, lo, hi);
        // Never that close: clear, reported with the nearer of the two range ends.
        if (inc is null)
        {
            var m0 = At(lo, a0, a1, b, dxy);
            var m1 = At(hi, a0, a1, b, dxy);
            // On equal distances the lo end is kept.
            var m = m0.D3 <= m1.D3 ? m0 : m1;
            return [new("clear", null, true, false, m.Gz, m.D3)];
        }
        var d = b.Shrink(e);
        // Without def, only an inner gap below −1e-7 counts as penetration, so a null gS with no
        // def can never give a hit.
        bool dd = def ?? (gS is { } gs && gs < -1e-7);
        // Hit travel is where the mover overlaps the shrunk box in height, pulled in by E at each
        // end; an invalid shrunk box gives none.
        double[]? iH = dd && d.Valid ? And(d.Z0 - a1 + E, d.Z1 - a0 - E, lo, hi) : null;
        // Inside the margin band but with no confirmed penetration, the whole band is unknown.
        if (iH is null)
        {
            var n = At(inc[0], a0, a1, b, dxy);
            return [new("unk", inc, false, false, n.Gz, n.D3)];
        }
        // The hit comes first, then unknown bands before and after it, each marked with Band set.
        var list = new List<(string State, double[]? Iv, bool Chk, bool Band, double Gz, double D3)>();
        var h0 = At(iH[0], a0, a1, b, dxy);
        list.Add(("hit", iH, false, false, h0.Gz, h0.D3));
        // Example: inc [2,10] and iH [4,8] add unknown [2,4] and [8,10]; a side is skipped when
        // the hit reaches that end of the band.
        if (inc[0] < iH[0] - 1e-12) { var u = At(inc[0], a0, a1, b, dxy); list.Add(("unk", new[] { inc[0], iH[0] }, false, true, u.Gz, u.D3)); }
        if (inc[1] > iH[1] + 1e-12) { var t0 = At(iH[1], a0, a1, b, dxy); list.Add(("unk", new[] { iH[1], inc[1] }, false, true, t0.Gz, t0.D3)); }
        return list;
    }

    /// <summary>
    /// Builds the plate and stem processes for both directions, classifies their items, and reports
    /// each hit, plus the unknowns of plate insertion, through add. All travel values are distances
    /// from the seated position: 0 is fully home, and larger values move the part away.
    /// </summary>
    internal static FlowerFrogPath Run(FlowerFrogModel model, IReadOnlyDictionary<string, TemplateParameterValue>? values, Action<string, string, string, string, string, string, string, string> add)
    {
        var m = model.Plate;
        var rf = model.References;
        // The vase counts only when usable; later branches tell "enabled but unusable"
        // (rf.Vase.Use) apart from "disabled".
        FlowerFrogVase? vz = rf.Vase.Usable ? rf.Vase : null;
        double t = m.T;
        double h = m.RingOn ? m.Gh : 0; // 杯伸出压板的高度
        FlowerFrogObstacle? ob = rf.Obstacle.Usable ? rf.Obstacle : null;
        // Obstacle enabled yet unusable; this case yields unknown items instead of obstacle
        // checks.
        bool obBad = rf.Obstacle.Use && ob is null;
        // Plate stroke is ring height plus 2: h 3 gives travel 0–5, and with the ring off the
        // stroke is 2.
        double sP0 = h + 2.0;
        var st = rf.Stem; var sc = model.Stem;
        // Depth comes from the resolved stem when known; otherwise from the s.dep parameter when
        // the stem is used and that value is known; otherwise null.
        double? depN = st.Known ? st.Dep : (st.Use && FlowerFrogParameterResolver.Known(values, "s.dep") ? FlowerFrogParameterResolver.N(values, "s.dep") : null);
        // Stem stroke: depth (missing or negative counts as 0) plus plate thickness plus 2; depth
        // 10 and thickness 3 give 15.
        double sS0 = (depN is >= 0 ? depN.Value : 0) + t + 2.0;

        // Reason text for an enabled vase that cannot be used: unknown or unrecognised source,
        // known but bad, or otherwise invalid; empty when the vase is off.
        string vWhy = rf.Vase.Use
            ? (rf.Vase.Source is "unk" or "unrec" ? FlowerFrogParameterResolver.Phrase("vwhy.src", FlowerFrogParameterResolver.Phrase("src." + rf.Vase.Source)) : rf.Vase.Known && rf.Vase.Bad ? FlowerFrogParameterResolver.Phrase("vwhy.bad") : FlowerFrogParameterResolver.Phrase("vwhy.invalid"))
            : "";

        // 未启用障碍物时写 1 条停用项。
        IReadOnlyList<string> optOff = rf.Obstacle.Use ? [] : [FlowerFrogParameterResolver.Phrase("tgt.ob")];

        // Builds one plate process. plateIn and plateOut call it separately, so each gets its own
        // item objects, which matters because Run later writes Fin and Where per motion.
        FlowerFrogProcess PlateProc(string id)
        {
            var refs = new List<FlowerFrogCheckItem>();
            double lo = 0, hi = sP0;
            double S0 = sP0; // = H+2
            // Ring checks run only with the ring on and an inner ring shape present.
            if (m.RingOn && m.RingI is not null)
            {
                if (vz is not null)
                {
                    var fit = model.Fit;
                    // In the off regime the disc test decides: overlap is a hit with its area,
                    // otherwise clear with the disc gap. Other regimes grade fit.Gap through
                    // State3.
                    bool off = fit.Regime == "off";
                    double? outB = fit.Disc?.Overlap == true ? null : fit.Disc?.Gap;
                    var c = new FlowerFrogCheckItem
                    {
                        Name = FlowerFrogParameterResolver.Phrase(off ? "p.ringVaseOff" : "p.ringVase"), Obj = "vase", Basis = fit.Basis,
                        Gap = off ? outB : fit.Gap,
                        Area = off && fit.Disc is { Overlap: true } disc ? disc.Area : null,
                        State = off ? (fit.Disc?.Overlap == true ? "hit" : "clear") : FlowerFrogChecks.State3(fit.Gap)
                    };
                    // The ring is engaged while travel is below h, giving [0,h]; with h 0 this is
                    // null.
                    c.Iv = And(double.NegativeInfinity, h, lo, hi);
                    // 命中时轮顶边单独记为触碰。
                    if (c.State == "hit")
                    {
                        // On a hit, the hit interval stops E short of h, and a touch band at h
                        // marks the ring's top edge.
                        c.Iv = And(double.NegativeInfinity, h - E, lo, hi);
                        refs.Add(c); TouchBand(refs, new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("p.ringLip"), Obj = "vase", Zf = true, Edge = true, Gap = 0, State = "touch", Why = FlowerFrogParameterResolver.Phrase("p.why.ringLip") }, ZEdge(h), lo, hi);
                    }
                    else refs.Add(c);
                    // An unknown neck depth leaves the ring region unknown. A known Lk below h
                    // makes travel up to h−Lk unknown: h 3 and Lk 1 give [0,2].
                    if (vz.Lk is null) refs.Add(new FlowerFrogCheckItem
                    {
                        Name = FlowerFrogParameterResolver.Phrase("p.ringNeckUnk"), Obj = "deep",
                        State = "unk", Iv = And(double.NegativeInfinity, h, lo, hi), Why = FlowerFrogParameterResolver.Phrase("p.why.ringNeckUnk"), Tag = FlowerFrogParameterResolver.Phrase("tag.neckUnk")
                    });
                    else if (vz.Lk is { } lk && lk < h - E) refs.Add(new FlowerFrogCheckItem
                    {
                        Name = FlowerFrogParameterResolver.Phrase("p.ringNeckDeep"), Obj = "deep",
                        State = "unk", Iv = And(double.NegativeInfinity, h - lk, lo, hi),
                        Why = FlowerFrogParameterResolver.Phrase("p.why.ringNeckDeep", FlowerFrogParameterResolver.R(lk, 2)), Tag = FlowerFrogParameterResolver.Phrase("tag.neckDeep")
                    });
                }
                else if (rf.Vase.Use) refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("p.ringVaseUnk"), Obj = "vase", State = "unk", Iv = And(double.NegativeInfinity, h, lo, hi), Why = FlowerFrogParameterResolver.Phrase("p.why.ringVaseUnk", vWhy), Tag = FlowerFrogParameterResolver.Phrase("tag.vaseUnk") });
                else refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("p.ringVaseNo"), Obj = "vase", State = "off", Iv = And(double.NegativeInfinity, h, lo, hi), Why = FlowerFrogParameterResolver.Phrase("p.why.ringVaseNo"), Tag = FlowerFrogParameterResolver.Phrase("tag.vase") });
                // The ring spans z from s−h to s, hence a0 = −h and a1 = 0. When the shrunk box is
                // valid, the ring's gap against it decides hits.
                if (ob is not null)
                {
                    var box = ob.Box; double e = ob.E;
                    var rel = FlowerFrogShapes.BoxRing(box, m.RingO, m.RingI);
                    var inner = box.Shrink(e);
                    double? gIn = inner.Valid ? FlowerFrogShapes.BoxRing(inner, m.RingO, m.RingI).Gap : (double?)null;
                    foreach (var b in ObstacleSpan(rel.Gap, gIn, null, -h, 0, box, e, lo, hi))
                        refs.Add(new FlowerFrogCheckItem
                        {
                            Name = FlowerFrogParameterResolver.Phrase("p.ringOb"), Obj = "ob", Mat = FlowerFrogParameterResolver.Phrase("mat.ring"), Rel = rel.Relation, Lb = rel.LowerBound,
                            Basis = "mesh", Gap = rel.Gap, E = e, Tag = FlowerFrogParameterResolver.Phrase("tag.obBand"), State = b.State, Iv = b.Iv, Chk = b.Chk, Band = b.Band, Gz = b.Gz, D3 = b.D3
                        });
                }
            }
            var d = model.Support;
            // Seat items use the fixed interval [0,0], which stays non-null where And would reject
            // a point. A usable vase with ok or narrow support seats the frog; fall, side or line
            // support makes an unknown unseat item. Otherwise there is an unknown item when the
            // vase is enabled and an off item when it is not.
            if (vz is not null && d.State is "ok" or "narrow")
                refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("p.seat"), Obj = "seat", Gap = 0, State = "seat", Iv = [0, 0], Note = FlowerFrogParameterResolver.Phrase("p.note.seat") });
            else if (vz is not null && d.State is "fall" or "side" or "line")
                refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("p.seatBad"), Obj = "seat", State = "unk", Iv = [0, 0], Why = d.Why, Unseat = true, Tag = FlowerFrogParameterResolver.Phrase("tag.supBad") });
            else if (rf.Vase.Use) refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("p.seatUnk"), Obj = "seat", State = "unk", Iv = [0, 0], Why = FlowerFrogParameterResolver.Phrase("p.why.seatUnk", vWhy), Tag = FlowerFrogParameterResolver.Phrase("tag.vaseUnk") });
            else refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("p.seatNo"), Obj = "seat", State = "off", Iv = [0, 0], Why = FlowerFrogParameterResolver.Phrase("p.why.seatNo"), Tag = FlowerFrogParameterResolver.Phrase("tag.vase") });
            if (ob is not null)
            {
                var box = ob.Box; double e = ob.E;
                // The plate body spans z from s to s+t. BoxBodyDeep decides whether it reaches
                // into the margin-shrunk box, and that answer is passed as def, so no inner gap is
                // needed.
                var b2 = FlowerFrogShapes.BoxBody(box, m.Plate, m.HoleCircles);
                var iB = box.Shrink(e); bool deep = iB.Valid && FlowerFrogShapes.BoxBodyDeep(iB, m.Plate, m.HoleCircles, E);
                foreach (var b in ObstacleSpan(b2.Gap, null, deep, 0, t, box, e, lo, hi))
                    refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("p.bodyOb"), Obj = "ob", Mat = FlowerFrogParameterResolver.Phrase("mat.body"), Rel = b2.Relation, Basis = "mesh", Gap = b2.Gap, E = e, Tag = FlowerFrogParameterResolver.Phrase("tag.obBand"), State = b.State, Iv = b.Iv, Chk = b.Chk, Band = b.Band, Gz = b.Gz, D3 = b.D3 });
            }
            else if (obBad) refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("p.plateObBad"), Obj = "ob", Basis = "mesh", State = "unk", Iv = And(double.NegativeInfinity, h, lo, hi) ?? new[] { 0.0, 0.0 }, Why = FlowerFrogParameterResolver.Phrase("why.obBad"), Tag = FlowerFrogParameterResolver.Phrase("tag.obBad") });
            // The plate process always carries optOff, so a disabled obstacle is named in its
            // text.
            return new() { Id = id, Mover = "plate", S0 = S0, Refs = refs, OptionalOff = optOff };
        }

        // Builds one stem process. Items are made per stem segment, with travel intervals derived
        // from depth dep, the segment's span Ua to ub along the stem, and plate thickness t.
        FlowerFrogProcess StemProc(string id)
        {
            var refs = new List<FlowerFrogCheckItem>();
            // Interval covering the whole stem stroke, used when no per-segment checks are
            // possible.
            double[] whole = [0, depN is >= 0 ? depN.Value + t : sS0];
            // Disabled stem: a single off item, and this early return does not set OptionalOff.
            if (!st.Use)
            { refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase("p.stemOff"), Obj = "stem", State = "off", Iv = whole, Whole = true, Why = FlowerFrogParameterResolver.Phrase("p.why.stemOff"), Tag = FlowerFrogParameterResolver.Phrase("tag.stem") }); return new() { Id = id, Mover = "stem", S0 = sS0, Refs = refs }; }
            // Unknown stem or no matched hole: one unknown item over the whole stroke, tagged as
            // lost reference, unknown or unrecognised source, or bad stem.
            if (!st.Known || sc.Hole is null)
            { refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogParameterResolver.Phrase(sc.ReferenceLost ? "p.stemRefLost" : "p.stemUnk"), Obj = "stem", State = "unk", Iv = whole, Whole = true, Why = FlowerFrogParameterResolver.Phrase("p.why.stemWhole", sc.Why.Length > 0 ? sc.Why : FlowerFrogParameterResolver.Phrase("p.why.stemUnknown")), Tag = sc.ReferenceLost ? FlowerFrogParameterResolver.Phrase("tag.refLost") : (st.Source is "unk" or "unrec" ? FlowerFrogParameterResolver.Phrase("tag.stemSrc", FlowerFrogParameterResolver.Phrase("src." + st.Source)) : FlowerFrogParameterResolver.Phrase("tag.stemBad")) }); return new() { Id = id, Mover = "stem", S0 = sS0, Refs = refs }; }
            var hole = sc.Hole;
            var c = sc.Cx; var c2 = sc.Cy;
            // Here dep is the resolved stem depth, not the parameter fallback used for the stroke.
            double dep = st.Dep, lo = 0, hi = sS0;
            foreach (var sg in FlowerFrogChecks.Segments(st))
            {
                // 无界端用有限上界。
                double ub = Math.Min(sg.Ub, 1e9);
                // 记一条本段的检查项；区间为空时不记。
                void Put(string target, string obj, string basis, double? g, string state, double[]? iv, Action<FlowerFrogCheckItem>? extra = null)
                {
                    // An empty interval drops the item, so a segment that never reaches a target
                    // adds nothing.
                    if (iv is null) return;
                    var item = new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, target), Obj = obj, Seg = sg.Id, Basis = basis, Gap = g, State = state, Iv = iv };
                    extra?.Invoke(item);
                    refs.Add(item);
                }
                if (sg.Unknown)
                {
                    // A segment of unknown geometry is unknown against the hole from dep−ub to
                    // dep−Ua+t; the loop then moves on without checking other targets.
                    Put(FlowerFrogParameterResolver.Phrase("tgt.hole"), "hole", "ideal", null, "unk", And(dep - ub, dep - sg.Ua + t, lo, hi), x =>
                    {
                        x.Why = FlowerFrogParameterResolver.Phrase(sg.Id == "unkN" ? "p.why.unkN" : "p.why.unkL");
                        x.Tag = FlowerFrogParameterResolver.Phrase(sg.Id == "unkN" ? "tag.nodeUnk" : "tag.lenUnk");
                    });
                    continue;
                }
                // rc is the radial offset (Ox,Oy) of the stem axis, compared with the hole radius
                // below.
                double rc = Math.Sqrt(st.Ox * st.Ox + st.Oy * st.Oy);
                // Example with dep 10, Ua 0, ub 4 and t 3: stemZTop is −10, stemZBot −6, sB 6 and
                // fromBotO 13. The segment's z span [stemZTop+s, stemZBot+s] therefore meets the
                // plate slab [0,t] for travel 6–13.
                double stemZTop = -dep + sg.Ua, stemZBot = -dep + ub, sB = -stemZBot, fromBotO = t - stemZTop;
                // A segment not flagged unknown must carry a radius; reading Value on a null one
                // throws.
                double rs = sg.R!.Value;
                // 底部触碰一次。
                void Bottom(string target) => TouchBand(refs, new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, FlowerFrogParameterResolver.Phrase("tgt.bottom", target)), Obj = "hole", Seg = sg.Id, Zf = true, Edge = true, Gap = 0, State = "touch", Why = FlowerFrogParameterResolver.Phrase("p.why.bottom") }, ZEdge(sB), lo, hi);
                // Touch where the segment's upper end stemZTop+s reaches z 0, which happens at
                // travel dep−Ua.
                void Lip() => TouchBand(refs, new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, FlowerFrogParameterResolver.Phrase("tgt.lip")), Obj = "vase", Seg = sg.Id, Zf = true, Edge = true, Gap = 0, State = "touch", Why = FlowerFrogParameterResolver.Phrase("p.why.lip") }, ZEdge(dep - sg.Ua), lo, hi);
                // An axis offset reaching the hole radius means a miss: a hit through the plate, a
                // touch at the top face and a touch at the bottom.
                if (rc >= hole.R - E)
                {
                    Put(FlowerFrogParameterResolver.Phrase("tgt.miss", hole.Name), "hole", "ideal", null, "hit", And(sB + E, fromBotO - E, lo, hi), x => x.Miss = true);
                    TouchBand(refs, new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, FlowerFrogParameterResolver.Phrase("tgt.missFace", hole.Name, FlowerFrogParameterResolver.R(t, 3))), Obj = "hole", Seg = sg.Id, Miss = true, Zf = true, Edge = true, Gap = 0, State = "touch", Why = FlowerFrogParameterResolver.Phrase("p.why.missFace") }, ZEdge(fromBotO), lo, hi);
                    Bottom(FlowerFrogParameterResolver.Phrase("tgt.missShort", hole.Name));
                }
                else
                {
                    // x is the stem's outer extent from the offset axis, used to pick the hole
                    // section.
                    double x = rc + rs;
                    double[]? full = And(sB, fromBotO, lo, hi);
                    var sec = FlowerFrogChecks.HoleSection(m, hole, x, stemZTop);
                    string label = FlowerFrogChecks.HoleSectionName(hole, sec);
                    // Mesh gap: signed distance from the stem centre to a 96-sided cavity outline
                    // of the section radius, minus the stem radius.
                    double mesh = PlanterPlanar.SignedDistance((c, c2), FlowerFrogShapes.Cavity(hole.X, hole.Y, sec.R, 96)) - rs;
                    // A face section yields only a touch at travel lo, and only if the segment's
                    // upper end can reach the top face.
                    if (sec.Face)
                    {
                        if (stemZTop <= t + E) refs.Add(WithSection(new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, label), Obj = "hole", Seg = sg.Id, Gap = 0, State = "touch", Iv = [lo, lo] }, mesh, sec));
                    }
                    else if (sec.Gap < -1e-7)
                    {
                        // entry is the z where the interference starts; at or above the top face,
                        // the contact counts as tangent to the face.
                        double entry = FlowerFrogChecks.HoleZc(m, hole, x)!.Value; bool tangent = entry >= t - 1e-12;
                        // The hit runs from just past sB either to where the segment top meets
                        // entry, or, when tangent, to just under the face travel.
                        double hitEnd = tangent ? fromBotO - E : entry - stemZTop;
                        // 切线入口属于贴面边界触碰，否则为倒角交线触碰。
                        double[] touchU = tangent ? ZEdge(fromBotO) : new[] { entry - stemZTop, Math.Min(entry + 2e-7, t + E) - stemZTop };
                        // The hit is added only when its range has positive length.
                        if (And(sB + E, hitEnd, lo, hi) is { } v0) refs.Add(WithSection(new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, label), Obj = "hole", Seg = sg.Id, Gap = sec.Gap, State = "hit", Iv = v0 }, mesh, sec));
                        if (tangent) TouchBand(refs, new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, FlowerFrogParameterResolver.Phrase("tgt.lipFace", hole.Name, FlowerFrogParameterResolver.R(t, 3))), Obj = "hole", Seg = sg.Id, Zf = true, Edge = true, Gap = 0, State = "touch", Why = FlowerFrogParameterResolver.Phrase("p.why.lipFace") }, touchU, lo, hi);
                        else TouchBand(refs, new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, FlowerFrogParameterResolver.Phrase("tgt.holeCh", hole.Name, FlowerFrogParameterResolver.R(entry + E, 3))), Obj = "hole", Seg = sg.Id, Edge = true, Gap = 0, State = "touch", Sec = "ch", Zs = FlowerFrogParameterResolver.Dec(entry + E), SecR = x, Why = FlowerFrogParameterResolver.Phrase("p.why.chamfer", FlowerFrogParameterResolver.R(entry + E, 3), FlowerFrogParameterResolver.R(x, 3)) }, touchU, lo, hi);
                        Bottom(hole.Name);
                    }
                    else if (sec.Gap <= E)
                    {
                        // 落在边界上的剖面记为触碰。
                        double[]? v2 = sec.Section == "ch" ? [lo, lo] : And(sB, t - m.Ch - stemZTop, lo, hi);
                        // Borderline gaps are touches: chamfer sections at travel lo, others while
                        // the segment's upper end stays below t−Ch.
                        if (v2 is not null) refs.Add(WithSection(new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, label), Obj = "hole", Seg = sg.Id, Gap = sec.Gap, State = "touch", Iv = v2 }, mesh, sec));
                    }
                    else if (full is not null)
                        refs.Add(WithSection(new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, label), Obj = "hole", Seg = sg.Id, Gap = sec.Gap, State = FlowerFrogChecks.State3(sec.Gap), Iv = full }, mesh, sec));
                }
                if (m.RingOn && m.RingI is not null)
                {
                    double ag = FlowerFrogShapes.WallGap(m.RingI, m.RingO, c, c2, rs).Item1; string av = FlowerFrogChecks.State3(ag);
                    // Travel from when the segment's lower end reaches the ring bottom −h to when
                    // its upper end passes z 0.
                    double iw0 = dep - ub - h, iw1 = dep - sg.Ua;
                    // Any non-hit State3 result covers the whole range.
                    if (av != "hit") Put(FlowerFrogParameterResolver.Phrase("tgt.ringIn"), "ring", "ideal", ag, av, And(iw0, iw1, lo, hi));
                    else
                    {
                        // 命中时两端各记一次触碰。
                        Put(FlowerFrogParameterResolver.Phrase("tgt.ringIn"), "ring", "ideal", ag, av, And(iw0 + E, iw1 - E, lo, hi));
                        TouchBand(refs, new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, FlowerFrogParameterResolver.Phrase("tgt.ringTop")), Obj = "ring", Seg = sg.Id, Zf = true, Edge = true, Gap = 0, State = "touch", Why = FlowerFrogParameterResolver.Phrase("p.why.ringTop") }, ZEdge(iw1), lo, hi);
                        TouchBand(refs, new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, FlowerFrogParameterResolver.Phrase("tgt.ringBottom", FlowerFrogParameterResolver.R(-h, 3))), Obj = "ring", Seg = sg.Id, Zf = true, Edge = true, Gap = 0, State = "touch", Why = FlowerFrogParameterResolver.Phrase("p.why.ringBottom") }, ZEdge(iw0), lo, hi);
                    }
                }
                // Checks below the plate depend on the vase: a usable vase gets wall and neck
                // checks, an enabled but unusable one gets unknown items with vWhy, and a disabled
                // one gets off items, each up to travel dep−Ua.
                if (vz is not null)
                {
                    // WallGap gives the gap to the vase walls and whether the segment lies within;
                    // when it does not, outside picks the "out" wording over the "rim" wording.
                    var (off, within, outside) = FlowerFrogShapes.WallGap(vz.Inner, vz.Outer, c, c2, rs);
                    if (!within)
                    {
                        // Off the opening, an overlap beyond −1e-7 is a hit ending E before the
                        // z-0 crossing, plus a lip touch; otherwise the span stays unknown.
                        bool hh = off < -1e-7;
                        Put(FlowerFrogParameterResolver.Phrase("tgt.vaseOff", FlowerFrogParameterResolver.Phrase(outside ? "loc.out" : "loc.rim")), "vase", "ideal", off, hh ? "hit" : "unk", And(dep - ub, hh ? dep - sg.Ua - E : dep - sg.Ua, lo, hi), x =>
                        {
                            x.Why = FlowerFrogParameterResolver.Phrase("p.why.vaseOff");
                            x.Tag = FlowerFrogParameterResolver.Phrase("tag.vaseOff");
                            x.Off = true;
                        });
                        if (hh) Lip();
                    }
                    else if (vz.Lk is { } lk)
                    {
                        // With a known neck length Lk, the neck check starts Lk earlier, at
                        // dep−ub−Lk.
                        bool against = FlowerFrogChecks.State3(off) == "hit";
                        Put(FlowerFrogParameterResolver.Phrase("tgt.neckKnown"), "vase", "ideal", off, FlowerFrogChecks.State3(off), And(dep - ub - lk, against ? dep - sg.Ua - E : dep - sg.Ua, lo, hi));
                        if (against) Lip();
                        // Travel where the segment's top lies more than Lk below z 0 is unknown
                        // depth.
                        Put(FlowerFrogParameterResolver.Phrase("tgt.neckBelow"), "deep", "ideal", null, "unk", And(double.NegativeInfinity, dep - sg.Ua - lk, lo, hi), x =>
                        {
                            x.Why = FlowerFrogParameterResolver.Phrase("p.why.neckBelow", FlowerFrogParameterResolver.R(lk, 1));
                            x.Tag = FlowerFrogParameterResolver.Phrase("tag.neckDeep");
                        });
                    }
                    else Put(FlowerFrogParameterResolver.Phrase("tgt.neckUnknown"), "deep", "ideal", null, "unk", And(double.NegativeInfinity, dep - sg.Ua, lo, hi), x =>
                    {
                        x.Why = FlowerFrogParameterResolver.Phrase("p.why.neckUnknown");
                        x.Tag = FlowerFrogParameterResolver.Phrase("tag.neckUnk");
                    });
                }
                else if (rf.Vase.Use)
                    Put(FlowerFrogParameterResolver.Phrase("tgt.belowUnk"), "deep", "ideal", null, "unk", And(double.NegativeInfinity, dep - sg.Ua, lo, hi), x =>
                    {
                        x.Why = FlowerFrogParameterResolver.Phrase("p.why.belowUnk", vWhy);
                        x.Tag = FlowerFrogParameterResolver.Phrase("tag.vaseUnk");
                    });
                else Put(FlowerFrogParameterResolver.Phrase("tgt.belowNo"), "deep", "ideal", null, "off", And(double.NegativeInfinity, dep - sg.Ua, lo, hi), x =>
                {
                    x.Why = FlowerFrogParameterResolver.Phrase("p.why.belowNo");
                    x.Tag = FlowerFrogParameterResolver.Phrase("tag.vase");
                });
                if (ob is not null)
                {
                    var box = ob.Box; double e = ob.E;
                    // Stem clearance to the obstacle footprint: signed distance from its centre to
                    // the box minus its radius, and to the shrunk box when that box is valid.
                    double gO = FlowerFrogParameterResolver.Dec(FlowerFrogShapes.SdBox(box, c, c2) - rs);
                    var iB = box.Shrink(e);
                    double? gI = iB.Valid ? FlowerFrogShapes.SdBox(iB, c, c2) - rs : null;
                    // The segment spans z from −dep+Ua+s to −dep+ub+s.
                    foreach (var b in ObstacleSpan(gO, gI, null, -dep + sg.Ua, -dep + ub, box, e, lo, hi))
                        refs.Add(new FlowerFrogCheckItem { Name = FlowerFrogChecks.Pair(sg.Name, FlowerFrogParameterResolver.Phrase("tgt.ob")), Obj = "ob", Seg = sg.Id, Basis = "mesh", Gap = gO, E = e, Tag = FlowerFrogParameterResolver.Phrase("tag.obBand"), State = b.State, Iv = b.Iv, Chk = b.Chk, Band = b.Band, Gz = b.Gz, D3 = b.D3 });
                }
                else if (obBad)
                    Put(FlowerFrogParameterResolver.Phrase("tgt.obBad"), "ob", "mesh", null, "unk", And(double.NegativeInfinity, dep - sg.Ua, lo, hi), x =>
                    {
                        x.Why = FlowerFrogParameterResolver.Phrase("why.obBad");
                        x.Tag = FlowerFrogParameterResolver.Phrase("tag.obBad");
                    });
            }
            return new() { Id = id, Mover = "stem", S0 = sS0, Refs = refs, OptionalOff = optOff };
        }

        // Each kind gets its own build, so the in and out processes have equal content but
        // separate items.
        var procs = new Dictionary<string, FlowerFrogProcess>(StringComparer.Ordinal)
        { ["plateIn"] = PlateProc("plateIn"), ["plateOut"] = PlateProc("plateOut"), ["stemIn"] = StemProc("stemIn"), ["stemOut"] = StemProc("stemOut") };
        // The stored strokes let ProgressOf, ProcProgress and TravelAt convert between travel and
        // progress.
        var path = new FlowerFrogPath { PlateTravel = sP0, StemTravel = sS0, Procs = procs };
        foreach (var (kind, prc) in procs)
        {
            // Only items with an interval enter the hit, unknown, off and touch lists.
            prc.Hits.AddRange(prc.Refs.Where(r => r.Iv is not null).Where(r => r.State == "hit"));
            prc.Unknown.AddRange(prc.Refs.Where(r => r.Iv is not null).Where(r => r.State == "unk"));
            prc.Off.AddRange(prc.Refs.Where(r => r.Iv is not null).Where(r => r.State == "off"));
            prc.Touch.AddRange(prc.Refs.Where(r => r.Iv is not null).Where(r => r.State == "touch"));
            // Checked also admits items with Chk but no interval, such as a clear obstacle result
            // with no height overlap. It counts every state except unknown and off, including seat
            // and clear.
            prc.Checked.AddRange(prc.Refs.Where(r => r.Iv is not null || r.Chk).Where(r => r.State is not "unk" and not "off"));
            // Precedence: any hit; no items gives unknown; nothing checked gives unknown or off;
            // any unknown or off gives partial; any touch gives touch; else ok. One clear item
            // plus one unknown item gives partial.
            prc.State = prc.Hits.Count > 0 ? "hit" : prc.Refs.Count == 0 ? "unk" : prc.Checked.Count == 0 ? (prc.Unknown.Count > 0 ? "unk" : "off") : prc.Unknown.Count > 0 || prc.Off.Count > 0 ? "partial" : prc.Touch.Count > 0 ? "touch" : "ok";
            string hold = FlowerFrogParameterResolver.Phrase(prc.Mover == "plate" ? "hold.plate" : "hold.stem");
            // An edge touch starting at travel 0 happens at the seated end (Fin); other touches
            // are located by the progress at their midpoint.
            foreach (var r in prc.Touch.Where(r => r.Edge))
            { r.Fin = r.Iv![0] <= 1e-12; r.Where = r.Fin ? FlowerFrogParameterResolver.Phrase("where.touchFin", hold) : FlowerFrogParameterResolver.Phrase("where.touchMid", ProcName(kind), ProcAt(kind, path, (r.Iv![0] + r.Iv![1]) / 2)); }
            foreach (var item in prc.Hits)
            {
                item.Fin = item.Iv![0] <= 1e-12;
                string prog = ProcProgress(kind, path, item.Iv);
                // clean is true when a seated-end edge touch exists for the same object and
                // segment; it selects between the two mid-travel wordings.
                bool clean = prc.Touch.Any(q => q.Edge && q.Fin && q.Obj == item.Obj && q.Seg == item.Seg);
                item.Where = item.Fin ? (item.Iv![1] > 1e-12 ? FlowerFrogParameterResolver.Phrase("where.finHit", ProcName(kind), prog) : FlowerFrogParameterResolver.Phrase("where.finHit0")) : FlowerFrogParameterResolver.Phrase(clean ? "where.mid" : "where.mid2", ProcName(kind), prog);
                string how = item.Obj == "ob" && item.D3 is not null ? FlowerFrogChecks.ObstacleText(item) : FlowerFrogParameterResolver.Phrase("detail", FlowerFrogChecks.BasisName(item.Basis), (FlowerFrogChecks.GapText(item) is { Length: > 0 } gt ? gt : FlowerFrogParameterResolver.Phrase("detail.solid")));
                // The parameter key points to the obstacle position, the plate size (g.L when
                // square, g.D otherwise), or the stem: s.u0 for the node segment and s.d for the
                // rest.
                add("error", "pathHit", FlowerFrogParameterResolver.Phrase("C-FFG-PATH-HIT", ProcName(kind), item.Name, item.Where, how), item.Obj == "ob" ? "ob.x0" : (prc.Mover == "plate" ? (m.Square ? "g.L" : "g.D") : (item.Seg == "node" ? "s.u0" : "s.d")), "mount", item.Obj == "ob" ? "obst" : "proc", null!, kind);
            }
            // Only plate insertion reports its obstacle, depth, vase and seat unknowns as info;
            // the plateOut items of equal content are not reported.
            if (kind == "plateIn")
                foreach (var item in prc.Unknown.Where(r => r.Obj is "ob" or "deep" or "vase" or "seat"))
                    add("info", "pathUnk", FlowerFrogParameterResolver.Phrase("N-FFG-PATH-UNK", IntervalText(kind, path, item.Iv), item.Name, item.Obj == "ob" && item.D3 is not null ? FlowerFrogChecks.ObstacleText(item) : (item.Why ?? FlowerFrogParameterResolver.Phrase("gs.unknown"))), item.Obj == "ob" ? "ob.e" : (item.Obj is "seat" or "vase" ? "v.src" : "v.Lk"), "mount", item.Obj == "ob" ? "obst" : "vase", null!, kind);
        }
        return path;
    }

    /// <summary>
    /// Converts travel s to progress through ProcT; a kind missing from ProcT throws from the
    /// dictionary lookup.
    /// </summary>
    public static double ProgressOf(string kind, FlowerFrogPath path, double s)
    {
        ArgumentNullException.ThrowIfNull(path);
        var (A, B, dir) = ProcT[kind]; double s0 = kind.StartsWith("plate", StringComparison.Ordinal) ? path.PlateTravel : path.StemTravel;
        // For plateIn with stroke 5, s 0 gives 30, 2.5 gives 18 and 5 gives 6; for plateOut, s 0
        // gives 80 and 5 gives 100.
        return dir < 0 ? B - (B - A) * s / s0 : A + (B - A) * s / s0;
    }
    /// <summary>
    /// Same mapping as ProgressOf, rounded to three places with a percent sign.
    /// </summary>
    public static string ProcAt(string kind, FlowerFrogPath path, double s)
    {
        var (A, B, dir) = ProcT[kind]; double s0 = kind.StartsWith("plate", StringComparison.Ordinal) ? path.PlateTravel : path.StemTravel;
        return FlowerFrogParameterResolver.R(dir < 0 ? B - (B - A) * s / s0 : A + (B - A) * s / s0, 3) + "%";
    }
    public static string ProcProgress(string kind, FlowerFrogPath path, double[] iv)
    {
        // 区间末端收口到行程 s0，避免报出刻度之外的进度。
        var (A, B, dir) = ProcT[kind];
        double s0 = kind.StartsWith("plate", StringComparison.Ordinal) ? path.PlateTravel : path.StemTravel;
        double T(double s) => dir < 0 ? B - (B - A) * s / s0 : A + (B - A) * s / s0;
        // Only the far end is clamped, and the ends are reordered because Dir −1 reverses them:
        // plateIn with stroke 5 and interval [0,10] gives 6%–30%.
        double a = T(iv[0]), b = T(Math.Min(iv[1], s0));
        return FlowerFrogParameterResolver.R(Math.Min(a, b), 3) + "%–" + FlowerFrogParameterResolver.R(Math.Max(a, b), 3) + "%";
    }
    public static string IntervalText(string kind, FlowerFrogPath path, double[]? iv)
    {
        // A null interval gives empty text.
        if (iv is null) return "";
        // An interval ending at travel 0 is worded as happening at the seated hold, naming the
        // plate or the stem.
        if (iv[1] <= 1e-12) return FlowerFrogParameterResolver.Phrase("iv.fin", FlowerFrogParameterResolver.Phrase(kind.StartsWith("plate", StringComparison.Ordinal) ? "hold.plate" : "hold.stem"));
        // An interval starting at 0 uses the wording for ending at the seat; any other uses a
        // plain progress range.
        return FlowerFrogParameterResolver.Phrase(iv[0] <= 1e-12 ? "iv.rangeFin" : "iv.range", ProcName(kind), ProcProgress(kind, path, iv));
    }
    // 给定进度 t 时板与枝距到位处的行程；枝已退出后为 null。
    public static (double D, double? DStem) TravelAt(FlowerFrogPath path, double t)
    {
        double P = path.PlateTravel, S = path.StemTravel;
        // Plate travel is the full stroke before 6, falls linearly to 0 at 30, stays 0 through 80
        // and climbs back to the full stroke at 100; t 18 gives half the stroke, matching
        // ProgressOf for plateIn.
        double d = t < 6 ? P : (t < 30 ? P * (30 - t) / 24 : (t <= 80 ? 0 : P * (t - 80) / 20));
        // Stem travel is full before 36, falls to 0 at 56, stays 0 through 64, climbs back to full
        // at 80, and is null after 80.
        double? st = t < 36 ? S : (t < 56 ? S * (56 - t) / 20 : (t <= 64 ? 0 : (t <= 80 ? S * (t - 64) / 16 : (double?)null)));
        return (d, st);
    }
    /// <summary>
    /// Collects the items active at progress t from one plate process and one stem process, and
    /// grades the moment hit &gt; unknown &gt; touch &gt; off &gt; ok.
    /// </summary>
    public static FlowerFrogPathAt EvaluateAt(FlowerFrogPath path, double t)
    {
        var (d, st) = TravelAt(path, t);
        var res = new List<FlowerFrogCheckItem>();
        // Both switch points fall where that part sits at travel 0 (plate 30–80, stem 56–64).
        string dep = t <= 55 ? "plateIn" : "plateOut";
        string stK = t <= 60 ? "stemIn" : "stemOut";
        // Seat items are skipped; touch items use a closed interval, so the far end of a touch
        // band still counts.
        foreach (var r in path.Procs[dep].Refs)
            if (r.State != "seat") { if (InInterval(r.Iv, d, r.State == "touch")) res.Add(r.With(dep)); }
        if (st is { } sd)
            foreach (var r in path.Procs[stK].Refs)
                if (InInterval(r.Iv, sd, r.State == "touch")) res.Add(r.With(stK));
        var stt = StateOrder.Where(x => res.Any(r => r.State == x)).ToArray();
        // Only hit, unk, touch and off affect the grade; anything else, such as clear, leaves it
        // ok.
        return new(res.Any(r => r.State == "hit") ? "hit" : (res.Any(r => r.State == "unk") ? "unk" : (res.Any(r => r.State == "touch") ? "touch" : (res.Any(r => r.State == "off") ? "off" : "ok"))), res, d, st, stt);
    }
    // 区间按 [A,B) 判；触碰项或退化区间的右端点也算在内。
    internal static bool InInterval(double[]? iv, double x, bool closed)
        => iv is not null && x > iv[0] - 1e-12 && (x < iv[1] - 1e-12 || ((closed || iv[1] <= iv[0] + 1e-12) && x <= iv[1] + 1e-12));
    /// <summary>
    /// Ordinal de-duplication used for the summary lists.
    /// </summary>
    static List<string> Uniq(IEnumerable<string> a) => a.Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Builds one motion's summary: a lead sentence for its state with the judged items, then seat,
    /// unseat and disabled-option notes, joined by the full-width semicolon.
    /// </summary>
    public static string KindText(FlowerFrogProcess x, string kind, FlowerFrogPath path)
    {
        string One(FlowerFrogCheckItem r)
        {
            // Edge touches show their reason and place; obstacle items that have a distance use
            // the obstacle wording, adding the place only on a hit.
            if (r.Edge) return FlowerFrogParameterResolver.Phrase("kt.edge", r.Name, r.Why ?? "", r.Where ?? "");
            if (r.Obj == "ob" && r.D3 is not null) return r.State == "hit" ? FlowerFrogParameterResolver.Phrase("kt.obHit", r.Name, FlowerFrogChecks.ObstacleText(r), r.Where ?? "") : FlowerFrogParameterResolver.Phrase("kt.ob", r.Name, FlowerFrogChecks.ObstacleText(r));
            string basis = FlowerFrogChecks.BasisName(r.Basis);
            // Gap text when a gap exists, else an overlap area when one was recorded, else
            // nothing, which switches to the bare wording.
            string gap = r.Gap is not null ? FlowerFrogChecks.GapText(r) : (r.Area is { } ar ? FlowerFrogParameterResolver.Phrase("g.area", FlowerFrogParameterResolver.R(ar, 2)) : "");
            string t2 = r.State switch { "touch" => FlowerFrogParameterResolver.Phrase("kt.tailTouch", basis), "near" => FlowerFrogParameterResolver.Phrase("kt.tailNear", basis), "hit" => FlowerFrogParameterResolver.Phrase("kt.tailHit", basis, r.Where ?? ""), _ => basis };
            return gap.Length > 0 ? FlowerFrogParameterResolver.Phrase("kt.item", r.Name, gap, t2) : FlowerFrogParameterResolver.Phrase("kt.bare", r.Name, t2);
        }
        var real = x.Refs.Where(r => (r.Iv is not null || r.Chk) && r.State != "seat").ToList(); // 只读判过的项，落座项不算
        // Only the first seat item and the first unseat item are used.
        var seat = x.Refs.FirstOrDefault(r => r.State == "seat"); var unseat = x.Refs.FirstOrDefault(r => r.Unseat);
        // hard holds the judged items that are not unknown, off or Band; these are the ones One
        // formats.
        var hard = real.Where(r => r.State is not "unk" and not "off" && !r.Band).ToList();
        // Unknown and off lines show their interval plus obstacle text or reason; unseat items are
        // left out here because they get their own note.
        var unkU = Uniq(real.Where(r => r.State == "unk" && !r.Unseat).Select(r => FlowerFrogParameterResolver.Phrase("kt.rng", IntervalText(kind, path, r.Iv), r.Obj == "ob" && r.D3 is not null ? FlowerFrogParameterResolver.Phrase("kt.ob", r.Name, FlowerFrogChecks.ObstacleText(r)) : (r.Why ?? r.Name))));
        var offU = Uniq(real.Where(r => r.State == "off").Select(r => FlowerFrogParameterResolver.Phrase("kt.rng", IntervalText(kind, path, r.Iv), r.Obj == "ob" && r.D3 is not null ? FlowerFrogParameterResolver.Phrase("kt.ob", r.Name, FlowerFrogChecks.ObstacleText(r)) : (r.Why ?? r.Name))));
        string sep = "；";
        string unkList = unkU.Count > 0 ? FlowerFrogParameterResolver.Phrase("kt.unkList", string.Join(sep, unkU)) : "";
        string offList = offU.Count > 0 ? FlowerFrogParameterResolver.Phrase("kt.offList", string.Join(sep, offU)) : "";
        // sideList joins the unknown and off sections; a partial state leads with it before the
        // checked items.
        string sideList = string.Join(sep, new[] { unkList, offList }.Where(v => v.Length > 0));
        string state = x.State switch
        {
            "hit" => string.Join(sep, hard.Select(One)) + (sideList.Length > 0 ? sep + FlowerFrogParameterResolver.Phrase("kt.also", sideList) : ""),
            "unk" => string.Join(sep, new[] { string.Join(sep, unkU), offList }.Where(v => v.Length > 0)),
            "off" => string.Join(sep, offU),
            "partial" => sideList + sep + FlowerFrogParameterResolver.Phrase("kt.checked", string.Join(sep, hard.Select(One))),
            _ => string.Join(sep, hard.Select(One)),
        };
        // An empty state text falls back to kt.none.
        var lead = new List<string> { FlowerFrogParameterResolver.Phrase("kind." + x.State, state.Length > 0 ? state : FlowerFrogParameterResolver.Phrase("kt.none")) };
        if (seat is not null) lead.Add(seat.Note);
        if (unseat is not null) lead.Add(FlowerFrogParameterResolver.Phrase("kt.unseat", unseat.Why ?? ""));
        // Disabled optional targets from optOff, joined with the enumeration comma.
        if (x.OptionalOff.Count > 0) lead.Add(FlowerFrogParameterResolver.Phrase("kt.opt", string.Join("、", x.OptionalOff)));
        return string.Join(sep, lead);
    }

    /// <summary>
    /// Summarises all four motions: overall state, hint, per-kind state and text, counts, and up to
    /// three limits per kind.
    /// </summary>
    public static FlowerFrogPathView View(FlowerFrogModel model)
    {
        var path = model.Path;
        // Without a path: state na with placeholders and zero counts.
        if (path is null) return new("na", "—", FlowerFrogParameterResolver.Phrase("st.noSolid"), "", new Dictionary<string, (string, string)>(), 0, 0, 0);
        var procs = path.Procs; var map = Kinds.ToDictionary(k => k, k => (procs[k].State, KindText(procs[k], k, path)), StringComparer.Ordinal);
        int hit = Kinds.Sum(k => procs[k].Hits.Count), unk = Kinds.Sum(k => procs[k].Unknown.Count), off = Kinds.Sum(k => procs[k].Off.Count), tch = Kinds.Sum(k => procs[k].Touch.Count);
        var ss = Kinds.Select(k => procs[k].State).ToArray();
        // Overall state: any hit; all off; all off or unknown; any unknown, off or partial gives
        // partial; then touch; then ok. A mix of off and unknown kinds with no checked kind gives
        // unk.
        string st = hit > 0 ? "hit"
            : (ss.All(x => x == "off") ? "off"
            : ss.All(x => x is "off" or "unk") ? "unk"
            : ss.Any(x => x is "unk" or "off" or "partial") ? "partial"
            : tch > 0 ? "touch" : "ok");
        // The hint quotes hit, unknown and off counts, and the hit hint changes when unknowns or
        // offs remain.
        string hint = hit > 0 ? (unk + off > 0 ? FlowerFrogParameterResolver.Phrase("hint.hitMore", hit) : FlowerFrogParameterResolver.Phrase("hint.hit", hit)) : (st == "off" ? FlowerFrogParameterResolver.Phrase("hint.off") : (st == "unk" ? FlowerFrogParameterResolver.Phrase("hint.unk") : (st == "partial" ? (unk > 0 && off > 0 ? FlowerFrogParameterResolver.Phrase("hint.partialUO", unk, off) : unk > 0 ? FlowerFrogParameterResolver.Phrase("hint.partialU", unk) : off > 0 ? FlowerFrogParameterResolver.Phrase("hint.partialO", off) : FlowerFrogParameterResolver.Phrase("hint.partial")) : (tch > 0 ? FlowerFrogParameterResolver.Phrase("hint.touch") : FlowerFrogParameterResolver.Phrase("hint.ok")))));
        // For each motion with unknown or off items: at most three unique reasons, preferring
        // tags, with off reasons wrapped in the off wording.
        var limits = Kinds.Where(k => procs[k].Unknown.Count > 0 || procs[k].Off.Count > 0).Select(k => FlowerFrogParameterResolver.Phrase("lim.item", ProcName(k), string.Join("、", Uniq(procs[k].Unknown.Select(r => r.Tag ?? r.Why ?? r.Name).Concat(procs[k].Off.Select(r => FlowerFrogParameterResolver.Phrase("lim.off", r.Tag ?? r.Name)))).Take(3))));
        string tail = FlowerFrogParameterResolver.Phrase("sum.tail", string.Join(" · ", Kinds.Select(k => FlowerFrogParameterResolver.Phrase("sum.item", ProcName(k), FlowerFrogParameterResolver.Phrase("pw." + procs[k].State)))));
        return new(st, hint, tail, string.Join("；", limits), map, hit, unk, off);
    }
    public static string PhaseText(FlowerFrogModel model, double t)
    {
        // Numbering is segment index plus one, and the seat phase takes the seat1 wording when the
        // ring is off.
        int k = SegmentAt(t); string s = Sequence[k].Seg; if (s == "seat" && model.Plate is { RingOn: false }) s = "seat1";
        return FlowerFrogParameterResolver.Phrase("phase.label", k + 1, FlowerFrogParameterResolver.Phrase("phase." + s));
    }
    public static string Label(FlowerFrogModel model, double progress)
    {
        // Without a path the label is empty.
        if (model.Path is not { } path) return "";
        var e = EvaluateAt(path, progress);
        // At most the first two unique names per state, preferring tags, else the last part of the
        // item name.
        string Names(string x) => string.Join("、", Uniq(e.Refs.Where(r => r.State == x).Select(r => r.Tag ?? LastPart(r.Name))).Take(2));
        var txt = new List<string> { PhaseText(model, progress), FlowerFrogParameterResolver.Phrase("lbl.progress", FlowerFrogParameterResolver.R(progress, 1)) };
        // Hits are listed by basis, with mesh hits under their own wording.
        if (e.Kinds.Contains("hit")) txt.Add(FlowerFrogParameterResolver.Phrase("lbl.hit", string.Join("、", Uniq(e.Refs.Where(r => r.State == "hit").Select(r => r.Basis == "mesh" ? FlowerFrogParameterResolver.Phrase("basis.meshHit") : FlowerFrogChecks.BasisName(r.Basis))))));
        if (e.Kinds.Contains("unk")) txt.Add(FlowerFrogParameterResolver.Phrase("lbl.unk", Names("unk")));
        if (e.Kinds.Contains("touch")) txt.Add(FlowerFrogParameterResolver.Phrase("lbl.touch", Names("touch")));
        if (e.Kinds.Contains("off")) txt.Add(FlowerFrogParameterResolver.Phrase("lbl.off", Names("off")));
        return string.Join(" · ", txt);
    }
    /// <summary>
    /// Text after the last " ↔ ", or the whole name when there is none.
    /// </summary>
    static string LastPart(string name) { int i = name.LastIndexOf(" ↔ ", StringComparison.Ordinal); return i < 0 ? name : name[(i + 3)..]; }
}
