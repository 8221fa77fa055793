/*
 * Evaluates a holiday pendant template into a checked model. It first validates the parameter
 * slots. It then builds the body, pattern, text, bridges and holes as 2D primitives and combines
 * them into material regions and z-bands. It groups regions into connected components and checks
 * holes, bridge and spoke necks, engrave floor, emboss support, cut coverage, mesh validity and
 * the rope path, recording each finding as an issue on the model. EvaluateCached and ParseSvg put
 * bounded process-wide caches in front of Evaluate and the SVG reader. Evaluate stops early, after
 * building status, on geometry-slot errors, on shape or content errors, or when no material
 * remains. Slabs and BoundaryName answer later point queries against the finished model.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using P = TorviNia.Core.Templates.HolidayPendantParameterResolver;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// Stateless apart from the two static caches and the test delay, so every public entry point can
/// be called from any thread.
/// </summary>
public static class HolidayPendantEvaluator
{
    /// <summary>
    /// Shared length tolerance in millimetres. Comparisons add or subtract it, so two values within
    /// 1e-7 count as equal or as touching.
    /// </summary>
    public const double Eps = 1e-7;

    /// <summary>
    /// Finished models keyed by CacheKey. A hit returns the very instance stored earlier, so
    /// callers share it.
    /// </summary>
    static readonly ConcurrentDictionary<string, HolidayPendantModel> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Records keys in insertion order for eviction. Hits never re-enqueue a key, so eviction is
    /// first-in-first-out rather than least-recently-used.
    /// </summary>
    static readonly ConcurrentQueue<string> CacheOrder = new();
    const int CacheLimit = 48;
    /// <summary>
    /// Fixed order in which rope path steps are turned into issues. A key missing from the path
    /// result is skipped.
    /// </summary>
    static readonly string[] StepKeys = ["in", "use", "out"];
    /// <summary>
    /// AsyncLocal keeps an injected delay confined to the async flow that set it, so parallel tests
    /// do not slow each other.
    /// </summary>
    static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();

    /// <summary>proto → 内容码。</summary>
    public static string NativeCode(string level, string proto)
    {
        // Uppercases every character and puts a hyphen before each uppercase character after the
        // first. For example "bodyW" becomes "BODY-W" and "holeOpen" becomes "HOLE-OPEN".
        static string Kebab(string s) => string.Concat(s.Select((c, i) =>
            char.IsUpper(c) && i > 0 ? "-" + c : char.ToUpperInvariant(c).ToString()));
        // Protocols starting with "svg." always get an N- code whatever the level. The
        // four-character prefix is cut before kebab-casing, so "svg.parseError" gives
        // "N-HPD-SVG-PARSE-ERROR".
        if (proto.StartsWith("svg.", StringComparison.Ordinal))
            return "N-HPD-SVG-" + Kebab(proto[4..]);
        // Only the "error" level yields a C- code. Warnings and infos both share the N- prefix.
        var core = level == "error"
            ? "C-HPD-" + Kebab(proto)
            : "N-HPD-" + Kebab(proto);
        return core;
    }

    /// <summary>测试钩子：令 EvaluateCached 人为慢化。</summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay)
    {
        // Captures the previous value so that disposing the scope restores it, which lets scopes
        // nest.
        var before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        return new SlowScope(() => SlowEvaluation.Value = before);
    }

    sealed class SlowScope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    internal static string CpName(string ch)
    {
        // ConvertToUtf32 reads a whole surrogate pair at index 0, so characters outside the BMP
        // get their full code point. X4 pads to at least four hex digits, e.g. "A" becomes
        // "U+0041".
        var cp = char.ConvertToUtf32(ch, 0);
        return P.Phrase("cp.name", ch == " " ? P.Phrase("cp.space") : ch,
            "U+" + cp.ToString("X4", CultureInfo.InvariantCulture));
    }

    /// <summary>与 Evaluate 同一结果共用；键含契约版本与 SVG 内容身份，任何已计价输入变更即重算。</summary>
    public static HolidayPendantModel EvaluateCached(HolidayPendantInputs inputs,
        HolidayPendantDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // The key covers every input the evaluation depends on, so any change yields a new key and
        // a fresh evaluation.
        var key = CacheKey(inputs, device);
        if (Cache.TryGetValue(key, out var hit)) return hit;
        // The test delay only applies on a miss, i.e. between the lookup and the evaluation, which
        // widens the window where concurrent callers miss together.
        if (SlowEvaluation.Value is { } delay) Thread.Sleep(delay);   // 测试钩子
        // Two concurrent misses may both evaluate. Only the first TryAdd stores its model, and the
        // loser still returns its own equal but distinct instance.
        var fresh = Evaluate(inputs, device, token);
        if (Cache.TryAdd(key, fresh))
        {
            // Only the caller whose add succeeded enqueues, so each cached key appears once in the
            // queue. Once the count passes 48, the oldest keys are removed until it is back at the
            // limit.
            CacheOrder.Enqueue(key);
            while (Cache.Count > CacheLimit && CacheOrder.TryDequeue(out var old))
                Cache.TryRemove(old, out _);
        }
        return fresh;
    }

    public static HolidayPendantModel? TryCached(HolidayPendantInputs inputs,
        HolidayPendantDevice? device = null)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Lookup only: a miss returns null and never triggers an evaluation.
        return Cache.TryGetValue(CacheKey(inputs, device), out var hit) ? hit : null;
    }

    public static string CacheKey(HolidayPendantInputs inputs, HolidayPendantDevice? device)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Starts from the resolver's key of the typed values. Raw entries are appended in ordinal
        // key order, so dictionary enumeration order cannot change the key.
        var sb = new System.Text.StringBuilder(P.InputKey(inputs.Values));
        if (inputs.Raw is { Count: > 0 } raw)
            foreach (var (k, vv) in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
                sb.Append("|raw:").Append(k).Append('=').Append(vv);
        // A missing SVG source and a missing fixture both write "-". Hashing the SVG content keeps
        // the key short and makes identical content share an entry.
        sb.Append("|svg:").Append(inputs.SvgSource is null ? "-" : P.SvgContentId(inputs.SvgSource));
        sb.Append("|tx:").Append(TextDigest(inputs.Text));
        sb.Append("|fx:").Append((inputs.Fixture ?? HolidayPendantFixture.Current)?.Key ?? "-");
        sb.Append("|dev:").Append((device ?? HolidayPendantDevice.Default).Key);
        // Including the rule epoch means that changing the geometry rules invalidates every
        // earlier entry without clearing the dictionary.
        sb.Append("|rule:").Append(HolidayPendantGeometryRules.Epoch);
        return sb.ToString();
    }

    /// <summary>用于参数哈希的化形文本摘要。</summary>
    public static string TextDigest(HolidayPendantTextInput? text)
    {
        if (text is null) return "-";
        // The "snap" or "font" prefix separates identical glyphs that came from a saved snapshot
        // from those read from a font.
        var b = new System.Text.StringBuilder(text.FromSnapshot ? "snap|" : "font|");
        b.Append(text.Main is null ? "-" : CadTemplateInstance.Hash(text.Main)).Append('|');
        // References are hashed in their given order, unlike SnapshotDigest, so reordering
        // references also changes the cache key.
        b.Append(string.Join(",", text.References.Select(r => CadTemplateInstance.Hash(r))));
        // Glyph problems enter the digest, so a text with missing characters never shares a cache
        // entry with a fully resolved one.
        b.Append('|').Append(string.Join(",", text.Problems.Select(p => p.Kind + ":" + p.Character + ":" + p.Class)));
        return PlanterGeometry.ShortHash(b.ToString());
    }

    /// <summary>用于界面鲜度判断：主字形与按字序排列的参考字形。</summary>
    public static string? SnapshotDigest(HolidayPendantTextInput? text)
    {
        // Returns null whenever there is no main glyph set, including when text itself is null.
        if (text?.Main is not { } main) return null;
        // References are sorted by their text, so the digest depends on which glyphs are present
        // and not on the order in which they arrived.
        var fromDb = string.Join(",", text.References.OrderBy(r => r.Text, StringComparer.Ordinal)
            .Select(r => CadTemplateInstance.Hash(r)));
        return PlanterGeometry.ShortHash(CadTemplateInstance.Hash(main) + "|" + fromDb);
    }

    /// <summary>宿主 SVG 解析入口；结果随内容身份与公差有界缓存，服务型进程不重复解析。</summary>
    public static HolidayPendantSvgResult ParseSvg(string source, double tolerance)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Tolerance is formatted with six significant digits, so tolerances that differ only
        // beyond that share one parsed result.
        var key = P.SvgContentId(source) + "|" + tolerance.ToString("G6", CultureInfo.InvariantCulture);
        return SvgCache.GetOrAdd(key, _ =>
        {
            // The whole table is dropped when it holds more than 32 entries, just before the new
            // result is added. Under concurrency GetOrAdd may run this factory more than once for
            // the same key.
            if (SvgCache.Count > 32) SvgCache.Clear();   // 有界：超限时整表驱逐
            return HolidayPendantSvgReader.Parse(source, tolerance);
        });
    }

    static readonly ConcurrentDictionary<string, HolidayPendantSvgResult> SvgCache =
        new(StringComparer.Ordinal);

    /// <summary>视图层预检用：源中可填角色；解析走共享缓存，重开文档不重扫。</summary>
    public static IReadOnlyCollection<string> SvgRoles(string? source)
    {
        if (source is null) return [];
        // Uses the same 0.002 tolerance as Content's first parse, so both share a single cache
        // entry.
        var res = ParseSvg(source, 0.002);
        var list = new List<string>();
        // Keeps only filled items with at least one ring and a non-null role other than "aux",
        // deduplicated. This matches the filter Content applies before placing items.
        list.AddRange(res.Items.Where(i => i.Fill && i.Rings.Count > 0 && i.Role is { } r && r != "aux")
            .Select(i => i.Role!).Distinct());
        return list;
    }

    /// <summary>校验参数，生成分层几何并逐项检查。</summary>
    public static HolidayPendantModel Evaluate(HolidayPendantInputs inputs,
        HolidayPendantDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var v = inputs.Values;
        var fixture = inputs.Fixture ?? HolidayPendantFixture.Current;
        // The model exists before any check, so every early return still carries the issues
        // gathered so far.
        var model = new HolidayPendantModel { Values = v, Raw = inputs.Raw, Style = P.Style(v),
            Rule = HolidayPendantGeometryRules.Current, Device = device ?? HolidayPendantDevice.Default };
        var c = new Ctx(model);
        // ── 契约：槽值类型与范围先于一切几何 ──
        var svgRoles = P.PatternSource(v) == "svg"
            ? SvgRoles(inputs.SvgSource) : [];
        // Roles found in the SVG are passed to validation only when the pattern source is "svg";
        // otherwise an empty set is passed.
        var errors = P.FieldErrors(v, raw: inputs.Raw, svgRoles: svgRoles);
        // Field errors that block geometry: bridge slot fields, the text string "tx.s", and fields
        // whose dependency is "geo". Any one of them stops evaluation before shapes are built.
        var geoBad = errors
            .Where(e => HolidayPendantTemplateDefinition.BridgeFieldOf(e.Item1) is not null
                || e.Item1 == "tx.s"
                || HolidayPendantTemplateDefinition.FieldDependency(e.Item1) == "geo")
            .Select(e => e.Item1).ToList();
        // The remaining error fields are non-geometric. They are later handed to the rope builder,
        // and geometry is still computed for them.
        var rng = errors.Select(e => e.Item1).Where(k => !geoBad.Contains(k)).ToList();
        // Every field error is reported as a range error, whether or not it blocks geometry. The
        // text string field gets the generic text label instead of a slot label.
        foreach (var (f, msg) in errors)
        {
            var (tab, group) = P.PlaceOf(f);
            var label = f == "tx.s" ? P.Phrase("text.label") : P.Label(f, v);
            c.Add("error", "range", f, tab, group, "C-HPD-RANGE", [label, msg]);
        }
        // A malformed bridge list is also treated as a geometry-blocking error through "br.seq".
        var bridgeIssue = P.BridgeSlotIssues(v);
        if (bridgeIssue is not null)
        {
            c.Add("error", "bridgeList", "br.seq", "shape", "bridge", "C-HPD-BRIDGE-LIST", [bridgeIssue]);
            geoBad.Add("br.seq");
        }
        // Dormant fields are reported once as an info issue, anchored on the first one and listing
        // every label.
        var overOn = P.DormantErrors(v, inputs.Raw, svgRoles);
        if (overOn.Count > 0)
            c.Add("info", "dormant", overOn[0], "shape", "body", "N-HPD-DORMANT",
                [string.Join("、", overOn.Select(k => P.Label(k, v)))]);
        // The fixture note joins only its non-empty parts. With neither a missing body nor any
        // primitives, the argument is an empty string.
        if (fixture is not null)
            c.Add("info", "fixture", null, "check", "status", "N-HPD-FIXTURE",
                [string.Join("；", new[]
                {
                    fixture.NoBody ? P.Phrase("fixture.noBody") : "",
                    fixture.Prims.Count > 0 ? P.Phrase("fixture.prims", fixture.Prims.Count) : "",
                }.Where(x => x.Length > 0))]);
        // Geometry is not evaluated when any geometry field is invalid. The status is still built,
        // so the caller receives a complete model without geometry.
        if (geoBad.Count > 0)   // 范围错 → 几何不计价
        {
            model.GeometryFieldsBad = true;
            HolidayPendantStatusBuilder.Build(model);
            return model;
        }
        // First cancellation checkpoint, placed before any shape is constructed.
        token.ThrowIfCancellationRequested();
        var body = HolidayPendantShapes.Body(v);
        model.Body = body;
        var pattern = P.PatternSource(v);
        var st = body.Structure;
        var txtOn = P.TextOn(v);
        var role = P.E(v, "pt.role");
        var txRole = P.E(v, "tx.role");

        // ── 形体 ──
        if (body.Shape != "circle" && body.W > body.L + Eps)
            c.Add("error", "bodyW", "b.W", "shape", "body", "C-HPD-BODY-W",
                [P.R(body.W), P.R(body.L)]);
        // A rounded rectangle's corner radius may not exceed half the width. For example, with W
        // 20 the radius must be at most 10.
        if (body.Shape == "rrect" && body.R > body.W / 2 + Eps)
            c.Add("error", "bodyR", "b.R", "shape", "body", "C-HPD-BODY-R",
                [P.R(body.R), P.R(body.W / 2)]);
        // An open ring must leave a hole, so its width must stay below half the smaller side. With
        // L 40 and W 30, a width of 15 or more is an error.
        if (st == "open" && body.RingWidth >= System.Math.Min(body.L, body.W) / 2 - Eps)
            c.Add("error", "ringW", "o.w", "shape", "open", "C-HPD-RING-W",
                [P.R(body.RingWidth), P.R(System.Math.Min(body.L, body.W) / 2)]);
        // The six-fold snowflake is only allowed on the open structure, because its spokes are
        // placed inside the ring.
        if (pattern == "snow6" && st != "open")
            c.Add("error", "snowSolid", "pt.src", "shape", "pattern", "C-HPD-SNOW-SOLID", []);
        // ── 角色合法 ──
        if (pattern is not ("none" or "snow6") && !HolidayPendantTemplateDefinition.RoleSupported(st, role))
            c.Add("error", "roleBad", "pt.role", "shape", "pattern", "C-HPD-ROLE-BAD", []);
        if (txtOn && !HolidayPendantTemplateDefinition.RoleSupported(st, txRole))
            c.Add("error", "roleBad", "tx.role", "shape", "text", "C-HPD-ROLE-BAD.2", []);
        // ── 雪花物理上限 ──
        if (pattern == "snow6" && st == "open")
        {
            // The snowflake radius must stay inside the ring's inner edge. For example, L 50 and
            // ring width 3 give a limit of 22, so sn.rc 22 or more is an error.
            var maxRc = body.L / 2 - body.RingWidth;
            if (P.N(v, "sn.rc") >= maxRc - Eps)
                c.Add("error", "snowRc", "sn.rc", "shape", "snow", "C-HPD-SNOW-RC",
                    [P.R(P.N(v, "sn.rc")), P.R(maxRc)]);
            // The first overlap value may not exceed the snowflake radius.
            if (P.N(v, "sn.ov0") > P.N(v, "sn.rc") + Eps)
                c.Add("error", "snowOv", "sn.ov0", "shape", "snow", "C-HPD-SNOW-OV",
                    [P.R(P.N(v, "sn.ov0"))]);
        }

        // ── 内容 ──
        var before = model.Issues.Count(i => i.Level == "error") - errors.Count();
        var items = new List<HolidayPendantContent>();
        var assetHoles = new List<HolidayPendantHole>();
        var contentFail = Content(c, v, body, inputs, items, assetHoles, token);
        model.Content = items;
        // Any shape error or content failure stops evaluation here. Content is kept for display,
        // but no domain, layers or mesh are built.
        if (before > 0 || contentFail) { HolidayPendantStatusBuilder.Build(model); return model; }
        token.ThrowIfCancellationRequested();

        // ── 域：先域，后求交 ──
        var fixNoBody = fixture?.NoBody == true;
        // With the fixture's NoBody flag the body is an empty polygon, so pos[0] still exists for
        // the later boundary naming.
        var bodyPrim = fixNoBody ? HolidayPendantPrim.Poly([], true) : HolidayPendantShapes.BodyPrim(body);
        // For the open structure the first positive primitive is the ring: the body minus its
        // inset by the ring width.
        var pos = new List<HolidayPendantPrim> { fixNoBody ? bodyPrim :
            st == "open" ? HolidayPendantPrim.Diff(bodyPrim, HolidayPendantShapes.InsetPrim(body, body.RingWidth)) : bodyPrim };
        var neg = new List<HolidayPendantPrim>();
        var engrave = new List<HolidayPendantPrim>(); var emboss = new List<HolidayPendantPrim>();
        var cutPrims = new List<HolidayPendantPrim>();
        // Items are routed by role. Items whose role is none of these four contribute no
        // primitive; holes from the SVG arrive separately through assetHoles.
        foreach (var it in items)
        {
            if (it.Role == "solid") pos.Add(it.Prim);
            else if (it.Role == "cut") cutPrims.Add(it.Prim);
            else if (it.Role == "engrave") engrave.Add(it.Prim);
            else if (it.Role == "emboss") emboss.Add(it.Prim);
        }
        // 架桥：先逐条落体，再从镂空中扣除
        var bridges = new List<HolidayPendantBridgeShape>();
        // Each bridge becomes a rectangle of its width between its two end points and is added as
        // material.
        foreach (var b in P.Bridges(v))
        {
            var pa = (b.Value("x0"), b.Value("y0")); var pb = (b.Value("x1"), b.Value("y1"));
            // A bridge whose end points are within Eps of each other is reported on its x1 field
            // and skipped, so it never enters the domain.
            if (System.Math.Sqrt(System.Math.Pow(pb.Item1 - pa.Item1, 2) + System.Math.Pow(pb.Item2 - pa.Item2, 2)) <= Eps)
            { c.Add("error", "bridgeZero", HolidayPendantTemplateDefinition.BridgeFieldKey(b.Slot, "x1"), "shape", "bridge",
                "C-HPD-BRIDGE-ZERO", [b.Name]); continue; }
            var p = HolidayPendantPrim.Rect(pa, pb, b.Value("w"));
            bridges.Add(new(b.Id, b.Name, pa, pb, b.Value("w"), p, b.Slot));
            pos.Add(p);
        }
        // Each cut has every bridge subtracted, so bridges keep their material where they cross a
        // cut.
        foreach (var n in cutPrims)
            neg.Add(bridges.Aggregate(n, (a, b) => HolidayPendantPrim.Diff(a, b.Prim)));
        // Fixture primitives are extra material rectangles described by two end points and a
        // width.
        if (fixture is not null)
            foreach (var (p0, p1, w) in fixture.Prims)
                pos.Add(HolidayPendantPrim.Rect(p0, p1, w));
        var holes = new List<HolidayPendantHole>();
        if (P.HoleOn(v))
        {
            // Pendant hole centre: x is h.dx, and y lies h.e below the body top. For example, YTop
            // 25 and h.e 3 put it at y 22; radius is half of h.d.
            var hc = (P.N(v, "h.dx"), body.YTop - P.N(v, "h.e"));
            var hr = P.N(v, "h.d") / 2;
            holes.Add(new("body:H1", P.Phrase("hole.body"), "body", hc, hr, HolidayPendantPrim.Circle(hc.Item1, hc.Item2, hr)));
        }
        holes.AddRange(assetHoles);
        // Every hole, the pendant hole and SVG asset holes alike, is subtracted from the material.
        neg.AddRange(holes.Select(h => h.Prim));

        var dom = new HolidayPendantDomainSet(pos, neg);
        model.Domain = dom;
        model.Holes = holes;
        model.Bridges = bridges;
        model.EngravePrims = engrave;
        model.EmbossPrims = emboss;
        // Every primitive that later takes part in Domain or Union calls is registered before
        // Seal. Holes and cuts, already registered as negatives, are registered again with false
        // for the later hole and cut unions.
        var ctx = new HolidayPendantPlanar();
        foreach (var p in pos) ctx.Register(p, false);
        foreach (var n in neg) ctx.Register(n, true);
        foreach (var e in engrave) ctx.Register(e, false);
        foreach (var m in emboss) ctx.Register(m, false);
        foreach (var h in holes) ctx.Register(h.Prim, false);
        foreach (var sl in cutPrims) ctx.Register(sl, false);
        ctx.Seal(token);
        // Resolves the material as positives minus negatives and splits it into regions. Their
        // summed area becomes MaterialArea.
        var mat = ctx.Domain(dom);
        var matRegions = HolidayPendantPlanar.Regions(mat);
        model.Material = matRegions;
        model.MaterialArea = matRegions.Sum(r => r.Area);
        // No material at all is reported against the pattern role and ends evaluation.
        if (matRegions.Count == 0)
        {
            c.Add("error", "empty", "pt.role", "shape", "pattern", "C-HPD-EMPTY", []);
            HolidayPendantStatusBuilder.Build(model);
            return model;
        }
        token.ThrowIfCancellationRequested();
        var baseZ = body.T;
        // Engrave depth and emboss height count only when such primitives exist; otherwise they
        // are zero and the base layer spans the full thickness.
        var engBand = engrave.Count > 0 ? P.N(v, "c.dp") : 0;
        var embBand = emboss.Count > 0 ? P.N(v, "c.hh") : 0;
        model.Dp = engBand; model.Hh = embBand;
        var engraveArea = ctx.Union(engrave, false);
        var holeUnion = ctx.Union(holes.Select(h => h.Prim), false);
        var embossUnion = ctx.Union(emboss, false);
        // Emboss is clipped to lie outside the holes, so raised parts never fill a hole.
        var embossOutside = embossUnion.Count > 0 && holes.Count > 0
            ? HolidayPendantPlanar.Minus(embossUnion, holeUnion) : embossUnion;
        // Despite its name, this is the top-layer material: material minus the engraved area,
        // lying between the engrave floor and the body top.
        var engraveUnion = engrave.Count > 0 ? HolidayPendantPlanar.Minus(mat, engraveArea) : null;
        // Example with T 3 and dp 0.6: base from 0 to 2.4 and top from 2.4 to 3. An emboss of
        // height 0.5 then runs from 3 to 3.5.
        var layers = new List<HolidayPendantLayer>
        {
            new("base", P.Phrase("layer.base"), 0, engrave.Count > 0 ? baseZ - engBand : baseZ, mat, matRegions),
        };
        if (engrave.Count > 0 && engraveUnion is not null)
            layers.Add(new("top", P.Phrase("layer.top"), baseZ - engBand, baseZ, engraveUnion,
                HolidayPendantPlanar.Regions(engraveUnion)));
        var embRegions = HolidayPendantPlanar.Regions(embossOutside);
        if (emboss.Count > 0 && embRegions.Count > 0)
            layers.Add(new("emboss", P.Phrase("layer.emboss"), baseZ, baseZ + embBand, embossOutside, embRegions));
        // Layers of zero thickness (within Eps) or with no regions are dropped. Engraving exactly
        // T deep, for instance, removes the base layer.
        var layersOk = layers.Where(l => l.Z1 - l.Z0 > Eps && l.Regions.Count > 0).ToList();
        model.Layers = layersOk;
        // One node per region of each kept layer. Nodes are added layer by layer, so lower layer
        // indices come first.
        var nodes = new List<(int Li, int Ri, string Tag, HolidayPendantRegion R, double Band)>();
        for (var i = 0; i < layersOk.Count; i++)
            for (var j = 0; j < layersOk[i].Regions.Count; j++)
                nodes.Add((i, j, layersOk[i].Tag, layersOk[i].Regions[j], layersOk[i].Z1 - layersOk[i].Z0));
        var parent = nodes.Select((_, i) => i).ToArray();
        // Union-find root lookup with path halving over parent. Each node starts as its own root.
        int Ln(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        // Names what lies under a point, checked in this order: a content item, an island inside a
        // polygon item's ring, the body or ring, a bridge, and finally generic material.
        string SourceAt((double, double) q)
        {
            var hit = items.FirstOrDefault(it => HolidayPendantDomain.PrimIn(it.Prim, q));
            if (hit is not null) return hit.Name;
            var inner = items.FirstOrDefault(it => it.Prim.Kind == HolidayPendantPrimKind.Poly
                && it.Prim.Rings.Any(r => HolidayPendantDomain.Pip(q, r)));
            if (inner is not null) return P.Phrase("obj.island", inner.Name);
            if (HolidayPendantDomain.PrimIn(pos[0], q)) return P.Phrase(st == "open" ? "obj.ring" : "obj.body");
            var bridge = bridges.FirstOrDefault(b => HolidayPendantDomain.PrimIn(b.Prim, q));
            return bridge is null ? P.Phrase("obj.material") : P.Phrase("obj.bridge", bridge.Name);
        }
        var links = new List<(int, int)>();
        // Only regions of consecutive kept layers whose faces meet exactly are linked. With a top
        // layer present, emboss links to top and never directly to base.
        for (var i = 0; i < nodes.Count; i++)
            for (var j = i + 1; j < nodes.Count; j++)
            {
                var (li, _, _, ra, _) = nodes[i]; var (lj, _, _, rb, _) = nodes[j];
                if (lj != li + 1 || layersOk[li].Z1 != layersOk[lj].Z0) continue;
                var (ax0, ax1, ay0, ay1) = ra.Box; var (bx0, bx1, by0, by1) = rb.Box;
                // A cheap bounding-box rejection runs before the polygon intersection.
                if (ax1 < bx0 || bx1 < ax0 || ay1 < by0 || by1 < ay0) continue;
                // Two regions are joined only when their overlap area exceeds 1e-6 mm², so regions
                // that merely touch along an edge stay separate.
                if (HolidayPendantPlanar.AreaMm(HolidayPendantPlanar.And(ra.Paths, rb.Paths)) <= 1e-6) continue;
                links.Add((i, j)); parent[Ln(i)] = Ln(j);
            }
        model.Links = links.Count;
        // Groups nodes by root into components. Each component's point, area and source come from
        // its base regions, or from all members when it has no base region; its volume sums area
        // times band thickness.
        var compG = nodes.Select((n, i) => (n, i)).GroupBy(x => Ln(x.i))
            .Select(g =>
            {
                var members = g.Select(x => x.n).ToList();
                var bases = members.Where(x => x.Tag == "base").ToList();
                var core = bases.Count > 0 ? bases : members;
                var q = core.OrderByDescending(x => x.R.Area).First().R.Point;
                var volume = members.Sum(x => x.R.Area * x.Band);
                var area = core.Sum(x => x.R.Area);
                var boxes = members.Select(x => x.R.Box).ToList();
                var ids = g.Select(x => x.i).ToHashSet();
                // Marks components with more than one base region that have a link from one of
                // their members to an emboss region.
                var embossOnBase = bases.Count > 1
                    && links.Any(l => ids.Contains(l.Item1) && nodes[l.Item2].Tag == "emboss");
                return (Q: q, Area: area, Volume: volume, Source: SourceAt(q),
                    Box: (boxes.Min(b => b.Item1), boxes.Max(b => b.Item2), boxes.Min(b => b.Item3), boxes.Max(b => b.Item4)),
                    Regions: bases.Select(x => x.Ri).ToList(), OnlyEmboss: members.All(x => x.Tag == "emboss"),
                    EmbossOnBase: embossOnBase);
            })
            .OrderByDescending(x => x.Volume)
            .Select((x, i) => new HolidayPendantComponent(x.Q, x.Area, x.Volume, x.Source, x.Box, x.Regions,
                x.OnlyEmboss, x.EmbossOnBase, i))
            .ToList();
        model.Components = compG;
        // When engraving reaches the full thickness, islands are not reported, because the
        // engrave-depth error already covers that case.
        if (!(engrave.Count > 0 && engBand >= baseZ - Eps))
            foreach (var comp in compG.Skip(1).Where(x => !x.OnlyEmboss))
            {
                // The island is pinned to the last bridge's x0 when bridges exist. Otherwise it
                // goes to tx.role if its source names a text item, or else to pt.role.
                var field = bridges.Count > 0
                    ? HolidayPendantTemplateDefinition.BridgeFieldKey(bridges[^1].Slot, "x0")
                    : items.FirstOrDefault(it => it.Name == comp.Source)?.Source == "text" ? "tx.role" : "pt.role";
                c.Add("error", "island", field, "shape", "bridge", "C-HPD-ISLAND",
                    [comp.Source, P.R(comp.Area, 2), P.R(comp.Q.Item1, 1), P.R(comp.Q.Item2, 1)],
                    at: comp.Q, obj: comp.Source, area: comp.Area);
            }
        // ── 孔与材料 ──
        var holeChecks = new List<HolidayPendantHoleCheck>();
        // Each hole is judged against the domain without itself, so its own removal does not count
        // as its boundary.
        foreach (var h in holes)
        {
            var offPos = pos;
            var offNeg = new List<HolidayPendantPrim>();
            offNeg.AddRange(neg.Where(q => q != h.Prim));
            var offDom = new HolidayPendantDomainSet(offPos, offNeg);
            var inH = HolidayPendantDomain.InDomain(offDom, h.C);
            var nhd = HolidayPendantDomain.Nearest(offDom, h.C);
            // Wall margin: inside the material it is the distance to the nearest boundary minus
            // the radius; outside, it is negative. For example, D 3 and R 1.5 give 1.5, which is
            // "ok", while D 2.5 gives 1.0, which is "thin".
            var half = inH ? nhd.D - h.R : -(nhd.D + h.R);
            // The nearest boundary is named as another hole, a cut, the body's inner or outer
            // edge, a bridge, or content. "—" means no boundary was found.
            var bnd = nhd.E is null ? "—" : nhd.E.Neg ? P.Phrase(holes.Any(o => o.Prim == nhd.E.Src) ? "bnd.hole" : "bnd.cut")
                : nhd.E.Src == pos[0] ? P.Phrase(nhd.E.Part == 'b' ? "bnd.inner" : "bnd.outer")
                : bridges.Any(b => b.Prim == nhd.E.Src) ? P.Phrase("bnd.bridge") : P.Phrase("bnd.content");
            // The states are ordered: outside the material, breaking through (margin below -Eps),
            // tangent (within ±Eps), thinner than the 1.2 mm wall, or ok.
            var state = !inH ? "out" : half < -Eps ? "open" : half <= Eps ? "touch" : half < 1.2 - Eps ? "thin" : "ok";
            holeChecks.Add(new(h.Id, h.Name, h.C, h.R, inH, half, nhd.P, bnd, state));
        }
        model.HoleChecks = holeChecks;
        foreach (var hc in holeChecks)
        {
            // The pendant hole is reported on h.e in the hang tab. SVG asset holes go to the
            // pattern source field.
            var pen = hc.Id == "body:H1";
            var fld = pen ? "h.e" : "pt.src";
            var tab = pen ? "hang" : "shape";
            var dep = pen ? "hole" : "pattern";
            // Keeps only the part of the hole name before the full-width parenthesis as the object
            // label.
            var obj = P.Phrase("obj.hole", hc.Name.Split('（')[0]);
            if (hc.State == "out")
                c.Add("error", "holeOut", fld, tab, dep, "C-HPD-HOLE-OUT",
                    [hc.Name, P.R(hc.C.Item1, 3), P.R(hc.C.Item2, 3)], at: hc.C, radius: hc.R + 2, obj: obj);
            else if (hc.State == "open")
                c.Add("error", "holeOpen", fld, tab, dep, "C-HPD-HOLE-OPEN", [hc.Name, hc.Which, P.G(hc.Net)],
                    at: hc.C, radius: hc.R + 2, obj: obj);
            else if (hc.State == "touch")   // 孔缘与附近已落体相切
                c.Add("error", "holeOpen", fld, tab, dep, "C-HPD-HOLE-OPEN.2", [hc.Name, hc.Which],
                    at: hc.C, radius: hc.R + 2, obj: obj);
            else if (hc.State == "thin")    // 孔缘壁厚不足
                c.Add("error", "holeEdge", fld, tab, dep, "C-HPD-HOLE-EDGE", [hc.Name, hc.Which, P.G(hc.Net)],
                    at: hc.C, radius: hc.R + 2, obj: obj);
        }
        // Missing any hole is only a warning, because the pendant may still be hung by other
        // means.
        if (holes.Count == 0) c.Add("warn", "noHole", "h.on", "hang", "hole", "N-HPD-NO-HOLE", []);
        token.ThrowIfCancellationRequested();
        // ── 架桥与辐条连接 ──
        var connTargets = bridges.Select(b => (Kind: "bridge", b.Id, Name: P.Phrase("obj.bridge", b.Name),
                A: b.P0, B: b.P1, W: b.W, b.Prim, Field: HolidayPendantTemplateDefinition.BridgeFieldKey(b.Slot, "w")))
            .Concat(items.Where(it => it.Connect).Select(it => (Kind: "spoke", it.Id, Name: it.Name,
                A: it.Prim.P0, B: it.Prim.P1, W: it.Width, it.Prim, Field: "sn.w")))
            .ToList();
        // Bridges and connecting spokes are checked alike. Bridges report on their slot's width
        // field, spokes on "sn.w".
        var connChecks = new List<HolidayPendantConnCheck>();
        foreach (var (kind, id, name, pa, pb, w, prim, field) in connTargets)
        {
            var offPos = new List<HolidayPendantPrim>();
            // The piece itself is removed from the material so that the neck width is measured
            // against what it has to attach to.
            offPos.AddRange(pos.Where(q => q != prim));
            var offDom = new HolidayPendantDomainSet(offPos, neg);
            var (neckA, _, _) = HolidayPendantDomain.NeckAt(offDom, pa, pb, w, false);
            var (neckB, _, _) = HolidayPendantDomain.NeckAt(offDom, pa, pb, w, true);
            // Effective width is the smallest of the piece width and both end necks. For example,
            // w 1.5 with necks 2.0 and 0.9 gives 0.9, which is "thin".
            var anti = System.Math.Min(w, System.Math.Min(neckA, neckB));
            // Either end neck at or below Eps means that end attaches to nothing, so the piece is
            // "loose".
            var state = neckA <= Eps || neckB <= Eps ? "loose" : anti < 1.2 - Eps ? "thin" : "ok";
            connChecks.Add(new(kind, id, name, w,
                ((pa.Item1 + pb.Item1) / 2, (pa.Item2 + pb.Item2) / 2), neckA, neckB, anti, field, state));
        }
        model.ConnChecks = connChecks;
        foreach (var cc in connChecks)
        {
            var isBridge = cc.Kind == "bridge"; var grp = isBridge ? "bridge" : "snow";
            if (cc.State == "loose")
            {
                // The suffix selects the message: ".3" when both ends are loose, none when only
                // end A is loose, and ".2" when only end B is loose.
                var sfx = cc.LooseA && cc.LooseB ? ".3" : cc.LooseA ? "" : ".2";
                // For bridges, the width field's prefix up to the first dot is reused with ".x0"
                // or ".x1". A key "k.w" thus points to "k.x0" when end A is loose.
                var f = isBridge ? cc.Field[..cc.Field.IndexOf('.')] + (cc.LooseA ? ".x0" : ".x1") : cc.Field;
                c.Add("error", isBridge ? "bridgeLoose" : "spokeLoose", f, "shape", grp,
                    (isBridge ? "C-HPD-BRIDGE-LOOSE" : "C-HPD-SPOKE-LOOSE") + sfx, [cc.Name],
                    at: cc.At, radius: System.Math.Max(2, cc.W), obj: cc.Name);
            }
            else if (cc.State == "thin")
                c.Add("error", isBridge ? "neckThin" : "spokeThin", cc.Field, "shape", grp,
                    isBridge ? "C-HPD-NECK-THIN" : "C-HPD-SPOKE-THIN",
                    [cc.Name, P.G(cc.Neck), P.R(cc.W), P.G(cc.A), P.G(cc.B)],
                    at: cc.At, radius: System.Math.Max(2, cc.W), obj: cc.Name);
        }

        // ── 雕刻/凸字 层 ──
        if (engrave.Count > 0)
        {
            // Floor thickness is the body thickness minus engrave depth. For example, T 2 and dp
            // 0.9 leave 1.1, below the 1.2 mm minimum, so the floor is "thin".
            var floor = baseZ - engBand;
            model.Floor = new HolidayPendantFloor(baseZ, engBand, floor,
                engBand >= baseZ - Eps ? "through" : floor < 1.2 - Eps ? "thin" : "ok");
            if (engBand >= baseZ - Eps)
                c.Add("error", "engraveDeep", "c.dp", "shape", "depth", "C-HPD-ENGRAVE-DEEP", [P.R(engBand), P.R(baseZ)]);
            else if (floor < 1.2 - Eps)
                c.Add("error", "floorThin", "c.dp", "shape", "depth", "C-HPD-FLOOR-THIN", [P.G(floor), P.R(baseZ), P.R(engBand)]);
            // Engraving that falls outside the material removes nothing. Its area triggers a
            // warning on the y offset of the engraved text or pattern.
            var voidArea = HolidayPendantPlanar.AreaMm(HolidayPendantPlanar.Minus(engraveArea, mat));
            var engText = txtOn && txRole == "engrave";
            if (voidArea > 1e-6) c.Add("warn", "engraveVoid", engText ? "tx.y" : "pt.y", "shape", engText ? "text" : "pattern",
                "N-HPD-ENGRAVE-VOID", [P.R(voidArea, 2)]);
        }
        if (emboss.Count > 0)
        {
            // Support is measured against the top-layer material when engraving exists, and
            // against the whole material otherwise.
            var cover = engraveUnion ?? mat;
            var embText = txtOn && txRole == "emboss";
            var rows = new List<HolidayPendantEmboss>();
            foreach (var g in embRegions)
            {
                // Support is the region's overlap with the cover; overhang is the part outside the
                // material.
                var on = HolidayPendantPlanar.AreaMm(HolidayPendantPlanar.And(g.Paths, cover));
                var over = HolidayPendantPlanar.AreaMm(HolidayPendantPlanar.Minus(g.Paths, mat));
                var q = g.Point;
                // The region is named after the first emboss item that contains its sample point.
                var name = items.FirstOrDefault(it => it.Role == "emboss" && HolidayPendantDomain.PrimIn(it.Prim, q))?.Name
                    ?? P.Phrase("obj.emboss");
                rows.Add(new(g.Area, on, over, q, name));
            }
            model.EmbossChecks = rows;
            foreach (var e in rows)
            {
                // Zero support means the raised part would print in mid-air, which is an error.
                // Partial overhang is only a warning.
                if (e.Support <= 1e-6)
                    c.Add("error", "embossFloat", embText ? "tx.y" : "pt.y", "shape", embText ? "text" : "pattern",
                        "C-HPD-EMBOSS-FLOAT", [e.Source], at: e.Q, radius: 3, obj: P.Phrase("obj.embossOf", e.Source));
                else if (e.Over > 1e-6)
                    c.Add("warn", "embossOver", embText ? "tx.y" : "pt.y", "shape", embText ? "text" : "pattern",
                        "N-HPD-EMBOSS-OVER", [e.Source, P.R(e.Over, 2)], at: e.Q, radius: 3,
                        obj: P.Phrase("obj.embossOf", e.Source));
            }
        }
        // ── 镂空落空 ──
        var cuts = items.Where(it => it.Role == "cut").ToList();
        if (cuts.Count > 0)
        {
            // Cuts are measured against material with only holes removed, because removing the
            // cuts themselves would leave nothing to compare against.
            var offDom = new HolidayPendantDomainSet(pos, holes.Select(h => h.Prim).ToList());
            var offStack = ctx.Domain(offDom);
            // The part of the cut union lying outside that material cuts nothing and is reported
            // as a void.
            var occ = HolidayPendantPlanar.AreaMm(HolidayPendantPlanar.Minus(ctx.Union(cuts.Select(it => it.Prim), false),
                offStack));
            var cutText = txtOn && txRole == "cut";
            if (occ > 1e-6)
                c.Add("warn", "cutVoid", cutText ? "tx.role" : "pt.role", "shape",
                    cutText ? "text" : "pattern", "N-HPD-CUT-VOID", [P.R(occ, 2)]);
        }
        // ── 内容逼近孔缘 ──
        var contentItems = items.Where(it => it.Source != "snow" && it.Role is not ("solid" or "cut")).ToList();
        // Only engrave and emboss content from pattern or text is checked against the holes.
        // Snowflake items, solids and cuts are excluded.
        if (holes.Count > 0 && contentItems.Count > 0)
        {
            var top = ctx.Union(contentItems.Select(it => it.Prim), false);
            // Any overlap of this content with a hole is an error; a text-specific message is used
            // when text is on.
            var ov = HolidayPendantPlanar.AreaMm(HolidayPendantPlanar.And(top, holeUnion));
            var txtFld = txtOn ? "tx.y" : "pt.y";
            var txtDep = txtOn ? "text" : "pattern";
            if (ov > 1e-6)
            {
                if (txtOn)
                    c.Add("error", "contentHole", txtFld, "shape", txtDep, "C-HPD-CONTENT-HOLE",
                        [P.Phrase("role." + txRole), P.R(ov, 2)]);
                else
                    c.Add("error", "contentHole", txtFld, "shape", txtDep, "C-HPD-CONTENT-HOLE.2", [P.R(ov, 2)]);
            }
            else
            {
                // Without overlap, proximity is measured from each content vertex to each hole
                // edge, taken as centre distance minus radius. Edges between vertices are not
                // sampled.
                double bestD = double.PositiveInfinity;
                foreach (var h in holes)
                    foreach (var it in contentItems)
                        foreach (var ring in it.Prim.Rings)
                            foreach (var q in ring)
                                bestD = System.Math.Min(bestD,
                                    System.Math.Sqrt(System.Math.Pow(q.Item1 - h.C.Item1, 2) + System.Math.Pow(q.Item2 - h.C.Item2, 2)) - h.R);
                // Content closer than 1.2 mm to a hole edge gives a warning.
                if (bestD < 1.2 - Eps)
                    c.Add("warn", "contentNearHole", txtFld, "shape", txtDep, "N-HPD-CONTENT-NEAR-HOLE",
                        [P.G(bestD)]);
            }
        }
        // ── 文字超出排版框 ──
        if (txtOn && model.Text is { } layout && layout.Width > P.N(v, "tx.bw") + Eps)
            c.Add("info", "txtBox", "tx.bw", "shape", "text", "N-HPD-TXT-BOX",
                [P.R(layout.Width, 2), P.R(P.N(v, "tx.bw"), 2)]);
        token.ThrowIfCancellationRequested();
        // ── 网格与成品度量 ──
        var solidList = layersOk.Select(l => PlanterLayer.Prism(l.Tag, l.Tag, l.Z0, l.Z1, l.Paths)).ToList();
        // Each kept layer is extruded into a prism between its Z0 and Z1. Without layers no mesh
        // is built, and the mesh fields stay unset.
        if (solidList.Count > 0)
        {
            var solid = PlanterSolid.Build(solidList, true, token);
            model.Solid = solid;
            // The mesh actually used is the rule's variant of the solid mesh. Bounds, fingerprint,
            // placement and checks are all taken from that variant.
            var mesh = HolidayPendantGeometryRules.Variant(model.Rule, "body", solid.Mesh);
            model.Mesh = mesh;
            model.Drawable = mesh.TriangleIndices.Length > 0;
            var check = HolidayPendantMeshCheck.Analyze(mesh);
            model.MeshCheck = check;
            var (mn, mx) = PlanterGeometry.Bounds(mesh);
            model.Envelope = (mn, mx);
            model.Signature = PlanterGeometry.LocalFingerprint(mesh);
            // Placement moves the bounding box's x–y centre to the origin and its bottom to z 0.
            // For example, min (−10, −20, 0) and max (30, 20, 3) give the translation (−10, 0, 0).
            var ctr = new CadVector3((mn.X + mx.X) / 2, (mn.Y + mx.Y) / 2, mn.Z);
            model.Placement = new CadRigidPose(new CadVector3(-ctr.X, -ctr.Y, -ctr.Z),
                new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1));
            // Flags an envelope edge longer than 90 mm. The small epsilon keeps exactly 90 from
            // being flagged.
            model.Default90 = model.EnvelopeSize.Any(x => x > 90 + 1e-9);
            if (!check.Closed)
                c.Add("error", "meshOpen", null, "check", "status", "C-HPD-MESH-OPEN", [check.Open]);
            // The mesh counts as sound only when the mesh check is valid and every solid problem
            // is "mesh.touch". Only then are mesh components compared with the planar components.
            var meshOk = check.Valid && solid.Problems.All(x => x == "mesh.touch");
            if (meshOk && check.Components != compG.Count)
                c.Add("error", "solidMismatch", null, "check", "status", "C-HPD-SOLID-MISMATCH",
                    [check.Components, compG.Count]);
            else if (!meshOk)
            {
                // Collects the reasons why the mesh is invalid. Degenerate solid problems are
                // named only when no other reason was found, and at most two reasons are shown.
                var why = new List<string>();
                if (check.Duplicate > 0) why.Add(P.Phrase("mesh.dup", check.Duplicate));
                if (check.Open > 0) why.Add(P.Phrase("mesh.open", check.Open));
                if (check.Volume <= 0) why.Add(P.Phrase("mesh.volume"));
                if (why.Count == 0 && solid.Problems.Any(x => x != "mesh.touch"))
                    why.Add(P.Phrase("mesh.degenerate", solid.Problems.Count(x => x != "mesh.touch")));
                c.Add("error", "meshInvalid", null, "check", "status", "C-HPD-MESH-INVALID", [string.Join("；", why.Take(2))]);
            }
            else if (compG.Count == 1 && check.VerticalDuplicate > 0 && !HolidayPendantGenerator.MeshPassesGate(mesh, token))
            {
                // A single-component mesh with vertical duplicates still passes when the
                // generator's gate accepts it; otherwise it is reported as invalid.
                c.Add("error", "meshInvalid", null, "check", "status", "C-HPD-MESH-INVALID",
                    [P.Phrase("mesh.dup", check.VerticalDuplicate)]);
            }
            if (model.Default90)
                c.Add("info", "def90", "b.L", "shape", "body", "N-HPD-DEF90", [P.Size(model.EnvelopeSize)]);
            // 输出尺寸按装配姿态旋转后的外包盒
            model.OutputSize = PlanterGeometry.RotatedSize(mesh,
                HolidayPendantTemplateDefinition.PoseFrame(P.E(v, "out.pose"), P.Known(v, "out.rot") ? P.N(v, "out.rot") : 0));
        }
        // ── 挂绳路径 ──
        var rope = HolidayPendantPaths.Rope(v, rng); model.Rope = rope;
        // The fit receives Slabs as a callback so it can ask which layers exist at any x–y point
        // along the rope.
        var fit = HolidayPendantPaths.Fit(rope, holes, ax => Slabs(model, ax)); model.Fit = fit;
        var path = HolidayPendantPaths.Run(rope, fit, holes); model.Path = path;
        // With a known cap, path issues point to the cap's size fields; otherwise they point to
        // the rope diameter.
        var cap = rope.CapKind == "known";
        // Steps are reported in StepKeys order with error, warning or info level by state. The
        // proc key ties each issue to its step.
        foreach (var key in StepKeys)
        {
            if (!path.Steps.TryGetValue(key, out var step))
                continue;
            var label = P.Phrase("proc." + key);
            if (step.State == "hit")
                c.Add("error", "pathHit", cap ? "r.cD" : "r.d", "hang", "proc",
                    "C-HPD-PATH-HIT", [label, step.Label], proc: key);
            else if (step.State == "touch")
                c.Add("warn", "pathTouch", cap ? "r.cD" : "r.d", "hang", "proc",
                    "N-HPD-PATH-TOUCH", [label, step.Label], proc: key);
            else if (step.State == "unk")
                c.Add("info", "pathUnk", cap ? "r.cL" : "r.d", "hang", "proc", "N-HPD-PATH-UNK", [label, step.Label], proc: key);
        }
        // ── 穿绳配合 ──
        foreach (var fi in fit.Items)
        {
            // Target items ("tgt") report misses at the fitted hole. Other fit items report
            // collisions, touches and unknowns.
            if (fi.Type == "tgt")
            {
                if (fi.State == "hit")
                    c.Add("error", "ropeMiss", fi.Field, "hang", "rope", "C-HPD-ROPE-MISS", [fi.Name, fi.Why],
                        at: fit.Hole?.C, radius: (fit.Hole?.R ?? 0) + 2,
                        obj: P.Phrase("obj.hole", fit.Hole?.Name.Split('（')[0] ?? ""));
                else if (fi.State == "unk")
                    c.Add("info", "ropeTgtUnk", fi.Field, "hang", "rope", "N-HPD-ROPE-TGT-UNK", [fi.Name, fi.Why]);
            }
            else if (fi.State == "hit")
                c.Add("error", "ropeFit", fi.Field, "hang", "rope", "C-HPD-ROPE-FIT", [fi.Name, fi.Which ?? "", fi.Why],
                    at: fit.Hole?.C, radius: (fit.Hole?.R ?? 0) + 2, obj: fi.Name);
            else if (fi.State == "touch")
                c.Add("warn", "ropeTouch", fi.Field, "hang", "rope", "N-HPD-ROPE-TOUCH", [fi.Name, fi.Which ?? ""]);
            else if (fi.State == "unk")
                c.Add("info", "ropeUnk", fi.Field, "hang", "rope", "N-HPD-ROPE-UNK", [fi.Name, fi.Why]);
        }
        // The ropeOff and ropeRef notes come from the fit result and do not depend on the items
        // above.
        if (fit.Off)
            c.Add("info", "ropeOff", "r.use", "hang", "rope", "N-HPD-ROPE-OFF", []);
        if (fit.Ref is not null)
            c.Add("warn", "ropeRef", "r.hole", "hang", "rope", "N-HPD-ROPE-REF", [fit.Ref]);
        // This reminder is added on every run that reaches the end, right before the final status
        // is built.
        c.Add("info", "realUnverified", null, "check", "rec", "N-HPD-REAL-UNVERIFIED", []);
        HolidayPendantStatusBuilder.Build(model);
        return model;
    }

    /// <summary>z 向叠层：底层/顶层/凸起层在该点的内外、符号距离与最近边界。</summary>
    public static IReadOnlyList<HolidayPendantSlab> Slabs(HolidayPendantModel model, (double, double) ax)
    {
        // Returns an empty list for models that stopped before the domain was built.
        ArgumentNullException.ThrowIfNull(model);
        if (model.Body is not { } body || model.Domain is not { } dom) return [];
        var baseZ = body.T; var dp = model.Dp; var hh = model.Hh;
        // Rebuilds the layer stack of Evaluate from domain sets rather than polygons. The top
        // layer adds engrave primitives as negatives; the emboss layer is emboss primitives minus
        // holes.
        var layers = new List<(string Tag, string Name, double Z0, double Z1, HolidayPendantDomainSet Region)>
        {
            ("base", P.Phrase("layer.base"), 0, dp > 0 ? baseZ - dp : baseZ, dom),
        };
        if (dp > 0 && model.EngravePrims.Count > 0)
            layers.Add(("top", P.Phrase("layer.top"), baseZ - dp, baseZ, new(dom.Pos,
                [.. dom.Neg, .. model.EngravePrims])));
        if (hh > 0 && model.EmbossPrims.Count > 0)
            layers.Add(("emboss", P.Phrase("layer.emboss"), baseZ, baseZ + hh, new(model.EmbossPrims,
                [.. model.Holes.Select(h => h.Prim)])));
        var list = new List<HolidayPendantSlab>();
        // Layers thinner than Eps are skipped, as in Evaluate.
        foreach (var l in layers.Where(x => x.Z1 - x.Z0 > Eps))
        {
            var nr = HolidayPendantDomain.Nearest(l.Region, ax);
            var inIt = HolidayPendantDomain.InDomain(l.Region, ax);
            // Signed distance is negative inside and positive outside. It is positive infinity
            // when no boundary distance is finite, for example when the region has no edges.
            var sdf = !double.IsFinite(nr.D) ? double.PositiveInfinity
                : inIt ? -nr.D : nr.D;
            list.Add(new(l.Tag, l.Name, l.Z0, l.Z1, inIt, sdf, nr.P, BoundaryName(model, l.Tag, nr.E)));
        }
        return list;
    }

    /// <summary>
    /// Classifies the boundary element nearest a point. Negative sources become hole walls,
    /// engraving or cuts; positive sources become emboss, the body's inner or outer edge, a bridge,
    /// or content.
    /// </summary>
    public static string BoundaryName(HolidayPendantModel model, string tag, HolidayPendantElement? e)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (e is null) return P.Phrase("bnd.none");
        if (e.Neg)
        {
            var h = model.Holes.FirstOrDefault(x => x.Prim == e.Src);
            return h is not null ? P.Phrase("bnd.wall", h.Name.Split('（')[0])
                : model.EngravePrims.Any(q => q == e.Src) ? P.Phrase("bnd.engrave")
                : P.Phrase("bnd.cut");
        }
        if (tag == "emboss") return P.Phrase("bnd.emboss");
        var dom = model.Domain;
        // The first positive primitive is the body or ring. Part 'b' marks its inner edge and any
        // other part its outer edge.
        if (dom is not null && dom.Pos.Count > 0 && e.Src == dom.Pos[0])
            return P.Phrase(e.Part == 'b' ? "bnd.inner" : "bnd.outer");
        if (model.Bridges.Any(b => b.Prim == e.Src)) return P.Phrase("bnd.bridge");
        return P.Phrase("bnd.content");
    }

    /// <summary>
    /// Fills items and assetHoles from the pattern and text settings and records issues along the
    /// way. Returns true when something failed that makes geometry meaningless.
    /// </summary>
    static bool Content(Ctx c, IReadOnlyDictionary<string, TemplateParameterValue> v,
        HolidayPendantBody m, HolidayPendantInputs inputs, List<HolidayPendantContent> items,
        List<HolidayPendantHole> assetHoles, CancellationToken token)
    {
        var fail = false;
        var pattern = P.PatternSource(v);
        var s = P.N(v, "pt.s"); var px = P.N(v, "pt.x"); var py = P.N(v, "pt.y");
        var rot = P.N(v, "pt.rot"); var mir = P.B(v, "pt.mir"); var role = P.E(v, "pt.role");
        // Non-finite offsets or rotation fall back to 0. The size s is not defaulted here.
        if (!double.IsFinite(px)) px = 0; if (!double.IsFinite(py)) py = 0; if (!double.IsFinite(rot)) rot = 0;
        if (pattern == "snow6")
            items.AddRange(HolidayPendantShapes.Snow(v, m));
        else if (pattern == "svg")
        {
            // An SVG pattern needs both a chosen resource and a source whose content id matches
            // it. Otherwise a placeholder Svg record is stored and content fails.
            var res = P.SvgResource(v);
            if (res is null)
            {
                c.Add("error", "svgNone", "pt.src", "shape", "pattern", "C-HPD-SVG-NONE", []);
                fail = true;
            }
            else if (inputs.SvgSource is null || P.SvgContentId(inputs.SvgSource) != res.Id)
            {
                c.Add("error", "svgMissing", "pt.src", "shape", "pattern", "C-HPD-SVG-MISSING",
                    [res.Name.Length > 0 ? res.Name : res.Id]);
                c.M.Svg = new(res, false, null, 0, true, (0, 0), 0, 0, []);
                fail = true;
            }
            else
            {
                var r = ParseSvg(inputs.SvgSource, 0.002);
                foreach (var d in r.Diagnostics)
                {
                    // Reader diagnostics keep "info" as info, and every other level becomes a
                    // warning. Only errors without the exclusion marker use the ".2" code.
                    var level = d.Level == "info" ? "info" : "warn";
                    // 含「未计入」的是受控排除，不算硬错
                    var hard = d.Level == "error" && !d.Message.Contains("未计入", StringComparison.Ordinal);
                    c.Add(level, "svg." + d.Code, "pt.src", "shape", "pattern",
                        hard ? "N-HPD-SVG.2" : "N-HPD-SVG", [d.Message]);
                }
                var items0 = r.Items.Where(it => it.Fill && it.Rings.Count > 0 && it.Role != "aux").ToList();
                if (items0.Count == 0)
                {
                    c.Add("error", "svgEmpty", "pt.src", "shape", "pattern", "C-HPD-SVG-EMPTY", []);
                    c.M.Svg = new(res, true, r, 0, true, (0, 0), 0, r.Diagnostics.Count(d => d.Level != "info"), []);
                    fail = true;
                }
                else
                {
                    var b = Bounds(items0);
                    // Fits to size unless file units are chosen and known. For example, extents of
                    // 200 × 100 units with s 40 give k = 0.2 mm per unit; otherwise k is the
                    // file's mm per unit, or 1 if that is null.
                    var fitSize = P.E(v, "pt.unit") != "file" || !r.Units.UnitKnown;
                    var k = fitSize
                        ? s / System.Math.Max(b.maxX - b.minX, b.maxY - b.minY)
                        : r.Units.MmPerUnit ?? 1;
                    // 曲线扁平化随缩放而变：按本件实绘尺度复判公差
                    if (0.002 * k > 0.01)
                    {
                        var r2 = ParseSvg(inputs.SvgSource, 0.01 / k / 2);
                        var items2 = r2.Items.Where(it => it.Fill && it.Rings.Count > 0 && it.Role != "aux").ToList();
                        if (items2.Count == items0.Count) { items0 = items2; b = Bounds(items0); r = r2; }
                    }
                    // Items are centred on their bounding box before scaling, mirroring, rotating
                    // and offsetting.
                    var cx = (b.minX + b.maxX) / 2; var cy = (b.minY + b.maxY) / 2;
                    if (P.E(v, "pt.unit") == "file" && !r.Units.UnitKnown)
                        c.Add("info", "svgUnitFit", "pt.src", "shape", "pattern", "N-HPD-SVG-UNIT-FIT",
                            [P.R(s, 2)]);
                    (double, double) Tr((double X, double Y) q) => HolidayPendantShapes.Transform(
                        (q.X - cx, q.Y - cy), k, mir, rot, px, py);
                    // Counts diagnostics that are not info, stored on the Svg record.
                    var cap = r.Diagnostics.Count(d => d.Level != "info");
                    foreach (var it in items0)
                    {
                        token.ThrowIfCancellationRequested();
                        var kind = it.Role ?? role;
                        var shortId = it.Id.TrimStart('#');
                        // Hole-role items become asset holes only when they are circles; other
                        // hole shapes are errors. The id embeds eight characters of the resource
                        // id starting at index 4, so that id must be at least 12 characters long.
                        if (kind == "hole" && it.Circle is { } hc)
                        {
                            var hcc = Tr((hc.Cx, hc.Cy));
                            var rr = hc.R * k;
                            assetHoles.Add(new("asset:" + res.Id[4..12] + ":" + it.Id, P.Phrase("hole.asset",
                                shortId, res.Name.Length > 0 ? res.Name : P.Phrase("hole.assetName")),
                                "asset", hcc, rr, HolidayPendantPrim.Circle(hcc.Item1, hcc.Item2, rr)));
                        }
                        else if (kind == "hole") { c.Add("error", "svgHoleShape", "pt.src", "shape", "pattern", "C-HPD-SVG-HOLE-SHAPE", [it.Id]); fail = true; }
                        else
                        {
                            // Every ring is transformed point by point. The SVG fill rule sets the
                            // polygon flag, true for "nonzero".
                            var rings = it.Rings.Select(g => g.Select(Tr).ToArray()).ToList();
                            items.Add(new("pattern", "svg:" + it.Id, P.Phrase("obj.svg", shortId), kind,
                                HolidayPendantPrim.Poly(rings, it.Rule == "nonzero")));
                        }
                    }
                    // Records the scale, fit mode, drawn size in millimetres, item count,
                    // diagnostic count and asset holes for display.
                    c.M.Svg = new(res, true, r, k, fitSize,
                        ((b.maxX - b.minX) * k, (b.maxY - b.minY) * k), items0.Count, cap, assetHoles);
                }
            }
        }
        else if (pattern != "none")
        {
            // Built-in patterns are scaled by s directly, around their own origin, and use the
            // pattern role for their items.
            var (src, nameKey, rings) = HolidayPendantShapes.Builtin(pattern);
            items.Add(new("pattern", "pt:" + src, nameKey, role,
                HolidayPendantPrim.Poly([.. rings.Select(ring => ring.Select(q => HolidayPendantShapes.Transform(q, s, mir, rot, px, py)).ToArray())], true)));
        }
        if (P.TextOn(v))
        {
            var tx = inputs.Text;
            // With no text input, or no glyphs and no problems, glyphs were never requested. This
            // is reported as pending and counts as a failure.
            if (tx is null || tx.Main is null && tx.Problems.Count == 0)   // 未调度
            { c.Add("error", "glyph", "tx.s", "shape", "text", "C-HPD-GLYPH.4", [P.Phrase("glyph.pending")]); fail = true; }
            else if (tx.Problems.Count > 0)
            {
                // Each glyph problem maps to its own message by kind, and any problem fails
                // content.
                foreach (var p in tx.Problems)
                {
                    if (p.Kind == "missing") c.Add("error", "glyph", "tx.s", "shape", "text", "C-HPD-GLYPH", [CpName(p.Character)]);
                    else if (p.Kind == "noref") c.Add("error", "glyph", "tx.s", "shape", "text", "C-HPD-GLYPH.2",
                        [CpName(p.Character), p.Class == "cjk" ? P.Phrase("ref.cjk") : P.Phrase("ref.lat")]);
                    else if (p.Kind == "nofont") c.Add("error", "glyph", "tx.s", "shape", "text", "C-HPD-GLYPH.3", [CpName(p.Character)]);
                    else c.Add("error", "glyph", "tx.s", "shape", "text", "C-HPD-GLYPH.4", [p.Detail ?? p.Character]);
                }
                fail = true;
            }
            else
            {
                // The snapshot digest is stored so the view can tell whether the saved glyphs are
                // still current.
                c.M.TextFromSnapshot = tx.FromSnapshot;
                c.M.GlyphDigest = SnapshotDigest(tx);
                if (tx.FromSnapshot) c.Add("info", "fontSaved", "tx.f", "shape", "text",
                    "N-HPD-FONT-SAVED", [tx.FontName]);
                // A null layout adds no glyph items and is not counted as a failure.
                var layout = HolidayPendantShapes.LayoutText(tx.Main!, tx.References,
                    P.N(v, "tx.h"), P.N(v, "tx.sp"), P.N(v, "tx.x"), P.N(v, "tx.y"), P.N(v, "tx.rot"));
                c.M.Text = layout;
                if (layout is not null)
                {
                    if (layout.UnionChars.Count > 0)
                        c.Add("info", "glyphUnion", "tx.s", "shape", "text", "N-HPD-GLYPH-UNION",
                            [string.Join("、", layout.UnionChars.Distinct())]);
                    var textRole = P.E(v, "tx.role");
                    // Each laid-out glyph becomes one text item with the text role, built with the
                    // false polygon flag.
                    foreach (var g in layout.Glyphs)
                        items.Add(new("text", "tx:0/" + g.Index, P.Phrase("obj.glyph", g.Character), textRole,
                            HolidayPendantPrim.Poly(g.Rings, false)));
                }
            }
        }
        return fail;
    }

    /// <summary>
    /// Bounding box over every ring point of the items. Callers only pass non-empty lists, since
    /// Min and Max throw on an empty sequence.
    /// </summary>
    static (double minX, double maxX, double minY, double maxY) Bounds(IEnumerable<HolidayPendantSvgItem> items)
    {
        var pts = items.SelectMany(i => i.Rings).SelectMany(r => r).ToList();
        return (pts.Min(p => p.Item1), pts.Max(p => p.Item1), pts.Min(p => p.Item2), pts.Max(p => p.Item2));
    }

    /// <summary>
    /// Thin wrapper around the model being evaluated, so checks can append issues and set content
    /// fields. Issues keep the order in which they were added.
    /// </summary>
    sealed class Ctx
    {
        public Ctx(HolidayPendantModel m)
        {
            M = m;
        }

        public HolidayPendantModel M { get; }

        public HolidayPendantIssue Add(string level, string proto, string? field, string tab, string group,
            string phrase, object[] args, (double, double)? at = null, double? radius = null, string? obj = null,
            double? area = null, string? proc = null, string? code = null)
        {
            // Phrases without arguments are looked up through the plain overload.
            var text = args.Length == 0 ? P.Phrase(phrase) : P.Phrase(phrase, args);
            // An issue without a field has an empty dependency. Bridge fields always count as
            // "geo", and other fields take their template dependency.
            var dependency = field is null ? ""
                : HolidayPendantTemplateDefinition.BridgeFieldOf(field) is not null ? "geo"
                : HolidayPendantTemplateDefinition.FieldDependency(field);
            // An explicit code overrides the derived code. The dormant and fixture flags are set
            // from the protocol name alone.
            var issue = new HolidayPendantIssue(level, proto, code ?? NativeCode(level, proto), text, field, tab, group,
                dependency, proc, proto == "dormant", proto == "fixture")
            { At = at, Radius = radius, Subject = obj, Area = area };
            M.Issues.Add(issue);
            return issue;
        }
    }
}
