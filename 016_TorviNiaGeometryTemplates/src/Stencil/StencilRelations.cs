/*
 * Works out how a stencil plate's layers relate to the paper under it, a separate obstacle box and
 * a pen that follows an alignment path, and then turns that result into leveled issue messages.
 * Evaluate derives the path geometry and builds a key from the input and that geometry. It then
 * returns a cached result or runs Compute and stores what it returns. Compute produces one process
 * row per checked object: paper and obstacle rows come from BoxRelation, which sweeps the prepared
 * layers through a travel range and records hit, possible, touch and possible-touch intervals per
 * layer. The pen row comes from per-stroke runs and a timeline. Issues reads only the finished
 * result and hands stroke-level messages to PathIssues.
 */
using System.Collections.ObjectModel;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

public static class StencilRelations
{
    /// <summary>
    /// Tol is the general zero threshold: interval widths, the error components that switch on
    /// error handling, and the end comparisons in Contains all test against it. InterfaceTol is
    /// used only by Inner, to decide that one layer's face sits on another's.
    /// </summary>
    private const double Tol = 1e-12;
    private const double InterfaceTol = 1e-9;

    /// <summary>
    /// One result cache is shared by every caller in the process and is constructed with a size
    /// argument of 8. A hit hands back the stored object itself, so one result instance can reach
    /// several callers.
    /// </summary>
    private static readonly CookieCutterLruCache<StencilRelationResult> Cache = new(8);

    /// <summary>
    /// After this, the next Evaluate recomputes even for an input whose key was seen before.
    /// </summary>
    public static void ClearCache() => Cache.Clear();

    /// <summary>
    /// Packs a model and its spec into the relation input. A non-null layers argument replaces the
    /// model's own layers. Taper is passed through as given, and Key hashes it as well.
    /// </summary>
    public static StencilRelationInput Input(StencilModel model,
        IReadOnlyList<StencilPlateLayer>? layers = null,
        StencilTaper? taper = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        var sp = model.Spec;
        return new StencilRelationInput(model.O, model.M, model.Openings,
            layers ?? model.Layers, model.T,
            sp.Pen, sp.Paper, sp.Path, sp.Obstacle, sp.Motion, sp.Art,
            sp.ReferenceErrors, taper);
    }

    /// <summary>
    /// The path geometry is derived before the key because the key hashes its points and strokes,
    /// not just the raw path settings. A cancellation thrown inside Compute leaves the cache
    /// untouched, since Set runs only after Compute returns.
    /// </summary>
    public static StencilRelationResult Evaluate(StencilRelationInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var pg = StencilPenPath.Geometry(input.Path, input.Art);
        var key = Key(input, pg);
        if (Cache.TryGet(key, out var hit))
            return hit;
        var result = Compute(input, pg, cancellationToken);
        Cache.Set(key, result);
        return result;
    }

    /// <summary>
    /// Entry point for a single box check. It prepares the layers (resolved names, edge indexes,
    /// ordering by bottom height) and runs the private sweep, with every interval clipped to the
    /// range 0..travel.
    /// </summary>
    public static StencilBoxRelation BoxRelation(IReadOnlyList<StencilPlateLayer> layers,
        double travel, StencilBox box, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(box);
        return BoxRelation(Prepare(layers), travel, box, cancellationToken);
    }

