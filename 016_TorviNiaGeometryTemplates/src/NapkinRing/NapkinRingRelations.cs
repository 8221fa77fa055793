/*
 * Computes how a napkin relates to a ring body, and optionally to plaque parts, over a three-phase
 * insert, hold and withdraw motion. It then turns that result into user-facing issues. Evaluate
 * validates the input and derives the front-end travel. For each napkin segment it builds a cached
 * pose source and turns candidate event times into relation rows. Each row samples its reading
 * function between events. Finish freezes every pose source and folds the rows into one conclusion
 * and one worst class. Issues reads only the finished result.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>部件清单传入后才建牌头行；不传时只看环体。</summary>
public static class NapkinRingRelations
{
    /// <summary>
    /// Tolerance used to widen plaque bounds before classifying them. It is also passed to each
    /// pose domain and shown in the plaque basis text.
    /// </summary>
    public const double TierEps = 0.02;
    /// <summary>
    /// Number of scan steps used for ring events in each moving window (0–0.4 and 0.6–1).
    /// </summary>
    public const int RingScanSteps = 96;
    /// <summary>
    /// Number of scan steps used for plaque events in each moving window; the plaque only gets
    /// these scans when it comes closer than NearScan.
    /// </summary>
    public const int PlaqueScanSteps = 40;

    /// <summary>近距判定的采样数；距离小于 NearList 才建牌头行，小于 NearScan 时加密扫描。</summary>
    private const int NearSamples = 50;

    /// <summary>
    /// A plaque row is built only when the smallest sampled plaque lower bound is below this value.
    /// </summary>
    private const double NearList = 40.0;
    /// <summary>
    /// Below this distance the plaque row adds its own scans on top of the critical times.
    /// </summary>
    private const double NearScan = 2.0;

    /// <summary>
    /// Spans of the progress parameter s. They match frontAt: the front moves in over [0, 0.4],
    /// stays at zT over [0.4, 0.6] and moves out over [0.6, 1].
    /// </summary>
    public static IReadOnlyList<NapkinRingPhase> Phases { get; } =
    [
        new("app", 0.0, 0.4),
        new("hold", 0.4, 0.6),
        new("out", 0.6, 1.0),
    ];

    /// <summary>
    /// 求餐巾穿入环体全过程中各段与环体、牌头的关系。
    /// </summary>
    public static NapkinRingRelationResult Evaluate(
        NapkinRingRelationInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var nk = input.Napkin;
        var r = input.Ring;
        // Only the ring size is checked here; a non-finite ring size throws at once instead of
        // returning an unknown row.
        if (!double.IsFinite(r.A) || !double.IsFinite(r.B)
            || !double.IsFinite(r.T) || !double.IsFinite(r.L) || !double.IsFinite(r.R))
            throw new ArgumentException(
                "环体尺寸须为有限数：几何可生成时才求穿入关系。", nameof(input));

        // A null parts list counts as no plaque, so no plaque or union rows are built.
        var parts = input.Parts ?? Array.Empty<NapkinRingPlaquePart>();
        var rows = new List<NapkinRingRelationRow>();
        var sources = new List<PoseSource>();

        // The early returns below happen before any PoseSource exists, so Finish has nothing to
        // freeze on these paths.
        if (!nk.Use)
            return Finish(input, rows, sources, NapkinRingScope.Off);

        if (!nk.Known)
        {
            rows.Add(UnknownRow("nk", NapkinRingRelationText.T("nkr.row.nk"),
                NapkinRingParameterResolver.Phrase(nk.UnknownReason ?? "nk.why.unk")));
            return Finish(input, rows, sources, NapkinRingScope.Unknown);
        }

        // Bad motion input gives Known scope with a single unknown row, so Issues reports the bad
        // fields and stops there.
        var inputBad = InputBad(input.Motion);
        if (inputBad.Count > 0)
        {
            rows.Add(UnknownRow("nk", NapkinRingRelationText.T("nkr.row.nk"),
                NapkinRingRelationText.T("nkr.why.proc")));
            return Finish(input, rows, sources, NapkinRingScope.Known, inputBad);
        }

        // 套装末端位置
        var mv = input.Motion;
        var h = nk.Length ?? double.NaN;
        // The target centre is the manual TargetZ, or the middle of the ring length. For example,
        // L = 30 gives zc = 15.
        var zc = mv.TargetMode == "manual" ? (mv.TargetZ ?? double.NaN) : r.L / 2.0;
        // The front starts Gap before the ring's z = 0 face and ends when the napkin centre sits
        // at zc. With Gap = 5, zc = 15 and h = 20, z0 = -5 and zT = 25.
        var z0 = -mv.Gap;
        var zT = zc + h / 2.0;
        // Holds the back/front spans at the start and end poses, plus the travel zT - z0.
        var pos = new NapkinRingProcessPosition(z0, zT, h, zc, (z0 - h, z0), (zT - h, zT), zT - z0);

        // 误差定界
        var dom = NapkinRingPoseDomain.FromDiameterError(
            nk.ErrD ?? 0.0, nk.ErrX ?? 0.0, nk.ErrY ?? 0.0, nk.ErrZ ?? 0.0);
        // Any is true when some error bound is nonzero. It picks between bounded and exact
        // classification, basis texts and witnesses.
        var any = dom.Any;

        // 两套截面与分段
        var ell = nk.Section == "ell";
        var bundle = NapkinRingSection2D.Bundle(ell, nk.D ?? double.NaN, nk.A ?? double.NaN,
            nk.B ?? double.NaN, nk.Angle ?? 0.0, nk.X ?? 0.0, nk.Y ?? 0.0, null);
        var coverage = nk.Coverage == "part";
        // Splits the napkin into segments along its length. The knot diameter is passed only when
        // the knot is "known"; otherwise it is null.
        var signs = NapkinRingDomain.Segments(
            bundle,
            h, coverage, nk.S0 ?? double.NaN, nk.S1 ?? double.NaN,
            nk.Knot == "known" ? (nk.KnotDiameter ?? double.NaN) : null,
            nk.KnotStart ?? double.NaN, nk.KnotLength ?? double.NaN);

        // 牌头与环体相交的判据位；粗候选含相切沿线，严扫描再筛
        var zBreaks = new List<double> { 0.0, r.R, r.L - r.R, r.L };
        // The axial breakpoints are the ring ends (0, L), the ends of the end radius (R, L - R)
        // and each plaque's z-range.
        foreach (var part in parts)
        {
            zBreaks.Add(part.Z0);
            zBreaks.Add(part.Z1);
        }

        // Front position as a function of progress s. With z0 = -5 and zT = 25, s = 0.2 gives -5 +
        // 30·0.2/0.4 = 10, any s in [0.4, 0.6] gives 25, and s = 0.8 gives 10 again.
        double frontAt(double s)
        {
            if (s <= 0.4) return z0 + (zT - z0) * s / 0.4;
            if (s <= 0.6) return zT;
            return zT + (z0 - zT) * (s - 0.6) / 0.4;
        }

        foreach (var sg in signs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A segment with an empty or NaN range gets an unknown row and no pose source.
            if (!(sg.A1 > sg.A0))
            {
                rows.Add(UnknownRow(sg.Id, NapkinRingRelationText.T("nkr.row.unk",
                    sg.Name), NapkinRingRelationText.T("nkr.why.range")));
                continue;
            }

            // Each segment has its own pose source. Every row of the segment shares it, so poses
            // at the same front position are computed once.
            var src = new PoseSource(input.Ring, sg, dom, parts, cancellationToken);
            sources.Add(src);

            // 临界时刻：前端到达给定轴向位置时的进、出两个时刻
            IEnumerable<double> timesAt(double z)
            {
                // With no travel, every s has the same front position, so there are no crossing
                // times.
                if (zT == z0) yield break;
                // u is the fraction of travel at which the front reaches z. Times 0.4u (going in)
                // and 1 - 0.4u (coming out) both map back to z through frontAt. For example, u =
                // 0.5 gives 0.2 and 0.8. A 1e-12 slack keeps the endpoints.
                var u = (z - z0) / (zT - z0);
                if (!(u >= -1e-12 && u <= 1.0 + 1e-12)) yield break;
                yield return 0.4 * u;
                yield return 1.0 - 0.4 * u;
            }

            // For each breakpoint it takes times where the front sits at breakpoint + A0 or
            // breakpoint + A1, each also shifted by ±ErrorZ. That is up to (4 + 2·parts) × 2 × 3 ×
            // 2 times.
            var ringCds = new List<double>();
            foreach (var br in zBreaks)
            {
                foreach (var v in new[] { br + sg.A0, br + sg.A1 })
                {
                    foreach (var dz in new[] { 0.0, dom.ErrorZ, -dom.ErrorZ })
                    {
                        ringCds.AddRange(timesAt(v + dz));
                    }
                }
            }

            NapkinRingReading ringAt(double s) =>
                ReadRing(input.Ring, sg, src.Pose(frontAt(s)), any);

            // The hold window is not scanned: frontAt is constant there, so the reading cannot
            // change.
            var ringCandidates = ringCds
                .Concat(NapkinRingTimeline.ScanEvents(s => ringAt(s).Class, 0.0, 0.4, RingScanSteps, cancellationToken))
                .Concat(NapkinRingTimeline.ScanEvents(s => ringAt(s).Class, 0.6, 1.0, RingScanSteps, cancellationToken))
                .ToList();

            // Ring basis text: with an error domain it follows the domain's method. Without one,
            // it is the ellipse text if the hole or the section is elliptic, and the exact text
            // otherwise.
            var ringRow = Make(
                $"{sg.Id}R", NapkinRingRelationText.T("nkr.row.ring", sg.Name),
                NapkinRingRowKind.Ring,
                any
                    ? (src.Method switch
                    {
                        NapkinRingDomainMethod.ClosedForm => NapkinRingRelationText.T("nkr.basis.closed"),
                        NapkinRingDomainMethod.BranchAndBound => NapkinRingRelationText.T("nkr.basis.bnb"),
                        _ => NapkinRingRelationText.T("nkr.basis.single"),
                    })
                    : (input.EllipseHole || sg.Section.IsEllipse ? NapkinRingRelationText.T("nkr.basis.ell") : NapkinRingRelationText.T("nkr.basis.exact")),
                NapkinRingRelationText.T("nkr.tier.exact"), sg.Id,
                s => ringAt(s), ringCandidates, src);
            rows.Add(ringRow);

            // Samples 51 evenly spaced s values for the smallest plaque lower bound. If no sample
            // has a plaque bound, z stays +∞ and no plaque row is built.
            if (parts.Count > 0)
            {
                double z = double.PositiveInfinity;
                for (var i = 0; i <= NearSamples; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var nb = src.Pose(frontAt(i / (double)NearSamples)).Plaque;
                    if (nb is not null && nb.LoL < z) z = nb.LoL;
                }

                IReadOnlyList<double> plaqueCandidates;
                if (z < NearList)
                {
                    NapkinRingReading plaqueAt(double s) =>
                        ReadPlaque(src.Pose(frontAt(s)), any);
                    // A plaque within NearScan gets its own scans added to the ring's critical
                    // times; one farther away reuses only the ring times.
                    plaqueCandidates = z < NearScan
                        ? ringCds.Concat(NapkinRingTimeline.ScanEvents(s => plaqueAt(s).Class, 0.0, 0.4, PlaqueScanSteps, cancellationToken))
                            .Concat(NapkinRingTimeline.ScanEvents(s => plaqueAt(s).Class, 0.6, 1.0, PlaqueScanSteps, cancellationToken)).ToList()
                        : ringCds;
                    var plaqueBasis = NapkinRingRelationText.T(any ? "nkr.basis.meshDom" : "nkr.basis.mesh", NapkinRingParameterResolver.G(TierEps));
                    rows.Add(Make(
                        $"{sg.Id}P", NapkinRingRelationText.T("nkr.row.plq", sg.Name), NapkinRingRowKind.Plaque, plaqueBasis,
                        NapkinRingRelationText.T("nkr.tier.mesh"), sg.Id, s => plaqueAt(s), plaqueCandidates, src));
                }

                // The union row needs both an error domain and a plaque closer than 2.0. It reuses
                // the ring's critical times without extra scans.
                if (any && z < 2.0)
                {
                    NapkinRingReading unionAt(double s) =>
                        ReadUnion(src.Pose(frontAt(s)));
                    rows.Add(Make(
                        $"{sg.Id}U", NapkinRingRelationText.T("nkr.row.all", sg.Name), NapkinRingRowKind.All,
                        NapkinRingRelationText.T("nkr.basis.union"), NapkinRingRelationText.T("nkr.tier.union"), sg.Id,
                        unionAt, ringCds, src));
                }
            }
        }

        // With partial coverage, the part outside [S0, S1] gets a rounded-range unknown row after
        // all segment rows.
        if (coverage)
        {
            // 区间未给满时，其余部分记为未知。
            rows.Add(UnknownRow("rest", NapkinRingRelationText.T("nkr.row.rest"),
                NapkinRingRelationText.T("nkr.why.rest",
                    NapkinRingParameterResolver.R(nk.S0 ?? double.NaN, 2),
                    NapkinRingParameterResolver.R(nk.S1 ?? double.NaN, 2))));
        }

        if (nk.Knot == "unk")
        {
            rows.Add(UnknownRow("knU", NapkinRingRelationText.T("nkr.row.knU"),
                NapkinRingRelationText.T("nkr.why.knU")));
        }

        // Takes the first segment's section, so at least one segment must be in the list here.
        var target = Target(r, signs[0].Section, dom, zT, h, zc, coverage);

        return Finish(input, rows, sources, NapkinRingScope.Known, null,
            pos, dom, target, frontAt);
    }

    /// <summary>
    /// 把一次求得的关系结果翻成给人看的问题。
    /// </summary>
    public static IReadOnlyList<NapkinRingRelationIssue> Issues(NapkinRingRelationResult r)
    {
        // Issue order follows the checks below: bad input, scope, demo source, rows in order, then
        // target state.
        ArgumentNullException.ThrowIfNull(r);
        var o = new List<NapkinRingRelationIssue>();
        var nk = r.Input.Napkin;

        // This is added before the scope checks. The Off and Unknown paths in Evaluate return with
        // empty InputBad, so in practice this pairs with Known scope.
        if (r.InputBad.Count > 0)
        {
            var names = string.Join("、", r.InputBad.Select(NapkinRingTemplateDefinition.FieldLabel));
            Add("procInput", "warn", r.InputBad[0], NapkinRingParameterResolver.Phrase("procInput", names), [names]);
        }

        if (r.Scope == NapkinRingScope.Off)
        {
            Add("nkOff", "info", null, NapkinRingParameterResolver.Phrase("nkOff"), []);
            return o;
        }

        if (r.Scope == NapkinRingScope.Unknown)
        {
            // Uses the reason stored in the first row (the unknown row Evaluate added), or the
            // default phrase if there are no rows.
            var w = r.Rows.Count > 0 ? r.Rows[0].Why ?? "" : NapkinRingParameterResolver.Phrase("nk.why.unk");
            Add("nkUnk", "warn", "nk.D", NapkinRingParameterResolver.Phrase("nkUnk", w), new[] { w });
            return o;
        }

        // With bad input there are no segment rows or target worth reporting, so only the input
        // warning is returned.
        if (r.InputBad.Count > 0) return o;

        if (nk.Source == "demo")
        {
            var d = NapkinRingParameterResolver.R(r.Input.DemoDiameter, 2);
            var len = NapkinRingParameterResolver.R(r.Input.DemoLength, 2);
            Add("nkDemo", "info", "nk.D", NapkinRingParameterResolver.Phrase("nkDemo", d, len), [d, len]);
        }

        foreach (var row in r.Rows)
        {
            // Unknown rows point at the knot-diameter field for the knot row and at the range
            // start field for every other row.
            if (row.Unknown)
            {
                var why = row.Why ?? "";
                Add("nkPart",
                    "warn", row.Id == "knU" ? "nk.kd" : "nk.s0",
                    NapkinRingParameterResolver.Phrase("nkPart", row.Name, why),
                    [row.Name, why], row);
                continue;
            }

            var who = row.Who.Count > 0
                ? NapkinRingRelationText.T("nkr.issue.who", string.Join("、", row.Who))
                : "";
            // The field used is the knot diameter for knot segments, A for elliptic sections and D
            // otherwise.
            var field = row.Segment == "kn" ? "nk.kd"
                :
                nk.Section == "ell" ? "nk.A" : "nk.D";

            // Only the worst class of a row is reported. Rows whose worst is Sep produce no issue.
            if (row.Worst == NapkinRingRelationClass.Pen)
            {
                var runs = row.RunsOf(NapkinRingRelationClass.Pen);
                var span = NapkinRingReadout.RunsText(runs);
                Add("nkHit", "error", field,
                    NapkinRingParameterResolver.Phrase("nkHit", row.Name, who, span, row.Basis),
                    [row.Name, who, span, row.Basis], row, runs);
            }
            else if (row.Worst == NapkinRingRelationClass.Unconf)
            {
                var runs = row.RunsOf(NapkinRingRelationClass.Unconf);
                var span = NapkinRingReadout.RunsText(runs);
                // The witness is read at the midpoint of the first unconfirmed run.
                var at = runs.Count > 0 ? NapkinRingReadout.WitnessText(row.At((runs[0].T0 + runs[0].T1) / 2).Witness) : "";
                var wit = at.Length > 0 ? NapkinRingParameterResolver.Phrase("nkPoss.wit", at) : "";
                // Mesh-tier rows blame the geometric field. Otherwise an X/Y error above zero
                // blames nk.ex, and anything else blames nk.eD.
                var f = row.Tier == NapkinRingRelationText.T("nkr.tier.mesh") ? field
                    : nk.ErrX is > 0 || nk.ErrY is > 0 ? "nk.ex" : "nk.eD";
                Add("nkPoss", "warn", f,
                    NapkinRingParameterResolver.Phrase("nkPoss", row.Name, span, wit, row.Basis),
                    [row.Name, span, wit, row.Basis], row, runs);
            }
            else if (row.Worst == NapkinRingRelationClass.PossTouch)
            {
                var runs = row.RunsOf(NapkinRingRelationClass.PossTouch);
                var span = NapkinRingReadout.RunsText(runs);
                Add("nkPTouch", "info", "nk.eD",
                    NapkinRingParameterResolver.Phrase("nkPTouch", row.Name, span), [row.Name, span], row, runs);
            }
            else if (row.Worst == NapkinRingRelationClass.Touch)
            {
                var runs = row.RunsOf(NapkinRingRelationClass.Touch);
                var span = NapkinRingReadout.RunsText(runs);
                Add("nkTouch", "info", field,
                    NapkinRingParameterResolver.Phrase("nkTouch", row.Name, span), [row.Name, span], row, runs);
            }
        }

        // Position and Target are set only on the full Known path. An Ok target adds nothing.
        var tgt = r.Target;
        var pos = r.Position;
        if (tgt is not null && pos is not null)
        {
            if (tgt.State == NapkinRingTargetState.Off)
            {
                var has = r.Rows.Any(x => x.Worst == NapkinRingRelationClass.Pen);
                var cause = NapkinRingParameterResolver.Phrase(has ? "nkPos.pen" : "nkPos.none");
                Add("nkPos", "warn", "nk.x", NapkinRingParameterResolver.Phrase("nkPos", cause), [cause]);
            }
            else if (tgt.State == NapkinRingTargetState.Uncovered)
            {
                // Reports the front end at the target, the position ZT minus Lb, and the ring
                // length, each rounded to 2 decimals.
                var ln = NapkinRingParameterResolver.R(pos.ZT, 2);
                var frm = NapkinRingParameterResolver.R(pos.ZT - pos.Lb, 2);
                var rl = NapkinRingParameterResolver.R(r.Input.Ring.L, 2);
                Add("nkShort", "warn", "mv.zc", NapkinRingParameterResolver.Phrase("nkShort", ln, frm, rl),
                    [ln, frm, rl]);
            }
            else if (tgt.State == NapkinRingTargetState.Maybe)
            {
                Add("nkPos", "warn", "nk.ex", NapkinRingParameterResolver.Phrase("nkPos.maybe"), []);
            }
        }

        return o;

        // IssuePlace maps each code and field to a section and tag. A missing row leaves the row
        // fields null, and missing runs become an empty list.
        void Add(string code, string level, string? field, string message, IReadOnlyList<string> args,
            NapkinRingRelationRow? row = null, IReadOnlyList<NapkinRingRun>? runs = null)
        {
            var (sec, tag) = NapkinRingTemplateDefinition.IssuePlace(code, field);
            o.Add(new NapkinRingRelationIssue(code, level, message, field, sec, tag, args,
                row?.Name, row?.Id, runs ?? Array.Empty<NapkinRingRun>(), row?.Tier));
        }
    }

    // ——— 目标是否落在槽里 ———

    public static NapkinRingTarget Target(
        NapkinRingRingShape ring, NapkinRingBundleSection section,
        NapkinRingPoseDomain dom, double zT, double lb, double zc, bool partial)
    {
        const double eps = 1e-7;
        // dMin is the signed distance of the section centre from the hole ellipse; a negative
        // value puts the centre inside.
        var dMin = NapkinRingEllipse.SignedDistance(ring.A, ring.B, section.Cx, section.Cy);
        var goodNominal = dMin < 0.0;
        // The X/Y error is treated as a radius: errors of 0.3 and 0.4 give 0.5. With dMin = -0.3,
        // goodEnv is false (0.2 ≥ 0) and outside is false (-0.8), so an in-range target becomes
        // Maybe.
        var envMargin = Math.Sqrt(dom.ErrorX * dom.ErrorX + dom.ErrorY * dom.ErrorY);
        var goodEnv = dMin + envMargin < 0.0;
        var span = zT - lb;
        // In range means the back end at the target is at or before z = 0 and the front end
        // reaches L, so the napkin spans the whole ring.
        var inRange = span <= eps && zT >= ring.L - eps;
        var gmax = NapkinRingSection2D.Range(ring.A, ring.B, section, 0.0).DMax;
        // The margin is left null when the centre is outside nominally, the span is not shorter
        // than L, or the front has not passed z = 0.
        var margin = !goodNominal || span >= ring.L || zT <= 0.0
            ? (double?)null
            : ring.DeltaMin(span, zT) - gmax;
        var outside = dMin - envMargin > 0.0;
        // States are checked in order. An off-centre section still inside the error band is not
        // Off; it falls through to Uncovered or Maybe.
        var state = !goodNominal && outside ? NapkinRingTargetState.Off
            : !inRange ? NapkinRingTargetState.Uncovered
            : !goodEnv ? NapkinRingTargetState.Maybe
            : partial ? NapkinRingTargetState.Maybe
            : NapkinRingTargetState.Ok;
        return new NapkinRingTarget(goodNominal, goodEnv, outside, inRange, margin, zc, dom.Any, state);
    }

    // ——— 合法性 ———

    private static List<string> InputBad(NapkinRingMotionSpec mv)
    {
        var o = new List<string>();
        // Bad fields are ordered gap first, then manual target, then the remaining reported errors
        // with no duplicates. Issues uses the first entry as its field.
        if (mv.InputErrors.Contains("mv.g") || !double.IsFinite(mv.Gap)) o.Add("mv.g");
        if (mv.TargetMode == "manual")
        {
            if (mv.InputErrors.Contains("mv.zc") || mv.TargetZ is not { } v || !double.IsFinite(v))
                o.Add("mv.zc");
        }

        // A target error is ignored unless the target mode is manual.
        foreach (var w in mv.InputErrors)
            if (!o.Contains(w) && (w != "mv.zc" || mv.TargetMode == "manual")) o.Add(w);
        return o;
    }

    // ——— 环体的读数 ———

    private static NapkinRingReading ReadRing(
        NapkinRingRingShape c, NapkinRingSegment sg, NapkinRingPoseBounds v, bool any)
    {
        const double eps = 1e-7;
        var b = v.Ring;
        var n = v.Nominal.Ring;
        // Classification uses the bounds over the whole error domain; the contact values come from
        // the nominal pose.
        var cls = b.Classify(eps);
        // The nominal contact value Ci is kept only when the nominal Cz is at or below eps.
        var ci = n.Cz <= eps && n.Ci is { } g ? g : (double?)null;
        // Face contact area is computed only for a Touch where Cz is about 0 and C2 is below -eps.
        // It uses face 0 when the front is at z = 0 and face L otherwise.
        var nArea = cls is NapkinRingRelationClass.Touch && Math.Abs(n.Cz) <= eps && n.C2 < -eps
            ? (double?)NapkinRingClearance.FaceArea(c, sg.Section, 0.0, Math.Abs(v.FrontZ) <= eps ? 0.0 : c.L)
            : null;
        // Witnesses exist only with an error domain. The low witness needs LoU below -eps, and the
        // high witness needs HiL above eps.
        var wit = any
            ? new NapkinRingWitness(b.LoU < -eps ? b.WitnessLo : null, b.HiL > eps ? b.WitnessHi : null)
            : (NapkinRingWitness?)null;
        return new NapkinRingReading(
            cls, null, n.C, ci, nArea, b.LoL, b.HiU,
            cls == NapkinRingRelationClass.Sep ? [] : [NapkinRingRelationText.T("nkr.who.ring")], wit,
            any, v.FrontZ, v.BackZ, b.How, v.CapReached);
    }

    private static NapkinRingReading ReadPlaque(NapkinRingPoseBounds v, bool any)
    {
        // Only called when plaque parts exist and a pose carries plaque bounds.
        if (v.Plaque is not { } b0) throw new InvalidOperationException("没有牌头部件时不建牌头行。");
        // Classifying widened bounds lets mesh error of up to TierEps move toward an unconfirmed
        // class instead of a firm one. Witness tests below use the unwidened bounds against
        // TierEps.
        var b = b0.Widened(TierEps);
        var cls = b.Classify(1e-7);
        var c = v.Nominal.Plaque;
        var wit = any
            ? new NapkinRingWitness(b0.LoU < -TierEps ? b0.WitnessLo : null, b0.HiL > TierEps ? b0.WitnessHi : null)
            : (NapkinRingWitness?)null;
        var whoKind = b0.Who ?? v.Nominal.PlaqueName;
        return new NapkinRingReading(
            cls, null, c, null, null, b.LoL, b.HiU,
            cls != NapkinRingRelationClass.Sep && whoKind is not null ? [whoKind] : [],
            wit, any, v.FrontZ, v.BackZ, b0.How, v.CapReached);
    }

    private static NapkinRingReading ReadUnion(NapkinRingPoseBounds v)
    {
        const double eps = 1e-7;
        // The union reading always reports bounded results and witnesses, because union rows are
        // built only when the error domain is non-empty.
        if (v.Union is not { } b) throw new InvalidOperationException("没有牌头部件时不建并集行。");
        var cls = b.Classify(eps);
        var wit = new NapkinRingWitness(b.LoU < -eps ? b.WitnessLo : null, b.HiL > eps ? b.WitnessHi : null);
        return new NapkinRingReading(
            cls, null, v.Nominal.Union, null, null, b.LoL, b.HiU,
            cls != NapkinRingRelationClass.Sep ? [b.Who ?? NapkinRingRelationText.T("nkr.who.ring")] : [], wit,
            true, v.FrontZ, v.BackZ, b.How, v.CapReached);
    }

    private static NapkinRingRelationRow Make(
        string id, string name, NapkinRingRowKind kind, string basis, string tier, string segment,
        Func<double, NapkinRingReading> at, IEnumerable<double> events, PoseSource src)
    {
        // Builds runs by classifying between the event times. Names are then collected from the
        // midpoint of each run that has the worst class, with empty and duplicate names skipped.
        var runs = NapkinRingTimeline.RunsOf(events, s => at(s).Class);
        var worst = NapkinRingTimeline.WorstOf(runs);
        var who = new List<string>();
        foreach (var r in runs)
            if (r.Class == worst)
            {
                foreach (var w in at((r.T0 + r.T1) / 2).Who ?? []) if (!string.IsNullOrEmpty(w) && !who.Contains(w)) who.Add(w);
            }

        // CapReached is copied when the row is built; poses computed later do not update it.
        return new NapkinRingRelationRow(id, name, kind, basis, tier, segment, at, runs, worst, who)
        {
            CapReached = src.AnyCap,
        };
    }

    private static NapkinRingRelationRow UnknownRow(string id, string name, string why)
    {
        // Every s returns this one Unk reading. The runs come from an empty event list.
        var u = new NapkinRingReading(NapkinRingRelationClass.Unk, why, null, null, null, null, null, null, null,
            false, null, null, null, false);
        var runs = NapkinRingTimeline.RunsOf(Array.Empty<double>(), _ => NapkinRingRelationClass.Unk);
        return new NapkinRingRelationRow(id, name, NapkinRingRowKind.All, NapkinRingRelationText.T("nkr.basis.unk"),
            null, null, _ => u, runs, NapkinRingTimeline.WorstOf(runs), Array.Empty<string>())
        {
            Unknown = true,
            Why = why,
        };
    }

    private static NapkinRingRelationResult Finish(
        NapkinRingRelationInput input, List<NapkinRingRelationRow> rows, List<PoseSource> sources,
        NapkinRingScope scope,
        IReadOnlyList<string>? inputBad = null,
        NapkinRingProcessPosition? position = null,
        NapkinRingPoseDomain? domain = null,
        NapkinRingTarget? target = null,
        Func<double, double>? frontOf = null)
    {
        // Freezing drops each live domain, but cached poses stay readable through the rows.
        foreach (var s in sources) s.Freeze();

        // The order sets priority: Pen, then Unconf or unknown rows, then PossTouch, then no rows,
        // then Touch. A result with only unknown rows is PossibleTouch, and one with no rows is
        // Unknown.
        var para = rows.Any(r => r.Worst == NapkinRingRelationClass.Pen) ? NapkinRingPathConclusion.Hit
            : rows.Any(r => r.Worst == NapkinRingRelationClass.Unconf || r.Unknown) ? NapkinRingPathConclusion.PossibleTouch
            : rows.Any(r => r.Worst == NapkinRingRelationClass.PossTouch) ? NapkinRingPathConclusion.PossibleTouch
            : rows.Count == 0 ? NapkinRingPathConclusion.Unknown
            : rows.Any(r => r.Worst == NapkinRingRelationClass.Touch) ? NapkinRingPathConclusion.Touch
            : NapkinRingPathConclusion.Ok;

        // 取各行中最坏的关系类别。
        var total = NapkinRingRelationClass.Sep;
        // The worst class starts at Sep and is raised by Rank.
        foreach (var r in rows)
            if (NapkinRingRelationClassifier.Rank(r.Worst) > NapkinRingRelationClassifier.Rank(total)) total = r.Worst;

        var res = new NapkinRingRelationResult
        {
            Input = input,
            Rows = rows,
            Phases = Phases,
            Scope = scope,
            InputBad = inputBad ?? Array.Empty<string>(),
            Position = position,
            Domain = domain,
            Target = target,
        };
        var unk = new List<string>();
        unk.AddRange(rows.Where(r => r.Unknown).Select(r => r.Name));
        res.Unknown = unk;
        res.Conclusion = para;
        res.Worst = total;
        res.FrontOf = frontOf;
        return res;
    }

    /// <summary>
    /// Caches pose bounds for one segment, keyed by the exact front position. Row reading functions
    /// keep calling it after Evaluate returns.
    /// </summary>
    private sealed class PoseSource
    {
        private readonly NapkinRingRingShape _ring;
        private readonly NapkinRingSegment _segment;
        private readonly NapkinRingPoseDomain _domain;
        private readonly IReadOnlyList<NapkinRingPlaquePart> _parts;
        private NapkinRingDomain? _live;
        private bool _frozen;
        private readonly object _gate = new();
        private readonly Dictionary<double, NapkinRingPoseBounds> _cache = new();

        public PoseSource(
            NapkinRingRingShape ring, NapkinRingSegment segment, NapkinRingPoseDomain domain,
            IReadOnlyList<NapkinRingPlaquePart> parts, CancellationToken ct)
        {
            _ring = ring;
            _segment = segment;
            _domain = domain;
            _parts = parts;
            // The first domain honours the caller's token and decides Method, which stays fixed
            // for the rest of the source's life.
            _live = new NapkinRingDomain(ring, segment, domain, parts, TierEps, ct);
            Method = _live.Method;
        }

        public NapkinRingDomainMethod Method { get; }
        public bool AnyCap { get; private set; }

        public NapkinRingPoseBounds Pose(double frontZ)
        {
            lock (_gate)
            {
                // The key is the exact double value, so only identical front positions hit the
                // cache.
                if (_cache.TryGetValue(frontZ, out var hit)) return hit;

                // After Freeze, an uncached position rebuilds the domain with no cancellation
                // token.
                _live ??= new NapkinRingDomain(_ring, _segment, _domain, _parts, TierEps, CancellationToken.None);
                var pose = _live.Pose(frontZ);
                // AnyCap is sticky: it becomes true once any pose reaches its cap.
                AnyCap |= pose.CapReached;
                _cache[frontZ] = pose;
                return pose;
            }
        }

        /// <summary>
        /// Runs its body once: later calls return at once. It never clears the cache.
        /// </summary>
        public void Freeze()
        {
            lock (_gate)
            {
                if (_frozen) return;
                _frozen = true;
                _live = null;
            }
        }
    }
}
