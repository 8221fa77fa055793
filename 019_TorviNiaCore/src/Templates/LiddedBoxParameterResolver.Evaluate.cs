/*
 * Turns the lidded-box template's parameter values into a solved box model, with blocking issues,
 * a context entry for each issue, and non-blocking notes. Evaluate runs its stages in a fixed
 * order: field and text checks, then shape, usage and lid compatibility, then outer size solving
 * and offset validity, then lid fit and partitioning, then net height, top and front layout,
 * overhang and path checks, envelopes and a fit fingerprint. After the combination, size, offset
 * and fit/partition stages, it returns early if any issue has been raised, so later stages only
 * see inputs that have passed those checks. Fit branches on the lid code to attach skirt, plug,
 * slide or thread data and their z-levels, and CrescentNotch builds the C02 flat-grip notch. The
 * local Issue and Note functions are handed to helpers as delegates, so every stage appends to the
 * same lists.
 */
using System.Security.Cryptography;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 带盖盒参数求解：分级校验 → 外形求解 → 厚度偏移合法性 → 盖口配合 →
/// 分区 → 顶面 / 正面布局 → 悬空与路径检查 → 包络与配合指纹。
/// </summary>
public static partial class LiddedBoxParameterResolver
{
    /// <summary>校验参数并求解带盖盒几何；问题逐项附带上下文。</summary>
    public static LiddedBoxModel Evaluate(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Throws before any lookup, so every later read of values can assume a non-null
        // dictionary.
        ArgumentNullException.ThrowIfNull(values);
        // issues and contexts are parallel lists: each Issue call adds exactly one entry to both,
        // so contexts[i] describes issues[i]. Adding to either list directly would break that
        // pairing.
        var issues = new List<TemplateValidationIssue>();
        var contexts = new List<LiddedBoxIssueContext>();
        // Notes never trigger any of the early returns; they are only attached to the returned
        // model.
        var notes = new List<LiddedBoxNote>();

        // When no context is passed, an empty context is stored so the two lists stay the same
        // length.
        void Issue(string field, string code, string message, LiddedBoxIssueContext? context = null)
        {
            issues.Add(new TemplateValidationIssue(field, code, message));
            contexts.Add(context ?? new LiddedBoxIssueContext());
        }

        void Note(string field, string code, string message)
            => notes.Add(new LiddedBoxNote(field, code, message));

        // An outer size converted from inner inputs must still lie in the outer field's range;
        // the issue is raised on the inner input that produced it.
        void Outer(double value, string outerKey, string field)
        {
            // First throws if outerKey is not a defined parameter, so only keys from the
            // definition may be passed.
            var p = LiddedBoxTemplateDefinition.Definition.Parameters.First(d => d.Id == outerKey);
            // A missing bound becomes unbounded on that side.
            double min = p.Minimum ?? double.MinValue, max = p.Maximum ?? double.MaxValue;
            // Eps tolerance on both ends: a value just past a bound by less than Eps is accepted.
            if (value >= min - Eps && value <= max + Eps) return;
            // The reported limit is the bound that was crossed, for example max 200 and value
            // 201.5 give limit 200.
            var limit = value > max ? max : min;
            Issue(field, "C-LID-RANGE",
                $"由「{Label(field)}」换算的{Label(outerKey)} {F(value)} mm 超出范围 {F(min)}–{F(max)} mm。",
                new LiddedBoxIssueContext(Target: outerKey, Value: value, Limit: limit));
        }


        // These selections are read before validation so that Failure can build a bare model from
        // them even when everything after this point fails.
        var usage = E(values, "usage");
        var shape = E(values, "shape");
        var lid = E(values, "lid");
        var basis = E(values, "basis");
        var tw = N(values, "tw");
        var tf = N(values, "tf");
        // The model key set decides below whether a non-type field issue blocks generation or is
        // downgraded to a dormant note.
        var model = ModelKeys(values);

        // Every return goes through here: the issues, contexts and notes are attached to the
        // solved geometry, or to a bare model of the chosen usage, shape, lid and basis.
        LiddedBoxModel Failure(List<TemplateValidationIssue> found, List<LiddedBoxIssueContext> foundContexts, List<LiddedBoxNote> foundNotes, LiddedBoxModel? solved) =>
            (solved ?? new LiddedBoxModel { Usage = usage, Shape = shape, Lid = lid, Basis = basis })
                with { Issues = found.ToArray(), Contexts = foundContexts.ToArray(), Notes = foundNotes.ToArray() };

        // -------------------------- 阶段 C01：字段校验 --------------------------
        var typeIssues = TemplateParameterValidator.Validate(
            LiddedBoxTemplateDefinition.Definition, values);
        // Each validator issue ends up in exactly one of four ways, tried in this order: a range
        // miss within Eps is dropped, a non-type issue on a field outside the model becomes a
        // note, a lock-cell width under 12 gets its own code, and anything else becomes C-FIELD.
        foreach (var issue in typeIssues.Issues)
        {
            // mm 参数超出范围不足 Eps 时只是量化噪声，不报范围错误。
            var parameter = LiddedBoxTemplateDefinition.Definition.Parameters
                .FirstOrDefault(p => p.Id == issue.ParameterId);
            // Only mm parameters holding a numeric value get the Eps allowance; for example, a
            // value below the minimum by half of Eps is treated as in range.
            if (issue.Code == "range" && parameter is not null && parameter.Unit == "mm"
                && values.GetValueOrDefault(issue.ParameterId) is TemplateNumberValue raw)
            {
                if (raw.Value >= (parameter.Minimum ?? double.MinValue) - Eps
                    && raw.Value <= (parameter.Maximum ?? double.MaxValue) + Eps)
                    continue;
            }
            // Type, unknown and allowlist problems always block, even on fields the current model
            // does not use.
            var sensitivity = issue.Code is "type" or "unknown" or "allowlist"
                ? "C" : "N";
            // A range issue on a field not in the model key set is reported as dormant and does
            // not stop generation.
            if (sensitivity != "C" && !model.Contains(issue.ParameterId))
            {
                Note(issue.ParameterId, "N-LID-DORMANT-FIELD",
                    $"「{Label(issue.ParameterId)}」{issue.Message}（休眠，不阻止当前生成）");
                continue;
            }

            // Only values below 12 take this path; a range issue on a lock field at 12 or more
            // falls through to C-FIELD.
            if (issue.Code == "range" && issue.ParameterId.StartsWith("part.lk.", StringComparison.Ordinal)
                && values[issue.ParameterId] is TemplateNumberValue lockValue && lockValue.Value < 12)
            {
                // 范围报错携带实测值与当前阈值。
                var cell = issue.ParameterId[^2..];
                Issue(issue.ParameterId, "C-LID-CELL-LOCK-SMALL",
                    $"{cell} 锁定净宽 {L3(lockValue.Value)} mm 低于 F08 最小格净宽 {F(12)} mm（锁定格不豁免）。输入已保留：改为 ≥ {F(12)}，或解除锁定。",
                    new LiddedBoxIssueContext(Region: cell,
                        Value: lockValue.Value, Limit: 12));
                continue;
            }

            Issue(issue.ParameterId, "C-FIELD", $"「{Label(issue.ParameterId)}」{issue.Message}");
        }

        // Text is checked only for targets that belong to the current model.
        foreach (var target in LiddedBoxTemplateDefinition.Targets.Where(model.Contains))
        {
            var textId = LiddedBoxTemplateDefinition.TextId(target, "text");
            var text = T(values, textId);
            var length = TextCount(text);
            // The checks are an else-if chain, so only the first failing one is reported per
            // target. Control characters other than \n and \r are rejected, and so are U+2028 and
            // U+2029, as is text that fails ValidUnicode.
            if (text.Any(ch => (char.IsControl(ch) && ch is not ('\n' or '\r')) || ch is '\u2028' or '\u2029')
                || !ValidUnicode(text))
            {
                Issue(textId, "C-LID-TEXT-CHARS",
                    $"{LiddedBoxTemplateDefinition.TargetName(target)}祝福只能是有效文字（可用回车换行，不含其它控制字符）。",
                    new LiddedBoxIssueContext(Target: target));
            }
            else if (length > 160)
            {
                // The limit of 160 applies to the count returned by TextCount, not to the raw
                // string length.
                Issue(textId, "C-LID-TEXT-LEN",
                    $"{LiddedBoxTemplateDefinition.TargetName(target)}祝福共 {length} 个字（不含换行）> {160}。",
                    new LiddedBoxIssueContext(Target: target, Value: length, Limit: 160));
            }
            else if (E(values, LiddedBoxTemplateDefinition.TextId(target, "wrap")) == "manual"
                     && Paragraphs(text).Count > 4)
            {
                // The paragraph limit applies only when the target's wrap mode is "manual".
                Issue(textId, "C-LID-TEXT-LINES",
                    $"{LiddedBoxTemplateDefinition.TargetName(target)}手动换行 {Paragraphs(text).Count} 行 > {4} 行。",
                    new LiddedBoxIssueContext(Target: target, Value: Paragraphs(text).Count, Limit: 4));
            }
        }

        // -------------------------- 阶段 C02：外形与用途、盖型的组合 --------------------------
        if (!LiddedBoxTemplateDefinition.ShapeInUsage(shape, usage))
            Issue("shape", "C-LID-SHAPE-USAGE",
                $"{LiddedBoxTemplateDefinition.ShapeName(shape, usage)}不属于「{LiddedBoxTemplateDefinition.UsageName(usage)}」可选外形。");

        // An incompatible lid is reported, not replaced; no other lid is picked automatically.
        if (!LiddedBoxTemplateDefinition.LidsFor(shape).Contains(lid))
            Issue("lid", "C-LID-SHAPE-LID",
                $"{LiddedBoxTemplateDefinition.ShapeName(shape, usage)}不能配{LiddedBoxTemplateDefinition.LidName(lid)}：{LiddedBoxTemplateDefinition.LidWhy(lid)}。请换盖型或外形（不会自动转换）。");

        // First gate: the returned model carries no geometry, so sizing never runs on an invalid
        // shape, usage or lid combination.
        if (issues.Count > 0) return Failure(issues, contexts, notes, null);

        // -------------------------- 阶段 C03：外形尺寸求解 --------------------------
        var (width, depth, corner, height) = SolveOuter(values);

        // 内腔尺寸 → 外形尺寸：输入 = 内腔，输出 = 外形
        var axes = SizeFields(shape, basis);
        // On the inner basis, SolveOuter's results are outer sizes derived from inner inputs. Each
        // one is range-checked against the matching outer field, but the issue is filed on the
        // inner input field given by axes.
        if (basis == "inner")
        {
            switch (shape)
            {
                case "circle": Outer(width, "Dm", axes[0]); break;
                case "square": Outer(width, "S", axes[0]); break;
                // For the heart, the larger of width and depth is checked against the single HL
                // range.
                case "heart": Outer(Math.Max(width, depth), "HL", axes[0]); break;
                default: Outer(width, "W", axes[0]);
                    Outer(depth, "D", axes[1]); break;
            }
            // Height is always checked against H and attributed to "Hn", whatever the shape.
            Outer(height, "H", "Hn");
        }

        // Applies only to shapes for which ShapePartitions is true. For example, 80×60 mm gives a
        // corner limit of 60/2 − 0.01 = 29.99 mm, with Epsilon tolerance.
        if (LiddedBoxTemplateDefinition.ShapePartitions(shape)
            && corner > Math.Min(width, depth) / 2.0 - 0.01 + Epsilon)
        {
            Issue("r", "C-LID-CORNER",
                $"外圆角 {F(corner)} mm 超过上限 {F(Math.Min(width, depth) / 2.0 - 0.01)} mm（min(外宽, 外深)/2 − 0.01）。",
                new LiddedBoxIssueContext(Value: corner,
                    Limit: Math.Min(width, depth) / 2.0 - 0.01));
        }

        // Second gate: outline construction is never attempted with out-of-range sizes or an
        // oversized corner.
        if (issues.Count > 0) return Failure(issues, contexts, notes, null);

        var outline = LiddedBoxOutline.Create(shape, width, depth, corner, out var collapse);
        // A null outline means the parameters could not form a profile; the issue is filed on the
        // first size axis.
        if (outline is null)
        {
            Issue(axes[0], "C-LID-COLLAPSE", "外形参数无法构造受控轮廓。");
            return Failure(issues, contexts, notes, null);
        }
        // The bounds at offset 0 are the outer footprint that later stages read through
        // model.Outer.
        var outer = outline.Bounds(0);

        // W, D and R are taken from the constructed outline, not from the solved tuple, while H
        // comes straight from the solver.
        var geometry = new LiddedBoxModel
        {
            Usage = usage,
            Shape = shape,
            Lid = lid,
            Basis = basis,
            Grip = Grip(values),
            Outline = outline,
            W = outline.Width,
            D = outline.Depth,
            R = outline.Corner,
            H = height,
            Tw = tw,
            Tf = tf,
            Outer = outer
        };

        // C04：各厚度偏移后的轮廓合法性。
        var c = N(values, "c");
        // A positive offset goes inward and a negative one outward, matching the dir.in/dir.out
        // wording below. For example, tw 2, c 0.2 and ts2 1.2 check the cavity at 2, the C02 plug
        // at 2.2 and 3.4, and a C01 skirt at −(0.2 + tL).
        var checkOffsets = new List<(string Path, double Offset)> { (Fragments["layer.cavity"], tw) };
        if (lid == "C02") checkOffsets.Add((Fragments["layer.plugOuter"], tw + c));
        if (lid == "C02") checkOffsets.Add((Fragments["layer.plugInner"], tw + c + N(values, "ts2")));
        if (lid == "C01") checkOffsets.Add((Fragments["layer.skirtOuter"], -(c + N(values, "tL"))));
        // The first invalid offset ends evaluation; the geometry is returned with its outline
        // removed, so later consumers never see a profile that collapses at some offset.
        foreach (var (path, offset) in checkOffsets)
        {
            var bad = outline.Validity(offset);
            if (bad is null) continue;
            var reason = bad.Code switch
            {
                "ellipse" => $"超过椭圆最小曲率半径 {F(Math.Round(bad.Value, 2))} − {F(0.3)}",
                "notch" => $"向外偏移超过心形凹口圆角 {F(Math.Round(bad.Value, 2))}",
                "lobe" or "side" => "使心形凹口 / 尖端处的轮廓坍缩",
                _ => "超过外形可容纳范围"
            };
            // Heart shapes file the issue on HK; every other shape files it on tw.
            Issue(shape == "heart" ? "HK" : "tw",
                "C-LID-COLLAPSE",
                $"{path}（{(offset >= 0 ? Fragments["dir.in"] : Fragments["dir.out"])}偏移 {F(Math.Abs(offset))} mm）{reason}：不缩放冒充等厚、不生成碎片。",
                new LiddedBoxIssueContext(Value: offset));
            return Failure(issues, contexts, notes, geometry with { Outline = null });
        }
        // 内腔任一方向需 ≥ 15 mm
        var cavity = outline.Bounds(tw);
        // Each cavity direction must be at least 15 mm (less Epsilon) after the wall offset.
        if (cavity.Width < 15.0 - Epsilon || cavity.Depth < 15.0 - Epsilon)
        {
            Issue("tw", "C-LID-COLLAPSE",
                $"壁厚 {F(tw)} mm 后内腔只剩 {F(Math.Round(cavity.Width, 2))}×{F(Math.Round(cavity.Depth, 2))} mm（任一方向需 ≥ {F(15)}）。",
                new LiddedBoxIssueContext(Value: tw));
            return Failure(issues, contexts, notes, geometry with { Outline = null });
        }
        // The cavity and its fine ring are attached only after every offset has been found valid.
        geometry = geometry with
        {
            Cavity = cavity,
            CavityRing = outline.FineRing(tw)
        };

        // -------------------------- C05/C06/C07：盖口配合与分区 --------------------------
        geometry = Fit(values, geometry, Issue, Note);
        geometry = Partition(values, geometry, Issue);

        var intrusion = geometry.Intrusion;
        // The conservative net height subtracts the intrusion read from the model, but the center
        // figure does not. For example, height 40, tf 2 and intrusion 8 give 30 and 38.
        geometry = geometry with
        {
            NetConservative = height - intrusion - tf,
            NetCenter = height - tf
        };
        if (geometry.NetConservative < 5.0 - Eps)
            Issue(HeightField(basis), "C-LID-NET-LOW",
                $"闭盖保守净高只剩 {F(geometry.NetConservative)} mm（口高 {F(height)} − 底 {F(tf)}{(intrusion > 0 ? $" − 内塞插入 {F(intrusion)}" : "")}）< {F(5)}。",
                new LiddedBoxIssueContext(Value: geometry.NetConservative, Limit: 5));

        // Third gate: unlike the earlier gates, it returns the solved geometry, so fit and
        // partition results stay visible alongside the issues.
        if (issues.Count > 0) return Failure(issues, contexts, notes, geometry);

        // -------------------------- 阶段 C08：顶面 / 正面布局 --------------------------
        geometry = LayoutTop(values, geometry, Issue, Note);
        geometry = LayoutFront(values, geometry, Issue, Note);

        // -------------------------- E01：盖顶悬空检查 --------------------------
        geometry = geometry with
        {
            Top = geometry.Top with
            {
                Overhangs = SupportCheck(geometry, geometry.Top.Features)
            }
        };
        // Overhangs are reported through ReportSupport only when SupportCheck found at least one.
        if (geometry.Top.Overhangs.Count > 0)
            ReportSupport(values, geometry, geometry.Top.Overhangs, Issue);

        var pathCheck = PathCheck(geometry, geometry.Top.Features);
        geometry = geometry with { PathOk = pathCheck.Ok };
        if (!pathCheck.Ok)
        {
            // The path issue is filed on the top decoration kind for C03, on Li for C02, and on Lo
            // for any other lid.
            Issue(lid == "C03" ? LiddedBoxTemplateDefinition.DecoId("top", "kind") : (lid == "C02" ? "Li" : "Lo"),
                "C-LID-PATH", pathCheck.Reason,
                new LiddedBoxIssueContext(Value: pathCheck.Measured, Limit: pathCheck.Threshold));
        }

        geometry = Envelopes(values, geometry);

        // Exceeding the default 90 mm recommendation only adds a note, never an issue.
        if (!geometry.WithinDefault)
            Note(axes[0], "N-LID-DEF90",
                $"闭合成品 {Size(geometry.Closed)}、盒体 {Size(geometry.BodyEnvelope)}、盖子 {Size(geometry.LidEnvelope)} mm 有一项超出默认推荐 {F(90)}：这只是默认推荐，不是限制。");

        if (geometry.LidPose?.NeedsSupport == true)
            Note("tT", "N-LID-SUPPORT",
                "盖子推荐姿态需要支撑：盖顶内侧为大跨度悬空（可改凹字 / 取消圆钮以盖顶贴床免支撑；不为贴台削掉装饰）。");

        // Fit values are computed from the finished geometry, then passed to Fingerprint, and both
        // are stored on the model.
        var fitValues = FitValues(values, geometry);
        var fingerprint = Fingerprint(fitValues);
        geometry = geometry with { FitValues = fitValues, FitFingerprint = fingerprint };

        // Despite its name, Failure is also the success path: it simply attaches the lists, which
        // may all be empty here.
        return Failure(issues, contexts, notes, geometry);
    }

