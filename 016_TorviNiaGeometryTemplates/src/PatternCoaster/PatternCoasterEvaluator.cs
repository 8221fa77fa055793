/*
 * Evaluates a coaster model from resolved inputs in a fixed pipeline and caches the results under
 * a composite string key. EvaluateCore checks the fields, builds the body outline and the pattern
 * items, and classifies each item against its host region. It then checks floor and rim
 * thicknesses, slices the height into slabs, links slab regions into connected components, meshes
 * them and runs the cup and support checks. Every finding goes through Ctx into model.Issues with
 * a code from NativeCode, and failed checks return the partial model early rather than throwing.
 * EvaluateCached and TryCached share one static FIFO-bounded cache, and the AsyncLocal test delay
 * applies only on cache misses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PatternCoaster
{
    /// <summary>PatternCoaster 的评估器（§6 eval / evalCup）。纯函数、可测、可取消；平面求交编排留 §6.6，此批编排管线。</summary>
    public static class PatternCoasterEvaluator
    {
        /// <summary>
        /// Shared across all callers and threads, with keys from CacheKey compared ordinally.
        /// Entries are never refreshed; they leave only by insertion-order eviction through
        /// CacheOrder.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PatternCoasterModel> Cache = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds, in insertion order, the keys that were actually stored in Cache. The front is the
        /// oldest and is evicted first once Cache holds more than CacheLimit entries.
        /// </summary>
        private static readonly ConcurrentQueue<string> CacheOrder = new();
        /// <summary>
        /// Storing a 49th distinct key dequeues and removes the oldest one, which brings the count
        /// back to 48.
        /// </summary>
        private const int CacheLimit = 48;

        /// <summary>浮点容差（mm，§6.1/IM-G0）。</summary>
        public const double Eps = 1e-7;

        /// <summary>
        /// Scoped to the async flow, so a delay set by one test does not slow evaluations on
        /// unrelated flows; null means no delay.
        /// </summary>
        private static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();

        /// <summary>proto → 原生事件码（phasil.md §5.2）：错误 C-、提示与状态 N-；人读短语零前缀独立维护；svg.* 前缀保留 SVG-。</summary>
        public static string NativeCode(string level, string proto)
            => proto.StartsWith("svg.", StringComparison.Ordinal)
                ? "N-CST-SVG-" + Kebab(proto[4..])
                : (level == "error" ? "C-CST-" : "N-CST-") + Kebab(proto);

        /// <summary>
        /// Upper-cases every character and puts a hyphen before each upper-case letter after the
        /// first. For example, "engraveThrough" becomes "ENGRAVE-THROUGH", so NativeCode("error",
        /// "engraveThrough") gives "C-CST-ENGRAVE-THROUGH". An "svg." prefix is stripped and mapped
        /// to "N-CST-SVG-" whatever the level.
        /// </summary>
        private static string Kebab(string s)
            => string.Concat(s.Select((c, i) => char.IsUpper(c) && i > 0 ? "-" + char.ToUpperInvariant(c) : char.ToUpperInvariant(c).ToString()));

        /// <summary>测试：每次真实评估前停顿（验证状态切换先于评估完成）。</summary>
        public static IDisposable SlowEvaluationForTests(TimeSpan delay)
        {
            // Saved so that disposal restores the previous delay instead of clearing it, which
            // keeps nested scopes correct when they are disposed innermost first.
            var before = SlowEvaluation.Value;
            SlowEvaluation.Value = delay;
            return new SlowScope(() => SlowEvaluation.Value = before);
        }

        /// <summary>有界缓存的正式入口：命中即返回；未命中评估后入缓存。</summary>
        public static PatternCoasterModel EvaluateCached(PatternCoasterInputs inputs, PatternCoasterDevice? device = null, CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(inputs);
            // Two calls share a model only when values, raw overrides, SVG identity, fixture,
            // device and rule epoch all match.
            var key = CacheKey(inputs, device);
            // A hit hands the same model instance to every caller. This includes models that carry
            // error issues, since Evaluate reports failures as issues and those models are cached
            // like any other.
            if (Cache.TryGetValue(key, out var hit)) return hit;
            // The test delay runs only on a miss and before evaluation, so a cached result is
            // never delayed.
            if (SlowEvaluation.Value is { } delay) Thread.Sleep(delay);
            // If the token is cancelled, this throws OperationCanceledException and nothing is
            // stored for the key.
            var model = Evaluate(inputs, device, token);
            // When another thread stored the same key first, TryAdd fails. This caller still
            // returns its own model, and the key is not enqueued again.
            if (Cache.TryAdd(key, model))
            {
                CacheOrder.Enqueue(key);
                // Evicts oldest-first until the count is back at CacheLimit; the loop also ends if
                // the queue runs dry.
                while (Cache.Count > CacheLimit && CacheOrder.TryDequeue(out var old))
                    Cache.TryRemove(old, out _);
            }
            return model;
        }

        /// <summary>宿主拖拽会话读取当前键的最新模型；没有成功评估时返回 null，不重新生成几何。</summary>
        public static PatternCoasterModel? TryCached(PatternCoasterInputs inputs, PatternCoasterDevice? device = null)
        {
            ArgumentNullException.ThrowIfNull(inputs);
            // Only looks up the key: a miss returns null and never starts an evaluation.
            return Cache.TryGetValue(CacheKey(inputs, device), out var hit) ? hit : null;
        }

        /// <summary>缓存键：规范化输入、SVG 身份、夹具、设备和规则 epoch 只在此处拼接一次（phasil §6.1）。</summary>
        public static string CacheKey(PatternCoasterInputs inputs, PatternCoasterDevice? device)
        {
            ArgumentNullException.ThrowIfNull(inputs);
            // Starts from the normalized key of the resolved values, and the parts below are
            // appended in a fixed order with fixed labels, giving the form
            // <values>|raw:a=1|raw:b=2|svg:-|fx:-|dev:<device key>|rule:<epoch>.
            var key = new System.Text.StringBuilder(PatternCoasterParameterResolver.InputKey(inputs.Values));
            // Raw overrides are sorted ordinally by key so that the same overrides give the same
            // key whatever the dictionary order; a null or empty Raw adds nothing.
            if (inputs.Raw is { Count: > 0 })
                foreach (var (k, v) in inputs.Raw.OrderBy(p => p.Key, StringComparer.Ordinal))
                    key.Append("|raw:").Append(k).Append('=').Append(v);
            // An absent SVG is written as "-"; otherwise the SVG's content id is appended, so
            // sources with the same id share a key.
            key.Append("|svg:").Append(inputs.SvgSource is null ? "-" : PatternCoasterParameterResolver.SvgContentId(inputs.SvgSource));
            // A null fixture falls back to PatternCoasterFixture.Current as in EvaluateCore, and
            // "-" is written when both are null.
            key.Append("|fx:").Append((inputs.Fixture ?? PatternCoasterFixture.Current)?.Key ?? "-");
            // A null device uses PatternCoasterDevice.Default, the same default EvaluateCore
            // applies, so null and the default device give the same key.
            key.Append("|dev:").Append((device ?? PatternCoasterDevice.Default).Key);
            // After the rule epoch changes, models built under the old epoch are no longer hit;
            // they leave the cache only through FIFO eviction.
            key.Append("|rule:").Append(PatternCoasterGeometryRules.Epoch);
            return key.ToString();
        }

        /// <summary>底座外包轮廓的三向尺寸（phasil §6.14 ENVELOPE 基准）。</summary>
        public static IReadOnlyList<double> EnvelopeOf(PatternCoasterModel g, double rotDeg)
        {
            ArgumentNullException.ThrowIfNull(g);
            var b = g.Body;
            // A circular body uses its footprint as is. Any other body is rebuilt as a rounded
            // rectangle from Fs.Hw, Fs.Hh and Fs.Rr, rotated by rotDeg in radians (90 becomes
            // π/2), before its box is taken.
            var (x0, x1, y0, y1) = PatternCoasterRegion.Box(b.Shape == "circle" ? b.Fs : PcShape.RRect(default, b.Fs.Hw, b.Fs.Hh, b.Fs.Rr, rotDeg * Math.PI / 180));
            // The box's width and depth are paired with the model's ZMax, which EvaluateCore sets
            // from the top of the highest slab.
            return [x1 - x0, y1 - y0, g.ZMax];
        }

        /// <summary>输出信封几何（phasil §6.14.2）：EVAL 关闭且无夹具/绕 Z 时沿用严格旋转包围盒；凹形状不可塞进矩形奇偶包围盒。</summary>
        public static IReadOnlyList<double> OutputEnvelope(PatternCoasterModel g, string pose, double rotDeg)
        {
            ArgumentNullException.ThrowIfNull(g);
            // Models that returned before meshing have no Mesh, so their envelope is reported as
            // zeros. These are models with bad geometry fields, shape errors, rejected candidates
            // or no slabs.
            if (g.Mesh is null || g.Body is null) return [0, 0, 0];
            // Exact envelopes come from the body outline; a NaN or infinite rotation is treated as
            // 0 degrees.
            if (g.EnvelopeExact) return EnvelopeOf(g, double.IsFinite(rotDeg) ? rotDeg : 0);
            // Used in the case EvaluateCore marks as not exact, where some item lies past the
            // footprint or a fixture is present. The mesh itself is then measured in the pose
            // frame.
            return PlanterGeometry.RotatedSize(g.Mesh, PatternCoasterTemplateDefinition.PoseFrame(pose, rotDeg));
        }

        /// <summary>评估纯管线（§6 eval）。失败时返回带错误事件的模型而不是抛异常。</summary>
        public static PatternCoasterModel Evaluate(PatternCoasterInputs inputs, PatternCoasterDevice? device = null, CancellationToken token = default)
            => EvaluateCore(inputs, device, null, token);

        /// <summary>按整改候选参数重新评估（phasil §6.15）；候选仍触发该问题时返回 null。</summary>
        internal static PatternCoasterModel? EvaluateCorrectionCandidate(
            PatternCoasterInputs inputs, string issueProto, PatternCoasterDevice device, CancellationToken token)
        {
            // Passing the issue proto lets EvaluateCore return before slab and mesh work as soon
            // as the candidate still raises that issue.
            var model = EvaluateCore(inputs, device, issueProto, token);
            // A model is returned only when no issue with that proto remains, whatever else it
            // reports; null means the candidate did not clear the issue.
            return model.Issues.Any(issue => issue.Proto == issueProto) ? null : model;
        }

        private static PatternCoasterModel EvaluateCore(
            PatternCoasterInputs inputs, PatternCoasterDevice? device, string? rejectIssueProto,
            CancellationToken token)
        {
            ArgumentNullException.ThrowIfNull(inputs);
            var v = inputs.Values;
            var fx = inputs.Fixture ?? PatternCoasterFixture.Current;   // §3.2 夹具只算净空
            // The model is created first so that Ctx can append issues to it from every stage; the
            // device falls back to the default as in CacheKey.
            var model = new PatternCoasterModel { Values = v, Raw = inputs.Raw, Rule = PatternCoasterGeometryRules.Current, Device = device ?? PatternCoasterDevice.Default, Fixture = fx, SvgSource = inputs.SvgSource };
            var ctx = new Ctx(model);
            // The same value goes to FieldErrors as svgUnitKnown and to DormantErrors, so both
            // checks see one SVG unit state.
            var svgBroken = PatternCoasterShapes.SvgUnitKnown(v, inputs.SvgSource);
            var rangeErrs = PatternCoasterParameterResolver.FieldErrors(v, raw: inputs.Raw, svgUnitKnown: svgBroken);
            // Only fields whose dependency is "geo" block geometry. Other out-of-range fields
            // become reference faults for the cup stage: if b.W and cu.x are bad and only b.W is
            // geo, ReferenceFieldsBad is [cu.x].
            var geoBad = rangeErrs.Where(e => PatternCoasterTemplateDefinition.FieldDependency(e.Key) == "geo").Select(e => e.Key).ToList();
            // §D.1.2 参照子层（cu.x/cu.ex/q.src）失真隔离：只消费值机失真集合，不持有 geoBad 定义权。
            model.ReferenceFieldsBad = [.. rangeErrs.Select(e => e.Key).Where(k => !geoBad.Contains(k))];
            // Every range error becomes an error issue on its field's tab and group, whether or
            // not it is geometric.
            foreach (var e in rangeErrs)
            {
                var (tab, grp) = PatternCoasterParameterResolver.PlaceOf(e.Key);
                ctx.Add("error", "range", e.Key, tab, grp, "C-CST-RANGE",
                    PatternCoasterParameterResolver.Label(e.Key), e.Message);
            }

            var dormant = PatternCoasterParameterResolver.DormantErrors(v, inputs.Raw, svgBroken);
            // One info issue covers all dormant fields. It is anchored to the first of them, and
            // its message lists every label joined by "、".
            if (dormant.Count > 0)
            {
                var (tab, grp) = PatternCoasterParameterResolver.PlaceOf(dormant[0]);
                ctx.Add("info", "dormant", dormant[0], tab, grp, "N-CST-DORMANT", string.Join("、", dormant.Select(PatternCoasterParameterResolver.Label)));
            }
            // §6.1.1 夹具数据错误已在服务层以错误级退出，评估器只为非法直接调用降级显示。
            if (fx is not null) ctx.Add("info", "fixture", null, "check", "status", "N-CST-FIXTURE", PatternCoasterParameterResolver.Phrase("fixture.prims", fx.Prims.Count));
            // Geometric field errors stop evaluation before the body is built, so Body, Items and
            // Mesh stay unset and only the status is assembled.
            if (geoBad.Count > 0)
            {
                model.GeometryFieldsBad = true;
                PatternCoasterStatusBuilder.Build(model, inputs.SvgSource);
                return model;
            }
            // Cancellation is checked only between stages, and each check throws instead of
            // returning a partial model.
            token.ThrowIfCancellationRequested();

            // 主体几何（§6.2 shp）
            var m = PatternCoasterShapes.Body(v);
            model.Body = m; // 宿主和吊挂可用轮廓在承载网前确定（pcSvgShape.Body）；局部范围仍由 model.Ca 单独给出
            // The corner radius may be at most half the shorter side: with W 80 and L 100 the
            // limit is 40, so Ro 40 passes and Ro 41 is an error.
            if (m.Shape == "rrect" && m.Ro > Math.Min(m.W, m.L) / 2 + Eps)
                ctx.Add("error", "outerR", "b.Ro", "shape", "body", "C-CST-OUTER-R", PatternCoasterParameterResolver.R(m.Ro, 3), PatternCoasterParameterResolver.R(Math.Min(m.W, m.L) / 2, 3));
            // A null inner shape is reported as an empty interior. For a circle the message quotes
            // D − 2·Bw, so D 90 and Bw 45 show 0.
            if (m.Is is null)
            {
                if (m.Shape == "circle") ctx.Add("error", "innerEmpty", "b.bw", "shape", "body", "C-CST-INNER-EMPTY", PatternCoasterParameterResolver.R(m.Bw, 3), PatternCoasterParameterResolver.R(m.D - 2 * m.Bw, 3));
                else ctx.Add("error", "innerEmpty", "b.bw", "shape", "body", "C-CST-INNER-EMPTY.2", PatternCoasterParameterResolver.R(m.Bw, 3), PatternCoasterParameterResolver.R(m.Iw, 3), PatternCoasterParameterResolver.R(m.Il, 3));
            }
            // A groove section needs both a rim width Bw and a groove height H above Eps, and each
            // one that is missing is a separate error.
            if (m.Section == "groove")
            {
                if (m.Bw <= Eps) ctx.Add("error", "grooveNoRim", "b.bw", "shape", "body", "C-CST-GROOVE-NO-RIM");
                if (m.H <= Eps) ctx.Add("error", "grooveNoH", "b.H", "shape", "body", "C-CST-GROOVE-NO-H");
            }

            // 模式、边缘规则与图案对象
            var mode = PatternCoasterParameterResolver.Mode(v);
            // Border placement counts only when a pattern mode is active; with mode "none", hostZ
            // stays at T.
            var border = mode != "none" && PatternCoasterParameterResolver.Position(v) == "border"; // 边缘规则（§6.3）
            model.Mode = mode; model.Border = border;
            // Border placement needs a band and a present inner shape; when Is is null, the
            // innerEmpty error above already covers the body.
            if (border && !m.Band && m.Is is not null) ctx.Add("error", "noBand", "pt.pos", "cup", "pattern", "C-CST-NO-BAND");
            var svgNotes = new List<PatternCoasterShapeNote>();
            // Items are built against the body computed above, and SVG problems come back as notes
            // rather than exceptions.
            var items = model.Items = PatternCoasterShapes.Items(v, m, inputs.SvgSource, svgNotes, out var svgInfo, out var dots); // 主体已建，避免重算
            model.Svg = svgInfo; model.DotsMid = dots;
            // Every SVG note is attached to pt.src with its own level, so an error-level note
            // whose proto is not "range" also stops the pipeline below.
            foreach (var n in svgNotes) ctx.Add(n.Level, n.Proto, "pt.src", "cup", "pattern", n.Phrase, n.Args);
            // Any shape or SVG error reported so far stops evaluation before height bands and mesh
            // work; range errors on reference fields do not. Only the status is built.
            if (model.Issues.Any(i => i.Level == "error" && i.Proto != "range")) { PatternCoasterStatusBuilder.Build(model, inputs.SvgSource); return model; }
            token.ThrowIfCancellationRequested();

            // 高度带（§6.4 zz/floorL/floorX）
            var T = m.T; var H = m.H;
            // With T 3 and H 2, hostZ is 5 under border placement and 3 otherwise.
            var hostZ = border ? T + H : T; // band 站在 base+rim 的台阶面上（REV.3 C4-5）
            // E and Hh are read only in their own mode and are zero otherwise, so later height
            // math never picks up a value from the inactive mode.
            var E = mode == "engrave" ? PatternCoasterParameterResolver.N(v, "pt.e") : 0.0;
            var Hh = mode == "emboss" ? PatternCoasterParameterResolver.N(v, "pt.h") : 0.0;
            model.HostZ = hostZ; model.E = E; model.Hh = Hh;
            var hostChecks = new List<PatternCoasterHostCheck>();
            foreach (var it in items)
            {
                // cW is the item's clearance against the footprint; a value below −Eps classifies
                // the item as out.
                var (cW, _) = PatternCoasterRegion.ClX(it.S, m.Fs); // border + groove 的底座条件是 footprint（§6.3）
                string state; double margin;
                string reason;
                // Inside placement: the margin is the clearance to the inner region, and a
                // clearance of at least −Eps is ok. Otherwise the item is out if it passes the
                // footprint, cross for a groove and band for a flat section. Example: clIn −0.5
                // with cW 2 on a groove gives "cross", with a reason quoting 0.5.
                if (!border) { var (clIn, _) = PatternCoasterRegion.ClX(it.S, m.Is); margin = clIn; state = clIn >= -Eps ? "ok" : cW < -Eps ? "out" : m.Section == "groove" ? "cross" : "band"; reason = state == "ok" ? PatternCoasterParameterResolver.Phrase("host.okInner", PatternCoasterParameterResolver.G(clIn)) : state == "out" ? PatternCoasterParameterResolver.Phrase("host.out", PatternCoasterParameterResolver.G(-cW)) : state == "cross" ? PatternCoasterParameterResolver.Phrase("host.crossInner", PatternCoasterParameterResolver.G(-clIn)) : PatternCoasterParameterResolver.Phrase("host.bandInner", PatternCoasterParameterResolver.G(-clIn)); }
                else { var (sep, _) = PatternCoasterRegion.SepX(it.S, m.Is); margin = Math.Min(cW, sep); state = cW < -Eps ? "out" : sep < -Eps ? m.Section == "groove" ? "cross" : "band" : "ok"; reason = state == "ok" ? PatternCoasterParameterResolver.Phrase("host.okBorder", PatternCoasterParameterResolver.G(cW), PatternCoasterParameterResolver.G(sep)) : state == "out" ? PatternCoasterParameterResolver.Phrase("host.out", PatternCoasterParameterResolver.G(-cW)) : state == "cross" ? PatternCoasterParameterResolver.Phrase("host.crossBorder", PatternCoasterParameterResolver.G(-sep)) : PatternCoasterParameterResolver.Phrase("host.bandBorder", PatternCoasterParameterResolver.G(-sep)); }
                hostChecks.Add(new(it.Id, it.Name, it.At, margin, state, reason));
            }
            model.HostChecks = hostChecks;
            // Out and cross raise errors, band raises only an info issue and ok raises nothing.
            // Cross points to pt.pos under border placement and to pt.x otherwise.
            foreach (var q in hostChecks)
            {
                var obj = PatternCoasterParameterResolver.Phrase("obj.pattern", q.Name);
                if (q.State == "out") ctx.Add("error", "patOut", "pt.x", "cup", "pattern", "C-CST-PAT-OUT", new object[] { q.Name, q.Why }, at: q.At, radius: 3, obj: obj);
                else if (q.State == "cross") ctx.Add("error", "hostCross", border ? "pt.pos" : "pt.x", "cup", "pattern", "C-CST-HOST-CROSS", new object[] { q.Name, q.Why }, at: q.At, radius: 3, obj: obj);
                else if (q.State == "band") ctx.Add("info", "hostBand", "pt.pos", "cup", "pattern", "N-CST-HOST-BAND", new object[] { q.Name, q.Why }, at: q.At, radius: 3, obj: obj);
            }
            // Candidate floor levels, starting with the base thickness; the lowest of them becomes
            // the floor minimum.
            var floorL = new List<(string, double)> { (PatternCoasterParameterResolver.Phrase("floor.base"), T) };
            // Set only when an engraving leaves a floor beneath the cut.
            double? floorX = null;
            if (mode == "engrave")
            {
                // A bordered groove with T 3 and H 2 starts the engraving at 5; every other case
                // starts at T.
                var entryZ = border && m.Section == "groove" ? T + H : T; // groove 的雕刻从槽环底面开始
                // When E is below H − Eps on a bordered groove, the rim is lowered to H − E
                // instead of an engraved floor being recorded. H 2 and E 1.5 give RimLow 0.5, and
                // no floor level is added.
                if (border && m.Section == "groove" && E < H - Eps)
                {
                    // 镂空（§6.5）：雕刻深度超过槽深 → 同步降落槽环；体为布尔差，不再是预制带（REV.3 C4-6）。
                    model.RimLow = H - E;
                    ctx.Add("info", "rimLowered", "pt.e", "cup", "pattern", "N-CST-RIM-LOWERED", PatternCoasterParameterResolver.R(E, 3), PatternCoasterParameterResolver.R(H, 3), PatternCoasterParameterResolver.G(H - E));
                }
                else
                {
                    // The floor left under the engraving: entryZ 3 with E 2 leaves 1, which is
                    // below the 1.5 mm minimum.
                    var fx2 = entryZ - E; floorL.Add((PatternCoasterParameterResolver.Phrase("floor.engrave"), fx2)); floorX = fx2;
                    // Depths at or past the entry face are through-cuts. Within Eps of entryZ the
                    // plain phrase is used; a deeper cut uses the .2 phrase quoting the excess, so
                    // E 3.5 at entryZ 3 quotes 0.5.
                    if (E >= entryZ - Eps)
                    {
                        if (Math.Abs(E - entryZ) <= Eps) ctx.Add("error", "engraveThrough", "pt.e", "cup", "pattern", "C-CST-ENGRAVE-THROUGH", PatternCoasterParameterResolver.R(E, 3), PatternCoasterParameterResolver.R(entryZ, 3));
                        else ctx.Add("error", "engraveThrough", "pt.e", "cup", "pattern", "C-CST-ENGRAVE-THROUGH.2", PatternCoasterParameterResolver.R(E, 3), PatternCoasterParameterResolver.R(entryZ, 3), PatternCoasterParameterResolver.G(E - entryZ));
                    }
                    else if (fx2 < 1.5 - Eps) ctx.Add("error", "floorThin", "pt.e", "cup", "pattern", "C-CST-FLOOR-THIN", PatternCoasterParameterResolver.G(fx2), PatternCoasterParameterResolver.R(entryZ, 3), PatternCoasterParameterResolver.R(E, 3));
                    // groove 的雕刻止于槽环上沿
                    if (border && m.Section == "groove")
                    {
                        // The thinnest rim wall left by the items. cutX is the smallest separation
                        // from the inner region, cutY the smallest clearance to the footprint, and
                        // cutT the larger of the two. cutX 0.8 and cutY 1.2 give cutT 1.2, which
                        // is under 1.5, so rimCut is raised.
                        var cutX = items.Min(it => PatternCoasterRegion.Sep(it.S, m.Is));
                        var cutY = items.Min(it => PatternCoasterRegion.Cl(it.S, m.Fs));
                        var cutT = Math.Max(cutX, cutY);
                        model.RimCut = new(cutX, cutY, cutT);
                        if (cutT < 1.5 - Eps)
                            ctx.Add("error", "rimCut", "pt.e", "cup", "pattern", "C-CST-RIM-CUT", new object[] { PatternCoasterParameterResolver.R(E, 3), PatternCoasterParameterResolver.R(H, 3), PatternCoasterParameterResolver.G(cutX), PatternCoasterParameterResolver.G(cutY), PatternCoasterParameterResolver.G(cutT) }, obj: PatternCoasterParameterResolver.Phrase("obj.rim"));
                    }
                }
            }
            // A base thinner than 1.5 is an error in every mode, separately from the
            // engraved-floor check above.
            if (T < 1.5 - Eps) ctx.Add("error", "floorThin", "b.T", "shape", "body", "C-CST-FLOOR-THIN.2", PatternCoasterParameterResolver.R(T, 3));
            // The floor minimum is the lowest entry in floorL, so an engraved floor of 1 over a
            // base of 3 yields 1.
            model.Floor = new PatternCoasterFloor(T, floorL, floorL.Min(x => x.Item2), floorX);
            if (m.Section == "groove") // §6.4 rimDw / 板厚规则
            {
                // RimState is recorded for every groove. Bw is above Eps here, because grooveNoRim
                // is an error that already returned earlier.
                model.RimState = m.Bw < 1.5 - Eps ? "thin" : "ok";
                if (m.Bw < 1.5 - Eps && m.Bw > Eps) ctx.Add("error", "rimThin", "b.bw", "shape", "body", "C-CST-RIM-THIN", new object[] { PatternCoasterParameterResolver.R(m.Bw, 3) }, obj: PatternCoasterParameterResolver.Phrase("obj.rim"));
            }
            token.ThrowIfCancellationRequested();
            // 宿主轮廓与承载分类已经是可见闭区域；若签名语言下一步需要挖透槽问题，
            // 先返回这份无网格模型，避免只为丢弃候选而重建实体并重跑支撑图。
            if (rejectIssueProto is not null && model.Issues.Any(issue => issue.Proto == rejectIssueProto))
                return model;

            // Reads HostZ, E, Hh and Mode from the model, so these must be assigned before this
            // call; it fills model.Slabs.
            BuildSlabs(model, m, items, fx, token);
            var slabs = model.Slabs;
            // Without any slab there is nothing to mesh, so the model returns with the empty error
            // and its status.
            if (slabs.Count == 0) { ctx.Add("error", "empty", "pt.e", "cup", "pattern", "C-CST-EMPTY"); PatternCoasterStatusBuilder.Build(model, inputs.SvgSource); return model; }
            // The top of the highest slab; EnvelopeOf and the cup height check read it.
            model.ZMax = slabs.Max(s => s.Z1);

            // 连通（§6.6.2）：带水平连接 + 相邻带垂直重叠（正式 switch 前的签名 L0；真求布尔差由生成层做）。
            var nodes = new List<(int li, HolidayPendantRegion r)>();
            // Each region of each slab becomes a node tagged with its slab index. Nodes are
            // appended bottom slab first, which lets the pair loop require lc == la + 1.
            for (var i = 0; i < slabs.Count; i++) foreach (var r in slabs[i].Regions) nodes.Add((i, r));
            // Union-find parents; Find compresses the path as it climbs to the root.
            var par = Enumerable.Range(0, nodes.Count).ToArray();
            int Find(int i) => par[i] == i ? i : (par[i] = Find(par[i]));
            var links = 0;
            // All pairs are tested, but only regions in consecutive slabs can join, and only when
            // the top of one equals the bottom of the next within 1e-12. A skipped interval
            // between two slabs therefore breaks vertical contact.
            for (var a = 0; a < nodes.Count; a++) for (var c = a + 1; c < nodes.Count; c++)
                {
                    var (la, ra) = nodes[a]; var (lc, rc) = nodes[c];
                    if (lc != la + 1 || Math.Abs(slabs[la].Z1 - slabs[lc].Z0) > 1e-12) continue;
                    var (ax0, ax1, ay0, ay1) = ra.Box; var (bx0, bx1, by0, by1) = rc.Box;
                    // Cheap box rejection comes first; boxes that merely touch still go on to the
                    // exact overlap test.
                    if (ax1 < bx0 || bx1 < ax0 || ay1 < by0 || by1 < ay0) continue;
                    // The overlap must exceed 1e-6 mm², so regions that share only an edge or a
                    // point stay separate.
                    if (HolidayPendantPlanar.AreaMm(HolidayPendantPlanar.And(ra.Paths, rc.Paths)) <= 1e-6) continue;
                    // links counts every overlapping pair, including pairs whose nodes were
                    // already in the same component.
                    links++; par[Find(a)] = Find(c);
                }
            // Each component is located at the point of its largest-area region. Its volume sums
            // area times slab thickness, so area 100 over a 3 mm slab adds 300. It also keeps the
            // union of the region boxes and the z span of its slabs.
            var comps = nodes.Select((_, i) => i).GroupBy(Find)
                .Select(gr => { var ns = gr.Select(i => nodes[i]).ToList(); var rep = ns.OrderByDescending(x => x.r.Area).First(); double minX = ns.Min(x => x.r.Box.Item1), maxX = ns.Max(x => x.r.Box.Item2), minY = ns.Min(x => x.r.Box.Item3), maxY = ns.Max(x => x.r.Box.Item4); return new PatternCoasterComponent(rep.r.Point, ns.Sum(x => x.r.Area * (slabs[x.li].Z1 - slabs[x.li].Z0)), rep.r.Area, (minX, maxX, minY, maxY), ns.Min(x => slabs[x.li].Z0), ns.Max(x => slabs[x.li].Z1)); })
                .OrderByDescending(x => x.Volume).ToList();
            model.Components = comps; model.Links = links;
            // Components are sorted by volume, so the largest counts as the body and every other
            // one is raised as an island at its location.
            foreach (var c in comps.Skip(1)) ctx.Add("error", "island", mode == "engrave" ? "pt.e" : "pt.x", "cup", "pattern", "C-CST-ISLAND",
                new object[] { PatternCoasterParameterResolver.R(c.Q.Item1, 1), PatternCoasterParameterResolver.R(c.Q.Item2, 1), PatternCoasterParameterResolver.R(c.Z0, 2), PatternCoasterParameterResolver.R(c.Z1, 2), PatternCoasterParameterResolver.R(c.Volume, 2) },
                at: c.Q, radius: 3, obj: PatternCoasterParameterResolver.Phrase("obj.island"));
            token.ThrowIfCancellationRequested();

            // Each slab becomes a prism from Z0 to Z1 over its paths, with its tag used for both
            // name arguments.
            var layers = slabs.Select(l => PlanterLayer.Prism(l.Tag, l.Tag, l.Z0, l.Z1, l.Paths)).ToList();
            var typed = PlanterSolid.Build(layers, terminating: true, token);
            model.Solid = typed;
            // The built mesh passes through the rule's "body" variant first, so the checks, bounds
            // and signature below all see that same mesh.
            var bodyForm = PatternCoasterGeometryRules.Variant(model.Rule, "body", typed.Mesh);
            // Drawable only when the mesh has at least one triangle.
            model.Mesh = bodyForm; model.Drawable = bodyForm.TriangleIndices.Length > 0;
            var mc = HolidayPendantMeshCheck.Analyze(bodyForm);
            model.MeshCheck = mc;
            var (e0, e1) = PlanterGeometry.Bounds(bodyForm);
            model.MeshEnvelope = (e0, e1); // 主体体的严格三维包络（phasil §0.1.3 几何证据）；逐件外包不是体的包络
            model.Signature = PlanterGeometry.LocalFingerprint(bodyForm);
            // body-local 垫片脚与成型体下沿对齐；不得把圆形 footprint 中心当成体中心（phasil §P2）。
            var anchor = new CadVector3((e0.X + e1.X) / 2, (e0.Y + e1.Y) / 2, e0.Z);
            // Identity axes, with a translation that moves the anchor to the origin.
            model.Placement = new CadRigidPose(new CadVector3(-anchor.X, -anchor.Y, -anchor.Z), new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1));
            // An item outside the footprint or any fixture can reach past the body outline, so the
            // envelope then comes from the mesh bounds instead.
            var touchesContour = hostChecks.Any(x => x.State == "out") || fx is not null;
            model.EnvelopeExact = !touchesContour;
            model.EnvelopeSize = touchesContour
                ? [e1.X - e0.X, e1.Y - e0.Y, e1.Z - e0.Z]
                : EnvelopeOf(model, 0);
            // Flags any envelope side above 90 mm; the 1e-9 slack keeps an exact 90 from tripping
            // on rounding.
            model.Default90 = model.EnvelopeSize.Any(x => x > 90.000000001);
            // 合法退化（网格净化全寻址，只剩站立端盖共点）为 mesh.touch：生成期已断言四项全过，展示态报告里它就是"网格有效"（REV.3 C4-3）。
            if (!mc.Closed) ctx.Add("error", "meshOpen", null, "check", "status", "C-CST-MESH-OPEN", mc.Open);
            // Healthy means the mesh check is valid and the builder reported no problem other than
            // mesh.touch.
            var meshHealthy = mc.Valid && typed.Problems.All(x => x == "mesh.touch");
            // For a healthy mesh, the mesh's component count must equal the number of slab-graph
            // components; any difference is raised as a separate error.
            if (meshHealthy && mc.Components != comps.Count)
                // 零差网格 + 零焊点 + 闭合 + 定向 ⇒ 边界面二次正规化段 == 带件连通图分量是恒等式；
                // 与此不同即净化器本身的不变量被破坏，不再让 CSG 静默吃掉"二valid算法不一致"（phasil.md §3.3）。
                ctx.Add("error", "solidMismatch", null, "check", "status", "C-CST-SOLID-MISMATCH", mc.Components, comps.Count);
            else if (!meshHealthy)
            {
                // At most two reasons are shown. The degenerate-problem reason is used only when
                // no duplicate, open or volume reason applies.
                var parts = new List<string>();
                if (mc.Duplicate > 0) parts.Add(PatternCoasterParameterResolver.Phrase("mesh.dup", mc.Duplicate));
                if (mc.Open > 0) parts.Add(PatternCoasterParameterResolver.Phrase("mesh.open", mc.Open));
                if (mc.Volume <= 0) parts.Add(PatternCoasterParameterResolver.Phrase("mesh.volume"));
                if (parts.Count == 0 && typed.Problems.Any(x => x != "mesh.touch"))
                    parts.Add(PatternCoasterParameterResolver.Phrase("mesh.degenerate", typed.Problems.Count(x => x != "mesh.touch")));
                ctx.Add("error", "meshInvalid", null, "check", "status", "C-CST-MESH-INVALID", string.Join("；", parts.Take(2)));
            }
            else if (comps.Count == 1 && mc.VerticalDuplicate > 0 && !PatternCoasterGenerator.MeshPassesGate(bodyForm, token))
                ctx.Add("error", "meshInvalid", null, "check", "status", "C-CST-MESH-INVALID", PatternCoasterParameterResolver.Phrase("mesh.dup", mc.VerticalDuplicate));
            // The oversize note points to the diameter field for circles and to the width field
            // otherwise.
            if (model.Default90) ctx.Add("info", "def90", m.Shape == "circle" ? "b.D" : "b.W", "shape", "body", "N-CST-DEF90", PatternCoasterParameterResolver.Size(model.EnvelopeSize));
            // The rotation defaults to 0 when out.rot is not known.
            var (pose, rot) = (PatternCoasterParameterResolver.E(v, "out.pose"), PatternCoasterParameterResolver.Known(v, "out.rot") ? PatternCoasterParameterResolver.N(v, "out.rot") : 0.0);
            // Depends on Mesh and EnvelopeExact, both assigned above.
            model.OutputSize = OutputEnvelope(model, pose, rot);
            token.ThrowIfCancellationRequested();
            // Runs last, because the cup checks read ZMax, Body and the reference-field faults
            // gathered earlier.
            model.Cup = CupEval(model, ctx, token);
            // Added to every model that reaches the end of the pipeline, after the cup issues.
            ctx.Add("info", "realUnverified", null, "check", "rec", "N-CST-REAL-UNVERIFIED"); // §3.2 物理真值边界（phasil §0.1.6）
            PatternCoasterStatusBuilder.Build(model, inputs.SvgSource);
            return model;
        }

        /// <summary>按高度断点切分带件（§6.6）：每个区间由平面域求正负原语得到区域。</summary>
        private static void BuildSlabs(PatternCoasterModel model, PatternCoasterBody m, IReadOnlyList<PatternCoasterItem> items, PatternCoasterFixture? fixture, CancellationToken token)
        {
            var T = m.T; var H = m.H;
            var hostZ = model.HostZ; var E = model.E; var Hh = model.Hh;
            var mode = model.Mode;
            // Height breakpoints: ground, the base top, the rim top when H is positive, the
            // engraving floor clamped at 0, the emboss top and each fixture primitive's z bounds.
            var cuts = new List<double> { 0, T };
            if (H > Eps) cuts.Add(T + H);
            if (mode == "engrave") cuts.Add(Math.Max(0, hostZ - E));
            if (mode == "emboss") cuts.Add(hostZ + Hh);
            if (fixture is not null)
                foreach (var p in fixture.Prims) { cuts.Add(p.Item4); cuts.Add(p.Item5); }
            // Rounding to 12 decimals merges near-equal cuts before they are deduplicated and
            // sorted. T 3, H 2 and a bordered engraving with E 1 give hostZ 5 and zs 0, 3, 4, 5.
            var zs = cuts.Select(x => Math.Round(x, 12)).Distinct().Order().ToList();

            // Every primitive the loop may hand to Domain is registered before Seal: outer, the
            // rim when H is positive, item positives only for emboss, item negatives flagged true
            // only for engrave, and the fixture shapes.
            var planar = new HolidayPendantPlanar();
            var outer = HolidayPendantPrim.Poly(PatternCoasterRegion.MeshRings(m.Fs, false), true);
            // The rim is the footprint minus the inner region; it is null when there is no inner
            // region.
            var rim = m.Is is null ? null : HolidayPendantPrim.Diff(outer, HolidayPendantPrim.Poly(PatternCoasterRegion.MeshRings(m.Is, true), true));
            // Each item yields a positive and a negative primitive from the same shape, differing
            // only in the MeshRings flag.
            var pos = items.Select(it => HolidayPendantPrim.Poly(PatternCoasterRegion.MeshRings(it.S, false), true)).ToList();
            var neg = items.Select(it => HolidayPendantPrim.Poly(PatternCoasterRegion.MeshRings(it.S, true), true)).ToList();
            // Fixture shapes are circles built from Item1, Item2 and Item3, while Item4 and Item5
            // serve as the z cuts added above.
            var fixturePrims = fixture?.Prims.Select(p => (Prim: p, Shape: HolidayPendantPrim.Poly(PatternCoasterRegion.MeshRings(PcShape.Circle((p.Item1, p.Item2), p.Item3), false), true))).ToList() ?? new();
            planar.Register(outer, false);
            if (rim is not null && H > Eps) planar.Register(rim, false);
            if (mode == "emboss") foreach (var p in pos) planar.Register(p, false);
            if (mode == "engrave") foreach (var p in neg) planar.Register(p, true);
            foreach (var f in fixturePrims) planar.Register(f.Shape, false);
            // Sealed once, so every slab queries the same planar set.
            planar.Seal(token);

            // The band outline, shared by every slab.
            var band = m.Is is null ? null : PcShape.Dif(m.Fs, m.Is);
            var slabs = new List<PatternCoasterSlab>();
            for (var i = 0; i + 1 < zs.Count; i++)
            {
                // Each interval is classified by its midpoint, so a layer applies when the
                // midpoint lies in that layer's half-open range.
                double z0 = zs[i], z1 = zs[i + 1], mid = (z0 + z1) / 2;
                // Skips slivers that are no thicker than Eps.
                if (z1 - z0 <= Eps) continue;
                var plus = new List<HolidayPendantPrim>();
                var minus = new List<HolidayPendantPrim>();
                var posS = new List<PatternCoasterPos>();
                var negS = new List<PcShape>();
                var tags = new List<string>();
                // With zs 0, 3, 4, 5 from the example above, [0,3] is base, [3,4] is rim, and
                // [4,5] is rim with the items subtracted.
                if (mid < T)
                {
                    plus.Add(outer);
                    posS.Add(new PatternCoasterPos("S", m.Fs, PatternCoasterParameterResolver.Phrase("layer.base"), false));
                    tags.Add("base");
                }
                if (H > Eps && rim is not null && mid >= T && mid < T + H)
                {
                    plus.Add(rim);
                    posS.Add(new PatternCoasterPos("band", (PcShape?)null, PatternCoasterParameterResolver.Phrase("layer.rim"), false));
                    tags.Add("rim");
                }
                // Emboss adds every item between hostZ and hostZ + Hh.
                if (mode == "emboss" && mid >= hostZ && mid < hostZ + Hh)
                {
                    plus.AddRange(pos);
                    foreach (var it in items) posS.Add(new PatternCoasterPos("S", it.S, PatternCoasterParameterResolver.Phrase("layer.embItem", it.Name), true));
                    tags.Add("emb");
                }
                // Engrave subtracts every item from hostZ − E up to hostZ.
                if (mode == "engrave" && mid >= hostZ - E && mid < hostZ)
                {
                    minus.AddRange(neg);
                    negS.AddRange(items.Select(it => it.S));
                    tags.Add("eng");
                }
                // Fixture primitives add material in their own z range, whatever the pattern mode.
                foreach (var (p, shape) in fixturePrims)
                {
                    if (mid >= p.Item4 && mid < p.Item5)
                    {
                        plus.Add(shape);
                        posS.Add(new PatternCoasterPos("S", PcShape.Circle((p.Item1, p.Item2), p.Item3), PatternCoasterParameterResolver.Phrase("layer.fixture"), false));
                        tags.Add("fx");
                    }
                }
                // Intervals with nothing to add are skipped, since subtraction alone never makes a
                // slab.
                if (plus.Count == 0) continue;
                token.ThrowIfCancellationRequested();
                // Subtracts the negative primitives from the positive ones against the sealed
                // planar set.
                var paths = planar.Domain(new HolidayPendantDomainSet(plus, minus));
                var regions = HolidayPendantPlanar.Regions(paths);
                // An interval whose material is fully cut away yields no slab, and the gap it
                // leaves also blocks vertical links across it.
                if (regions.Count == 0) continue;
                // Tag priority: emboss alone gives "emb"; any rim gives "rim" or "rim+emb";
                // otherwise an engraving gives "base-eng", and anything else, including
                // fixture-only intervals, gives "base".
                var tag = tags.Contains("emb") && !tags.Contains("rim") && !tags.Contains("base") ? "emb" : tags.Contains("rim") ? tags.Contains("emb") ? "rim+emb" : "rim" : tags.Contains("eng") ? "base-eng" : "base";
                // The display name joins each tag's phrase with "＋" in the order the tags were
                // added.
                var name = string.Join("＋", tags.Select(x => PatternCoasterParameterResolver.Phrase("layer.tag." + x)));
                slabs.Add(new PatternCoasterSlab { Z0 = z0, Z1 = z1, Paths = paths, Regions = regions, PosS = posS, NegS = negS, Tag = tag, Name = name, Band = band });
            }
            model.Slabs = slabs;
        }

        /// <summary>杯体评估（§6 evalCup）：材料接触、目标区、支撑与工艺。</summary>
        private static PatternCoasterCupResult CupEval(PatternCoasterModel g, Ctx c, CancellationToken token)
        {
            var values = g.Values;
            // Reference inputs for the cup, built from the values together with the fields the
            // range check marked bad.
            var r = PatternCoasterCup.Ref(values, g.ReferenceFieldsBad);
            var res = new PatternCoasterCupResult { R = r, Off = !r.Use };
            // A disabled cup sets Off and ends with a single info issue.
            if (!r.Use)
            {
                c.Add("info", "cupOff", "cu.use", "cup", "cup", "N-CST-CUP-OFF");
                return res;
            }
            // When the reference cannot be used, its own errors are copied as issues. If it has
            // none, one info issue points to the first missing field, else to the first bad field
            // when the source is known, else to cu.src.
            if (!r.Ok)
            {
                res.Why = r.Why;
                foreach (var err in r.Errs) c.Add("error", err.Code, err.Field, "cup", "cup", err.Phrase, err.Args);
                if (r.Errs.Count == 0)
                    c.Add("info", "cupUnk", r.Miss.Count > 0 ? r.Miss[0] : r.SrcKnown && r.Bad.Count > 0 ? r.Bad[0] : "cu.src", "cup", "cup", "N-CST-CUP-UNK", new object[] { r.Why });
                return res;
            }

            // The same dictionary is passed to both Material and Process.
            var ranges = new Dictionary<string, PcRange>(StringComparer.Ordinal);
            var mat = PatternCoasterCup.Material(g, r, 0, ranges, token);
            res.Mat = mat;
            var tgt = PatternCoasterCup.Target(g, r, token);
            res.Tgt = tgt;
            var sup = PatternCoasterSupport.Evaluate(g, r, mat.Pairs, token);
            res.Sup = sup;
            res.Proc = PatternCoasterProcess.Run(g, r, ranges, token);
            // The height the cup must reach above its seat: ZMax 6, T 3 and Dz 0 need 3, so Hr 2.5
            // sets HrShort.
            var need = g.ZMax - (g.Body.T + r.Dz);
            res.HrShort = r.Hr < need - Eps;

            // A hit is located at the first pair typed hit, or at the first pair when none is
            // typed that way.
            if (mat.Cls == "hit")
                c.Add("error", "cupHit", "cu.x", "cup", "cuppos", "C-CST-CUP-HIT", new object[] { mat.Why },
                    at: PairPoint(mat.Pairs.FirstOrDefault(x => x.Ty == "hit") ?? mat.Pairs[0]), radius: 4, obj: PatternCoasterParameterResolver.Phrase("obj.cup"));
            else if (mat.Cls == "unk")
                c.Add("info", "cupHitUnk", "cu.ex", "cup", "cuperr", "N-CST-CUP-HIT-UNK", new object[] { mat.Why });
            // Only certain contacts raise these warnings: side contacts, face contacts on
            // cavities, and foot faces whose height differs from the base top by more than Eps.
            foreach (var p in mat.Pairs.Where(x => x.Cert && x.Ty == "side"))
                c.Add("warn", "cupSide", "cu.x", "cup", "cuppos", "N-CST-CUP-SIDE", new object[] { PatternCoasterCup.PairName(g, p) },
                    at: PairPoint(p), radius: 4, obj: PatternCoasterParameterResolver.Phrase("obj.cupSide"));
            foreach (var p in mat.Pairs.Where(x => x.Cert && x.Ty == "face" && x.Cs.Cav))
                c.Add("warn", "cavTouch", "pt.h", "cup", "pattern", "N-CST-CAV-TOUCH", new object[] { PatternCoasterCup.PairName(g, p) },
                    obj: PatternCoasterParameterResolver.Phrase("obj.cavTop"));
            foreach (var p in mat.Pairs.Where(x => x.Cert && x.Ty == "face" && x.Cs.Foot && Math.Abs(x.A0 - g.Body.T) > Eps))
            {
                // Both branches raise the same warning in two phrasings, and only the first one
                // also quotes Dz.
                if (PatternCoasterCup.FloorOf(g, p))
                    c.Add("warn", "cupOnTop", "cu.dz", "cup", "cuppos", "N-CST-CUP-ON-TOP", new object[] { PatternCoasterCup.PairName(g, p), PatternCoasterParameterResolver.R(r.Dz, 3) },
                        obj: PatternCoasterParameterResolver.Phrase("obj.cup"));
                else
                    c.Add("warn", "cupOnTop", "cu.dz", "cup", "cuppos", "N-CST-CUP-ON-TOP.2", new object[] { PatternCoasterCup.PairName(g, p) },
                        obj: PatternCoasterParameterResolver.Phrase("obj.cup"));
            }
            // Possible touches are listed only when no hit was found.
            if (mat.Cls == "nohit")
                foreach (var p in mat.Poss)
                    c.Add("info", "cupMayTouch", "cu.ed", "cup", "cuperr", "N-CST-CUP-MAY-TOUCH", new object[] { PatternCoasterCup.PairPoss(g, p) });
            if (res.HrShort)
                c.Add("warn", "hrShort", "cu.Hr", "cup", "cup", "N-CST-HR-SHORT", PatternCoasterParameterResolver.R(r.Hr, 3), PatternCoasterParameterResolver.R(need, 3));

            // A single value is shown when the range collapses to one point; otherwise the
            // interval is shown.
            var span = tgt.R.MinLB == tgt.R.MaxUB ? PatternCoasterParameterResolver.G(tgt.V0) : PatternCoasterParameterResolver.GI(tgt.R.MinLB, tgt.R.MaxUB);
            // The out message depends on whether the material also hit.
            if (tgt.St == "out")
                c.Add("error", "tgtOut", "cu.x", "cup", "cuppos", mat.Cls == "hit" ? "C-CST-TGT-OUT" : "C-CST-TGT-OUT.2", new object[] { tgt.Region, span },
                    obj: PatternCoasterParameterResolver.Phrase("obj.cupOuter"));
            else if (tgt.St == "unk")
                c.Add("info", "tgtUnk", "cu.ex", "cup", "cuperr", "N-CST-TGT-UNK", new object[] { tgt.Region, span });
            else if (tgt.St == "zero")
                c.Add("warn", "tgtZero", "cu.x", "cup", "cuppos", "N-CST-TGT-ZERO", new object[] { tgt.Region, span });
            // Any non-zero Dz moves the seat to T + Dz, so T 3 and Dz 0.5 give 3.5.
            if (Math.Abs(r.Dz) > Eps)
                c.Add("warn", "seatChanged", "cu.dz", "cup", "cuppos", "N-CST-SEAT-CHANGED", PatternCoasterParameterResolver.R(r.Dz, 3), PatternCoasterParameterResolver.R(g.Body.T + r.Dz, 3));

            // Support is judged only when the cup does not hit the material.
            if (mat.Cls != "hit")
            {
                var edge = mat.Pairs.Any(x => x.Cert && x.Ty == "edge");
                // The field is chosen in order: a target that is out gives cu.x, a raised seat
                // gives cu.dz, an engraving gives pt.e, and otherwise cu.x.
                var field = tgt.St == "out" ? "cu.x" : r.Dz > Eps ? "cu.dz" : PatternCoasterParameterResolver.Mode(values) == "engrave" ? "pt.e" : "cu.x";
                var grp = tgt.St == "out" || r.Dz > Eps ? "cuppos" : "pattern";
                // Support states other than the five below add no issue.
                switch (sup.St)
                {
                    case "none":
                        // A raised seat, meaning Dz above Eps, gets its own phrase quoting Dz.
                        if (Math.Abs(r.Dz) > Eps && r.Dz > 0)
                            c.Add("error", "supNone", field, "cup", grp, "C-CST-SUP-NONE.5", new object[] { PatternCoasterParameterResolver.R(r.Dz, 3) },
                                obj: PatternCoasterParameterResolver.Phrase("obj.contact"));
                        else
                        {
                            // With ExAll and Uncert both set, the phrase is .4 when there is an
                            // edge contact and .3 without one; otherwise it is .2 with an edge
                            // contact or the base phrase.
                            var phrase = sup.ExAll && r.Uncert ? edge ? "C-CST-SUP-NONE.4" : "C-CST-SUP-NONE.3" : edge ? "C-CST-SUP-NONE.2" : "C-CST-SUP-NONE";
                            c.Add("error", "supNone", field, "cup", grp, phrase, Array.Empty<object>(),
                                obj: PatternCoasterParameterResolver.Phrase("obj.contact"));
                        }
                        break;
                    case "qunk":
                        // The message gives the known area, or the area-zero phrase when K is
                        // empty, plus the reason or a fallback phrase.
                        c.Add("info", "supQunk", "q.src", "cup", "load", "N-CST-SUP-QUNK", new object[]
                        {
                            sup.K.Count > 0 ? PatternCoasterParameterResolver.Phrase("sup.qunkArea", PatternCoasterParameterResolver.R(sup.Area, 3)) : PatternCoasterParameterResolver.Phrase("sup.qunkArea0"),
                            sup.Why ?? PatternCoasterParameterResolver.Phrase("sup.qunkNone"),
                        });
                        break;
                    case "out":
                        {
                            var sr = sup.Range;
                            // The limit text is M alone when there is no range. It is a partial
                            // phrase with the upper bound when the lower bound is −∞, and the full
                            // interval otherwise.
                            var limit = sr is null
                                ? PatternCoasterParameterResolver.G(sup.M)
                                : double.IsNegativeInfinity(sr.R.MinLB)
                                    ? PatternCoasterParameterResolver.Phrase("sup.outPartial", PatternCoasterParameterResolver.G(sr.R.MaxUB))
                                    : PatternCoasterParameterResolver.GI(sr.R.MinLB, sr.R.MaxUB);
                            c.Add("error", "supOut", "q.x", "cup", "load", "C-CST-SUP-OUT", new object[] { limit },
                                at: sup.QW, radius: 3, obj: PatternCoasterParameterResolver.Phrase("obj.load"));
                            break;
                        }
                    case "crit":
                        c.Add("warn", "supCrit", "q.x", "cup", "load", "N-CST-SUP-CRIT", Array.Empty<object>(),
                            at: sup.QW, radius: 3, obj: PatternCoasterParameterResolver.Phrase("obj.load"));
                        break;
                    case "unk":
                        // EnvOnly uses the short phrase; otherwise the reason, or the span phrase,
                        // is quoted.
                        if (sup.EnvOnly)
                            c.Add("info", "supUnk", "q.e", "cup", "load", "N-CST-SUP-UNK");
                        else
                            c.Add("info", "supUnk", "q.e", "cup", "load", "N-CST-SUP-UNK.2", new object[] { sup.Why ?? PatternCoasterParameterResolver.Phrase("sup.span") });
                        break;
                }
            }
            return res;
        }

        /// <summary>
        /// Collects issues into the model it wraps, so every stage derives codes and field
        /// dependencies in one place.
        /// </summary>
        sealed class Ctx(PatternCoasterModel m)
        {
            public PatternCoasterModel M { get; } = m;
            /// <summary>
            /// Shorthand overload with no location, radius, subject or code override.
            /// </summary>
            public PatternCoasterIssue Add(string level, string proto, string? field, string tab, string group, string phrase,
                params object[] args)
                => Add(level, proto, field, tab, group, phrase, args, null, null);
            public PatternCoasterIssue Add(string level, string proto, string? field, string tab, string group, string phrase,
                object[] args, (double, double)? at = null, double? radius = null, string? obj = null, string? code = null)
            {
                // With no arguments the phrase key is looked up as is; otherwise the arguments
                // fill it.
                var msg = args.Length == 0 ? PatternCoasterParameterResolver.Phrase(phrase) : PatternCoasterParameterResolver.Phrase(phrase, args);
                // Issues without a field get an empty dependency.
                var dep = field is null ? "" : PatternCoasterTemplateDefinition.FieldDependency(field);
                // The code defaults to NativeCode(level, proto), and no call in this class passes
                // an override. The dormant and fixture flags come from the proto alone.
                var is_ = new PatternCoasterIssue(level, proto, code ?? NativeCode(level, proto), msg, field, tab, group, dep, proto == "dormant", proto == "fixture") { At = at, Radius = radius, Subject = obj };
                M.Issues.Add(is_);
                return is_;
            }
        }
        /// <summary>
        /// Restores the saved delay on Dispose; disposing twice runs the restore twice.
        /// </summary>
        sealed class SlowScope(Action restore) : IDisposable
        {
            public void Dispose() => restore();
        }

        /// <summary>接触对的定位点 (x,y)：错误定位/选中落在轮廓交界上。</summary>
        internal static (double, double) PairPoint(PatternCoasterPair x) => x.Cs.A.C;
    }
}