    /// <summary>
    /// Steps run in a fixed order: position, paper row, obstacle row, pen profile and reach,
    /// per-stroke runs, timeline, path summaries, conclusion. Rows are appended as each object is
    /// checked, and Conclude and the unknown and not-checked lists read them afterwards, so whether
    /// a row exists matters as much as what it holds.
    /// </summary>
    private static StencilRelationResult Compute(StencilRelationInput input,
        StencilPathGeometry pg, CancellationToken ct)
    {
        var th = input.Thickness;
        var mo = input.Motion;
        var z = mo.PlaceHeight;
        var lift = mo.Lift;
        var ap = mo.Approach;
        // Travel height is PlaceHeight clamped to at least 0, and 0 when PlaceHeight is NaN or
        // infinite: -2 gives 0 and 5 gives 5. The raw value is kept beside it in the position.
        var t = double.IsFinite(z) ? Math.Max(0, z) : 0;
        var pos = new StencilRelationPosition(th, z, t, lift, ap);

        var rows = new List<StencilProcessRow>();
        // The layers are prepared once here and reused by both the paper and the obstacle box
        // checks, so each edge index is built once per computation.
        var layers = Prepare(input.Layers);

        // 基板の紙
        StencilPaperRelation paper;
        var pp = input.Paper;
        // Paper has three states. Unused gives the Off relation and adds no row. Used but not
        // known adds a row that has an empty relation and only a reason text. Known runs a box
        // check and computes the coverage figures.
        if (!pp.Use)
        {
            paper = StencilPaperRelation.Off;
        }
        else if (!pp.Known)
        {
            // The generic reason key is used when the paper supplies none.
            var why = StencilParameterResolver.Phrase(pp.UnknownReason ?? "paper.why.unk");
            paper = StencilPaperRelation.Unknown(why);
            rows.Add(new StencilProcessRow(StencilParameterResolver.Phrase("obj.platePaper"),
                StencilRowKind.Paper, default, false, StencilPenClass.Off, why));
        }
        else
        {
            var rect = StencilPaper.Rect(pp);
            // The paper is a slab centered at z -25 with half height 25, so it spans z -50 to 0,
            // and it carries no position error. A paper 100 wide and 80 deep at (10, 20) gets half
            // sizes 50 and 40 around that point.
            var @out = new StencilBox(pp.X, pp.Y, -25, pp.W / 2, pp.D / 2, 25, 0, 0, 0);
            // The paper uses the same clamped travel t as the obstacle, so both are judged over
            // the same range.
            var brp = BoxRelation(layers, t, @out, ct);
            rows.Add(new StencilProcessRow(StencilParameterResolver.Phrase("obj.platePaper"),
                StencilRowKind.Paper, brp, false, StencilPenClass.Off, null));
            // Coverage is computed twice: the plate outline area lying on the paper, and the
            // summed opening area lying on it. When the openings have no area, inner coverage is
            // set to None instead of calling Coverage with a zero total.
            var overlap = rect.OverlapArea(input.Outer);
            var outerArea = CookieCutterPlanar.Area(input.Outer);
            var inner = input.Openings.Sum(o => rect.OverlapArea(o.Region));
            var innerArea = input.Openings.Sum(o => o.Area);
            paper = new StencilPaperRelation(StencilScope.Known, null, rect, brp,
                StencilPaper.Coverage(overlap, outerArea),
                overlap, outerArea,
                innerArea <= 0 ? StencilPaperCoverage.None : StencilPaper.Coverage(inner, innerArea),
                inner, innerArea);
        }

        // 別の障害物
        var ob = input.Obstacle;
        // Scope is Off whenever Use is false, even if Known is true. No obstacle row is added in
        // that case.
        var oScope = !ob.Use ? StencilScope.Off : ob.Known ? StencilScope.Known : StencilScope.Unknown;
        // Only a used and known obstacle gets a box check. Its sizes are halved into half extents,
        // and Err clamps each error to a finite non-negative value. A used but unknown obstacle
        // adds a row with only a reason text.
        if (ob.Use && ob.Known)
        {
            var box = new StencilBox(ob.X, ob.Y, ob.Z, ob.W / 2, ob.Depth / 2, ob.Height / 2,
                Err(ob.ErrorX), Err(ob.ErrorY), Err(ob.ErrorZ));
            rows.Add(new StencilProcessRow(StencilParameterResolver.Phrase("obj.plateObstacle"),
                StencilRowKind.Obstacle, BoxRelation(layers, t, box, ct), false, StencilPenClass.Off, null));
        }
        else if (ob.Use)
        {
            rows.Add(new StencilProcessRow(StencilParameterResolver.Phrase("obj.plateObstacle"),
                StencilRowKind.Obstacle, default, false, StencilPenClass.Off,
                StencilParameterResolver.Phrase(ob.UnknownReason ?? "refUnk.unk")));
        }

        // ペンの順路
        var pen = input.Pen;
        // penOk needs both the profile's own check and a clear field flag. Pen scope is Off when
        // the pen is unused, Known when it is valid and Unknown otherwise. Path scope separates
        // four cases: unused path, unreadable geometry, usable path with a pen, and usable path
        // without one.
        var profile = StencilPenProfile.Of(pen, th, input.Taper);
        var badPen = pen.FieldBad;
        var penOk = profile.Ok && !badPen;
        var penScope = !pen.Use ? StencilScope.Off : profile.Ok && !badPen ? StencilScope.Known : StencilScope.Unknown;
        var pathScope = !input.Path.Use ? StencilPathScope.Off
            : !pg.Ok ? StencilPathScope.Unknown
            : pen.Use ? StencilPathScope.Known : StencilPathScope.NoPen;

        // The distance index stays null when the material has no paths. In that case the whole
        // per-stroke pen analysis below is skipped and no pen row is added.
        var index = input.Material.Count > 0 ? new StencilDistanceIndex(input.Material) : null;

        StencilPenOverview? penAtT = null;
        StencilReachResult? reach = null;
        if (penOk)
        {
            // Domain, envelope and insertion are all evaluated at parameter 0. The overview's
            // unknown reason takes the envelope's reason first and the domain's second. Reach per
            // opening is computed only for a valid pen.
            var dom = StencilPenDomain.At(profile, 0, false);
            var env = StencilPenEnvelope.At(profile, 0);
            penAtT = new StencilPenOverview(env, dom, StencilPenEnvelope.Insertion(profile, 0),
                env.Unknown ?? dom.Unknown);
            reach = StencilReach.Of(profile, input.Openings, ct);
        }

        var strokes = Array.Empty<StencilStrokeResult>() as IReadOnlyList<StencilStrokeResult>;
        var segments = new List<StencilTimelineSegment>();
        var witnesses = Array.Empty<StencilPathWitness>() as IReadOnlyList<StencilPathWitness>;

        // These are the timeline start heights. The first descent starts at thickness plus
        // approach, and later moves use thickness plus lift; the defaults are 6 and 3 when those
        // values are not finite. With thickness 0.2 and approach NaN, h0 is 6.2.
        var h0 = th + (double.IsFinite(ap) ? ap : 6);
        var hl = th + (double.IsFinite(lift) ? lift : 3);
        var zApprox = false;
        var approx = false;
        var penPathOk = false;
        // Separated is the seed of the worst-class fold, so a path without strokes reports
        // Separated.
        var worst = StencilPenClass.Separated;
        double? pmin = null;
        CookieCutterPoint? pminAt = null;
        StencilPathFace? pface = null;
        string? punk = null;

        // Stroke analysis needs a used pen, readable geometry and a material index, but not a
        // valid pen. With an invalid pen, each stroke becomes a single Unknown run, no poses are
        // computed and penPathOk stays false.
        if (pen.Use && pg.Ok && index is not null)
        {
            penPathOk = penOk;
            // penUnk is a local function declared further down; calling it before its declaration
            // is valid C#. It supplies the reason attached to unknown runs.
            punk = penUnk();
            var dom = pen.Use ? penAtT?.Domain : default;
            var strokeResults = new List<StencilStrokeResult>(pg.Strokes.Count);
            for (var n = 0; n < pg.Strokes.Count; n++)
            {
                ct.ThrowIfCancellationRequested();
                var sg = pg.Strokes[n];
                var runs = penOk
                    ? StencilPenPath.Runs(index, sg, n, dom, punk, ct)
                    : new StencilStrokeRuns(
                        [new StencilPathRun(sg.S0, sg.S1, StencilPenClass.Unknown)],
                        StencilPenClass.Unknown, null, null, [], false);
                // Poses at the stroke's first and last points give the classes at pen-down and
                // pen-up. For an invalid pen they are null, and both classes then become Unknown.
                var plate = penOk ? StencilPenPose.At(profile, index, sg.First, 0, true) : null;
                var distal = penOk ? StencilPenPose.At(profile, index, sg.Last, 0, true) : null;
                // Alignment is judged from the stroke's first point against the path target, the
                // outline and the openings. which holds the opening that was found, and the
                // alignment warnings use it later.
                var (align, which) = StencilPenPath.Align(sg.First, pg.Target, input.Outer, input.Openings);
                // Paper runs exist only when the paper rect is set, that is, when the paper is
                // known. The stroke is tested with half the tip diameter as margin, or 0 when that
                // diameter is not finite.
                var paperRuns = paper.Rect is not { } r ? Array.Empty<StencilPaperRun>()
                    : StencilPaper.Runs(sg, r, (double.IsFinite(profile.TipDiameter) ? profile.TipDiameter : 0) / 2);
                strokeResults.Add(new StencilStrokeResult(n, sg, runs,
                    plate?.Class ?? StencilPenClass.Unknown, distal?.Class ?? StencilPenClass.Unknown,
                    plate, distal, align, which, paperRuns));
            }
            strokes = strokeResults;

            // Allocate splits the timeline into phases per stroke, each with its own range a..b.
            // Tl maps a local fraction u in 0..1 into that range: with a = 0.2, b = 0.4 and u =
            // 0.5 it gives 0.3.
            foreach (var (ph, n, a, b) in StencilPenTimeline.Allocate(pg.Strokes, 0.1, 0.9))
            {
                double Tl(double u) => a + (b - a) * u;
                var s = strokeResults[n];
                var span = new List<StencilTimelineRun>();
                if (ph == StencilPathPhase.Draw)
                {
                    // Draw runs are placed by their share of the stroke's arc length. For a stroke
                    // starting at S0 = 10 with length 20, a run from 15 to 20 covers u 0.25 to 0.5
                    // of the phase.
                    var len = s.Stroke.Length;
                    foreach (var r in s.Runs.Runs)
                        span.Add(new StencilTimelineRun(Tl((r.S0 - s.Stroke.S0) / len),
                            Tl((r.S1 - s.Stroke.S0) / len), r.Class, false));
                }
                else if (ph is StencilPathPhase.Down or StencilPathPhase.Up)
                {
                    var down = ph == StencilPathPhase.Down;
                    var p = down ? s.Stroke.First : s.Stroke.Last;
                    // Pen-down uses the stroke's first point and starts from h0 only for the first
                    // stroke, from hl for the others. Pen-up uses the last point and always rises
                    // to hl.
                    var h = down ? (n == 0 ? h0 : hl) : hl;
                    if (penOk)
                    {
                        // ZRuns classifies the vertical move from index.Sd at the point, downward
                        // from h to 0 or upward from 0 to h. A single approximate sub-result marks
                        // the whole timeline as approximate.
                        var zr = StencilPenTimeline.ZRuns(profile, index.Sd(p.X, p.Y),
                            down ? h : 0, down ? 0 : h);
                        if (zr.Approx)
                            zApprox = true;
                        foreach (var r in zr.Runs)
                            span.Add(new StencilTimelineRun(Tl(r.F0), Tl(r.F1), r.Class, r.IsPoint));
                    }
                    else
                    {
                        // Without a valid pen, only the part of the move above the plate thickness
                        // is known. For thickness 0.2 and h 6.2, a descent is Off for the first
                        // 0.968 and Unknown after it. An ascent is Unknown for the first 0.032 and
                        // Off after it. The fraction is clamped to 0..1.
                        var f = Math.Max(0, Math.Min(1, down ? 1 - th / h : th / h));
                        span.Add(new StencilTimelineRun(Tl(0), Tl(f),
                            down ? StencilPenClass.Off : StencilPenClass.Unknown, false));
                        span.Add(new StencilTimelineRun(Tl(f), Tl(1),
                            down ? StencilPenClass.Unknown : StencilPenClass.Off, false));
                    }
                }
                else
                    span.Add(new StencilTimelineRun(a, b, StencilPenClass.Separated, false));
                // Phases other than draw, down and up are Separated over their whole range. Every
                // phase yields one segment.
                segments.Add(new StencilTimelineSegment(ph, n, a, b, span));
            }

            // Witnesses are concatenated in stroke order, so the Witnesses[0] used later in
            // messages comes from the earliest stroke that has any.
            var wl = new List<StencilPathWitness>();
            wl.AddRange(strokeResults.SelectMany(s => s.Runs.Witnesses));
            witnesses = [.. wl];
            approx = strokeResults.Any(s => s.Runs.Approx);
            // The path's worst class folds in each stroke's run worst plus its pen-down and pen-up
            // classes. A clear drawing run can therefore still report an insertion problem.
            foreach (var s in strokeResults)
                worst = StencilPenClasses.Worse(StencilPenClasses.Worse(
                    StencilPenClasses.Worse(worst, s.Runs.Worst), s.StartClass), s.EndClass);
            // One pen row sums up the whole path. It has no box relation and is flagged as pen, so
            // Conclude judges it by its worst class.
            rows.Add(new StencilProcessRow(StencilParameterResolver.Phrase("obj.penPlate"),
                StencilRowKind.Pen, default, true, worst, null));
            // This is the minimum clearance over all strokes. The strict comparison keeps the
            // earliest stroke on ties.
            foreach (var s in strokeResults)
                if (s.Runs.MinClearance is { } v && (pmin is null || v < pmin.Value))
                {
                    pmin = v;
                    pminAt = s.Runs.MinAt;
                }

            // A face relation is computed only for a valid pen whose envelope has both a face and
            // an Rc value. The chosen stroke minimises clearance plus the domain's Rn (0 when
            // null), and the face is related using that sum minus Rc. Non-finite clearances are
            // ignored, and no face is set when none remain.
            if (penOk && penAtT?.Envelope is { Face: { } face } env && env.Rc is { } rc)
            {
                var reach2 = penAtT.Domain.Rn ?? 0;
                var best = double.PositiveInfinity;
                CookieCutterPoint? bestAt = default;
                var bestI = 0;
                foreach (var s in strokeResults)
                    if (s.Runs.MinClearance is { } d && double.IsFinite(d)
                        && d + reach2 < best)
                    {
                        best = d + reach2;
                        bestAt = s.Runs.MinAt;
                        bestI = s.Index;
                    }
                if (double.IsFinite(best))
                    pface = new StencilPathFace(
                        StencilPenFace.Relate(face, best - rc, penAtT.Domain.Lateral), bestAt, bestI);
            }

            // Pen against obstacle is not analysed; this row records that with a fixed reason. The
            // row is kept out of the unknown rows and listed under NotChecked. When the path
            // geometry is unreadable, the branch below adds a pen row with only a reason.
            if (ob.Use)
                rows.Add(new StencilProcessRow(StencilParameterResolver.Phrase("obj.penObstacle"),
                    StencilRowKind.PenObstacle, default, false, StencilPenClass.Off,
                    StencilParameterResolver.Phrase("rel.pnObUnk")));
        }
        else if (pen.Use && input.Path.Use && !pg.Ok)
            rows.Add(new StencilProcessRow(StencilParameterResolver.Phrase("obj.penPlate"), StencilRowKind.Pen, default, false,
                StencilPenClass.Off, pg.Why ?? StencilParameterResolver.Phrase("rel.pathBad")));

        // The reason is chosen in this order: the overview's own reason for a valid pen, a fixed
        // bad-pen text, the profile's reasons joined together, or a generic text.
        string? penUnk() => penOk ? penAtT?.Unknown
            : badPen ? StencilParameterResolver.Phrase("rel.penBad")
            : profile.Reasons.Count > 0 ? string.Join("；", profile.Reasons)
            : StencilParameterResolver.Phrase("rel.penUnk");

        // Any motion input error voids the rows. Rows and NotChecked become empty, UnknownRows
        // holds a single bad-input entry, the conclusion is Unknown and there are no phases. The
        // strokes, segments and scopes that were computed are still returned.
        var invalid = mo.InputErrors;
        var unkRows = rows.Where(r => r.IsUnknown && r.Kind != StencilRowKind.PenObstacle).Select(r => r.Name).ToArray();
        var notCh = rows.Where(r => r.Kind == StencilRowKind.PenObstacle).Select(r => r.Name).ToArray();
        var good = invalid.Count == 0;

        var result = new StencilRelationResult
        {
            Position = pos,
            Paper = paper,
            Rows = good ? rows.AsReadOnly() : new ReadOnlyCollection<StencilProcessRow>([]),
            UnknownRows = good ? unkRows : [StencilParameterResolver.Phrase("rel.inputBad")],
            NotChecked = good ? notCh : [],
            ObstacleScope = oScope,
            PenScope = penScope,
            PathScope = pathScope,
            Profile = profile,
            Pen = penAtT,
            Reach = reach,
            Path = pg,
            Strokes = strokes,
            Segments = segments,
            H0 = h0,
            HL = hl,
            ZApprox = zApprox,
            Approx = approx,
            Witnesses = witnesses,
            PathWorst = worst,
            PathMin = pmin,
            PathMinAt = pminAt,
            PathFace = pface,
            PathUnknown = punk,
            InvalidKeys = invalid,
            ReferenceErrors = input.ReferenceErrors,
            Conclusion = good ? Conclude(rows) : StencilPathConclusion.Unknown,
            DemoPen = pen.Source == "demo",
            UnknownShoulder = pen.Shoulder == "unk",
            PenPathOk = penPathOk,
        };
        // The phases run place, pen, remove. Place and remove carry the travel height t, and the
        // pen phase text depends on whether the timeline produced any segment.
        result.Phases = !good ? [] : new StencilProcessPhase[]
        {
            new("place", StencilParameterResolver.Phrase("phase.place"), t),
            new("pen", StencilParameterResolver.Phrase(segments.Count > 0 ? "phase.penDraw" : "phase.holdShort")),
            new("remove", StencilParameterResolver.Phrase("phase.remove"), t)
        };
        // Index is set after the initializer and is null when the material is empty.
        result.Index = index;
        return result;

        // The precedence is fixed: any hit wins, then anything unknown or unconfirmed, then
        // possible touch, then Off for no rows, then touch, else Ok. Because && binds tighter than
        // ||, the paper exclusion applies only to box touches and not to the pen's Touch class.
        static StencilPathConclusion Conclude(List<StencilProcessRow> rows)
        {
            // A pen row counts as a hit only when its worst class is Penetrating. A box row counts
            // as a hit when it has any hit interval.
            static bool HitRow(StencilProcessRow r) => r.Hit.Count > 0 || r.IsPen && r.Worst == StencilPenClass.Penetrating;
            if (rows.Any(HitRow)) return StencilPathConclusion.Hit;
            if (rows.Any(r => r.Poss.Count > 0 || r.IsPen && r.Worst is StencilPenClass.Unconfirmed or StencilPenClass.Unknown)
                || rows.Any(r => r.IsUnknown && r.Kind != StencilRowKind.PenObstacle))
                return StencilPathConclusion.Unknown;
            if (rows.Any(r => r.PTouch.Count > 0 || r.IsPen && r.Worst == StencilPenClass.PossibleTouch))
                return StencilPathConclusion.PossibleTouch;
            // Execution reaches this only when no row had a hit, possibility, unknown or possible
            // touch, so an empty row list here means nothing was checked.
            if (rows.Count == 0) return StencilPathConclusion.Off;
            if (rows.Any(r => r.Touch.Count > 0 && r.Kind != StencilRowKind.Paper || r.IsPen && r.Worst == StencilPenClass.Touch))
                return StencilPathConclusion.Touch;
            return StencilPathConclusion.Ok;
        }
    }

