/*
 * Turns a flower frog parameter set into a FlowerFrogModel carrying issue entries, plate and solid
 * geometry, support, fit, stem, path and record results, with an in-memory cache in front.
 * EvaluateCached and TryCached look up a key built from the resolved input key, the device, the
 * raw texts, the current fixture and the geometry rule epoch, and a miss runs Evaluate. Evaluate
 * works in stages: type and rule checks, field and dormant issues, references, then plate and ring
 * checks. Holes, solid, support, fit and paths run only when the plate is drawable, while the stem
 * and record checks run either way. Every stage appends issues through a Ctx wrapping the model,
 * so bad input comes back as entries in the model; exceptions come only from null values and
 * cancellation.
 */
namespace TorviNia.Geometry.Templates.FlowerFrog;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

/// <summary>評価值只從正規化 inputKey 結晶；resolver / editor / solid 只消費。
///                壞的主體回 model 而不丟例外；真的壞在 Status。</summary>
public static class FlowerFrogEvaluator
{
    /// <summary>
    /// Tolerance used in most comparisons below, so a value within 1e-7 of a limit counts as
    /// meeting it; for example, a margin of -5e-8 takes the edge or touch branch, not the outside
    /// branch.
    /// </summary>
    private const double E = 1e-7;
    /// <summary>評估快取；key 含 epoch，一變即不再相遇。</summary>
    private static readonly ConcurrentDictionary<string, FlowerFrogModel> Cache = new(StringComparer.Ordinal);

    /// <summary>只給測試 / 壓測用：讓每次「真正評估」（cache miss 後）多燒這麼久，
    /// 好壓 debounce + 取消是否真生效。delay 掛在 AsyncLocal → 只影響本次呼叫鏈。</summary>
    private static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();
    /// <summary>
    /// Captures the current delay before overwriting it, so disposing the returned scope restores
    /// that earlier value rather than clearing it; nested scopes unwind correctly when disposed in
    /// reverse order.
    /// </summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay)
    {
        var before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        return new Scope(() => SlowEvaluation.Value = before);
    }
    /// <summary>
    /// Runs the given action each time Dispose is called.
    /// </summary>
    private sealed class Scope(Action action) : IDisposable { public void Dispose() => action(); }

    /// <summary>
    /// Wraps the model under construction so that every check can append issues through one Add
    /// call instead of building FlowerFrogIssue records itself.
    /// </summary>
    private sealed class Ctx(FlowerFrogModel model)
    {
        public readonly FlowerFrogModel Model = model;

        /// <summary>
        /// The issue code is derived from level and proto by FlowerFrogText.Code, so callers pass
        /// only the level and proto name; the optional flags mark cross-zone, dormant and fixture
        /// entries, and dep defaults to an empty string.
        /// </summary>
        public void Add(string level, string proto, string message, string? field, string tab, string group, string dep = "",
            string? holeId = null, string? procKey = null, bool cross = false, bool dormant = false, bool fixture = false)
            => Model.Entries.Add(new FlowerFrogIssue(level, proto, FlowerFrogText.Code(level, proto), message, field, tab, group, dep, holeId, procKey, cross, dormant, fixture));

        /// <summary>
        /// Matches on the exact level string and on membership of proto in the given list; with no
        /// protos passed it finds nothing.
        /// </summary>
        public bool Has(string level, params string[] protos)
            => Model.Entries.Any(i => i.Level == level && protos.Contains(i.Proto));
    }

    /// <summary>
    /// A hit returns the stored model instance itself, with no evaluation and no test delay. If
    /// Evaluate throws, for example on cancellation, nothing is stored for that key.
    /// </summary>
    public static FlowerFrogModel EvaluateCached(IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogDevice? device = null,
        IReadOnlyDictionary<string, string>? raw = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var cacheKey = CacheKey(values, device, raw);
        if (Cache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        // Thread.Sleep blocks the calling thread and does not watch the token, so a cancellation
        // is only seen once Evaluate starts.
        if (SlowEvaluation.Value is { } delay)
        {
            Thread.Sleep(delay); // 僅供測試：見 SlowEvaluationForTests
        }
        var model = Evaluate(values, device, raw, token);
        // Once the cache holds more than 64 entries it is emptied completely before the new model
        // is stored, trading earlier results for a bounded size. Two concurrent misses on one key
        // both evaluate, and the later store replaces the earlier one.
        if (Cache.Count > 64)
        {
            Cache.Clear();
        }

        Cache[cacheKey] = model;
        return model;
    }

    /// <summary>只讀；不評估。</summary>
    public static FlowerFrogModel? TryCached(IReadOnlyDictionary<string, TemplateParameterValue> values,
        FlowerFrogDevice? device = null, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Uses the same key as EvaluateCached, so it returns null before any evaluation of these
        // inputs, after the cache was cleared, or after the fixture or epoch changed.
        return Cache.TryGetValue(CacheKey(values, device, raw), out var model) ? model : null;
    }

    /// <summary>
    /// Joins five parts with '|': the resolver's input key, the device key (Default when null), the
    /// raw pairs as key=value sorted ordinally and comma-joined, the fixture key and the rule
    /// epoch. Sorting makes the key independent of dictionary order, so raw {b:2, a:1} gives
    /// 'a=1,b=2'. A null raw map and an empty one give the same key, and so do no fixture and a
    /// fixture with an empty key.
    /// </summary>
    private static string CacheKey(IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogDevice? device,
        IReadOnlyDictionary<string, string>? raw)
        => FlowerFrogParameterResolver.InputKey(values) + "|" + (device ?? FlowerFrogDevice.Default).Key
            + "|" + (raw is null ? "" : string.Join(",", raw.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value)))
            + "|" + FlowerFrogTestFixture.Current?.Key + "|" + FlowerFrogGeometryRules.Epoch;
    /// <summary>
    /// Keys that must hold boolean values for IsFlowerFrog to accept the set.
    /// </summary>
    private static readonly string[] FlagKeys = ["g.on", "u.c", "c.on", "v.use", "s.use", "ob.use"];
    /// <summary>
    /// Keys that must hold enum values; together with sh, lay, s.hole and the number keys they make
    /// up the whole type check in IsFlowerFrog.
    /// </summary>
    private static readonly string[] EnumKeys = ["v.src", "v.sh", "s.src", "s.nn", "o.pose"];

