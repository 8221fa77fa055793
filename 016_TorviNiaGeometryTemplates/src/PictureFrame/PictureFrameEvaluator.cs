/*
 * Evaluates a picture-frame parameter set into a classified model: problems become error, warn or
 * info entries, and the input is never rejected. Evaluate works in a fixed order. It checks that
 * the values have the picture-frame shape, checks the geometry rule, and reports field and dormant
 * errors. It then runs Structure's clearance checks; only a drawable model goes on to member
 * building, Fit, Holding, fasteners, paths and mount checks, and records and the status summary
 * come last. Every issue is added through one Ctx, which appends to the model's Entries.
 * EvaluateCached and TryCached share one process-wide cache, and an async-local delay lets tests
 * slow cache misses.
 */
using System.Collections.Concurrent;
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.PictureFrameParameterResolver;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// The picture-frame rule authority. Warn-and-allow: it returns a classified model; it never blocks
/// deciding the dimensions.
/// </summary>
public static class PictureFrameEvaluator
{
    /// <summary>
    /// Tolerance for nearly every comparison below, so a value past a limit by less than 1e-7 still
    /// passes; for example, an outer radius 5e-8 above half the smaller side raises no outerR
    /// error.
    /// </summary>
    private const double E = 1e-7;

    /// <summary>
    /// The delay applies only to the current async flow, because SlowEvaluation is an AsyncLocal.
    /// Only EvaluateCached reads it, and only on a cache miss. Disposing the returned scope puts
    /// back the earlier value, so nested scopes unwind in reverse order.
    /// </summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay)
    {
        // Captured before the overwrite so disposal restores the outer value, or null when no
        // delay was set.
        TimeSpan? before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        return new Scope(() => SlowEvaluation.Value = before);
    }

    /// <summary>The shell's entry: results are cached, so each distinct input is evaluated once. The
    /// key is the canonical input plus the device, the raw text, the test fixture and the geometry
    /// epoch — the only other inputs to Evaluate.</summary>
    public static PictureFrameModel EvaluateCached(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PictureFrameDevice device = null, IReadOnlyDictionary<string, string> raw = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Probe and store use the same key string, so a second call with equal inputs finds this
        // entry.
        string key = CacheKey(values, device, raw);
        // A hit returns the stored model instance itself, which is shared with every other caller
        // of the same key; no delay and no evaluation happen.
        if (Cache.TryGetValue(key, out PictureFrameModel cached)) return cached;
        // The sleep blocks the calling thread and runs only after a miss.
        if (SlowEvaluation.Value is { } delay) Thread.Sleep(delay);
        // If the token is cancelled inside Evaluate, the exception leaves before the store, so a
        // cancelled evaluation is never cached.
        PictureFrameModel model = Evaluate(values, device, raw, token);
        // Past 64 entries the whole cache is dropped rather than trimmed, so the entry stored next
        // starts a fresh cache. Two callers missing the same key at once each evaluate, and the
        // later assignment replaces the earlier.
        if (Cache.Count > 64) Cache.Clear(); // a bound, not a policy
        Cache[key] = model;
        return model;
    }

    /// <summary>Cache probe without evaluation.</summary>
    public static PictureFrameModel TryCached(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PictureFrameDevice device = null, IReadOnlyDictionary<string, string> raw = null)
    {
        // Never evaluates and never sleeps; a miss returns null.
        ArgumentNullException.ThrowIfNull(values);
        return Cache.TryGetValue(CacheKey(values, device, raw), out PictureFrameModel m) ? m : null;
    }

    /// <summary>
    /// Joins five parts with '|'. They are the canonical input key, the device key (the default
    /// device when null), the raw pairs as "key=value" sorted by ordinal key, the fixture key and
    /// the geometry epoch. Sorting makes the key independent of dictionary order: raw {b:"2",
    /// a:"1"} gives "a=1,b=2". A null raw and an empty raw both give an empty segment, and a
    /// missing fixture concatenates as empty text.
    /// </summary>
    private static string CacheKey(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PictureFrameDevice device, IReadOnlyDictionary<string, string> raw)
        => PictureFrameParameterResolver.InputKey(values) + "|" + (device ?? PictureFrameDevice.Default).Key
           + "|" + (raw == null ? "" : string.Join(",", raw.OrderBy(p => p.Key, StringComparer.Ordinal)
               .Select(p => p.Key + "=" + p.Value)))
           + "|" + PictureFrameTestFixture.Current?.Key
           + "|" + PictureFrameGeometryRules.Epoch;

    /// <summary>
    /// Shared by all threads; the concurrent dictionary lets readers and writers run without a
    /// lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PictureFrameModel> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-async-flow test delay; null means no delay.
    /// </summary>
    private static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();

    /// <summary>
    /// Keys that IsPictureFrame requires as booleans; EnumKeys lists the keys it requires as enum
    /// values.
    /// </summary>
    private static readonly string[] FlagKeys = { "k.same", "s.rel", "pm.use", "sv.use", "hw.use", "dk.use", "cg.use", "ws.use", "wall.use" };
    private static readonly string[] EnumKeys = { "use", "pm.src", "sv.src", "hw.src", "d.foot", "cg.src", "ws.src", "o.frame", "o.back", "o.keep", "o.base" };

    /// <summary>True only when every number, flag and enum key of the picture frame is present with
    /// its expected kind.</summary>
    public static bool IsPictureFrame(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Number keys accept either a number or an integer value. A missing key or a wrong kind
        // gives false, and keys outside the three lists are ignored.
        return PictureFrameTemplateDefinition.NumberKeys.All(k => values.TryGetValue(k, out TemplateParameterValue v) && v is TemplateNumberValue or TemplateIntegerValue)
            && FlagKeys.All(k => values.TryGetValue(k, out TemplateParameterValue v) && v is TemplateBooleanValue)
            && EnumKeys.All(k => values.TryGetValue(k, out TemplateParameterValue v) && v is TemplateEnumValue);
    }

    /// <summary>
    /// Formatters for issue arguments, rounding through the resolver to 3 or 2 digits.
    /// </summary>
    private static string F3(double v) => PictureFrameParameterResolver.R(v, 3);
    private static string F2(double v) => PictureFrameParameterResolver.R(v, 2);