    // ---------------------------------------------------------------- 単独判定
    private static StencilBoxRelation BoxRelation(List<PreparedLayer> layers, double travel,
        StencilBox box, CancellationToken ct)
    {
        // eps0 is the distance at which a boundary counts as touching, and cap is the overlap area
        // at or below which an overlap counts as none. The explicit errZ interval below treats
        // travel s as moving a layer from Z0..Z1 to Z0+s..Z1+s against the fixed box z-hz..z+hz.
        const double eps0 = 1e-7, cap = 1e-6;
        double cx = box.X, cy = box.Y, z = box.Z;
        double hx = box.HalfX, hy = box.HalfY, hz = box.HalfZ;
        double errX = box.ErrorX, errY = box.ErrorY, errZ = box.ErrorZ;
        // xyErr is set when either horizontal error exceeds Tol, and withZ when any error does. XY
        // error alone therefore also switches on the possible-hit bookkeeping.
        var xyErr = errX > Tol || errY > Tol;
        var withZ = xyErr || errZ > Tol;
        var acc = new Accumulator();
        // nom is the nominal footprint, and the other three are derived from it. xrect grows it by
        // the errors and covers every position the box could take. lrect shrinks it and lies under
        // every position. erect is the set of possible centers. With cx 0, hx 5 and errX 1 their x
        // spans are -5..5, -6..6, -4..4 and -1..1.
        var nom = new StencilRect(cx - hx, cx + hx, cy - hy, cy + hy);
        var xrect = new StencilRect(cx - hx - errX, cx + hx + errX, cy - hy - errY, cy + hy + errY);
        var lrect = new StencilRect(cx - hx + errX, cx + hx - errX, cy - hy + errY, cy + hy - errY);
        var erect = new StencilRect(cx - errX, cx + errX, cy - errY, cy + errY);

        var xys = new List<LayerXy>(layers.Count);
        foreach (var l in layers)
        {
            ct.ThrowIfCancellationRequested();
            // A layer is skipped when it is empty, or when the grown footprint neither overlaps it
            // by more than cap nor comes within eps0 of its boundary. dxp is 0 whenever the
            // overlap exceeds cap.
            if (l.Region.Count == 0) continue;
            var ex = xrect.OverlapArea(l.Region);
            var dxp = ex > cap ? 0 : BoundaryDistance(xrect, l.Index);
            if (ex <= cap && dxp > eps0) continue;
            var i = nom.OverlapArea(l.Region);
            var def = false;
            StencilXyBasis? how = null;
            // Without XY error, definite overlap means a nominal overlap above cap. With XY error,
            // there are two ways to get it. The shrunk footprint can be non-degenerate and overlap
            // (basis Shrink). Or the center can be inside and every possible center lie inside the
            // region (basis Cover). Otherwise def stays false and there is no basis.
            if (!xyErr)
                def = i > cap;
            else if (lrect.X1 - lrect.X0 > Tol && lrect.Y1 - lrect.Y0 > Tol && lrect.OverlapArea(l.Region) > cap)
                (def, how) = (true, StencilXyBasis.Shrink);
            else if (l.Index.Locate(CookieCutterPlanar.Q(cx), CookieCutterPlanar.Q(cy))
                == CookieCutterPointLocation.Inside && Inside(erect, l.Index))
                (def, how) = (true, StencilXyBasis.Cover);
            // Possible overlap uses the grown footprint. A side contact is recorded only without
            // XY error, when the nominal box has no area overlap but its boundary is within eps0.
            var poss = ex > cap;
            var side = !xyErr && i <= cap && BoundaryDistance(nom, l.Index) <= eps0;
            xys.Add(new LayerXy(l, l.Z0, l.Z1, dxp, def, how, poss, side));
        }

        // core is the travel range where the box overlaps the layer for every z offset within
        // ±errZ, which with errZ set is the open range (z+errZ-hz-Z1, z-errZ+hz-Z0). zPoss is the
        // range where some offset overlaps. core is empty once errZ reaches hz plus half the layer
        // thickness.
        foreach (var x in xys)
        {
            var part = x.Layer.Name;
            var u0 = x.U0;
            var u1 = x.U1;
            var core = errZ > Tol
                ? CookieCutterInterval.Open(z + errZ - hz - u1, z - errZ + hz - u0)
                : CookieCutterIntervals.ZOverlap(z - hz, z + hz, u0, u1);
            var zPoss = CookieCutterIntervals.ZOverlap(z - errZ - hz, z + errZ + hz, u0, u1);

            // A definite hit needs definite XY overlap and a core wider than Tol, clipped to
            // 0..travel. Hit intervals go to Cover when the basis is Cover, or when there is no
            // basis but a z error exists; otherwise they go to Shrink.
            if (x.XyDef && core.Hi - core.Lo > Tol)
            {
                var hit = CookieCutterIntervals.Clip([core], 0, travel);
                acc.Put(StencilRelationKind.Hit, part, hit);
                (x.How == StencilXyBasis.Cover || x.How is null && errZ > Tol ? acc.Cover : acc.Shrink).AddRange(hit);
                if (hit.Count > 0 && !acc.Used.Contains(part))
                    acc.Used.Add(part);
            }
            // Possible hits are recorded only when some error exists. Without error, xrect equals
            // nom and zPoss equals core, so they would repeat the hit.
            if (withZ && x.XyPoss && zPoss.Hi - zPoss.Lo > Tol)
            {
                var poss = CookieCutterIntervals.Clip([zPoss], 0, travel);
                acc.Put(StencilRelationKind.Poss, part, poss);
            }
            // Touch points sit at the ends of zPoss. The low end is where the layer top meets the
            // lowest box bottom, and the high end is where the layer bottom meets the highest box
            // top. An end is dropped when another definite layer sits flush on that face. Points
            // count as certain touches only with no z error and definite XY overlap.
            if (x.XyPoss && zPoss.Hi - zPoss.Lo > Tol)
            {
                var pts = new List<CookieCutterInterval>(2);
                if (!Inner(xys, x, u1, true))
                    pts.Add(CookieCutterInterval.Point(zPoss.Lo));
                if (!Inner(xys, x, u0, false))
                    pts.Add(CookieCutterInterval.Point(zPoss.Hi));
                if (pts.Count > 0)
                {
                    var pl = CookieCutterIntervals.Clip(pts, 0, travel);
                    acc.Put(errZ <= Tol && x.XyDef ? StencilRelationKind.Touch : StencilRelationKind.PTouch, part, pl);
                }
            }

            // With error present, a layer that cannot overlap but lies within eps0 of the grown
            // footprint can only graze it. Its whole closed zPoss range is therefore a possible
            // touch.
            if (withZ && !x.XyPoss && x.DExp <= eps0)
            {
                var ptr = CookieCutterIntervals.Clip([CookieCutterInterval.Closed(zPoss.Lo, zPoss.Hi)], 0, travel);
                acc.Put(StencilRelationKind.PTouch, part, ptr);
            }
            // An exact edge contact without z error is a touch over the closed range where the
            // heights overlap, ends included.
            if (x.XySide && errZ <= Tol)
            {
                var tr = CookieCutterIntervals.Clip(
                    [CookieCutterInterval.Closed(z - hz - u1, z + hz - u0)], 0, travel);
                acc.Put(StencilRelationKind.Touch, part, tr);
            }
        }

        // A stack of adjacent layers can block a box that no single layer blocks with certainty.
        // Each definite layer is written as (Z0-z-hz, Z1-z+hz), sorted, and merged into runs while
        // the next start lies more than Tol below the current end. That happens whenever the gap
        // between the layers is smaller than 2hz minus Tol.
        var groups = xys.Where(x => x.XyDef)
            .Select(x => (s: x.U0 - z - hz, e: x.U1 - z + hz, x))
            .OrderBy(s => s.s).ThenBy(s => s.e)
            .ToList();
        var runs = new List<(double S, double E, List<(double S, double E, LayerXy x)> Items)>();
        foreach (var g in groups)
            if (runs.Count > 0 && g.s < runs[^1].E - Tol)
            {
                var last = runs[^1];
                last.Items.Add(g);
                runs[^1] = (last.S, Math.Max(last.E, g.e), last.Items);
            }
            else
                runs.Add((g.s, g.e, [g]));

        // The single-layer hits are merged before any joint hit is added, so a joint range is
        // compared only against plain hits.
        var parts0 = CookieCutterIntervals.Merge(acc.Hit);
        foreach (var r in runs)
        {
            if (r.Items.Count < 2) continue;
            // For a run of two or more layers, the certain range of the whole stack is (errZ-E,
            // -errZ-S). Example: z 5, hz 1, errZ 1.5 with layers 0..1 and 1..2. Each layer's core
            // collapses to 4.5, but the stack gives (3.5, 4.5). A piece already contained in a
            // plain hit is skipped.
            var rs = errZ - r.E;
            var re = -errZ - r.S;
            if (re - rs <= Tol)
                continue;
            foreach (var lim in CookieCutterIntervals.Clip([CookieCutterInterval.Open(rs, re)], 0, travel))
            {
                if (parts0.Any(h => Contains(h, lim)))
                    continue;
                // The joint names the layers whose possible range overlaps this piece by more than
                // Tol. Their names are combined into one joint part name, which is recorded once
                // in Joint and once in Used.
                var items = r.Items.Where(s => -errZ - s.E < lim.Hi - Tol && errZ - s.S > lim.Lo + Tol).ToList();
                var lys = items.Select(s => s.x.Layer.Name).ToArray();
                var joint = StencilParameterResolver.JointName(lys);
                acc.Put(StencilRelationKind.Hit, joint, [lim]);
                if (!acc.Joint.Contains(joint))
                    acc.Joint.Add(joint);
                if (!acc.Used.Contains(joint))
                    acc.Used.Add(joint);
                // The evidence keeps the stack's height span, the center and extent ranges under z
                // error, and each layer's XY basis. A layer without a basis falls back to Shrink
                // or Nominal.
                acc.Evidence.Add(new StencilJointEvidence(
                    lim, joint, lys,
                    items.Min(s => s.x.U0), items.Max(s => s.x.U1),
                    z - errZ, z + errZ, z - errZ - hz, z + errZ + hz,
                    new ReadOnlyCollection<StencilXyBasis>(
                    items.Select(s => s.x.How ?? (xyErr ? StencilXyBasis.Shrink : StencilXyBasis.Nominal)).ToList())));
            }
        }

        // The error triple is attached only when some error was applied.
        var error = withZ ? ((double, double, double)?)(errX, errY, errZ) : null;
        return acc.Build(error);
    }