    /// <summary>
    /// Checks only presence and value types, not ranges. sh and lay must be enums, each number key
    /// may be a number or an integer, s.hole must be text, and the flag and enum keys must have
    /// their listed types. Any missing key or wrong type gives false.
    /// </summary>
    public static bool IsFlowerFrog(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.TryGetValue("sh", out var s) && s is TemplateEnumValue
            && values.TryGetValue("lay", out var l0) && l0 is TemplateEnumValue
            && FlowerFrogTemplateDefinition.NumberKeys.All(k => values.TryGetValue(k, out var v) && v is TemplateNumberValue or TemplateIntegerValue)
            && values.TryGetValue("s.hole", out var hh) && hh is TemplateTextValue
            && FlagKeys.All(k => values.TryGetValue(k, out var v) && v is TemplateBooleanValue)
            && EnumKeys.All(k => values.TryGetValue(k, out var v) && v is TemplateEnumValue);
    }

    /// <summary>
    /// Returns early with a single error entry when the set fails the type check or the current
    /// geometry rule is unknown. Later stages depend on earlier ones: References needs the bad
    /// field keys, the plate needs no geo field error, and the hole, solid, support, fit and path
    /// stages need Drawable. The token is checked before the body stage and again before support,
    /// and it is passed into solid building.
    /// </summary>
    public static FlowerFrogModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values, FlowerFrogDevice? device = null, IReadOnlyDictionary<string, string>? raw = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An unrecognised set falls back to style RU, so the early-return model still has a style.
        var style = IsFlowerFrog(values) ? FlowerFrogParameterResolver.Style(values) : "RU";
        var model = new FlowerFrogModel
        {
            Style = style,
            Device = device ?? FlowerFrogDevice.Default,
            Fixture = FlowerFrogTestFixture.Current,
        };
        var c = new Ctx(model);
        if (!IsFlowerFrog(values))
        {
            c.Add("error", "tplUnknown", FlowerFrogParameterResolver.Phrase("C-FFG-TPL-UNKNOWN"), null, "shape", "main");
            return model;
        }

        // An unknown rule stops evaluation before any field checks; the returned model has style,
        // device and fixture but no geometry or references.
        var geoRule = FlowerFrogGeometryRules.Current;
        if (!FlowerFrogGeometryRules.IsKnown(geoRule))
        {
            c.Add("error", "geoRule", FlowerFrogParameterResolver.Phrase("C-FFG-GEO-RULE", geoRule), null, "shape", "main");
            return model;
        }
        // ── ① 自己那格 ──
        var fieldErrors = FlowerFrogParameterResolver.FieldErrors(values, raw: raw);
        // Each field error becomes a range error anchored at its own field, tab and group, and
        // carries its dependency tag.
        foreach (var (k, why) in fieldErrors)
        {
            var (tab, group) = FlowerFrogParameterResolver.PlaceOf(k);
            c.Add("error", "range", FlowerFrogParameterResolver.Phrase("C-FFG-RANGE", FlowerFrogParameterResolver.Label(k), why), k, tab, group,
                dep: FlowerFrogTemplateDefinition.FieldDependency(k));
        }
        // ── ③ 靜置：只提示 ──
        var dormant = FlowerFrogParameterResolver.DormantErrors(values, raw);
        // All dormant keys are folded into one info entry, joined with '、' and placed at the first
        // key; for example, dormant [a, b] gives a single entry under a's tab and group.
        if (dormant.Count > 0)
        {
            var (tab, group) = FlowerFrogParameterResolver.PlaceOf(dormant[0]);
            c.Add("info", "dormant", FlowerFrogParameterResolver.Phrase("N-FFG-DORMANT", string.Join("、", dormant.Select(FlowerFrogParameterResolver.Label))), dormant[0], tab, group, dormant: true);
        }

        // The bad keys go on to References and Holes, so values already reported as out of range
        // are not turned into shapes. Any one of them with dependency 'geo' prevents the plate
        // from being built at all.
        var badKeys = fieldErrors.Select(x => x.Item1).ToHashSet(StringComparer.Ordinal);
        var geoBad = badKeys.Any(k => FlowerFrogTemplateDefinition.FieldDependency(k) == "geo");
        model.GeometryFieldError = geoBad;
        // ── ④ 校準表來源 ──
        var fix = model.Fixture;
        // The fixture note is used when it is non-empty; otherwise the default fixture phrase is
        // used.
        if (fix is not null)
        {
            c.Add("info", "fixture", FlowerFrogParameterResolver.Phrase("N-FFG-FIXTURE", fix.Note.Length > 0 ? fix.Note : FlowerFrogParameterResolver.Phrase("fx.default")), null, "check", "status", fixture: true);
        }