    /// <summary>
    /// Each dimension is rounded to two decimals before F formats it.
    /// </summary>
    private static string Size(LiddedBoxEnvelope e)
        => $"{F(Math.Round(e.Width, 2))}×{F(Math.Round(e.Depth, 2))}×{F(Math.Round(e.Height, 2))}";

    // -------------------------- C05：盖口配合验证 --------------------------
    private static LiddedBoxModel Fit(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        LiddedBoxModel model,
        Action<string, string, string, LiddedBoxIssueContext> issue,
        Action<string, string, string> note)
    {
        // Evaluate calls Fit only after the outline and all offsets have been validated, so the
        // outline here has passed those checks.
        var outline = model.Outline;      // 外轮廓在盒口高度
        var h = model.H;
        var tw = model.Tw;
        var tf = model.Tf;
        var c = N(values, "c");
        var grip = model.Grip;
        // A knob is built only when HasKnob is true; the C03 branch sets Knob to null regardless.
        var knob = HasKnob(values)
            ? new LiddedBoxKnob(N(values, "kd"), N(values, "kh"))
            : null;
        switch (model.Lid)
        {
            case "C01":
            {
                var tl = N(values, "tL");
                var tt = N(values, "tT");
                var lo = N(values, "Lo");
                // The skirt's inner face sits at offset −c and its outer face at −(c + tL), both
                // outward, and its lower edge is at h − Lo. Rounded corners grow by the same
                // amounts, for example R 5, c 0.2 and tL 1.6 give 6.8 and 5.2, while a zero corner
                // stays zero.
                var skirt = new LiddedBoxSkirtFit(c, tl, lo, outline.Bounds(-c), outline.Bounds(-(c + tl)), h - lo)
                {
                    OuterCorner = model.R > 0 ? model.R + c + tl : 0,
                    InnerCorner = model.R > 0 ? model.R + c : 0
                };
                // The overlap must leave at least 2 mm below the skirt edge, which means Lo ≤ h −
                // 2 within Eps.
                if (lo > h - 2 + Eps)
                    issue("Lo", "C-LID-OVERLAP-LONG",
                        $"外套搭接 {F(lo)} mm 太长：盖裙下沿离桌面不足 {F(2)} mm（盒口高 {F(h)}）。",
                        new LiddedBoxIssueContext(Value: lo, Limit: h - 2));
                LiddedBoxNotch? flatNotch = null;
                // The notch depth is capped at the overlap minus 2. For example, Lo 8 and nH 10
                // give depth 6, while Lo 3 leaves a band of 1, so depth 1 is below 2 and an issue
                // is raised.
                if (grip == "flat")
                {
                    // 平直缺口：缺口高截到搭接 − 2 mm，剩余过低则报错
                    var band = lo - 2;
                    var depth = Math.Min(N(values, "nH"), band);
                    flatNotch = new LiddedBoxNotch("U", N(values, "nW"), depth,
                        N(values, "nH"), band, null, true, N(values, "nW"),
                        model.Outer.Y0);
                    if (depth < 2 - Eps)
                        issue("nH", "C-LID-NOTCH-HIGH",
                            $"取盖缺口高只剩 {F(depth)} mm（搭接 {F(lo)} − {F(2)}）。",
                            new LiddedBoxIssueContext(Value: depth, Limit: 2));
                }
                // Forbid lies 2 mm below the skirt edge, and dividers stop 0.5 mm under the rim.
                return model with
                {
                    Skirt = skirt,
                    Notch = flatNotch,
                    Knob = knob,
                    TT = tt,
                    ZTop = h + tt,
                    ZLidBottom = h - lo,
                    Forbid = h - lo - 2,
                    DividerTop = h - 0.5
                };
            }
            case "C02":
            {
                var tt = N(values, "tT");
                var li = N(values, "Li");
                var ts2 = N(values, "ts2");
                // The plug's outer and inner faces are inward offsets of tw + c and tw + c + ts2,
                // and its bottom is at h − Li.
                var plug = new LiddedBoxPlugFit(c, li, ts2, outline.Bounds(tw + c), outline.Bounds(tw + c + ts2), h - li)
                {
                    OuterN = tw + c,
                    InnerN = tw + c + ts2
                };
                // The plug bottom must clear the floor top tf by at least 1 mm. For example, h 40,
                // Li 38 and tf 2 put the bottom at 2, which is below 3.
                if (h - li < tf + 1 - Eps)
                    issue("Li", "C-LID-PLUG-DEEP",
                        $"内塞裙边下端（z＝{F(h - li)}）离内底不足 1 mm：会碰底。",
                        new LiddedBoxIssueContext(Value: h - li, Limit: tf + 1));
                // Only the flat grip gets a notch on this lid, and it is the crescent shape.
                var crescent = grip == "flat"
                    ? CrescentNotch(values, model, outline, tw, c, note)
                    : null;
                // Here dividers stop 0.5 mm below the plug bottom rather than below the rim, so
                // they do not meet the inserted plug.
                return model with
                {
                    Plug = plug,
                    Notch = crescent,
                    Knob = knob,
                    TT = tt,
                    ZTop = h + tt,
                    ZLidBottom = h - li,
                    Forbid = h - 2,
                    DividerTop = h - li - 0.5
                };
            }
            case "C03":
            {
                var ts = N(values, "ts");
                var cn = N(values, "cn");
                var cl = N(values, "cl");
                var ca = N(values, "ca");
                var tro = N(values, "tro");
                var tp = N(values, "tp");
                var tlip = N(values, "tlip");
                var hw = model.W / 2.0;
                var hd = model.D / 2.0;
                // The slot height is the plate thickness plus a clearance cn on each side.
                var slot = ts + 2 * cn;
                var xPost = hw + tro - tp;
                var wp = 2 * (xPost - cl);
                // This simplifies to tw + tro − tp − cl. For example, tw 2, tro 1, tp 1.2 and cl
                // 0.3 give 1.5 mm of engagement, which passes the 1 mm check below.
                var engagement = xPost - cl - (hw - tw);
                var safe = hw - tw - 1;   // 两侧各留 1 mm 余量
                var slide = new LiddedBoxSlideFit
                {
                    Ts = ts,
                    Cn = cn,
                    Cl = cl,
                    Ca = ca,
                    Tro = tro,
                    Tp = tp,
                    Tlip = tlip,
                    Slot = slot,
                    XPost = xPost,
                    Wp = wp,
                    YF = -hd + ca,
                    YB = hd - tw,
                    Engagement = engagement,
                    Tab = grip == "tab" ? (N(values, "tabW"), N(values, "tabL")) : null,
                    SlotCut = grip == "slot" ? (N(values, "slotW"), N(values, "slotD")) : null,
                    ZPlate = h + cn,
                    ZTop = h + slot + tlip,
                    YRail0 = -hd + Math.Max(model.R, 0.5),
                    Safe = safe,
                    RailBase = h - 4,
                    LipInner = hw - tw
                };
                if (engagement < 1 - Eps)
                    issue("cl", "C-LID-RAIL-ENGAGE",
                        $"滑片侧边在压边下只剩 {F(engagement)} mm（壁 {F(tw)} ＋ 外扩 {F(tro)} − 立柱 {F(tp)} − 侧向间隙 {F(cl)}）< {F(1)}：会从导轨脱出。",
                        new LiddedBoxIssueContext(Value: engagement, Limit: 1));
                // Comparing half the tab width with safe is the same as comparing the full width
                // with the 2·safe channel quoted in the message.
                if (grip == "tab" && N(values, "tabW") / 2 > safe + Eps)
                    issue("tabW", "C-LID-TAB-WIDE",
                        $"拉耳宽 {F(N(values, "tabW"))} 超出两侧压边之间的通道 {F(2 * safe)}。",
                        new LiddedBoxIssueContext(Value: N(values, "tabW"), Limit: 2 * safe));
                if (grip == "slot" && N(values, "slotW") / 2 > safe + Eps)
                    issue("slotW", "C-LID-TAB-WIDE",
                        $"取片槽宽 {F(N(values, "slotW"))} 超出两侧压边之间的通道 {F(2 * safe)}。",
                        new LiddedBoxIssueContext(Value: N(values, "slotW"), Limit: 2 * safe));
                // TT is set to the slide thickness ts, and the lid spans from ZPlate = h + cn to
                // ZPlate + ts.
                return model with
                {
                    Slide = slide,
                    Knob = null,
                    TT = ts,
                    ZTop = slide.ZPlate + ts,
                    ZLidBottom = slide.ZPlate,
                    Forbid = h - 2,
                    DividerTop = h - 0.5
                };
            }
            default: // C04：旋盖螺纹
            {
                var tL = N(values, "tL");
                var tt = N(values, "tT");
                var layout = LiddedBoxThreadProfile.Layout(
                    h, model.W, tw, N(values, "P"),
                    N(values, "Le"), N(values, "thd"),
                    N(values, "cr"), N(values, "cf"),
                    N(values, "trw"), tL, tt);
                // The flat, crest and root checks form an else-if chain, so at most one of them is
                // reported; the neck check and the gap check run independently of it.
                if (layout.Flat < 0.3 - Eps)
                    issue("thd", "C-LID-THREAD-FLAT",
                        $"螺距 {F(layout.P)} 与牙深 {F(layout.Hd)} 组合使牙顶 / 牙底平台只剩 {F(layout.Flat)} mm（45° 牙侧：(P−2h)/2 ≥ {F(0.3)}）。",
                        new LiddedBoxIssueContext(Value: layout.Flat, Limit: 0.3));
                else if (layout.CrestIn < 0.2 - Eps)
                    issue("cf", "C-LID-THREAD-CREST",
                        $"盖内牙顶平台只剩 {L3(layout.CrestIn)} mm（外牙底平台 {F(layout.Flat)} ＋ 2×径向 {F(layout.Cr)} − 2×牙侧 {F(layout.Cf)}）< {F(0.2)}。",
                        new LiddedBoxIssueContext(Value: layout.CrestIn, Limit: 0.2));
                else if (layout.RootIn < 0.2 - Eps)
                    issue("cr", "C-LID-THREAD-ROOT",
                        $"盖内牙底平台只剩 {L3(layout.RootIn)} mm（外牙顶平台 {F(layout.Flat)} − 2×径向 {F(layout.Cr)} ＋ 2×牙侧 {F(layout.Cf)}）< {F(0.2)}：外牙顶会顶到内牙底。",
                        new LiddedBoxIssueContext(Value: layout.RootIn, Limit: 0.2));
                if (layout.ZShoulder < tf + 4 - Eps)
                    issue("H", "C-LID-THREAD-NECK",
                        $"罐身太矮：螺纹颈部 {F(layout.Neck)} mm 后，肩部离底只剩 {F(layout.ZShoulder)} mm（需 ≥ 底厚＋{F(4)}）。",
                        new LiddedBoxIssueContext(Value: layout.ZShoulder, Limit: tf + 4));
                // The note fires when the crest diameter exceeds W by more than 2 mm, since Dc/2 >
                // W/2 + 1.
                if (layout.Dc / 2 > model.W / 2 + 1)
                    note("trw", "N-LID-THREAD-CREST-OUT",
                        $"外牙牙顶 Ø{F(layout.Dc)} 比罐体 Ø{F(model.W)} 大 {F(layout.Dc - model.W)}：颈部外凸。");

                // 旋盖配合闸：无间隙 / 干涉不得通过。
                var gap = layout.Gap;
                // Both "fail" and "unverified" raise blocking issues; any other status passes.
                if (gap.Status == "fail")
                    issue("cf", "C-LID-THREAD-GAP",
                        $"旋盖配合未通过：内外牙闭合截面最小径向间隙 {L3(gap.Minimum)} mm（≤ 0，牙面相交）。",
                        new LiddedBoxIssueContext(Value: gap.Minimum, Limit: 0));
                else if (gap.Status == "unverified")
                    issue("cf", "C-LID-THREAD-VERIFY",
                        $"旋盖配合尚未确认：解析间隙 {L3(gap.Minimum)} mm，按 {gap.Segments} 段/圈扣除计算精度 {L3(gap.Sag)} 后余量 {L3(gap.Margin)} < {F(0.05)}（计算精度不足以确认，不是判定结构不合法；可加大径向 / 牙侧间隙或减小罐径）。",
                        new LiddedBoxIssueContext(Value: gap.Margin, Limit: 0.05));

                var threadRibP = N(values, "gRibP");
                // The rib count is π·Dlid / gRibP rounded half away from zero, with a floor of 12.
                // For example, Dlid 60 and pitch 4 give 188.5 / 4 ≈ 47.1, so 47 ribs.
                var ribs = new LiddedBoxGripRibs(
                    Math.Max(12, (int)Math.Round(Math.PI * layout.Dlid / threadRibP, MidpointRounding.AwayFromZero)),
                    N(values, "gRibW"),
                    N(values, "gRibE"));
                // On this lid, the lid bottom comes from the thread skirt and Forbid sits 1 mm
                // below the shoulder.
                return model with
                {
                    Thread = layout,
                    GripRibs = ribs,
                    Knob = knob,
                    TT = tt,
                    ZTop = h + tt,
                    ZLidBottom = layout.ZSkirt,
                    Forbid = layout.ZShoulder - 1,
                    DividerTop = h - 0.5
                };
            }
        }
    }