    /// <summary>
    /// True when another definite layer has its bottom (up) or its top (not up) within InterfaceTol
    /// of height u, meaning that face of x is shared with a stacked neighbour.
    /// </summary>
    private static bool Inner(List<LayerXy> xs, LayerXy x, double u, bool up) =>
        xs.Any(m => m != x && m.XyDef
            && Math.Abs((up ? m.U0 : m.U1) - u) <= InterfaceTol);

    /// <summary>
    /// h contains j when, at each end, h reaches beyond j by more than Tol, or the two ends are
    /// equal within Tol and h is closed there or j is open.
    /// </summary>
    private static bool Contains(CookieCutterInterval h, CookieCutterInterval j) =>
        (h.Lo < j.Lo - Tol || (Math.Abs(h.Lo - j.Lo) <= Tol && (h.LoClosed || !j.LoClosed)))
        && (h.Hi > j.Hi + Tol || (Math.Abs(h.Hi - j.Hi) <= Tol && (h.HiClosed || !j.HiClosed)));

    /// <summary>
    /// Each layer gets its display part name and its own edge index, and the list is ordered by
    /// bottom height. A null layer throws before anything is returned.
    /// </summary>
    private static List<PreparedLayer> Prepare(IReadOnlyList<StencilPlateLayer> layers)
    {
        var list = new List<PreparedLayer>(layers.Count);
        foreach (var l in layers)
        {
            ArgumentNullException.ThrowIfNull(l);
            list.Add(new PreparedLayer(StencilParameterResolver.PartName(l.Name), l.Z0, l.Z1, l.Region,
                CookieCutterEdgeIndex.Build(l.Region)));
        }
        return list.OrderBy(p => p.Z0).ToList();
    }