        var refs = References(values, badKeys);
        model.References = refs;
        // The node error is raised only when none of s.Dn, s.u0 or s.u1 already has its own range
        // error, so one cause is not reported twice. Node.Bad is set in References either for
        // those field errors or when s.u1 is not greater than s.u0.
        if (refs.Stem.Use && refs.Stem.Node is { Bad: true } && !badKeys.Any(k => k is "s.Dn" or "s.u0" or "s.u1"))
        {
            c.Add("error", "nodeRange", FlowerFrogParameterResolver.Phrase("C-FFG-NODE-RANGE"), "s.u1", "mount", "stem", "stem");
        }
        // A bad obstacle has a reversed or zero-length extent on at least one axis.
        if (refs.Obstacle.Use && refs.Obstacle.Bad)
        {
            c.Add("error", "obRange", FlowerFrogParameterResolver.Phrase("C-FFG-OB-RANGE"), "ob.x1", "mount", "obst", "obst");
        }
        // A vase wall error is possible only when the vase geometry is known; both the message and
        // the field follow the vase shape, Lo for square and Do for round.
        if (refs.Vase.Use && refs.Vase.Known && refs.Vase.Bad)
        {
            c.Add("error", "vaseBad", FlowerFrogParameterResolver.Phrase(refs.Vase.Square ? "C-FFG-VASE-BAD.2" : "C-FFG-VASE-BAD", FlowerFrogParameterResolver.R(refs.Vase.Wall, 3)),
                refs.Vase.Square ? "v.Lo" : "v.Do", "mount", "vase", "vase");
        }
        // Support and Fit receive null here when the vase is used but not usable, and they report
        // that case as unknown.
        var vz = refs.Vase.Usable ? refs.Vase : null;
        // ── 主體 ──
        token.ThrowIfCancellationRequested();
        FlowerFrogPlate? pl = null;
        // geoErr starts from the field errors and is raised by each blocking plate or ring error
        // below; warnings and info entries never set it.
        var geoErr = geoBad;
        if (!geoErr)
        {
        // The plate is stored on the model before its own checks run, so an undrawable model still
        // exposes its dimensions.
        pl = Plate(values, style);
        model.Plate = pl;
        // Plate clamps the corner radius to D/2, so RRaw holds the entered value for this test;
        // for example, D 40 with p.R 25 gives R 20 but RRaw 25, which is an error.
        if (pl.Square && pl.RRaw > pl.D / 2 + E)
        {
            c.Add("error", "plateR", FlowerFrogParameterResolver.Phrase("C-FFG-PLATE-R", FlowerFrogParameterResolver.R(pl.RRaw, 3), FlowerFrogParameterResolver.R(pl.D / 2, 3)),
                "p.R", "shape", "main");
            geoErr = true;
        }
        // A plate under 1.2 thick only warns and does not block drawing; this comparison uses no
        // tolerance.
        if (pl.T < 1.2)
        {
            c.Add("warn", "thinPlate", FlowerFrogParameterResolver.Phrase("N-FFG-THIN-PLATE", FlowerFrogParameterResolver.R(pl.T, 3)), "p.t", "shape", "main");
        }

        // A chamfer that reaches the thickness within E blocks drawing; for example, T 2 with c.c
        // 2 is an error, while c.c 1.9 passes.
        if (pl.ChamferOn && pl.Ch >= pl.T - E)
        {
            c.Add("error", "chamferDeep", FlowerFrogParameterResolver.Phrase("C-FFG-CHAMFER-DEEP", FlowerFrogParameterResolver.R(pl.Ch, 3), FlowerFrogParameterResolver.R(pl.T, 3)),
                "c.c", "shape", "holes");
            geoErr = true;
        }

        if (pl.RingOn)
        {
            // Only square rings carry a raw corner radius, which is checked the same way as the
            // plate's.
            if (pl.Square && pl.GRRaw > pl.GD / 2 + E)
            {
                c.Add("error", "ringR", FlowerFrogParameterResolver.Phrase("C-FFG-RING-R", FlowerFrogParameterResolver.R(pl.GRRaw, 3), FlowerFrogParameterResolver.R(pl.GD / 2, 3)),
                    "g.R", "shape", "ring");
                geoErr = true;
            }
            else if (pl.RingI is null)
            {
                // A null inner ring from offsetting the outer ring by g.w is reported as a solid
                // ring and blocks drawing.
                c.Add("error", "ringSolid", FlowerFrogParameterResolver.Phrase("C-FFG-RING-SOLID", FlowerFrogParameterResolver.R(pl.Gw, 3)), "g.w", "shape", "ring");
                geoErr = true;
            }
            else
            {
                // A negative margin of the ring's outer outline inside the plate means the ring
                // sticks out by that amount, and a margin within E means it meets the plate edge.
                // The value is kept in RingInside in every case.
                var (margin, _, _) = FlowerFrogShapes.InMargin(pl.RingO!, pl.Plate);
                pl.RingInside = margin;
                var field = pl.Square ? "g.L" : "g.D";
                if (margin < -E)
                {
                    c.Add("error", "ringOut", FlowerFrogParameterResolver.Phrase("C-FFG-RING-OUT", FlowerFrogParameterResolver.G(-margin)), field, "shape", "ring");
                    geoErr = true;
                }
                else if (margin <= E)
                {
                    c.Add("error", "ringEdge", FlowerFrogParameterResolver.Phrase("C-FFG-RING-EDGE"), field, "shape", "ring");
                    geoErr = true;
                }

                // A ring wall under 1.2 only warns, and this check runs only when an inner ring
                // exists.
                if (pl.Gw < 1.2)
                {
                    c.Add("warn", "ringThin", FlowerFrogParameterResolver.Phrase("N-FFG-RING-THIN", FlowerFrogParameterResolver.R(pl.Gw, 3)), "g.w", "shape", "ring");
                }
            }
        }
        else
        {
            c.Add("info", "ringOffNote", FlowerFrogParameterResolver.Phrase("N-FFG-RING-OFF-NOTE"), "g.on", "shape", "ring");
        }
        }

        // Drawable needs a built plate and no blocking field, plate, chamfer or ring error. Hole
        // errors found afterwards do not clear it.
        model.Drawable = pl is not null && !geoErr;
        if (pl is not null && model.Drawable)
        {
            Holes(c, pl, style, badKeys);
        }
        if (model.Drawable)
        {
            // The token goes into the build, so cancellation can also surface from inside it.
            var body = FlowerFrogSolid.Build(pl!, 96, model.Fixture, token);
            var chk = body.Check;
            var mesh = body.Mesh;
            // The print size is measured on the mesh rotated into the pose frame given by o.pose
            // and o.rot (0 when the rotation is unknown). Size uses the unrotated bounds, and
            // DeviceFits uses the rotated size.
            var poseId = FlowerFrogParameterResolver.E(values, "o.pose");
            var rot = FlowerFrogParameterResolver.Known(values, "o.rot") ? FlowerFrogParameterResolver.N(values, "o.rot") : 0;
            var af = PlanterGeometry.RotatedSize(mesh, FlowerFrogTemplateDefinition.PoseFrame(poseId, rot));
            var (envMin, envMax) = PlanterGeometry.Bounds(mesh);
            model.MemberParts["body"] = new FlowerFrogMember
            {
                Role = "body",
                Name = FlowerFrogTemplateDefinition.RoleName("body", style),
                Solid = body.Solid,
                Fingerprint = PlanterGeometry.LocalFingerprint(mesh),
                Size = [envMax.X - envMin.X, envMax.Y - envMin.Y, envMax.Z - envMin.Z],
                Pose = poseId,
                Rotation = rot,
                PrintSize = af,
            };
            model.Body = body;
            // Only one mesh cause is reported, in priority order: open edges first, then the
            // component count, then duplicates, non-positive volume or solid problems.
            if (!chk.Closed)
            {
                c.Add("error", "meshOpen", FlowerFrogParameterResolver.Phrase("C-FFG-MESH-OPEN", chk.Open), null, "shape", "main");
            }
            else if (chk.Components != 1)
            {
                c.Add("error", "disconnected", FlowerFrogParameterResolver.Phrase("C-FFG-DISCONNECTED", chk.Components), null, "shape", "main");
            }
            else if (chk.Duplicate > 0 || chk.Volume <= 0 || body.Solid.Problems.Count > 0)
            {
                c.Add("error", "meshInvalid", FlowerFrogParameterResolver.Phrase("C-FFG-MESH-INVALID", MeshProblems(chk, body.Solid)), null, "shape", "main");
            }
            model.Envelope = (envMin, envMax);
            var env = model.EnvelopeSize;
            // Default90 holds when every envelope extent is at most 90 plus a tiny slack;
            // 90.0000000005 passes, 90.01 does not.
            model.Default90 = env.All(v => v <= 90.000000001);
            if (!model.Default90)
            {
                c.Add("info", "def90", FlowerFrogParameterResolver.Phrase("N-FFG-DEF90", string.Join("×", env.Select(v => FlowerFrogParameterResolver.R(v, 2)))), "p.D", "shape", "main");
            }
            model.DeviceFits = model.Device.Fits(af);
        }
        token.ThrowIfCancellationRequested();
        if (model.Drawable)
        {
            // Support must run before Fit, because Fit reuses Support.Why when the vase is
            // unknown.
            model.Support = Support(c, model, refs, vz, style);
        }
        if (model.Drawable)
        {
            model.Fit = Fit(c, model, refs, vz);
        }
        // The stem check runs even for undrawable models; its callback passes the hole id and
        // process key on to Add.
        model.Stem = FlowerFrogChecks.Stem(model, (l, p, m, f, t, g, h, pk) => c.Add(l, p, m, f, t, g, holeId: h, procKey: pk));
        if (model.Drawable)
        {
            model.Path = FlowerFrogPaths.Run(model, values,
                (l, p, m, f, t, g, h, pk) => c.Add(l, p, m, f, t, g, holeId: h, procKey: pk));
        }