    public static PictureFrameModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PictureFrameDevice device = null, IReadOnlyDictionary<string, string> raw = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Values that are not a picture frame are a shape error; their references come from the
        // default template.
        bool isPictureFrame = IsPictureFrame(values);
        // A set that fails the shape check gets style "D".
        string style = isPictureFrame ? PictureFrameParameterResolver.Style(values) : "D";
        HashSet<string> nbrList = new(StringComparer.Ordinal);
        // For a non-frame set the references come from the default template with the empty nbrList
        // as error keys. After field errors are known, a drawable attempt rebuilds them from the
        // real values.
        PictureFrameModel model = new()
        {
            Style = style,
            Device = device ?? PictureFrameDevice.Default,
            References = PictureFrameReferences.From(
                isPictureFrame ? values : PictureFrameTemplateDefinition.CreateDefaults(), nbrList),
            Fixture = PictureFrameTestFixture.Current,
            Values = values,
        };
        // Set before any early return, so even a shape or rule failure leaves Status.Use filled.
        model.Status.Use = model.Use;
        // Every issue below goes through this context, which appends to model.Entries in call
        // order.
        Ctx c = new(model);
        if (!isPictureFrame)
        {
            // Returns at once with this single error: no Dims, records or status build follow.
            c.Add("error", "tplUnknown", null, "shape", "use", "", null, "");
            return model;
        }
        // The rule is read once and then passed to member building, so both phases use the same
        // revision.
        int geoRule = PictureFrameGeometryRules.Current;
        if (!PictureFrameGeometryRules.IsKnown(geoRule))
        {
            // A future revision's geometry cannot be produced by the current solver.
            c.Add("error", "geoRule", null, "shape", "use", "", new object[] { geoRule });
            return model;
        }

        // A null second argument is passed through. Each field error becomes a "range" error at
        // its key's tab and group, carrying the key's dependency.
        var fieldErrors = PictureFrameParameterResolver.FieldErrors(values, null, raw);
        foreach (var (key, reason) in fieldErrors)
        {
            var (tab, group) = PictureFrameParameterResolver.PlaceOf(key);
            c.Add("error", "range", key, tab, group, "",
                new object[] { PictureFrameParameterResolver.Label(key), reason }, dep: PictureFrameTemplateDefinition.FieldDependency(key));
        }

        // Dormant errors: one info entry naming all of them.
        IReadOnlyList<string> dormant = PictureFrameParameterResolver.DormantErrors(values, raw);
        // All dormant keys are folded into one info entry. It is anchored at the first key's
        // place, and its argument lists every label joined with "、".
        if (dormant.Count > 0)
        {
            var (atTab, atGroup) = PictureFrameParameterResolver.PlaceOf(dormant[0]);
            c.Add("info", "dormant", dormant[0], atTab, atGroup, "",
                new object[] { string.Join("、", dormant.Select(PictureFrameParameterResolver.Label)) }, dormant: true);
        }

        // --- field errors: structural ones stop the geometry ---
        HashSet<string> fieldErrorKeys = fieldErrors.Select(x => x.Item1).ToHashSet(StringComparer.Ordinal);
        // Only errors whose dependency is "geo" stop the geometry. Other field errors are still
        // reported, but Dims and the later checks run.
        bool structural = fieldErrorKeys.Any(k => PictureFrameTemplateDefinition.FieldDependency(k) == "geo");
        model.GeometryFieldError = structural;

        // An empty fixture note is replaced by the default fixture phrase.
        if (model.Fixture is { } fx)
            c.Add("info", "fixture", null, "check", "status", "",
                new object[] { fx.Note.Length > 0 ? fx.Note : Phrase("fx.default") }, fixture: true);

        // --- dimension structure ---
        model.References = PictureFrameReferences.From(values, fieldErrorKeys);

        // m stays null when a structural field error exists; Drawable then ends up false.
        PictureFrameDims m = null;
        bool cannot = structural;
        if (!cannot)
        {
            // Dims are derived from the values only after the structural gate, and are attached to
            // the model before Structure runs.
            m = new PictureFrameDims(values);
            model.Dims = m;
            cannot = Structure(c, m);
        }
        // Drawable needs both Dims and a Structure pass with no blocking error; warnings and
        // non-blocking errors do not clear it.
        model.Drawable = m is not null && !cannot;
        // Cancellation is checked between phases, so a cancelled run stops before the costly
        // member build.
        token.ThrowIfCancellationRequested();

        // --- solid members ---
        if (model.Drawable)
        {
            // Members use the rule revision read earlier. Any member left null makes the model
            // undrawable and skips every check below.
            PictureFrameSolid.BuildMembers(model, geoRule, c, token);
            model.Drawable = model.Members.All(r => model.Member(r) is not null);
        }

        // --- fit / holding / fasteners ---
        if (model.Drawable)
        {
            // Fit runs before Holding and fasteners, so model.Fit is filled before model.Hold.
            // Path and mount checks follow, and the mount branch is chosen by the desk flag.
            Fit(c, m);
            Holding(c, m);
            PictureFrameChecks.Fasteners(c, m);
            token.ThrowIfCancellationRequested();
            model.Path = PictureFramePaths.Run(model, c);
            model.Mount = m.Desk ? PictureFrameMountChecks.Desk(c, m) : PictureFrameMountChecks.Wall(c, m);
        }

        // --- records ---
        Dictionary<string, PictureFrameEvidence> records = new(StringComparer.Ordinal);
        // Records are computed for every evidence kind whether or not the model is drawable, using
        // the facts gathered so far.
        foreach (string ek in PictureFrameTemplateDefinition.EvidenceKinds)
            records[ek] = PictureFrameParameterResolver.RecordState(values, model.Facts, ek, raw);
        model.Records = records;
        // These four record kinds need entries in EvidenceKinds, because the indexer below throws
        // for a missing key. ck and pr report at info level and as and ev at warn level; the code
        // gets "Stale" or "Incomplete" appended, and any other state adds nothing.
        foreach (var (ek, lv) in new[] { ("ck", "info"), ("pr", "info"), ("as", "warn"), ("ev", "warn") })
        {
            var rv = records[ek];
            if (rv.State == "stale")
                c.Add(lv, ek + "Stale", null, "check", "rec", "", new object[] { PictureFrameParameterResolver.RecordWhy(rv) });
            else if (rv.State == "incomplete")
                c.Add(lv, ek + "Incomplete", null, "check", "rec", "", new object[] { PictureFrameParameterResolver.RecordWhy(rv) });
        }
        // Real-device measurement never runs in this surface.
        c.Add("info", "realUnverified", null, "check", "rec", "");