    private sealed record PreparedLayer(string Name, double Z0, double Z1, Paths64 Region, CookieCutterEdgeIndex Index);

    /// <summary>
    /// U0 and U1 are the layer heights. DExp is the grown-footprint boundary distance, 0 on
    /// overlap. XyDef and How hold definite overlap and its basis, XyPoss possible overlap, and
    /// XySide an exact edge contact.
    /// </summary>
    private sealed record LayerXy(PreparedLayer Layer, double U0, double U1, double DExp,
        bool XyDef, StencilXyBasis? How, bool XyPoss, bool XySide);

    /// <summary>
    /// Intervals are collected both overall and per part. Parts keep their first-seen order in the
    /// output, and Build merges every list.
    /// </summary>
    private sealed class Accumulator
    {
        private readonly List<string> _order = [];
        private readonly Dictionary<string, List<CookieCutterInterval>[]> _parts =
            new(StringComparer.Ordinal);

        public List<CookieCutterInterval> Hit { get; } = [];
        public List<CookieCutterInterval> Poss { get; } = [];
        public List<CookieCutterInterval> Touch { get; } = [];
        public List<CookieCutterInterval> PTouch { get; } = [];
        public List<CookieCutterInterval> Cover { get; } = [];
        public List<CookieCutterInterval> Shrink { get; } = [];
        public List<string> Used { get; } = [];
        public List<string> Joint { get; } = [];
        public List<StencilJointEvidence> Evidence { get; } = [];

        /// <summary>
        /// Each interval goes to the overall list for its kind and to the part's own list. A new
        /// part gets four empty lists, indexed by the kind's integer value. Cover, Shrink, Used,
        /// Joint and Evidence are filled directly, not through Put.
        /// </summary>
        public void Put(StencilRelationKind kind, string part, IEnumerable<CookieCutterInterval> list)
        {
            if (!_parts.TryGetValue(part, out var pair))
            {
                pair =
                [
                    [],
                    [],
                    [],
                    []
                ];
                _parts[part] = pair;
                _order.Add(part);
            }
            foreach (var it in list)
            {
                Row(kind).Add(it);
                pair[(int)kind].Add(it);
            }
        }

        public StencilBoxRelation Build((double, double, double)? error)
        {
            var parts = _order.Select(p =>
            {
                var a = _parts[p];
                return new StencilPartRelation(p,
                    CookieCutterIntervals.Merge(a[(int)StencilRelationKind.Hit]).AsReadOnly(),
                    CookieCutterIntervals.Merge(a[(int)StencilRelationKind.Poss]).AsReadOnly(),
                    CookieCutterIntervals.Merge(a[(int)StencilRelationKind.Touch]).AsReadOnly(),
                    CookieCutterIntervals.Merge(a[(int)StencilRelationKind.PTouch]).AsReadOnly());
            }).ToArray();
            return new StencilBoxRelation(
                CookieCutterIntervals.Merge(Hit).AsReadOnly(),
                CookieCutterIntervals.Merge(Poss).AsReadOnly(),
                CookieCutterIntervals.Merge(Touch).AsReadOnly(),
                CookieCutterIntervals.Merge(PTouch).AsReadOnly(),
                CookieCutterIntervals.Merge(Cover).AsReadOnly(),
                CookieCutterIntervals.Merge(Shrink).AsReadOnly(),
                new ReadOnlyCollection<string>(Used.ToArray()),
                new ReadOnlyCollection<StencilPartRelation>(parts),
                new ReadOnlyCollection<string>(Joint.ToArray()),
                new ReadOnlyCollection<StencilJointEvidence>(Evidence.ToArray()),
                error);
        }