        var facts = model.Facts;
        // One record state is computed per evidence kind from the values, the raw texts and
        // model.Facts, which is read only after the stages above have run.
        model.Records = FlowerFrogTemplateDefinition.EvidenceKinds.ToDictionary(k => k, k => FlowerFrogParameterResolver.RecordState(values, facts, k, raw), StringComparer.Ordinal);
        // ck and pr report at info level, as and ev at warn level. Stale and incomplete states
        // build their codes from the upper-cased record name; for example, as with state stale
        // gives N-FFG-AS-STALE.
        foreach (var (rec, level) in new[] { ("ck", "info"), ("pr", "info"), ("as", "warn"), ("ev", "warn") })
        {
            var s = model.Records[rec];
            if (s.State == "stale")
            {
                c.Add(level, rec + "Stale", FlowerFrogParameterResolver.Phrase("N-FFG-" + rec.ToUpperInvariant() + "-STALE", FlowerFrogParameterResolver.RecordWhy(s)), null, "check", rec);
            }
            else if (s.State == "incomplete")
            {
                c.Add(level, rec + "Incomplete", FlowerFrogParameterResolver.Phrase("N-FFG-" + rec.ToUpperInvariant() + "-INCOMPLETE", FlowerFrogParameterResolver.RecordWhy(s)), null, "check", rec);
            }
        }