        // The status is built last, so it sees every entry added above.
        PictureFrameStatusBuilder.Build(model, fieldErrorKeys);
        return model;
    }

    // ------------------------------------------------------------- structure

    /// <summary>Shape and mount structure checks; true when the model cannot be drawn.</summary>
    private static bool Structure(Ctx c, PictureFrameDims m)
    {
        // cannot accumulates instead of returning early, so one pass reports every structural
        // problem at once.
        bool cannot = false;
        PictureFrameModel model = c.Model;
        // Window problems are blamed on the shared mask key when the mask is shared, else on the
        // separate one.
        string bCover = m.MaskSame ? "k.a" : "k.l";

        // outer shape
        if (m.RRaw > Math.Min(m.Wo, m.Ho) / 2 + E)
        { c.Add("error", "outerR", "f.R", "shape", "frame", "", new object[] { F3(m.RRaw), F3(Math.Min(m.Wo, m.Ho) / 2) }); cannot = true; }

        // window
        PictureFrameWindow win = m.Win;
        // The window must keep at least 0.8 from each side of the outer rectangle, the minimum
        // wall used throughout. For example, with Wo = 100 the window's X0 must not be below
        // -49.2.
        bool offOuter = win.X0 < -m.Wo / 2 + 0.8 || win.X1 > m.Wo / 2 - 0.8 || win.Y0 < -m.Ho / 2 + 0.8 || win.Y1 > m.Ho / 2 - 0.8;
        // An empty window blocks drawing. Its radius is only judged when the window has size,
        // while the off-outline check below is always made.
        if (win.W <= E || win.H <= E)
        { c.Add("error", "windowNone", bCover, "shape", "mask", "", new object[] { F3(win.W), F3(win.H), F2(m.W), F2(m.H) }); cannot = true; }
        else if (win.RRaw > Math.Min(win.W, win.H) / 2 + E)
        { c.Add("error", "windowR", "f.rw", "shape", "frame", "", new object[] { F3(win.RRaw), F3(Math.Min(win.W, win.H) / 2) }); cannot = true; }
        if (offOuter)
        { c.Add("error", "windowOut", bCover, "shape", "mask", ""); cannot = true; }
        // Gates the cover check, which needs a real window.
        bool maskUsable = win.W > E && win.H > E;

        // minimum material between the members, the window and the outer outline
        double wWall = m.Wo / 2 - m.Cw / 2;                 // front - inner
        double wFast = m.YC0 + m.Ho / 2;                    // outer - keep window inner
        // CornerGap takes the smallest of the four corner distances to the rounded outline. Here
        // the rectangle is the keep window from YC0 up to the tongue.
        double wKeep = CornerGap(-m.Cw / 2, m.Cw / 2, m.YC0, m.Tongue.Y0);   // keep window - tongue
        // mask opening to the front outline
        double rMax = win.R;
        // The window is shrunk by its corner radius to the centres of its corner arcs, then the
        // radius is subtracted so the arcs themselves are measured. For example, X0 = -30, X1 = 30
        // and R = 5 measures the corner centre at x = 25 and subtracts 5.
        double wCov = CornerGap(win.X0 + rMax, win.X1 - rMax, win.Y0 + rMax, win.Y1 - rMax) - rMax;

        // Stored for display: the keep-window gap, recomputed the same way as wKeep, and the cover
        // gap.
        model.Outline = (CornerGap(-m.Cw / 2, m.Cw / 2, m.YC0, m.Tongue.Y0), wCov);
        if (m.Sw <= E || m.Sh <= E)
        { c.Add("error", "pocketNone", "s.cx", "shape", "slot", ""); cannot = true; }
        // Skipped when the window is already off the outline or unusable, so the same windowOut
        // problem is not reported twice. This variant blames the outer radius.
        if (maskUsable && !offOuter && wCov < 0.8 - E)
        { c.Add("error", "windowOut", "f.R", "shape", "frame", ".2", new object[] { G(wCov), F3(m.R), R(0.8, 4) }); cannot = true; }

        // The front wall is limited by the smallest of the three gaps. When the keep-window gap is
        // alone the tightest, the outer radius is blamed and the extra arguments include it. For
        // example, wWall = 3, wFast = 2 and wKeep = 0.5 give a wallThin error on f.R.
        double minFront = Math.Min(Math.Min(wWall, wFast), wKeep);
        bool keepBinds = wKeep < Math.Min(wWall, wFast) - E;
        object[] extra = keepBinds
            ? new object[] { G(minFront), G(wWall), G(wFast), F3(m.R), G(wKeep) }
            : new object[] { G(minFront), G(wWall), G(wFast) };
        // Only a negative wall blocks drawing. A wall between 0 and 0.8 is an error that leaves
        // the model drawable.
        if (minFront < -E) { c.Add("error", "wallBreak", keepBinds ? "f.R" : "f.e", "shape", "frame", keepBinds ? "" : ".2", extra); cannot = true; }
        else if (minFront < 0.8 - E) c.Add("error", "wallThin", keepBinds ? "f.R" : "f.e", "shape", "frame", keepBinds ? "" : ".2", extra.Concat(new object[] { R(0.8, 4) }).ToArray());

        // back, rib, tongue
        if (m.Shoulder <= E) c.Add("error", "shoulderNone", "b.sh", "mount", "back", "", new object[] { G(m.Shoulder) });
        // Unlike the shoulder check above, a missing back blocks drawing.
        if (m.Bw <= E || m.Bh <= E)
        { c.Add("error", "backNone", "b.cl", "mount", "back", "", new object[] { F3(m.Bw), F3(m.Bh) }); cannot = true; }
        if (m.Rw <= E) { c.Add("error", "rearClosed", "b.en", "mount", "back", "", new object[] { G(m.Rw) }); cannot = true; }
        // A rail reaching half the outer width blocks drawing. Otherwise, a rail starting inside
        // the rear opening only warns.
        if (m.RailW > m.Wo / 2 - E)
        { c.Add("error", "railWide", "r.w", "mount", "rail", "", new object[] { F3(m.RailW) }); cannot = true; }
        else if (m.Xr0 < m.Rw / 2 - E)
        { c.Add("warn", "railOverOpen", "r.w", "mount", "rail", "", new object[] { F3(m.Xr0), F3(m.Rw / 2) }); }

        // The tongue needs positive depth ahead of ZC0, a positive z-extent for its B part and a
        // positive A width.
        double wNu = m.ZC0 - m.Tongue.A.Z0, wHl = m.Tongue.B.Z1 - m.Tongue.B.Z0;
        if (wNu <= E || wHl <= E || m.Tongue.A.X <= E)
        { c.Add("error", "tongueNone", "kp.c", "mount", "keep", "", new object[] { G(wNu), G(wHl) }); cannot = true; }
        // The tongue's top must stay below the outline top by more than E.
        if (m.YP1 >= m.Ho / 2 - E)
        { c.Add("error", "tongueShort", "f.e", "shape", "frame", "", new object[] { F3(m.YP1), F3(m.Ho / 2) }); cannot = true; }

        // fasteners vs members and frame outline
        Box3[] mem = { new(-m.Cw / 2, m.Cw / 2, m.YC0, m.Ho, m.ZC0, m.ZR0),
                       new(-m.Rw / 2, m.Rw / 2, m.YR0, m.Ho, m.ZR0, m.D),
                       new(-m.Sw / 2, m.Sw / 2, m.YP0, m.Ho, m.ZP0, m.ZC0) };
        // Nut and screw-hole footprints. The hole runs from its bottom YHb up to the outline top
        // and is square around the screw axis in x and z.
        Box3 nutB = new(m.Xs - m.Nw / 2, m.Xs + m.Nw / 2, m.Yn - m.Nh / 2, m.Yn + m.Nh / 2, m.ZN0, m.ZW);
        Box3 holeB = new(m.Xs - m.Hd / 2, m.Xs + m.Hd / 2, m.YHb, m.Ho / 2, m.Zs - m.Hd / 2, m.Zs + m.Hd / 2);

        // Smallest gap from the nut and from the hole to any of the three member boxes.
        double minFront2 = mem.Min(NutGap);
        double minOuter = mem.Min(HoleGap);
        // Works out to the smaller of the nut's member gap and the room between the nut's outer
        // edge and the outline side.
        double wFront = Math.Min(Math.Min(nutB.X0 - m.Xr0 < 0 ? minFront2 : double.PositiveInfinity, m.Wo / 2 - nutB.X1), minFront2);
        // Works out to the smallest of the hole's room to the outline side, its member gap and the
        // room between its back face and ZW.
        double wBack = Math.Min(Math.Min(Math.Min(m.Wo / 2 - holeB.X1, minOuter), holeB.Z0 - m.D < 0 ? minOuter : double.PositiveInfinity), m.ZW - holeB.Z1);
        double wTop = m.Yn + m.Nh / 2;
        // wTop is the nut's top y. wSide is the nut edge farthest from centre, where the rounded
        // top is lowest.
        double wSide = Math.Max(Math.Abs(nutB.X0), Math.Abs(nutB.X1));
        double wNutF = CornerGap(nutB.X0, nutB.X1, nutB.Y0, nutB.Y1), wHolB = CornerGap(holeB.X0, holeB.X1, m.YHb, wTop);
        double wNTop = TopEdge(wSide) - wTop;
        // propFront is true when a corner distance to the rounded outline, not a box gap, limits
        // either side. The radius is then blamed; otherwise the blame goes to nut width if the nut
        // side is tighter, else to hole diameter.
        double wFrame = Math.Min(wFront, wNutF), wBackF = Math.Min(wBack, wHolB);
        bool propFront = wNutF < wFront - E || wHolB < wBack - E;
        string faFront = propFront ? "f.R" : (wFrame < wBackF ? "kp.nw" : "kp.hd");
        model.FastWall = (wFrame, wBackF, wNTop);
        string faCat = propFront ? "shape" : "mount", faRole = propFront ? "frame" : "keep";
        double faMin = Math.Min(wFrame, wBackF);
        // A negative fastener wall blocks drawing. Below 0.8 it is an error only.
        if (faMin < -E) { c.Add("error", "fastBreak", faFront, faCat, faRole, propFront ? ".2" : "", propFront ? new object[] { G(faMin), F3(m.R), G(wNutF), G(wHolB) } : new object[] { G(faMin) }); cannot = true; }
        else if (faMin < 0.8 - E) c.Add("error", "fastThin", faFront, faCat, faRole, propFront ? ".2" : "", (propFront ? new object[] { G(faMin), R(0.8, 4), G(wFrame), G(wBackF), F3(m.R), G(wNutF), G(wHolB) } : new object[] { G(faMin), R(0.8, 4), G(wFrame), G(wBackF) }));

        // nut vs top edge
        if (wNTop < 0.8 - E)
        {
            // If the room is less than the flat-top room, the rounded corner is lowering the edge
            // there, so the radius is blamed. For example, Ho = 80 and wTop = 38 give a flat room
            // of 2; an edge height of 39.5 leaves 1.5, so out1 is true.
            bool out1 = wNTop < m.Ho / 2 - wTop - E;
            c.Add("error", "nutTop", out1 ? "f.R" : "kp.nd", out1 ? "shape" : "mount", out1 ? "frame" : "keep", out1 ? ".2" : "",
                out1 ? new object[] { G(wNTop), R(0.8, 4), F3(m.R), F3(TopEdge(wSide)) } : new object[] { G(wNTop), R(0.8, 4) });
        }

        // keep seat: how far the rounded top drops at the hole's outer edge
        double rdX = m.Wo / 2 - m.R;
        // Drop of the rounded top at the hole's outer edge; it is zero while that edge lies within
        // the flat span.
        double fishF = m.Ho / 2 - TopEdge(m.Xs + m.Hd / 2);
        model.KeepSeat = (rdX, fishF, m.Xs + m.Hd / 2);
        // Warns only when the nut and fastener walls already pass 0.8, so the warning does not
        // pile onto those errors.
        if (fishF > E && wNTop >= 0.8 - E && faMin >= 0.8 - E)
            c.Add("warn", "keepSeat", "f.R", "shape", "frame", "", new object[] { F3(rdX), F3(m.Xs + m.Hd / 2), G(fishF) });

        // hole bottom vs nut
        if (m.YHb > m.Yn - m.Nh / 2 - E)
            c.Add("error", "holeShort", "kp.hb", "mount", "keep", "", new object[] { F3(m.Hb), F3(m.YHb), F3(m.Yn - m.Nh / 2) });

        // --- key slots (wall mount) ---
        if (!m.Desk)
        {
            // The key slot's footprint uses the larger of head and pocket diameters. In depth it
            // runs from ZW back by Tl + Hp.
            double r = Math.Max(m.De, m.Wp) / 2;
            Box3 kb = new(m.Kx - r, m.Kx + r, m.Ky - r, m.Ky + m.Lk + Math.Max(m.Ws, m.Wp) / 2, m.ZW - m.Tl - m.Hp, m.ZW);
            // Clearance of the key slot is the smallest of its side room, its bottom room, its
            // gaps to the nut, hole and members, and its outline corner distance.
            double wKey = new[] { kb.X0 - m.Xr0, m.Wo / 2 - kb.X1, kb.Y0 + m.Ho / 2, Box3.Gap(kb, nutB), Box3.Gap(kb, holeB) }
                .Concat(mem.Select(b => Box3.Gap(kb, b))).Append(CornerGap(kb.X0, kb.X1, kb.Y0, kb.Y1)).Min();
            model.KeyWall = wKey;
            // Unlike the walls above, key-slot errors never set cannot.
            if (wKey < -E) c.Add("error", "keyOut", "w.sx", "mount", "wall", "", new object[] { F2(m.De), F2(m.Wp), F2(m.Kx), G(wKey) });
            else if (wKey < 0.8 - E) c.Add("error", "keyThin", "w.sx", "mount", "wall", "", new object[] { G(wKey), R(0.8, 4) });
            if (m.Tl + m.Hp > m.Rd + E) c.Add("error", "keyDeep", "w.hp", "mount", "wall", "", new object[] { F2(m.Tl), F2(m.Hp), F2(m.Rd) });
            if (m.Ws >= m.Wp - E) c.Add("error", "keyPocketW", "w.wp", "mount", "wall", "", new object[] { F2(m.Wp), F2(m.Ws) });
        }
        else if (m.Foot == "two")
        {
            // two feet: each needs a width, and both must fit between the foot lines
            if (m.Fw <= E) c.Add("error", "footLine", "d.fw", "mount", "desk", "");
            else if (2 * m.Fw > m.Yr - m.Yf - E) c.Add("error", "footWide", "d.fw", "mount", "desk", "", new object[] { F2(m.Fw), F2(m.Yr - m.Yf) });
            // The base floor is only checked when the base inset lies strictly between the inner
            // edges of the two feet.
            double inset = m.Qrb.Item1;
            if (inset > m.Yf + m.Fw && inset < m.Yr - m.Fw && m.Dtb - m.Recess < 0.8 - E)
                c.Add("error", "baseFloor", "d.tb", "mount", "desk", "", new object[] { R(m.Recess, 1), G(m.Dtb - m.Recess), R(0.8, 4) });
        }

        // --- recommended thicknesses ---
        if (m.Tf < 1.2) c.Add("warn", "thinLip", "f.tf", "shape", "frame", "", new object[] { F3(m.Tf), R(1.2, 4) });
        // These two warnings compare without E, so exactly 1.2 passes.
        if (m.Tb < 1.2) c.Add("warn", "thinBack", "b.t", "mount", "back", "", new object[] { F3(m.Tb), R(1.2, 4) });
        // The local functions below capture m, nutB and holeB, which are assigned above before any
        // call.
        return cannot;

        // Rounded-rectangle distance of a point to the outer outline.
        double OutlineGap(double x, double y) => PictureFrameShapes.SdRR(x, y, 0, 0, m.Wo / 2, m.Ho / 2, m.R);

        // Height of the outline's top edge above |x|, following the rounded corner; -inf past the side.
        double TopEdge(double x)
        {
            // The edge is flat for |x| up to Wo/2 - R and follows the corner arc beyond that. At
            // or past the side it is negative infinity, so any gap computed against it is
            // negative. For example, Wo = 100, R = 10, Ho = 80 and x = 45 give 40 - 10 + sqrt(100
            // - 25) = 38.660.
            double a = Math.Abs(x), half = m.Wo / 2 - m.R;
            if (a <= half + 1e-12) return m.Ho / 2;
            if (a >= m.Wo / 2) return double.NegativeInfinity;
            // Math.Max keeps rounding from taking a square root of a tiny negative.
            return m.Ho / 2 - m.R + Math.Sqrt(Math.Max(0, m.R * m.R - (a - half) * (a - half)));
        }

        // Outline clearance of the worst of a rectangle's four corners.
        double CornerGap(double x0, double x1, double y0, double y1)
            => Math.Min(Math.Min(OutlineGap(x0, y0), OutlineGap(x1, y0)), Math.Min(OutlineGap(x0, y1), OutlineGap(x1, y1)));

        // Gap between the nut or hole footprint and a member.
        double NutGap(Box3 b) => Box3.Gap(nutB, b);
        // Box3.Gap is used with the same argument order for nut and hole, so the two lists compare
        // like for like.
        double HoleGap(Box3 b) => Box3.Gap(holeB, b);
    }

    // ------------------------------------------------------------------- fit

    private static void Fit(Ctx c, PictureFrameDims m)
    {
        PictureFrameModel model = c.Model;
        PictureFrameReferences rf = model.References;
        List<PictureFrameItem> fi = model.Fit;
        // Device measurement error of the pm reference; it turns near-zero pm clearances into
        // "unk".
        double pmDev = rf.Pm.Dev;

        // design photo window
        var d = FitSides("lab.design", m.W, m.H, "design", 0, fi, m);
        // A width hit is blamed on the slot's x size and otherwise on its y size.
        if (d.st == "hit" || d.si == "hit")
            c.Add("error", "photoFit", d.st == "hit" ? "s.cx" : "s.cy", "shape", "slot", "", new object[] { F2(m.W), F2(m.H), F3(m.Sw), F3(m.Sh), G(d.offX), G(d.offY) });
        // FitCorner returns null when no corner check applies, so neither branch below fires.
        var dc = FitCorner("lab.design", m.W, m.H, m.Pr, "design", fi, m);
        if (dc is { st: "hit" } dgH)
        {
            // With a relative corner whose radius is below the photo's, the relative radius is
            // blamed.
            string fkC = m.Rel && m.Rr < dgH.cf.Rc ? "s.rr" : "s.rc";
            // The hard case reads no Seat, because FitCorner returns it before checking On. A
            // negative nominal adds the nominal overlap as an extra argument.
            if (dgH.hard) c.Add("error", "photoCorner", fkC, "shape", "slot", ".3", new object[] { F3(m.Rr), F3(dgH.cf.Rc) });
            else if (dgH.cf.Nominal < -E) c.Add("error", "photoCorner", fkC, "shape", "slot", ".2", new object[] { F3(dgH.cf.Rc), R(dgH.cf.DistSeat, 5), G(-dgH.cf.Seat.Value), R(dgH.cf.Dist, 5), G(-dgH.cf.Nominal.Value) });
            else c.Add("error", "photoCorner", fkC, "shape", "slot", "", new object[] { F3(dgH.cf.Rc), R(dgH.cf.DistSeat, 5), G(-dgH.cf.Seat.Value), R(dgH.cf.Dist, 5) });
        }
        else if (dc is { st: "touch" })
            c.Add("warn", "photoCornerTouch", "s.rc", "shape", "slot", "");
        // fi[^1] is the stack item FitStack just added, so its G is the stack clearance, negated
        // below to show overlap.
        string d6 = FitStack("lab.design", m.T, "design", 0, rf, fi, m);
        if (d6 == "hit") c.Add("error", "stackDeep", "s.d", "shape", "slot", "", new object[] { fi[^1].Name, G(-fi[^1].G.Value) });
        else if (d6 == "touch") c.Add("warn", "stackTouch", "s.d", "shape", "slot", "");

        // off, known or unknown, from whether pm is in use and usable.
        model.FitPm = !rf.Pm.Use ? "off" : rf.Pm.Ok ? "known" : "unknown";
        if (rf.Pm.Use && rf.Pm.Ok)
        {
            // The size check needs both width and height. Thickness is checked on its own below.
            if (rf.Pm["w"] is { } pw && rf.Pm["h"] is { } ph)
            {
                var p = FitSides("lab.pm", pw, ph, "pm", pmDev, fi, m);
                if (p.st == "hit" || p.si == "hit") c.Add("error", "pmFit", p.st == "hit" ? "pm.w" : "pm.h", "mount", "pm", "", new object[] { F3(pw), F3(ph), G(p.offX), G(p.offY) });
                else if (p.st == "unk" || p.si == "unk") c.Add("info", "pmFitUnk", "pm.e", "mount", "pm", "", new object[] { F3(pmDev) });
                // The pm corner only reports hits. A missing seat shows as zero.
                var pc = FitCorner("lab.pm", pw, ph, m.Pr, "pm", fi, m);
                if (pc is { st: "hit" } pcH)
                    c.Add("error", "pmCorner", "s.rc", "shape", "slot", "", new object[] { G(-pcH.cf.Seat.GetValueOrDefault()) });
            }
            if (rf.Pm["t"] is { } pt)
            {
                string st = FitStack("lab.pm", pt, "pm", pmDev, rf, fi, m);
                // The ".2" variant is chosen when no spacer is in use.
                if (st == "hit") c.Add("error", "pmStack", "s.d", "shape", "slot", rf.Sv.Use ? "" : ".2", new object[] { fi[^1].Name, G(-fi[^1].G.Value) });
                else if (st == "touch") c.Add("warn", "pmStackTouch", "s.d", "shape", "slot", "");
                else if (st == "unk") c.Add("info", "pmStackUnk", "pm.e", "mount", "pm", "");
            }
            // Partial pm data is anchored at the first missing dimension. The message names all of
            // them.
            if (rf.Pm.Missing.Count > 0)
                c.Add("info", "pmPart", "pm." + rf.Pm.Missing[0], "mount", "pm", "", new object[] { string.Join("、", rf.Pm.Missing.Select(k => Phrase("dim." + k))) });
        }
        else if (rf.Pm.Use) c.Add("info", "pmUnknown", "pm.src", "mount", "pm", "", new object[] { Phrase("src." + rf.Pm.Source) });

        if (rf.Sv.Use)
        {
            // Size is judged only when both dimensions are known; otherwise one info entry is
            // added, whose variant depends on whether the source was usable.
            if (rf.Sv.Ok && rf.Sv["w"] is not null && rf.Sv["h"] is not null)
            {
                double sw = rf.Sv["w"].Value, sh = rf.Sv["h"].Value;
                var s = FitSides("lab.sv", sw, sh, "sv", 0, fi, m);
                if (s.st == "hit" || s.si == "hit") c.Add("error", "svFit", s.st == "hit" ? "sv.w" : "sv.h", "mount", "sv", "", new object[] { F3(sw), F3(sh) });
            }
            else c.Add("info", "svUnknown", "sv.src", "mount", "sv", rf.Sv.Ok ? ".2" : "", rf.Sv.Ok ? Array.Empty<object>() : new object[] { Phrase("src." + rf.Sv.Source) });
            // A usable spacer without thickness leaves the stack check "unk" in FitStack.
            if (rf.Sv.Ok && rf.Sv["t"] is null) c.Add("info", "svThk", "sv.t", "mount", "sv", "");
        }

        // back / rib
        string na = St3(m.Cl), nu = St3(m.Ca), nv = St3(m.Cv);
        fi.Add(new PictureFrameItem { K = "bl", Name = Phrase("fit.bl", F3(m.Bw), F3(m.Cw)), G = m.Cl, State = na });
        fi.Add(new PictureFrameItem { K = "ba", Name = Phrase("fit.ba", F3(m.Tb), F3(m.Tb + m.Ca)), G = m.Ca, State = nu });
        fi.Add(new PictureFrameItem { K = "bv", Name = Phrase("fit.bv"), G = m.Cv, State = nv });
        if (na == "hit") c.Add("error", "backLat", "b.cl", "mount", "back", "", new object[] { G(m.Cl) });
        else if (na == "touch") c.Add("warn", "backLatTouch", "b.cl", "mount", "back", "");
        if (nu == "hit") c.Add("error", "backAx", "b.ca", "mount", "back", "", new object[] { G(m.Ca) });
        else if (nu == "touch") c.Add("warn", "backAxTouch", "b.ca", "mount", "back", "");
        // Only a hit is reported for the top clearance. Negating Cv shows the overlap as a
        // positive number.
        if (nv == "hit") c.Add("error", "backTop", "b.cv", "mount", "back", "", new object[] { G(-m.Cv) });

        // mgL is the rib's side room, half the width difference (Rw = 20, Gw = 16 gives 2). mgR is
        // the rib's height above YR0. mgT is the tighter of the rib's bottom and top margins
        // within the back.
        double mgL = (m.Rw - m.Gw) / 2, mgR = m.Gy - m.YR0;
        double mgT = Math.Min(m.Gy - m.YC0, m.YC0 + m.Bh - (m.Gy + m.Gh));
        string ng = St3(mgL);
        fi.Add(new PictureFrameItem { K = "rib", Name = Phrase("fit.rib", F2(m.Gw), F3(m.Rw)), G = mgL, State = ng });
        if (mgT < -E) c.Add("error", "ribOff", "b.gy", "mount", "back", "", new object[] { F2(m.Gy), F2(m.Gy + m.Gh), F2(m.YC0), F2(m.YC0 + m.Bh) });
        if (ng == "hit") c.Add("error", "ribWide", "b.gw", "mount", "back", "", new object[] { G(mgL) });
        else if (ng == "touch") c.Add("warn", "ribTouch", "b.gw", "mount", "back", "");
        // Below zero is an error, and below 6 a finger-room warning.
        if (mgR < -E) c.Add("error", "ribLow", "b.gy", "mount", "back", "", new object[] { F2(m.Gy), F3(m.YR0) });
        else if (mgR < 6 - E) c.Add("warn", "ribFinger", "b.gy", "mount", "back", "", new object[] { G(mgR), R(6, 4) });
        // Positive when the rib depth exceeds Tr; it is stored for display and warned.
        double mgW = m.Gd - m.Tr;
        model.RibOut = mgW;
        if (mgW > E) c.Add("warn", "ribOut", "b.gd", "mount", "back", "", new object[] { G(mgW) });
    }

    /// <summary>
    /// Holding: how far the window overlaps each photo or insert, plus the shoulder, rear and tongue
    /// margins.
    /// </summary>
    private static void Holding(Ctx c, PictureFrameDims m)
    {
        PictureFrameModel model = c.Model;
        PictureFrameReferences rf = model.References;
        List<PictureFrameItem> ho = model.Hold;
        // Margin classes: at most E is hit, below 1 is low, else ok. For example, 0.5 is low.
        string Low(double v) => v <= E ? "hit" : v < 1 - E ? "low" : "ok";

        PictureFrameCoverage Cov(string lab, double w, double q, double pr, string src, double pmDev,
            string codeE, string codeW, string fk)
        {
            PictureFrameCoverage cov = PictureFrameShapes.Coverage(m, w, q, pr);
            // With a device error, a minimum inside that error is unknown, and that is tested
            // before hit. For example, pmDev = 0.2 and min = 0.1 give "unk" instead of "low".
            string st = pmDev > E && Math.Abs(cov.Min) <= pmDev + E ? "unk" : cov.Min <= E ? "hit" : cov.Min < 1 - E ? "low" : "ok";
            ho.Add(new PictureFrameItem { K = "mask", Name = Phrase("hold.mask", Phrase(lab)), G = cov.Min, State = st, Src = src, Cov = cov });
            // pm keys file the issue under mount/pm; other keys go under shape/mask.
            bool pmKey = fk.StartsWith("pm.", StringComparison.Ordinal);
            string cat = pmKey ? "mount" : "shape", role = pmKey ? "pm" : "mask";
            // The radial case is named only when it supplies the minimum and is strictly tighter
            // than the straight case; otherwise the straight case is named.
            PictureFrameCoverCase worst = cov.Min == cov.MinR && cov.MinR < cov.MinT - E ? cov.AtR : cov.AtT;
            // A minimum below -E uses the base variant; a hit within ±E uses ".2".
            if (st == "hit") c.Add("error", codeE, fk, cat, role, cov.Min < -E ? "" : ".2", new object[] { Phrase(lab), G(cov.Min), CoverName(worst) });
            else if (st == "low") c.Add("warn", codeW, fk, cat, role, "", new object[] { Phrase(lab), G(cov.Min), R(1, 4) });
            else if (st == "unk") c.Add("info", codeW + "Unk", "pm.e", "mount", "pm", "", new object[] { Phrase(lab) });
            return cov;
        }
        // The design photo is always judged. pm and spacer are judged only when in use, usable and
        // sized, and the spacer has no corner radius.
        model.Cover = Cov("lab.design", m.W, m.H, m.Pr, "design", 0, "maskNone", "maskLow", m.MaskSame ? "k.a" : "k.l");
        if (rf.Pm.Use && rf.Pm.Ok && rf.Pm["w"] is { } pw && rf.Pm["h"] is { } ph)
            model.CoverPm = Cov("lab.pm", pw, ph, m.Pr, "pm", rf.Pm.Dev, "pmMaskNone", "pmMaskLow", "pm.w");
        if (rf.Sv.Use && rf.Sv.Ok && rf.Sv["w"] is { } sw && rf.Sv["h"] is { } sh)
            model.CoverSv = Cov("lab.sv", sw, sh, 0, "sv", 0, "svMaskNone", "svMaskLow", "sv.w");

        // Covered photo area and the window's open area, both without the rounded corners.
        double winArea = m.Win.W * m.Win.H - (4 - Math.PI) * m.Win.R * m.Win.R;
        // First the photo area hidden behind the window's border, then the open area.
        model.HoldArea = (m.W * m.H - (4 - Math.PI) * m.Pr * m.Pr - winArea, winArea);

        // shoulder / rear carrier / rear body
        double sl = m.Shoulder - 2 * m.Cl, slewR = m.En - m.Cl, slewB = m.En - Math.Max(0, m.Cv);
        // The shoulder margin loses the lateral clearance on both sides: Shoulder = 3 and Cl = 0.5
        // give 2. The rear margins lose Cl, or the positive part of Cv.
        ho.Add(new PictureFrameItem { K = "shoulder", Name = Phrase("hold.shoulder"), G = sl, State = Low(sl) });
        ho.Add(new PictureFrameItem { K = "rear", Name = Phrase("hold.rear"), G = slewR, State = Low(slewR) });
        ho.Add(new PictureFrameItem { K = "rearB", Name = Phrase("hold.rearB"), G = slewB, State = Low(slewB) });
        if (sl <= E) c.Add("error", "shoulderLow", "b.sh", "mount", "back", "", new object[] { G(sl), F2(m.Shoulder), F2(m.Cl) });
        else if (sl < 1 - E) c.Add("warn", "shoulderThin", "b.sh", "mount", "back", "", new object[] { G(sl), R(1, 4) });
        // The rear is judged by the tighter of the carrier and body margins.
        double sl3 = Math.Min(slewR, slewB);
        if (sl3 <= E) c.Add("error", "rearLow", "b.en", "mount", "back", "", new object[] { G(sl3) });
        else if (sl3 < 1 - E) c.Add("warn", "rearThin", "b.en", "mount", "back", "", new object[] { G(sl3), R(1, 4) });

        string ta = St3(m.Kc);
        // The list shows only hit or ok, though a touch still adds a warning below.
        ho.Add(new PictureFrameItem { K = "tongue", Name = Phrase("hold.tongue"), G = m.Kc, State = ta == "hit" ? "hit" : "ok" });
        if (ta == "hit") c.Add("error", "tongueFit", "kp.c", "mount", "keep", "", new object[] { G(m.Kc) });
        else if (ta == "touch") c.Add("warn", "tongueTouch", "kp.c", "mount", "keep", "");
    }

    /// <summary>One clearance case as a readable phrase; a rotation case carries its own
    /// parameters in its name.</summary>
    public static string CoverName(PictureFrameCoverCase c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // A rotation case name must hold at least two '|'-separated fields after the prefix; they
        // become the phrase arguments.
        return c.Name.StartsWith("cov.rot|", StringComparison.Ordinal)
            ? Phrase("cov.rot", c.Name.Split('|')[1], c.Name.Split('|')[2])
            : Phrase(c.Name);
    }

    // ------------------------------------------------------------- checks

    /// <summary>Clearance state: below -E hit, within E touch, up to 0.01 near, else clear.</summary>
    public static string St3(double g)
    {
        // Rounded through Dec first, then classified. For example, 0.005 is near and 0.02 is
        // clear.
        g = PictureFrameParameterResolver.Dec(g);
        return g < -E ? "hit" : Math.Abs(g) <= E ? "touch" : g <= 0.01 ? "near" : "clear";
    }

    /// <summary>A clearance inside the device's measurement error → unknown; otherwise it is judged
    /// as by St3.</summary>
    public static string St3e(double g, double e)
    {
        g = PictureFrameParameterResolver.Dec(g);
        // For example, e = 0.1 and g = -0.05 give "unk" where St3 would say hit. A zero error
        // falls through to St3.
        return e > E && Math.Abs(g) <= e + E ? "unk" : St3(g);
    }

    // ------------------------------------------------------------- helpers

    /// <summary>Width and height clearance of a photo in the slot.</summary>
    private static (double offX, double offY, string st, string si) FitSides(string lab, double w, double h, string src, double e, List<PictureFrameItem> fi, PictureFrameDims m)
    {
        // Per-side room, assuming the photo is centred: Sw = 102 and w = 100 give offX = 1. Both
        // sides are added to the fit list before returning.
        double offX = (m.Sw - w) / 2, offY = (m.Sh - h) / 2;
        string xa = St3e(offX, e), ya = St3e(offY, e);
        fi.Add(new PictureFrameItem { K = "pw", Name = Phrase("fit.pw", Phrase(lab), F3(w), F3(m.Sw)), G = offX, State = xa, Src = src });
        fi.Add(new PictureFrameItem { K = "ph", Name = Phrase("fit.ph", Phrase(lab), F3(h), F3(m.Sh)), G = offY, State = ya, Src = src });
        return (offX, offY, xa, ya);
    }

    private static (string st, PictureFrameCornerFit cf, bool hard)? FitCorner(string lab, double w, double h, double pr, string src, List<PictureFrameItem> fi, PictureFrameDims m)
    {
        PictureFrameCornerFit cf = PictureFrameShapes.CornerFit(m, w, h, pr);
        // The hard check runs before On, so a relative corner smaller than the photo's always
        // hits, even when the corner is not engaged. It adds no fit item.
        if (m.Rel && m.Rr < cf.Rc - E) return ("hit", cf, true);
        if (!cf.On) return null;
        string sa = St3(cf.Seat.Value);
        fi.Add(new PictureFrameItem { K = "corner", Name = Phrase("fit.corner", Phrase(lab), F3(cf.Rc)), G = cf.Seat, State = sa, Nom = cf.Nominal, Src = src, Cf = cf });
        return (sa, cf, false);
    }

    private static string FitStack(string lab, double tp, string src, double eT, PictureFrameReferences rf, List<PictureFrameItem> fi, PictureFrameDims m)
    {
        PictureFrameRefGroup rg = rf.Sv;
        // Spacer thickness is 0 when no spacer is used, its thickness when usable, and null when
        // it is in use but unusable or has no thickness.
        double? sv = rg.Use ? (rg.Ok ? rg["t"] : null) : 0;
        if (sv is null)
        {
            fi.Add(new PictureFrameItem { K = "stack", Name = Phrase("fit.stackUnk", Phrase(lab), F3(m.Sd)), G = null, State = "unk", Src = src,
                Why = Phrase("fit.stackUnkWhy") });
            // Returns null, not "unk", so the callers' hit, touch and unk branches all pass; only
            // the fit item shows unknown.
            return null;
        }
        // Depth left after photo and spacer: Sd = 3, tp = 1 and sv = 0.5 give 1.5, which is clear.
        double dsc = m.Sd - tp - sv.Value;
        string st = St3e(dsc, eT);
        string name = rg.Use ? Phrase("fit.stackSv", Phrase(lab), F3(tp), F3(sv.Value), F3(tp + sv.Value), F3(m.Sd)) : Phrase("fit.stack", Phrase(lab), F3(tp), F3(tp), F3(m.Sd));
        fi.Add(new PictureFrameItem { K = "stack", Name = name, G = dsc, State = st, Src = src, Ts = sv });
        return st;
    }

    /// <summary>Collects the model's issues, each with its phrase resolved once.</summary>
    internal sealed class Ctx(PictureFrameModel model)
    {
        /// <summary>
        /// The model whose Entries every Add appends to.
        /// </summary>
        public readonly PictureFrameModel Model = model;

        public void Add(string level, string proto, string field, string tab, string group,
            string variant = "", object[] args = null, string dep = "", string proc = null, bool dormant = false, bool fixture = false, string role = null)
        {
            // The phrase key is the level-specific code with the variant appended. Null arguments
            // become an empty array.
            string code = PictureFrameText.Code(level, proto);
            Model.Entries.Add(new PictureFrameIssue(level, proto, code, Phrase(code + variant, args ?? Array.Empty<object>()),
                field, tab, group, dep, proc, dormant, fixture, role));
        }

        /// <summary>
        /// True when any entry has this level and one of the given prototypes.
        /// </summary>
        public bool Has(string level, params string[] protos)
            => Model.Entries.Any(i => i.Level == level && protos.Contains(i.Proto));
    }

    /// <summary>Restores the previous test delay when disposed.</summary>
    private sealed class Scope(Action action) : IDisposable
    {
        /// <summary>
        /// Runs the restore action captured by SlowEvaluationForTests.
        /// </summary>
        public void Dispose() => action();
    }
}