        /// <summary>
        /// Any kind other than Hit, Poss or Touch lands in PTouch.
        /// </summary>
        private List<CookieCutterInterval> Row(StencilRelationKind kind) => kind switch
        {
            StencilRelationKind.Hit => Hit,
            StencilRelationKind.Poss => Poss,
            StencilRelationKind.Touch => Touch,
            _ => PTouch
        };
    }

    /// <summary>
    /// NaN, infinities and negative values all become 0.
    /// </summary>
    private static double Err(double v) => double.IsFinite(v) ? Math.Max(0, v) : 0;

    // ------------------------------------------------------------ 幾何キー（入力から導出物へ）

    private static CookieCutterGeometryKey Key(StencilRelationInput input, StencilPathGeometry pg)
    {
        // Each list is preceded by its count and the taper by a presence flag, so differently
        // split sequences cannot produce the same stream. An input that Compute starts to read
        // must be added here too, otherwise an older cached result is returned for inputs that
        // differ in it.
        var b = new CookieCutterKeyBuilder("stc.rel.1");
        b.Add(input.Outer).Add(input.Material)
         .Add(input.Thickness)
         .Add(input.Openings.Count);
        foreach (var o in input.Openings)
        {
            b.Add(o.Key).Add(o.Name).Add(o.Hole).Add(o.Area).Add(o.Region)
             .Add(o.Parts.Count);
            foreach (var p in o.Parts)
                b.Add(p);
        }
        b.Add(input.Layers.Count);
        foreach (var l in input.Layers)
            b.Add(l.Name).Add(l.Z0).Add(l.Z1).Add(l.Region);
        var pen = input.Pen;
        b.Add(pen.Use).Add(pen.Source).Add(pen.Known).Add(pen.Shape)
         .Add(pen.Shoulder).Add(pen.D0).Add(pen.ConeLength).Add(pen.ConeDiameter)
         .Add(pen.KnownLength).Add(pen.ShoulderStart).Add(pen.ShoulderDiameter)
         .Add(pen.DiameterError).Add(pen.AxisError).Add(pen.HeightError)
         .Add(pen.FieldBad);
        var paper = input.Paper;
        b.Add(paper.Use).Add(paper.Source).Add(paper.Known)
         .Add(paper.X).Add(paper.Y).Add(paper.W).Add(paper.D).Add(paper.UnknownReason);
        var ob = input.Obstacle;
        b.Add(ob.Use).Add(ob.Source).Add(ob.Known).Add(ob.X).Add(ob.Y).Add(ob.Z)
         .Add(ob.W).Add(ob.Depth).Add(ob.Height).Add(ob.ErrorX).Add(ob.ErrorY).Add(ob.ErrorZ)
         .Add(ob.UnknownReason);
        var mo = input.Motion;
        b.Add(mo.Lift).Add(mo.Approach).Add(mo.PlaceHeight)
         .Add(mo.InputErrors.Count);
        foreach (var e in mo.InputErrors)
            b.Add(e);
        b.Add(input.Path.Use).Add(pg.Ok).Add(pg.Off).Add(pg.Stale).Add(pg.Bad)
         .Add(pg.Why).Add(pg.Target).Add(pg.Source).Add(pg.Split).Add(pg.Points.Count);
        foreach (var q in pg.Points)
            b.Add(q.X).Add(q.Y);
        b.Add(pg.Strokes.Count);
        foreach (var s in pg.Strokes)
            b.Add(s.S0).Add(s.S1);
        b.Add(input.ReferenceErrors.Count);
        foreach (var e in input.ReferenceErrors)
            b.Add(e);
        b.Add(input.Taper is not null);
        if (input.Taper is { } tp)
            b.Add(tp.Z0).Add(tp.K);
        return b.Build();
    }

    /// <summary>
    /// Returns infinity when the region has no edges and 0 when any side touches an edge. Otherwise
    /// it returns the smaller of the corner-to-boundary distances and the region-vertex-to-side
    /// distances.
    /// </summary>
    private static double BoundaryDistance(StencilRect r, CookieCutterEdgeIndex idx)
    {
        if (idx.EdgeCount == 0) return double.PositiveInfinity;
        var cs = r.Corners();
        for (var c = 0; c < 4; c++)
        {
            var (ax, ay) = cs[c];
            var (bx, by) = cs[(c + 1) % 4];
            if (idx.TouchesSegment(ax, ay, bx, by)) return 0;
        }
        var d = double.PositiveInfinity;
        foreach (var (x, y) in cs) d = Math.Min(d, idx.Distance(x, y));
        for (var i = 0; i < idx.VertexCount; i++)
        {
            var vx = idx.VertexX(i);
            var vy = idx.VertexY(i);
            for (var c = 0; c < 4; c++)
            {
                var (ax, ay) = cs[c];
                var (bx, by) = cs[(c + 1) % 4];
                d = Math.Min(d, CookieCutterPlanar.SegmentDistance(vx, vy, ax, ay, bx, by)
                    / 1073741824.0);
            }
        }
        return d;
    }

    /// <summary>
    /// True only when every corner is inside, no region vertex lies strictly inside the rectangle,
    /// and no side touches an edge. Corners 0 and 2 are used as the minimum and maximum corners.
    /// </summary>
    private static bool Inside(StencilRect r, CookieCutterEdgeIndex idx)
    {
        var cs = r.Corners();
        foreach (var (x, y) in cs)
            if (idx.Locate(x, y) != CookieCutterPointLocation.Inside) return false;
        var minX = cs[0].Item1; var maxX = cs[2].Item1; var minY = cs[0].Item2; var maxY = cs[2].Item2;
        for (var i = 0; i < idx.VertexCount; i++)
        {
            var vx = idx.VertexX(i);
            var vy = idx.VertexY(i);
            if (vx > minX && vx < maxX && vy > minY && vy < maxY) return false;
        }
        for (var c = 0; c < 4; c++)
        {
            var (ax, ay) = cs[c];
            var (bx, by) = cs[(c + 1) % 4];
            if (idx.TouchesSegment(ax, ay, bx, by)) return false;
        }
        return true;
    }

    // ---------------------------------------------------------------- 導出