        // 真機未驗證
        c.Add("info", "realUnverified", FlowerFrogParameterResolver.Phrase("N-FFG-REAL-UNVERIFIED"), null, "check", "rec");
        // The status builder runs last, so it sees every entry added above, including the closing
        // info entry.
        FlowerFrogStatusBuilder.Build(model, values);
        return model;
    }

    /// <summary>劣網格的真壞原因（只列壞的那幾項）。</summary>
    private static string MeshProblems(FlowerFrogMeshCheck chk, PlanterSolid solid)
    {
        // Reasons are collected in a fixed order: duplicates, then non-positive volume, then each
        // solid problem phrase. Only the first three are joined.
        var list = new List<string>();
        if (chk.Duplicate > 0)
        {
            list.Add(FlowerFrogParameterResolver.Phrase("mesh.dup", chk.Duplicate));
        }
        if (chk.Volume <= 0)
        {
            list.Add(FlowerFrogParameterResolver.Phrase("mesh.neg"));
        }
        list.AddRange(solid.Problems.Select(x => FlowerFrogParameterResolver.Phrase(x)));
        return string.Join("；", list.Take(3)); // ≤3 條
    }

    public static FlowerFrogPlate Plate(IReadOnlyDictionary<string, TemplateParameterValue> values, string style)
    {
        // Clamps radii for the built shapes but keeps the entered values in RRaw and GRRaw for
        // error reporting. Round plates get radius 0 and a NaN raw radius. With the ring off, the
        // ring size and radius are 0 and its shapes are null. The chamfer depth is 0 when the
        // chamfer is off, and the zone radius or split is set only for styles RZ and SZ.
        ArgumentNullException.ThrowIfNull(values);
        double N(string k) => FlowerFrogParameterResolver.N(values, k);
        var square = FlowerFrogParameterResolver.IsSquare(values);
        var D = N("p.D");
        var r = square ? System.Math.Min(N("p.R"), D / 2) : 0;
        var ring = FlowerFrogParameterResolver.RingOn(values);
        var ringD = ring ? (square ? N("g.L") : N("g.D")) : 0;
        var ringR = ring && square ? System.Math.Min(N("g.R"), ringD / 2) : 0;
        var ringOut = ring ? FlowerFrogShapes.Of(square ? "square" : "round", 0, 0, ringD, ringR, 0) : null;
        var chOn = FlowerFrogParameterResolver.ChamferOn(values);
        return new FlowerFrogPlate
        {
            Style = style, Square = square, D = D, T = N("p.t"), R = r, RRaw = square ? N("p.R") : double.NaN,
            Plate = FlowerFrogShapes.Of(square ? "square" : "round", 0, 0, D, r, 0),
            RingOn = ring, Gw = N("g.w"), Gh = N("g.h"), GD = ringD, GR = ringR, GRRaw = ring && square ? N("g.R") : double.NaN,
            RingO = ringOut, RingI = ringOut is null ? null : FlowerFrogShapes.Offset(ringOut, N("g.w")),
            ChamferOn = chOn, Ch = chOn ? N("c.c") : 0,
            Holes = FlowerFrogHoles.Build(values),
            ZoneRadius = style == "RZ" ? N("zz.r") : null, ZoneSplit = style == "SZ" ? N("zz.x") : null,
        };
    }

    public static FlowerFrogReferences References(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlySet<string> fieldErrors)
    {
        // The vase and stem are marked Known only when their source is accepted and none of their
        // geometry fields has a range error; the obstacle is known only when no ob. field has one.
        // Unknown parts still keep their use flag and source, so later checks can tell 'off' from
        // 'unknown'.
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(fieldErrors);
        double N(string k) => FlowerFrogParameterResolver.N(values, k);
        bool HasMissingField(string[] keys) => keys.Any(fieldErrors.Contains);
        // ── ② 花器本身 ──
        var vzUse = FlowerFrogParameterResolver.B(values, "v.use");
        var vzSrc = FlowerFrogParameterResolver.E(values, "v.src");
        var sq = FlowerFrogParameterResolver.E(values, "v.sh") == "square";
        // A range error on any vase size, radius, offset or rotation field makes the whole vase
        // unknown.
        var vzGeo = FlowerFrogParameterResolver.SourceOk(values, "v") && !HasMissingField(["v.Di", "v.Do", "v.Li", "v.Lo", "v.Ri", "v.Ro", "v.dx", "v.dy", "v.rot"]);
        FlowerFrogVase vase;
        // Lk stays null when the vase is off, when v.Lk is unknown or when it has a range error;
        // Fit reports the null case as unknown depth.
        var vzLk = !vzUse || !FlowerFrogParameterResolver.Known(values, "v.Lk") || fieldErrors.Contains("v.Lk")
            ? (double?)null : N("v.Lk");
        if (vzGeo)
        {
            var ix = N("v.dx");
            var iy = N("v.dy");
            var rot = N("v.rot") * System.Math.PI / 180;
            // Square vases use half of Li and Lo with corner radii Ri and Ro and the rotation in
            // radians; round vases are circles of half Di and Do, on which the rotation has no
            // effect.
            var inner = sq
                ? FlowerFrogShapes.RoundRect(ix, iy, N("v.Li") / 2, N("v.Li") / 2, N("v.Ri"), rot)
                : FlowerFrogShapes.Circle(ix, iy, N("v.Di") / 2);
            var outer = sq
                ? FlowerFrogShapes.RoundRect(ix, iy, N("v.Lo") / 2, N("v.Lo") / 2, N("v.Ro"), rot)
                : FlowerFrogShapes.Circle(ix, iy, N("v.Do") / 2);
            // The wall is the inner outline's margin inside the outer one. Bad holds when the wall
            // is not above E, NaN included, or when a corner radius exceeds half its side; for
            // example, Li 50 with Ri 26 is bad because 26 > 25.
            var wall = FlowerFrogShapes.InMargin(inner, outer).Item1;
            var cornerBad = sq && (N("v.Ri") > N("v.Li") / 2 + E || N("v.Ro") > N("v.Lo") / 2 + E);
            vase = new FlowerFrogVase
            {
                Use = vzUse, Source = vzSrc, Square = sq, Known = true, Inner = inner, Outer = outer,
                Di = sq ? N("v.Li") : N("v.Di"), Do = sq ? N("v.Lo") : N("v.Do"), Cx = ix, Cy = iy, Rotation = N("v.rot"),
                Wall = wall, Bad = !(wall > E) || cornerBad, Lk = vzLk,
            };
        }
        else
        {
            vase = new FlowerFrogVase { Use = vzUse, Source = vzSrc, Square = sq, Known = false, Lk = vzLk };
        }

        // ── ④ 水管 ──
        var stemUse = FlowerFrogParameterResolver.B(values, "s.use");
        var stemSrc = FlowerFrogParameterResolver.E(values, "s.src");
        // The stem has no shape here, only its numbers; they are read only when the source is
        // accepted and those fields are free of range errors, and are 0 otherwise.
        var stemGeo = FlowerFrogParameterResolver.SourceOk(values, "s") && !HasMissingField(["s.d", "s.ox", "s.oy", "s.dep", "s.L"]);
        var nodeState = FlowerFrogParameterResolver.E(values, "s.nn");


        // ── ⑤ 全域障礙 ──
        var obUse = FlowerFrogParameterResolver.B(values, "ob.use");
        FlowerFrogObstacle obs;
        // Any range error on an ob. field makes the whole obstacle unknown, even when it is in
        // use.
        if (obUse && !fieldErrors.Any(k => k.StartsWith("ob.", StringComparison.Ordinal)))
        {
            // 反轉（x1<=x0）算壞，但 Model 仍保留盒子
            var x0 = N("ob.x0");
            var x1 = N("ob.x1");
            var y0 = N("ob.y0");
            var y1 = N("ob.y1");
            var z0 = N("ob.z0");
            var z1 = N("ob.z1");
            var box = new FlowerFrogBox(x0, x1, y0, y1, z0, z1);
            // Bad uses !(x1 > x0) so that equal bounds and NaN also count; for example, x0 5 with
            // x1 5 is bad.
            obs = new FlowerFrogObstacle { Use = true, Known = true, Box = box, E = N("ob.e"), Bad = !(x1 > x0) || !(y1 > y0) || !(z1 > z0) };
        }
        else
        {
            obs = new FlowerFrogObstacle { Use = obUse, Known = false };
        }

        // Node is null when the stem geometry is unknown or the node state is not 'known'. A range
        // error on the node fields gives a NaN node already marked bad; otherwise the node takes
        // Dn, Dn/2, u0 and u1, and it is bad unless u1 exceeds u0.
        return new FlowerFrogReferences(vase,
            new FlowerFrogStem
            {
                Use = stemUse, Source = stemSrc, Known = stemGeo, Hole = FlowerFrogParameterResolver.T(values, "s.hole"), NodeState = nodeState,
                D = stemGeo ? N("s.d") : 0, Ox = stemGeo ? N("s.ox") : 0, Oy = stemGeo ? N("s.oy") : 0, Dep = stemGeo ? N("s.dep") : 0, L = stemGeo ? N("s.L") : 0,
                Node = !stemGeo || nodeState != "known" ? null : HasMissingField(["s.Dn", "s.u0", "s.u1"])
                    ? new FlowerFrogNode(double.NaN, double.NaN, double.NaN, double.NaN, true)
                    : new FlowerFrogNode(N("s.Dn"), N("s.Dn") / 2, N("s.u0"), N("s.u1"), !(N("s.u1") > N("s.u0"))),
            }, obs);
    }
    private static void Holes(Ctx c, FlowerFrogPlate m, string style, IReadOnlySet<string> feKeys)
    {
        // Checks holes against the plate edge, against each other, against the ring's inner
        // outline and against zone borders. Each measurement adds one HoleChecks entry, and an
        // issue is added when the margin is below its limit; Drawable is not changed.
        var hs = m.Holes;
        // N here is the issue group name for hole issues in this style.
        var N = FlowerFrogParameterResolver.HoleGroup(style);
        // The first key of each triple anchors the zero-hole error; any style other than RU, RZ
        // and SU uses the last triple.
        var pair = style switch
        {
            "RU" => new[] { "u.n", "u.R", "u.d" },
            "RZ" => new[] { "zo.n", "zo.r", "zo.d" },
            "SU" => new[] { "q.nx", "q.px", "q.d" },
            _ => new[] { "zl.nx", "zl.px", "zl.d" },
        };
        // No holes is an error, but the loops below then run over an empty list and add nothing.
        if (hs.Count == 0)
        {
            c.Add("error", "holesZero", FlowerFrogParameterResolver.Phrase("C-FFG-HOLES-ZERO"), pair[0], "shape", "holes");
        }

        // Picks the field an issue points at: a fixed field for RU and SU, and a per-zone field
        // for the other styles, where any zone other than center, outer or left maps to zr.px.
        string PKey(FlowerFrogHole h) => style switch
        {
            "RU" => "u.R",
            "SU" => "q.px",
            _ => h.Zone switch { "center" => "zc.r", "outer" => "zo.r", "left" => "zl.px", _ => "zr.px" },
        };
        var chOn = m.ChamferOn;
        var chStr = FlowerFrogParameterResolver.R(m.Ch, 2);
        foreach (var h in hs)
        {
            // Sd is negated, so e is the material left between the hole and the plate edge after
            // m.Rt(h). Below -E the hole breaks the edge, and below 2 the web is too thin; for
            // example, Sd -10 with Rt 9 gives 1, an edge web error.
            var e = -FlowerFrogShapes.Sd(m.Plate, h.X, h.Y) - m.Rt(h);
            c.Model.HoleChecks.Add(new FlowerFrogHoleCheck("edge", h.Id, null, e));
            if (e < -E)
            {
                c.Add("error", "holeEdge", chOn ? FlowerFrogParameterResolver.Phrase("C-FFG-HOLE-EDGE.2", h.Name, FlowerFrogParameterResolver.G(-e), chStr) : FlowerFrogParameterResolver.Phrase("C-FFG-HOLE-EDGE", h.Name, FlowerFrogParameterResolver.G(-e)),
                    PKey(h), "shape", N, holeId: h.Id);
            }
            else if (e < 2 - E)
            {
                c.Add("error", "edgeWeb", chOn ? FlowerFrogParameterResolver.Phrase("C-FFG-EDGE-WEB.2", h.Name, FlowerFrogParameterResolver.G(e), chStr) : FlowerFrogParameterResolver.Phrase("C-FFG-EDGE-WEB", h.Name, FlowerFrogParameterResolver.G(e)),
                    PKey(h), "shape", N, holeId: h.Id);
            }
        }

        // Each unordered pair is checked once because b starts after a, so n holes give n(n-1)/2
        // web entries; 4 holes give 6.
        for (var a = 0; a < hs.Count; a++)
        {
            for (var b = a + 1; b < hs.Count; b++)
            {
                var p = hs[a];
                var q = hs[b];
                var d = System.Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));
                // The web is the centre distance minus both Rt values; centres 10 apart with Rt 4
                // and 4.5 leave 1.5, which is under 2 and reported as a thin web.
                var web = d - m.Rt(p) - m.Rt(q);
                var cross = p.Zone != q.Zone;
                c.Model.HoleChecks.Add(new FlowerFrogHoleCheck("web", p.Id, q.Id, web, cross));
                // 碼後綴 .2/.3/.4：跨區、倒角、兩者皆有
                var mode = (cross ? 1 : 0) + (chOn ? 2 : 0);
                // mode adds 1 for cross and 2 for chamfer, and Key appends mode+1, so mode 0 keeps
                // the bare code.
                string Key(string code) => mode is 0 ? code : code + "." + (mode + 1);
                if (web < -E)
                {
                    // Parameter order is the two names and the overlap, then the two zone names
                    // when crossing, then the chamfer depth.
                    var prm = new List<object> { p.Name, q.Name, FlowerFrogParameterResolver.G(-web) };
                    if (cross)
                    {
                        prm.AddRange([FlowerFrogHoles.ZoneName(p.Zone), FlowerFrogHoles.ZoneName(q.Zone)]);
                    }

                    if (chOn)
                    {
                        prm.Add(chStr);
                    }

                    c.Add("error", "holeOverlap", FlowerFrogParameterResolver.Phrase(Key("C-FFG-HOLE-OVERLAP"), [.. prm]), PKey(p), "shape", N, holeId: p.Id, cross: cross);
                }
                else if (web <= E)
                {
                    // The touch message has a cross-zone variant but no chamfer variant.
                    c.Add("error", "holeTouch", cross ? FlowerFrogParameterResolver.Phrase("C-FFG-HOLE-TOUCH.2", p.Name, q.Name, FlowerFrogHoles.ZoneName(p.Zone), FlowerFrogHoles.ZoneName(q.Zone)) : FlowerFrogParameterResolver.Phrase("C-FFG-HOLE-TOUCH", p.Name, q.Name),
                        PKey(p), "shape", N, holeId: p.Id, cross: cross);
                }
                else if (web < 2 - E)
                {
                    var prm = new List<object> { p.Name, q.Name, FlowerFrogParameterResolver.G(web) };
                    if (cross)
                    {
                        prm.AddRange([FlowerFrogHoles.ZoneName(p.Zone), FlowerFrogHoles.ZoneName(q.Zone)]);
                    }

                    if (chOn)
                    {
                        prm.Add(chStr);
                    }

                    // A thin web message also gets the centre distance and both Rt values,
                    // appended after the chamfer depth.
                    prm.AddRange([FlowerFrogParameterResolver.G(d), FlowerFrogParameterResolver.G(m.Rt(p)), FlowerFrogParameterResolver.G(m.Rt(q))]);
                    c.Add("error", "holeWeb", FlowerFrogParameterResolver.Phrase(Key("C-FFG-HOLE-WEB"), [.. prm]), PKey(p), "shape", N, holeId: p.Id, cross: cross);
                }
            }
        }

        if (m.RingOn && m.RingI is not null)
        {
            foreach (var h in hs)
            {
                // The ring check uses the plain radius h.R, not Rt, against the ring's inner
                // outline; touching within E only warns.
                var e = -FlowerFrogShapes.Sd(m.RingI, h.X, h.Y) - h.R;
                c.Model.HoleChecks.Add(new FlowerFrogHoleCheck("ring", h.Id, null, e));
                if (e < -E)
                {
                    c.Add("error", "holeRing", FlowerFrogParameterResolver.Phrase("C-FFG-HOLE-RING", h.Name, FlowerFrogParameterResolver.G(-e)), PKey(h), "shape", N, holeId: h.Id);
                }
                else if (e <= E)
                {
                    c.Add("warn", "holeRingTouch", FlowerFrogParameterResolver.Phrase("N-FFG-HOLE-RING-TOUCH", h.Name), PKey(h), "shape", N, holeId: h.Id);
                }
            }
        }
        if (m.ZoneRadius is { } zr)
        {
            foreach (var h in hs)
            {
                var r = System.Math.Sqrt(h.X * h.X + h.Y * h.Y);
                // Center holes must lie wholly inside the zone radius and all other holes wholly
                // outside it; for example, zr 20 with a center hole at r 15 and Rt 6 gives 20 - 21
                // = -1, a crossing error.
                var e = h.Zone == "center" ? zr - (r + m.Rt(h)) : r - m.Rt(h) - zr;
                c.Model.HoleChecks.Add(new FlowerFrogHoleCheck("zone", h.Id, null, e));
                if (e < -E)
                {
                    c.Add("error", "zoneCross", FlowerFrogParameterResolver.Phrase("C-FFG-ZONE-CROSS", h.Name, FlowerFrogParameterResolver.G(-e), FlowerFrogHoles.ZoneName(h.Zone)), "zz.r", "shape", "zones", holeId: h.Id);
                }
            }
        }

        if (m.ZoneSplit is { } zs)
        {
            foreach (var h in hs)
            {
                // Left holes must end before the split x, and all other holes must start after it.
                var e = h.Zone == "left" ? zs - (h.X + m.Rt(h)) : h.X - m.Rt(h) - zs;
                c.Model.HoleChecks.Add(new FlowerFrogHoleCheck("zone", h.Id, null, e));
                if (e < -E)
                {
                    c.Add("error", "zoneCross", FlowerFrogParameterResolver.Phrase("C-FFG-ZONE-CROSS", h.Name, FlowerFrogParameterResolver.G(-e), FlowerFrogHoles.ZoneName(h.Zone)), "zz.x", "shape", "zones", holeId: h.Id);
                }
            }
        }


        // A zone-dependent field error marks the zone layout unknown, even though the checks above
        // ran on the stored values.
        if (feKeys.Any(k => FlowerFrogTemplateDefinition.FieldDependency(k) == "zone"))
        {
            c.Model.ZoneUnknown = true;
        }
    }

    /// <summary>① 支撐（座是否托得住盆體）。</summary>
    private static FlowerFrogSupport Support(Ctx c, FlowerFrogModel model, FlowerFrogReferences refs, FlowerFrogVase? vz, string style)
    {
        // Returns 'off' when the vase is not used, and 'unknown' when it is used but not usable,
        // with a source phrase for unk or unrec sources and a bad-geometry phrase otherwise. Other
        // cases classify how the plate rests on the vase opening.
        var pl = model.Plate!;
        if (!refs.Vase.Use)
        {
            return new FlowerFrogSupport("off", "", 0, 0, 0, 0, 0, 0);
        }

        if (vz is null)
        {
            return new FlowerFrogSupport("unknown", refs.Vase.Source is "unk" or "unrec" ? FlowerFrogParameterResolver.Phrase("sup.src", FlowerFrogParameterResolver.Phrase("src." + refs.Vase.Source)) : FlowerFrogParameterResolver.Phrase("sup.bad"), 0, 0, 0, 0, 0, 0);
        }

        // gap is the vase opening's margin inside the plate outline, and lx and ly come back with
        // it; worst is the smaller of gap and the vase wall.
        var (gap, lx, ly) = FlowerFrogShapes.InMargin(vz.Inner, pl.Plate);
        var wall = vz.Wall;
        var plateOn = FlowerFrogShapes.InMargin(pl.Plate, vz.Inner).Item1;       // 不小於 0 → 整片落進花器口內
        var worst = System.Math.Min(gap, wall);                     // 著力寬
        var state = "ok";
        var why = "";
        // Cases are tried in order. The plate falls in when it fits the opening; it sits to one
        // side when the opening reaches past the plate; it rests on a line when they meet within
        // E; it is narrow when the bearing width is under 2. For example, gap 5 and wall 1.5 give
        // worst 1.5, narrow, and the vase field is blamed because gap is not the smaller.
        if (plateOn >= -E)
        {
            state = "fall";
            why = plateOn > E ? FlowerFrogParameterResolver.Phrase("C-FFG-SUP-NONE", FlowerFrogParameterResolver.G(plateOn)) : FlowerFrogParameterResolver.Phrase("C-FFG-SUP-NONE.2");
            c.Add("error", "supNone", why, "p.D", "shape", "main");
        }
        else if (gap < -E)
        {
            state = "side";
            // An offset vase moves the issue to v.dx in the mount tab and uses the message that
            // includes the offset.
            var off = vz.Offset > E;
            why = off
                ? FlowerFrogParameterResolver.Phrase("C-FFG-SUP-NONE.3", FlowerFrogParameterResolver.G(-gap), FlowerFrogParameterResolver.R(lx, 2), FlowerFrogParameterResolver.R(ly, 2), FlowerFrogParameterResolver.R(vz.Offset, 3))
                : FlowerFrogParameterResolver.Phrase("C-FFG-SUP-NONE.4", FlowerFrogParameterResolver.G(-gap), FlowerFrogParameterResolver.R(lx, 2), FlowerFrogParameterResolver.R(ly, 2));
            c.Add("error", "supNone", why, off ? "v.dx" : "p.D", off ? "mount" : "shape", off ? "vase" : "main");
        }
        else if (gap <= E)
        {
            state = "line";
            why = FlowerFrogParameterResolver.Phrase("C-FFG-SUP-LINE");
            c.Add("error", "supLine", why, "p.D", "shape", "main");
        }
        else if (worst < 2 - E)
        {
            state = "narrow";
            var pd = gap < wall;
            why = FlowerFrogParameterResolver.Phrase(pd ? "C-FFG-SUP-NARROW" : "C-FFG-SUP-NARROW.2", FlowerFrogParameterResolver.G(worst));
            c.Add("error", "supNarrow", why, pd ? "p.D" : (vz.Square ? "v.Lo" : "v.Do"), pd ? "shape" : "mount", pd ? "main" : "vase");
        }

        // 孔頭被花器口緣蓋掉（只在盆本體確實到得了座緣、讀數才可信）
        var hcut = 0;
        if (state is "ok" or "narrow")
        {
            foreach (var h in pl.Holes)
            {
                var e = -FlowerFrogShapes.Sd(vz.Inner, h.X, h.Y) - h.R;
                // A hole counts when it reaches past the opening and its centre is within h.R of
                // the outer outline; each one adds to hcut, which is returned in the support
                // result.
                if (e < -E && FlowerFrogShapes.Sd(vz.Outer, h.X, h.Y) < h.R)
                {
                    // Same field mapping as PKey in Holes; the two must stay in step.
                    var key = style switch
                    {
                        "RU" => "u.R",
                        "SU" => "q.px",
                        _ => h.Zone switch { "center" => "zc.r", "outer" => "zo.r", "left" => "zl.px", _ => "zr.px" },
                    };
                    c.Add("error", "holeRim", FlowerFrogParameterResolver.Phrase("C-FFG-HOLE-RIM", h.Name, FlowerFrogParameterResolver.G(-e)), key, "shape", FlowerFrogParameterResolver.HoleGroup(style), holeId: h.Id);
                    hcut++;
                }
            }
        }

        return new FlowerFrogSupport(state, why, wall, gap, lx, ly, worst, hcut);
    }

    /// <summary>③ 配合（盆環與花器口；不合不擋渲染）。</summary>
    private static FlowerFrogFit Fit(Ctx c, FlowerFrogModel model, FlowerFrogReferences refs, FlowerFrogVase? vz)
    {
        // Returns na when the ring is off, off when the vase is not used, and unknown when the
        // vase is unusable, reusing Support's reason when it has one. Otherwise it measures the
        // ring outline inside the vase opening.
        var pl = model.Plate!;
        if (!pl.RingOn)
        {
            return new FlowerFrogFit("na", FlowerFrogParameterResolver.Phrase("fit.na"), double.NaN, 0, 0, "in", "ideal", null, "");
        }

        if (!refs.Vase.Use)
        {
            return new FlowerFrogFit("off", "", double.NaN, 0, 0, "in", "ideal", null, "");
        }

        if (vz is null)
        {
            return new FlowerFrogFit("unknown", model.Support.Why.Length > 0 ? model.Support.Why : FlowerFrogParameterResolver.Phrase("fit.unknown"), double.NaN, 0, 0, "in", "ideal", null, "");
        }

        var (min, magX, magY) = FlowerFrogShapes.InMargin(pl.RingO!, vz.Inner);
        // The phase is 'in' only when the opening contains the origin and the ring sticks out by
        // less than the wall thickness; otherwise the ring is treated as off the opening, and Disc
        // measures area overlap instead.
        var phase = FlowerFrogShapes.Sd(vz.Inner, 0, 0) < 0 && min > -vz.Wall + E ? "in" : "off";
        var state = FlowerFrogChecks.State3(min);
        var hStr = pl.Square ? "g.L" : "g.D";
        // A depth note is set when Lk is known and below the ring height, or when Lk is unknown;
        // for example, Lk 3 with Gh 5 gives the short-depth phrase.
        var depth = vz.Lk is { } lk0 && lk0 < pl.Gh - E
            ? FlowerFrogParameterResolver.Phrase("fit.depthShort", FlowerFrogParameterResolver.R(lk0, 2), FlowerFrogParameterResolver.R(pl.Gh, 2))
            : vz.Lk is null ? FlowerFrogParameterResolver.Phrase("fit.depthUnk") : "";
        if (phase == "off")
        {
            var disc = Disc(pl, vz);
            var off = vz.Offset > E;
            var mis = (pl.Square ? "square" : "round") != (vz.Square ? "square" : "round");
            // The headline prefers the offset, then a square versus round mismatch, then wall
            // overlap; the state text gives the overlap area or the separation found by Disc.
            var head = off ? FlowerFrogParameterResolver.Phrase("fit.offHead", FlowerFrogParameterResolver.R(vz.Offset, 3)) : mis ? FlowerFrogParameterResolver.Phrase(pl.Square ? "fit.misSq" : "fit.misRd") : FlowerFrogParameterResolver.Phrase("fit.overWall");
            var stateWhy = disc.Overlap ? FlowerFrogParameterResolver.Phrase("fit.overlap", FlowerFrogParameterResolver.R(disc.Area, 2)) : FlowerFrogParameterResolver.Phrase("fit.apart", FlowerFrogParameterResolver.R(disc.Gap, 3));
            var corrective = FlowerFrogParameterResolver.Phrase(off ? "fit.tailOff" : "fit.tailWall");
            var msg = FlowerFrogParameterResolver.Phrase("C-FFG-FIT-OFF", head, stateWhy, corrective);
            c.Add("error", "fitOff", msg, "v.dx", "mount", "vase");
            return new FlowerFrogFit(state, msg, min, magX, magY, "off", "disc", disc, "");
        }

        // A hit is an error and touch or near only warn; for any other state, a margin under 0.1
        // still warns as tight.
        if (state == "hit")
        {
            // The diameter-based message is used only for two circles with no vase offset.
            var circ = vz.Inner.IsCircle && pl.RingO!.IsCircle && vz.Offset <= E;
            c.Add("error", "fitPen", circ ? FlowerFrogParameterResolver.Phrase("C-FFG-FIT-PEN", FlowerFrogParameterResolver.G(-min), FlowerFrogParameterResolver.R(vz.Di, 6), FlowerFrogParameterResolver.R(pl.GD, 6))
                : FlowerFrogParameterResolver.Phrase("C-FFG-FIT-PEN.2", FlowerFrogParameterResolver.G(-min)), hStr, "shape", "ring");
        }
        else if (state == "touch")
        {
            c.Add("warn", "fitTouch", FlowerFrogParameterResolver.Phrase("N-FFG-FIT-TOUCH"), hStr, "shape", "ring");
        }
        else if (state == "near")
        {
            c.Add("warn", "fitNear", FlowerFrogParameterResolver.Phrase("N-FFG-FIT-NEAR", FlowerFrogParameterResolver.G(min)), hStr, "shape", "ring");
        }
        else if (min < 0.1 - E)
        {
            c.Add("warn", "fitTight", FlowerFrogParameterResolver.Phrase("N-FFG-FIT-TIGHT", FlowerFrogParameterResolver.G(min)), hStr, "shape", "ring");
        }

        if (depth.Length > 0)
        {
            c.Add("info", "fitDepth", FlowerFrogParameterResolver.Phrase("N-FFG-FIT-DEPTH", depth), "v.Lk", "mount", "vase");
        }

        return new FlowerFrogFit(state, "", min, magX, magY, "in", "ideal", null, depth);
    }

    /// <summary>盆環面積 ∩ 花器壁面積（Clipper 精算）；不重疊時給最近距離。</summary>
    private static FlowerFrogDiscGap Disc(FlowerFrogPlate pl, FlowerFrogVase vz)
    {
        // Each annulus is its outer polygon minus its inner under NonZero fill. An intersection
        // area above 1e-9 counts as overlap and gives gap -1.
        var ringO = FlowerFrogShapes.Polygon(pl.RingO!, false, 96);
        var ringI = FlowerFrogShapes.Polygon(pl.RingI!, true, 96);
        var vaseO = FlowerFrogShapes.Polygon(vz.Outer, false, 96);
        var vaseI = FlowerFrogShapes.Polygon(vz.Inner, true, 96);
        Paths64 Subject(List<(double X, double Y)> o, List<(double X, double Y)> i)
            => Clipper.Difference([PlanterPlanar.Path(o)], [PlanterPlanar.Path(i)], FillRule.NonZero);
        var pa = Subject(ringO, ringI);
        var pb = Subject(vaseO, vaseI);
        var area = PlanterPlanar.AreaMm(Clipper.Intersect(pa, pb, FillRule.NonZero));
        if (area > 1e-9)
        {
            return new FlowerFrogDiscGap(true, area, -1);
        }

        // Without overlap, the gap is the smallest distance from any vertex of one outline to the
        // boundary of another, across all four outline pairs in both directions, so it is measured
        // at polygon vertices.
        var gap = double.PositiveInfinity;
        foreach (var a in new[] { ringO, ringI })
            foreach (var b in new[] { vaseO, vaseI })
            {
                foreach (var pnt in a)
                {
                    gap = System.Math.Min(gap, PlanterPlanar.BoundaryDistance(pnt, b));
                }

                foreach (var pnt in b)
                {
                    gap = System.Math.Min(gap, PlanterPlanar.BoundaryDistance(pnt, a));
                }
            }

        return new FlowerFrogDiscGap(false, 0, gap);
    }
}