    // -------------------------- C02：内塞盖的月牙取盖缺口 --------------------------
    private static LiddedBoxNotch CrescentNotch(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        LiddedBoxModel model,
        LiddedBoxOutline outline,
        double tw,
        double c,
        Action<string, string, string> note)
    {
        var nW = N(values, "nW");
        var nH = N(values, "nH");
        // The chamfer depth is nH capped at tw + c − 0.4. For example, tw 2 and c 0.2 give bend
        // 1.8, so an nH of 3 becomes a chamfer of 1.8.
        var bend = tw + c - 0.4;
        var chamfer = Math.Min(nH, bend);
        // 前缘在外轮廓截面处的 y（矩形 box = y0；曲外形 = 该高度外轮廓前缘）
        var ring = outline.FineRing(0);
        // Uses the front edge at x = 0 from FrontAt, or the outer bounds' Y0 when FrontAt returns
        // null.
        var y0 = outline.FrontAt(0, 0) is { } f0a ? f0a : model.Outer.Y0;
        // 圆弧贯穿外轮廓：YCB = YF+chamfer, r=(YCB²−Y1²−(nW/2)²)/(2(YCB−Y1))
        var yf = y0 + chamfer;
        LiddedBoxCircle circle;
        var roundEnds = false;
        var lip = nW;
        // The first branch is taken when the outline front at x = nW/2 lies at least 0.2 below yf,
        // that is on curved fronts. There, the radius comes from yf, that front point and the half
        // width, and the circle is flagged to have round ends.
        if (outline.FrontAt(nW / 2, 0) is { } fa1 && yf - fa1 >= 0.2)
        {
            var radius = (yf * yf - fa1 * fa1 - nW * nW / 4.0) / (2 * (yf - fa1));
            circle = new LiddedBoxCircle(0, radius, yf - radius);
            roundEnds = true;
        }
        else
        {
            // Otherwise the radius is the chord–sagitta radius for chord nW and depth chamfer. For
            // example, nW 20 and chamfer 1.8 give (100 + 3.24) / 3.6 ≈ 28.68.
            var radius = (nW * nW / 4.0 + chamfer * chamfer) / (2 * chamfer);
            circle = new LiddedBoxCircle(0, y0 - radius + chamfer, radius);
            // The effective lip is twice the widest |x| among ring points with y < 0 that fall
            // inside the circle, or 0 when no point does.
            var lips = ring
                .Where(p => p.Y < 0 && LiddedBoxPlanar.InCircle(p, circle))
                .Select(p => Math.Abs(p.X))
                .ToArray();
            lip = lips.Length > 0 ? 2 * lips.Max() : 0;
        }

        // Only a lip more than 0.5 mm narrower than the input width produces a note; the notch is
        // still returned either way.
        if (lip < nW - 0.5)
            note("nW", "N-LID-NOTCH-CHORD",
                $"前缘弯曲较大：取盖缺口实际弦宽 {F(Math.Round(lip, 1))} mm（输入 {F(nW)}，深 {F(chamfer)}）。");

        // Shoulder is whatever remains of tw + c after the chamfer, for example 2.2 − 1.8 = 0.4
        // when the chamfer is capped at bend.
        return new LiddedBoxNotch("crescent", nW, chamfer, nH, bend, circle, roundEnds, lip, y0)
        {
            Shoulder = tw + c - chamfer
        };
    }
}