    public static IReadOnlyList<StencilRelationIssue> Issues(StencilRelationResult r)
    {
        // Each issue has a level of info, warn or error and can point at a field key, point,
        // opening, object, joint or witness. Sections run in this order: paper, obstacles, input
        // errors, pen, path. Message texts are phrase keys filled with formatted values.
        ArgumentNullException.ThrowIfNull(r);
        var o = new List<StencilRelationIssue>();
        // add mirrors the IssueAdd signature, so it can be passed on to PathIssues.
        void add(string level, string code, string message, string? field = null,
            CookieCutterPoint? at = null, string? opening = null, string? obj = null,
            IReadOnlyList<string>? joint = null, StencilPathWitness? witness = null) =>
            o.Add(new StencilRelationIssue(new StencilIssue(code, level, message, field, at),
                opening, obj, joint, witness));

        var t = r.Position.T;

        // 紙
        var pr = r.Paper;
        // Known paper gives one coverage message, chosen by whether coverage is Off, Partial or
        // something else. It also gives an error when the paper's box relation has hits.
        if (pr.Scope == StencilScope.Off)
            add("info", "paperOff", StencilParameterResolver.Phrase("paperOff"));
        else if (pr.Scope == StencilScope.Unknown)
            add("warn", "paperUnk", StencilParameterResolver.Phrase("paperUnk", pr.Why!));
        else
        {
            if (pr.Coverage == StencilPaperCoverage.Off)
                add("warn", "paperOffPlate", StencilParameterResolver.Phrase("paperOffPlate",
                    StencilParameterResolver.R((pr.Rect!.Value.X0 + pr.Rect!.Value.X1) / 2, 1),
                    StencilParameterResolver.R((pr.Rect!.Value.Y0 + pr.Rect!.Value.Y1) / 2, 1)),
                    "pp.x");
            else if (pr.Coverage == StencilPaperCoverage.Partial)
                add("warn", "paperPartial", StencilParameterResolver.Phrase("paperPartial", StencilParameterResolver.R(pr.OverlapArea, 2), StencilParameterResolver.R(pr.OuterArea, 2)), "pp.w");
            else
                add("info", "paperRest", StencilParameterResolver.Phrase("paperRest"));
            if (pr.Hit)
                add("error", "obHit", StencilParameterResolver.Phrase("obHit.paper", StencilProcess.Intervals(pr.Row.Hit)), "pp.x");
        }

        // 別の障害物
        foreach (var row in r.Rows.Where(x => x.Kind == StencilRowKind.Obstacle))
        {
            // An unknown obstacle row gives a warning and nothing more. Otherwise only the most
            // severe kind is reported: hits give an error; if there are no hits, possible hits
            // give a warning that includes the error triple; if there are neither, possible
            // touches give an info. A plain touch gives no issue.
            if (row.IsUnknown)
            {
                add("warn", "refUnk", StencilParameterResolver.Phrase("refUnk", row.Name, row.Why!),
                    obj: row.Name);
                continue;
            }
            var b = row.Relation;
            if (b.Hit.Count > 0)
            {
                // The error names the resting state that goes with the hit, any joint part names
                // and the hit intervals. It then gives the basis: joint evidence when present,
                // otherwise a cover note. Possible intervals are added when they exist.
                var state = StencilProcess.RestState(row);
                var state1 = state == StencilContactState.Hit
                    ? StencilParameterResolver.Phrase("obHit.rest")
                    : StencilParameterResolver.Phrase("obHit.process", StencilProcess.RestName(state));
                var joint = b.Joint.Count > 0
                    ? StencilParameterResolver.Phrase("obHit.joint", string.Join("、", b.Joint))
                    : "";
                var ev = b.Evidence.Count > 0
                    ? StencilParameterResolver.Phrase("obHit.jointBasis", StencilProcess.JointText(b))
                    : b.Cover.Count > 0 ? StencilParameterResolver.Phrase("obHit.cover") : "";
                var poss = b.Poss.Count > 0 ? StencilParameterResolver.Phrase("obHit.poss", StencilProcess.Intervals(b.Poss)) : "";
                add("error", "obHit", StencilParameterResolver.Phrase("obHit", state1, joint, StencilProcess.Intervals(b.Hit), ev, poss),
                    "ob.z", obj: row.Name, joint: b.Joint);
            }
            else if (b.Poss.Count > 0)
            {
                // The triple is empty text when the relation carries no error.
                string s = b.Error is { } e ? string.Join("／", StencilParameterResolver.R(e.Item1, 3), StencilParameterResolver.R(e.Item2, 3), StencilParameterResolver.R(e.Item3, 3)) : "";
                add("warn", "obPoss", StencilParameterResolver.Phrase("obPoss", s, StencilProcess.Intervals(b.Poss)),
                    "ob.ex", obj: row.Name);
            }
            else if (b.PTouch.Count > 0)
                add("info", "obPTouch", StencilParameterResolver.Phrase("obPTouch", StencilProcess.Intervals(b.PTouch)),
                    obj: row.Name);
        }
        // A pen-against-obstacle row only signals that this check was not performed.
        if (r.Rows.Any(x => x.Kind == StencilRowKind.PenObstacle))
            add("info", "pnObUnk", StencilParameterResolver.Phrase("pnObUnk"));

        // 入力不正
        if (r.InputInvalid)
            add("warn", "pathInput", StencilParameterResolver.Phrase("pathInput", string.Join("、", r.InvalidKeys.Select(StencilTemplateDefinition.FieldLabel))),
                r.InvalidKeys[0]);

        // ペン
        var pp = r.Profile;
        // The first applicable case wins: pen off, a reference error whose key starts with pn., or
        // an invalid profile, which points at the diameter field unless the shape is unsupported.
        // Otherwise the detailed pen overview is reported.
        if (r.PenScope == StencilScope.Off)
            add("info", "penOff", StencilParameterResolver.Phrase("penOff"));
        else if (r.ReferenceErrors.FirstOrDefault(k => k.StartsWith("pn.", StringComparison.Ordinal)) is { } bad)
            add("warn", "penUnk", StencilParameterResolver.Phrase("penUnk.bad"), bad);
        else if (!pp.Ok)
            add("warn", "penUnk", StencilParameterResolver.Phrase("penUnk.profile", string.Join("；", pp.Reasons)),
                pp.Unsupported ? null : "pn.d0");
        else if (r.Pen is { } pn)
        {
            // The unknown reason points at the shoulder field when the shoulder is marked unknown.
            if (pn.Unknown is { } pru)
                add("warn", "penUnk", StencilParameterResolver.Phrase("penUnk", pru), r.UnknownShoulder ? "pn.us" : "pn.uk");
            var dom = pn.Domain;
            // A height error above Tol gives a lift note. It becomes a warning when the domain is
            // off the plate at travel t.
            if (dom.HeightError > Tol)
            {
                var on = dom.OffPlate ? StencilParameterResolver.Phrase("penLift.off", StencilParameterResolver.R(t, 3))
                    : dom.TopIn ? StencilParameterResolver.Phrase("penLift.top") : "";
                add(dom.OffPlate ? "warn" : "info", "penLift", StencilParameterResolver.Phrase("penLift", StencilParameterResolver.R(dom.HeightError, 3), on),
                    "pn.ez");
            }
            // The face text uses the path face relation when one was found, otherwise a generic
            // text for the face. The size shown is twice R, using 0 when R is null.
            if (pn.Envelope.Face is { } face)
            {
                var rl = r.PathFace?.Relation;
                var relText = rl is not null ? StencilParameterResolver.FaceRelationText(rl, t, "path") : StencilPenFace.NoPathText(face, t);
                add("info", "penFace", StencilParameterResolver.Phrase("penFace", relText, rl is not null ? StencilParameterResolver.Phrase("penFace.path") : "", StencilParameterResolver.R(2 * pn.R.GetValueOrDefault(), 3), rl is not null && rl.Kind != "clear" ? StencilParameterResolver.Phrase("penFace.real") : ""), "pn.us");
            }
            if (r.DemoPen)
                add("info", "demoPen", StencilParameterResolver.Phrase("demoPen"), "pn.d0");
            // Only reach openings that are not holes are reported. With no axis pieces, a
            // degenerate opening gives a touch note; any other gives an info, raised to a warning
            // when it is the path's target by key or by part. A target split into several axis
            // pieces gets an info.
            var want = r.Path.Ok ? r.Path.Target : null;
            var span = StencilParameterResolver.R(2 * pn.R.GetValueOrDefault(), 3);
            foreach (var ro in (r.Reach?.Openings ?? [])
                .Where(x => !x.Hole))
            {
                var tgt = want is not null && (ro.Key == want || ro.Parts.Contains(want));
                if (ro.AxisPieces == 0 && ro.Degenerate)
                    add("info", "reachTouch", StencilParameterResolver.Phrase("reachTouch", ro.Name, span), "pn.d0", opening: ro.Key);
                else if (ro.AxisPieces == 0)
                    add(tgt ? "warn" : "info", "reachNone", StencilParameterResolver.Phrase("reachNone", ro.Name, span, tgt ? StencilParameterResolver.Phrase("reachNone.target") : "", r.Reach.OffPlate ? StencilParameterResolver.Phrase("reachNone.lift") : ""), "pn.d0", opening: ro.Key);
                else if (ro.AxisPieces > 1 & tgt)
                    add("info", "reachSplit", StencilParameterResolver.Phrase("reachSplit", ro.Name, ro.AxisPieces),
                        opening: ro.Key);
            }
        }

        // 位置合わせの線
        var pg = r.Path;
        // The path section reports one of four cases: off, unreadable (pointing at the start field
        // when flagged bad), no pen, or stroke details when strokes exist.
        if (pg.Off)
            add("info", "pathOff", StencilParameterResolver.Phrase("pathOff"));
        else if (!pg.Ok)
            add("warn", "pathStale", StencilParameterResolver.Phrase("pathStale", pg.Why ?? StencilParameterResolver.Phrase("pathStale.invalid")), pg.Bad ? "pa.x0" : null);
        else if (r.PenScope == StencilScope.Off)
            add("warn", "pathNoPen", StencilParameterResolver.Phrase("pathNoPen"));
        else if (r.Strokes.Count > 0)
            PathIssues(r, t, add);

        return o;
    }

    /// <summary>
    /// Runs are sorted by class into four lists: pen holds Penetrating, touch Unconfirmed, contact
    /// Touch and unk Unknown; other classes are dropped. Pen-down and pen-up classes also feed pen
    /// and touch. Each stroke adds its own alignment warning.
    /// </summary>
    private static void PathIssues(StencilRelationResult r, double t,
        IssueAdd add)
    {
        string Run(double a, double b) => StencilParameterResolver.Phrase("path.arc", StencilParameterResolver.IntervalText(a, b, true, true));
        var strokes = r.Strokes;
        var pg = r.Path;
        var pen = new List<string>();
        var touch = new List<string>();
        var contact = new List<string>();
        var unk = new List<string>();

        foreach (var s in strokes)
        {
            // Stroke labels are numbered from 1, and only when the path has more than one stroke.
            var lead = strokes.Count > 1 ? StencilParameterResolver.Phrase("path.nth", s.Index + 1) : StencilParameterResolver.Phrase("path.name");
            foreach (var run in s.Runs.Runs)
            {
                List<string>? ls = run.Class switch
                {
                    StencilPenClass.Penetrating => pen,
                    StencilPenClass.Unconfirmed => touch,
                    StencilPenClass.Touch => contact,
                    StencilPenClass.Unknown => unk,
                    _ => null
                };
                ls?.Add(StencilParameterResolver.Phrase("path.run", lead, Run(run.S0, run.S1)));
            }
            foreach (var (cl, key) in new (StencilPenClass, string)[]
                { (s.StartClass, "path.insert.down"), (s.EndClass, "path.insert.up") })
            {
                if (cl == StencilPenClass.Penetrating) pen.Add(lead + StencilParameterResolver.Phrase(key));
                else if (cl == StencilPenClass.Unconfirmed) touch.Add(lead + StencilParameterResolver.Phrase(key));
            }
            var p = s.Stroke.First;
            if (s.Align == StencilPathAlign.TargetMissing)
                add("warn", "pathAlign", StencilParameterResolver.Phrase("pathAlign.target", pg.Target!), "pa.use");
            else if (s.Align == StencilPathAlign.Outside)
                add("warn", "pathAlign", StencilParameterResolver.Phrase("pathAlign", lead, StencilParameterResolver.R(p.X, 2), StencilParameterResolver.R(p.Y, 2)), "pa.x0");
            else if (s.Align == StencilPathAlign.InMaterial)
                add("warn", "pathAlign", StencilParameterResolver.Phrase("pathAlign.material", lead, StencilParameterResolver.R(p.X, 2), StencilParameterResolver.R(p.Y, 2)), "pa.x0");
            else if (s.Align == StencilPathAlign.Other)
                add("warn", "pathAlign", StencilParameterResolver.Phrase("pathAlign.other", lead, s.Opening!, pg.Target!), "pa.x0");
        }

        // The first witness, if any, adds its stroke, arc position, point and clearance to the
        // blocking message. Its point, or else the path's minimum-clearance point, becomes the
        // issue location.
        var wit = r.Witnesses.Count > 0 ? r.Witnesses[0] : null;
        var wx = wit is null ? "" : StencilParameterResolver.Phrase("pathBlock.witness", strokes.Count > 1 ? StencilParameterResolver.Phrase("pathBlock.witnessSeg", wit.Stroke + 1) : "", StencilParameterResolver.R(wit.S, 4), StencilParameterResolver.R(wit.At.X, 4), StencilParameterResolver.R(wit.At.Y, 4), StencilParameterResolver.G(wit.Clearance));

        if (pen.Count > 0)
        {
            // The blocking error lists at most 4 places and adds the total count when there are
            // more.
            var at = string.Join("；", pen.Take(4));
            add("error", "pathBlock", StencilParameterResolver.Phrase("pathBlock", at, pen.Count > 4 ? StencilParameterResolver.Phrase("pathBlock.more", pen.Count) : "", wx, r.Approx ? StencilParameterResolver.Phrase("pathBlock.approx") : ""), "pa.use", at: wit?.At ?? r.PathMinAt, witness: wit);
        }

        // The possible-contact warning mentions the pose when the domain is off the plate or its
        // top is inside. It then points at the height-error field instead of the diameter-error
        // field.
        var fp = r.Pen?.Domain;
        var fe = r.Pen?.Envelope.Face;
        var pose = fp is not null && fp.OffPlate ? StencilParameterResolver.Phrase("pathPoss.off", StencilParameterResolver.R(fp.HeightError, 3), StencilParameterResolver.R(t, 3))
            : fp is not null && fp.TopIn ? StencilParameterResolver.Phrase("pathPoss.top") : "";
        if (touch.Count > 0)
            add("warn", "pathPoss", StencilParameterResolver.Phrase("pathPoss", pose, string.Join("；", touch.Take(3)), r.Approx ? StencilParameterResolver.Phrase("pathPoss.approx") : ""), fp is not null && (fp.OffPlate || fp.TopIn) ? "pn.ez" : "pn.ed");
        // Unknown notes and plain contact notes are suppressed whenever a penetration was found,
        // and each shows at most 2 places.
        if (unk.Count > 0 && pen.Count == 0)
            add("warn", "pathUnk", StencilParameterResolver.Phrase("pathUnk", string.Join("；", unk.Take(2)), r.PathUnknown ?? ""), "pn.uk");
        // The contact wording names the face only when the path face relation is over it or on its
        // edge, and only then does it point at the shoulder field.
        var kind = fe is not null ? r.PathFace?.Relation.Kind : null;
        if (contact.Count > 0 && pen.Count == 0)
        {
            var u = string.Join("；", contact.Take(2));
            var pt = kind == "over" ? StencilParameterResolver.Phrase("pathTouch.face", fe!.Name, u)
                : kind == "edge" ? StencilParameterResolver.Phrase("pathTouch.edge", fe!.Name, u)
                : StencilParameterResolver.Phrase("pathTouch", u);
            add("info", "pathTouch", pt, kind is "over" or "edge" ? "pn.us" : null);
        }

        // 紙の上の続き
        if (r.Paper.Scope == StencilScope.Known)
        {
            // With known paper, each stroke run that does not lie fully on the paper is labelled
            // as at the edge or off the paper. The warning shows at most 3 of them.
            var ratio = new List<string>();
            foreach (var s in strokes)
                foreach (var pr in s.Paper.Where(x => x.Kind != StencilPaperRunKind.In))
                    ratio.Add($"{(strokes.Count > 1 ? StencilParameterResolver.Phrase("path.nth", s.Index + 1) + " " : "")}{Run(pr.S0, pr.S1)}{StencilParameterResolver.Phrase(pr.Kind == StencilPaperRunKind.Edge ? "pathPaper.edge" : "pathPaper.out")}");
            if (ratio.Count > 0)
                add("warn", "pathPaper", StencilParameterResolver.Phrase("pathPaper", string.Join("；", ratio.Take(3))), "pp.w");
        }
    }

    /// <summary>
    /// Same signature as the local add in Issues, so PathIssues reports into the same list.
    /// </summary>
    private delegate void IssueAdd(string level, string code, string message,
        string? field = null, CookieCutterPoint? at = null,
        string? opening = null, string? obj = null,
        IReadOnlyList<string>? joint = null, StencilPathWitness? witness = null);
}
