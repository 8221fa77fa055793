/*
 * Fills the Status maps of a BookmarkEvaluation, keyed by row: geom, tex, str, model, tgt, path,
 * mfg, clip, ck and real. Build clears the maps first, then splits the evaluation's issues into
 * errors and warnings. For each row, any error whose code is in that row's set marks it bad, a
 * non-drawable result falls back to a pending value with the "no solid" text, and otherwise
 * warnings decide between partial and ok. The clip row copies the Why that the str row already
 * wrote, so the str row must be built first. Every phrase comes from BookmarkStatusText.T or
 * BookmarkParameterResolver.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

// §7.3 §7.5 §9.4：五轴 Status 装配。**先实测值、后结论词、缺测显式**（#32 M59 反馈
// 表头、行值、尺寸表的格式与诊断模板与中文，平台的动态摘要）。旧 Lean 模板不是 4 位
// 圆角、信任常量、没有设备行，不存在复用。
//
// 口径（规范 §7.5 反例）：
// · 时钟 **只给「已知／未算」二态**（依赖 + 2s 防抖）；**不假装进度条，也不列步骤进度**。
//   Drawable 瞬间 false 时保留旧 Bookmark 并显示已知旧态，**不清空**；连续错误返回后
//   否则清空、五个指标显式 —。
// · 状态只点名读值**实际越界的那一项**（#29 M59：不用 `ratio&lt;1.05`/未知集合整体判弱，统一 clamp）。
// · 模型/路径未闯过检查时仍给已知形状**并说明取值待定**，绝不渲染「未生成 0×0×0」。
// · 设备/姿态诊断 = **原文一条句子**：设备名＝**名义名**（§7.1 M59：连子丛 3 上不得说「大于硬床」），
//   实测禁 `巅`/`绵`（§7.2），放得下/放不下**同一条句子加尾词**（§9.4 M59：原生成器只在放不下
//   时起句，确认时另编重复句＝ credential split brain）。纯文本各句之间写 `；`，**绝不**写回车。
// **取值二类共存（M59 §2.8 决议 6 全量反馈 B）· 之一——消息 = 「候选验证」二状态**：
// （技能书 §6.4 TextWarnings / §6.8 / §6.10 / §44.B「问题文字写在设计身上，所有入口读同一份」）
// `input.textures` / `Striae.edges` **非空 ⇒ `ManualCandidateReady`**，只审计候选正交破坏；
// 空 ⇒ `AutoCandidateReady`。**不得按层号枚举反馈层给「此状态地板」**（描摹越多不得越低）。
// 实物性毛刺与尖角是生产／实物验证义务（技能书 §49.D），不是地板词。旧文「共存」写为下位层
// `ParameterReady`，根级 `PageReady` 只统治取值层——地板词不得统治自己层内的次序。
public static class BookmarkStatusBuilder {
    // 几何证据的结构项键集（§6.4）。**不得用形状判「没有几何失败」**（§4.1/§5.4）：圆角、
    // 收尾重复点、较长直边、SVG 平滑端点不是失败。只列 Error / Reject 码表里的项。
    public static IReadOnlySet<string> GeometryCodes { get; } = new HashSet<string>(StringComparer.Ordinal) {
        "range", "rcOver", "txtLong", "textHOrder", "thickOrder", "rampOver", "headNarrow",
        "ovOver", "plaqueNone", "noArea", "srcMissing", "svgAdopt", "edgeBudget", "contentOut",
        "contentRod", "holeHit", "posZone", "glyphMissing", "textFit", "textOut", "residZero",
        "residThrough", "residLow", "holeOut", "meshInvalid", "island", "memberMissing", "geoRule", "internal"
    };

    // 描摹是**结构覆盖层**：反馈层与结构层同属这条链，不得把反馈层当成片外资产因为它
    // 不改几何就脱节（#28 F10）。
    public static IReadOnlySet<string> TextureCodes { get; } = new HashSet<string>(StringComparer.Ordinal) {
        "srcMissing", "svgAdopt", "glyphMissing", "txtLong", "textHOrder", "contentOut", "contentRod",
        "holeHit", "posZone", "textFit", "textOut", "noArea"
    };

    /// <summary>
    /// Six of these codes also appear in GeometryCodes: thickOrder, rampOver, headNarrow, ovOver,
    /// island and holeOut. So one such error turns both geom and str bad. Every TextureCodes entry
    /// is also in GeometryCodes, so a texture error marks geom bad as well.
    /// </summary>
    public static IReadOnlySet<string> StructureCodes { get; } = new HashSet<string>(StringComparer.Ordinal) {
        "rootGap", "rootTangent", "rootNarrow", "rootCut", "stripNone", "stripThin", "slotShort",
        "slotOver", "slotRc", "tailThin", "island", "thickOrder", "rampOver", "headNarrow", "ovOver", "holeOut"
    };

    /// <summary>
    /// Only evidence under these keys counts for the real row, read in this order and skipped when
    /// absent.
    /// </summary>
    private static readonly string[] RealKinds = ["pr", "fit", "us"];
    /// <summary>
    /// These four rows, mfg included, all become pending together when there is no solid or no
    /// relation result.
    /// </summary>
    private static readonly string[] UseLayers = ["model", "tgt", "path", "mfg"];

    // 警告项不得挑出来当几何失败（§9.4#2）：重叠超小、孔边太近、窄窗口等是诊断/提示。
    private static readonly HashSet<string> GeometryWarnings = new(StringComparer.Ordinal) { "holeEdge" };
    /// <summary>
    /// Only these warning codes can make tex partial. Any other warning leaves it ok.
    /// </summary>
    private static readonly HashSet<string> TextureWarnings = new(StringComparer.Ordinal) {
        "noArt", "lineThin", "artOverlap", "marginIn", "noBorder"
    };

    // §7.3 已知／未算。与此前「unknown/只差 1%」的措辞不是一件事，不得复用。
    public static BookmarkIssue RealUnverified() => BookmarkIssue.Of(
        "realUnverified", "info", BookmarkParameterResolver.Phrase("realUnverified"), null);

    /// <summary>
    /// The G value is rounded to two places for the phrase, and the issue points at the field path
    /// "u.G".
    /// </summary>
    public static BookmarkIssue ClipPending(BookmarkChain chain) {
        ArgumentNullException.ThrowIfNull(chain);
        return BookmarkIssue.Of("clipPending", "info", BookmarkParameterResolver.Phrase("clipPending", BookmarkParameterResolver.R(chain.G, 2)), "u.G");
    }

    /// <summary>
    /// The maps are cleared and rebuilt on each call, so a row that is not Put again has no entry.
    /// Lim is cleared here but never written.
    /// </summary>
    public static void Build(BookmarkEvaluation r) {
        ArgumentNullException.ThrowIfNull(r);
        var st = r.Status;
        st.Value.Clear();
        st.Word.Clear();
        st.Why.Clear();
        st.Lim.Clear();

        // 问题视图共享计算（N62 #2）：上下两层不得各算最美的 2 条（§3.5）。
        List<BookmarkIssue> errors = r.Issues.Where(i => i.IsError).ToList();
        List<BookmarkIssue> warnings = r.Issues.Where(i => i.IsWarning).ToList();
        // Has and Why look only at errors. Why keeps the Issues order and stops at o heads. For
        // example, four geometry errors with o = 3 give the first three heads joined by "；".
        bool Has(IReadOnlySet<string> codes) => errors.Any(i => codes.Contains(i.Code));
        string Why(IReadOnlySet<string> codes, int o) => string.Join("；",
            errors.Where(i => codes.Contains(i.Code)).Select(i => i.Head).Take(o));
        List<BookmarkIssue> Warn(HashSet<string> codes) => warnings.Where(i => codes.Contains(i.Code)).ToList();

        // 壳层总 pending（时钟/哈希未定）给**到期态 pending**，不是误报的 bad（§7.3 #32）。
        var pend = r.Pending ? "pend" : "unknown";

        // pend is "pend" only while the evaluation is Pending, otherwise "unknown". The tex, str
        // and use rows use it when there is no solid.
        var s = r.Spec;

        // 几何（出废稿、描摹、气泡/尺寸标、双销槽…）与模型是**两件事**：否则 Geometry 灵活
        // 能力全部丢诊断（#28 F5）。几何有 Error/Reject → bad；只有 Warning → partial；干净才 ok。
        if (!r.Drawable || Has(GeometryCodes)) {
            // A non-drawable result with no geometry error gets an empty why, which falls back to
            // the "no solid" text. It is "pend" only when Pending, so undrawable and not pending
            // counts as bad.
            var why = Why(GeometryCodes, 3);
            Put(st, "geom", r.Pending && !Has(GeometryCodes) ? "pend" : "bad", null,
                why.Length > 0 ? why : BookmarkStatusText.T("bms.noSolid"));
        } else {
            // The drawable and error-free path always reports the envelope size in why. Only
            // holeEdge warnings downgrade it to partial, named through Tags.
            var issues = Warn(GeometryWarnings);
            Put(st, "geom", issues.Count > 0 ? "partial" : "ok",
                issues.Count > 0 ? BookmarkStatusText.T("bms.geom.word", Tags(issues)) : null,
                BookmarkStatusText.T("bms.geom.why", BookmarkParameterResolver.Size(r.EnvelopeSize)));
        }

        // A texture error wins even when nothing is drawable. The tex row never writes why on its
        // ok or partial paths.
        if (Has(TextureCodes)) {
            Put(st, "tex", "bad", null, Why(TextureCodes, 2));
        } else if (!r.Drawable) {
            Put(st, "tex", pend, null, BookmarkStatusText.T("bms.noSolid"));
        } else {
            var issues = Warn(TextureWarnings);
            // With no warnings, the word is set only when content is off, saying blank content is
            // valid. Otherwise word stays absent.
            Put(st, "tex", issues.Count > 0 ? "partial" : "ok",
                issues.Count > 0 ? BookmarkStatusText.T("bms.partial", Tags(issues)) : (!s.ContentOn ? BookmarkStatusText.T("bms.tex.blank") : null), null);
        }

        // The result is kept because the clip row also requires no structure errors.
        var strBad = Has(StructureCodes);
        if (strBad) {
            Put(st, "str", "bad", BookmarkParameterResolver.StateWord("bad"), Why(StructureCodes, 3));
        } else if (!r.Drawable) {
            Put(st, "str", pend, null, BookmarkStatusText.T("bms.noSolid"));
        } else {
            Put(st, "str", "ok", null, StructureWhy(r));
        }

        // 模型/路径/连子/设备。**结构未成立 ⇒ 不说「由此倍增」「该安装通了」**（§9.4#4）。
        // 人类可读的本体（主机/设备）如实给已知形状，只把**取值**标记为待定。
        if (!r.Drawable || r.Relations == null) {
            // 规范 §7.3 #32 反例：未构建取值层时 **UseLayers 行不显示教程数字 0**，一律「待定」。
            foreach (var k in UseLayers) {
                Put(st, k, pend, null, BookmarkStatusText.T("bms.noSolid"));
            }
        } else {
            // Use runs before Device, and both need a drawable result with relations.
            Use(r, st, r.Relations);
            Device(r, st);
        }

        var (clipKind, clipWord) = BookmarkParameterResolver.ClipLayer(s.Style);
        // For non-S03 styles, clip gets the ClipLayer kind and word with no why. S03 additionally
        // needs a solid and no structure errors; otherwise it reuses str's why.
        if (!s.IsS03) {
            Put(st, "clip", clipKind, clipWord, null);
        } else if (r.Drawable && !strBad) {
            Put(st, "clip", clipKind, clipWord, BookmarkParameterResolver.Phrase("clip.why"));
        } else {
            Put(st, "clip", pend, BookmarkStatusText.T("bms.clip.unk"), st.WhyOf("str"));
        }

        // Runs on every path, so ck and real rows exist even without a solid.
        Records(r, st);
    }

    /// <summary>
    /// A null word or why writes nothing, leaving any existing entry. Because Build cleared the
    /// maps, that means no entry.
    /// </summary>
    private static void Put(BookmarkStatus st, string key, string value, string word, string why) {
        st.Value[key] = value;
        if (word != null) {
            st.Word[key] = word;
        }
        if (why != null) {
            st.Why[key] = why;
        }
    }

    // 原文 Tags（§7.6 D「为问题投出精确修改项」）：**每个问题带它所属层表上的标签**，
    // 读值的异常列表 `Why` 用首句（同一条问题同一个词，不得两个配方）。没有这个表，
    // `partial` 就说不清是**哪一项**。
    private static string Tags(IEnumerable<BookmarkIssue> issues) => string.Join("、",
        issues.Select(i => BookmarkTemplateDefinition.Issue(i.Code)?.Tag is { Length: > 0 } t ? t : i.Code).Distinct(StringComparer.Ordinal));

    // **在原生成器的滑梯条件内实测**（M59 修正：`neckW=9&&depth=2.5`），不得写确定 "9 mm"。
    // 槽相关行只属于第三种，不说「轮廓内自检」。
    private static string StructureWhy(BookmarkEvaluation r) {
        // S01 gets a fixed sentence. Other styles report the measured neck rounded to two places,
        // or "—" when it is absent.
        if (r.Spec.IsS01) {
            return BookmarkStatusText.T("bms.str.slip");
        }

        var d = r.Dims;
        var text = BookmarkStatusText.T("bms.str.neck", d?.Neck is double neck ? BookmarkParameterResolver.R(neck, 2) : "—");
        if (r.Spec.IsS03 && d is not null && d.A is double a && d.Yl is double yl && d.Tip is double tip) {
            // The third value is tip − yl; for example, tip 12.5 and yl 10 give 2.5 before
            // rounding. The slot phrase starts with its own "；", so plain concatenation onto the
            // neck text keeps the separator.
            text += BookmarkStatusText.T("bms.str.slot", BookmarkParameterResolver.R(a, 2), BookmarkParameterResolver.R(yl, 2), BookmarkParameterResolver.R(tip - yl, 2));
        }

        return text;
    }

    private static void Use(BookmarkEvaluation r, BookmarkStatus st, BookmarkRelationResult rel) {
        // The Off scope writes off for the three rows and returns, so none of the later branches
        // run.
        if (rel.Scope == BookmarkScope.Off) {
            Put(st, "model", "off", BookmarkStatusText.T("bms.model.off"), null);
            Put(st, "tgt", "off", BookmarkStatusText.T("bms.off"), null);
            Put(st, "path", "off", BookmarkStatusText.T("bms.off"), BookmarkStatusText.T("bms.path.off.why"));
            return;
        }

        // The why is the first row's Why, or empty when there are no rows. Path shows it only when
        // the range is invalid and it is non-empty.
        if (rel.DataShort || rel.RangeInvalid || !rel.Evaluated) {
            // 规范 §7.3 #32：三层均为待定；只给数据等级词或 `new RelationRange` 原文（§44.I）。
            var why = rel.Rows.Count > 0 ? rel.Rows[0].Why ?? "" : "";
            Put(st, "model", "unknown", BookmarkStatusText.T("bms.model.unk"), why);
            Put(st, "tgt", "unknown", BookmarkStatusText.T("bms.tgt.unk"), null);
            Put(st, "path", "unknown", BookmarkParameterResolver.StateWord("unknown"), rel.RangeInvalid && why.Length > 0 ? why : BookmarkStatusText.T("bms.path.unk.why"));
            return;
        }

        var target = rel.Target;
        // part is true only for a non-null target in state Part.
        var part = target?.State == BookmarkTargetState.Part;
        Put(st, "model", part ? "partial" : "ok", BookmarkStatusText.T("bms.model.page",
            BookmarkStatusText.T(r.Spec.Page.Source == "demo" ? "bms.model.demo" : "bms.model.meas"),
            part ? BookmarkStatusText.T("bms.model.part") : ""), null);
        // A null target or an unlisted state falls to partial, while Off maps to bad.
        var tgtValue = target?.State switch { BookmarkTargetState.Ok => "ok", BookmarkTargetState.Part => "partial", BookmarkTargetState.Off => "bad", _ => "partial" };
        Put(st, "tgt", tgtValue, target == null ? BookmarkStatusText.T("bms.tgt.none") : BookmarkReadout.TargetWord(target), null);
        // If every row is Unknown, or there are none, path is "off" whatever the conclusion says.
        var path = rel.Rows.Any(x => !x.Unknown)
            ? rel.Conclusion switch {
                BookmarkPathConclusion.Hit => "bad",
                BookmarkPathConclusion.Unknown => "unknown",
                BookmarkPathConclusion.Touch or BookmarkPathConclusion.PossibleTouch => "partial",
                BookmarkPathConclusion.Off => "off",
                _ => "ok",
            }
            : "off";
        Put(st, "path", path, rel.Rows.Any(x => !x.Unknown)
            ? BookmarkReadout.ProcText(rel)
            : BookmarkStatusText.T("bms.path.none"), null);
    }

    // 规范 §7.1 #32：**只标当前内置手机型号为资料话名义范围**，不得用 `< 90` 猜其他机型。
    // 句子原文（规范 §7.3 `#32` 换行、次序与分号均不得改变）。自定义机型不得借用型号名（§7.1）；
    // 无视觉纸时**没有方向**（§4）——不阻止保存与普通导出，导出动作写明择向。
    private static void Device(BookmarkEvaluation r, BookmarkStatus st) {
        // The word concatenates the default-90 prefix (the phrase already ends in "；") with fit or
        // out. The why names the device, the pose and the envelope dimensions.
        var dev = r.Device;
        var dims = r.OutputEnvelope();
        var fits = dev.Fits(dims);
        Put(st, "mfg", fits ? "ok" : "out", BookmarkStatusText.T(r.Default90 ? "bms.mfg.def90" : "bms.mfg.default") +
            BookmarkStatusText.T(fits ? "bms.mfg.fit" : "bms.mfg.out"),
            BookmarkStatusText.T("bms.mfg.why", dev.Name, BookmarkTemplateDefinition.PoseName(r.Spec.Output.Pose), BookmarkParameterResolver.Size(dims)));
    }

    // 实物记录分层（§7.3 #32）。**真凭据**只计 `pr/fit/us`；**技巧/审查/反推口径不得制造「可靠」气味**，
    // 其**自身**不算软件确认也不算实物验证（#25 F9）。
    private static void Records(BookmarkEvaluation r, BookmarkStatus st) {
        var ck = r.Evidence.GetValueOrDefault("ck");
        // A missing or "unverified" record gives none, "record" gives record, and any other state
        // gives partial. Why is "" rather than null when ck is absent, so the entry is still
        // written.
        var ckValue = ck is null || ck.State == "unverified" ? "none" : ck.State == "record" ? "record" : "partial";
        Put(st, "ck", ckValue, ck is not null && ck.State != "unverified" ? BookmarkParameterResolver.Phrase("rec.ck." + ck.State) : BookmarkParameterResolver.Phrase("rec.ck.unverified"), ck is null ? "" : BookmarkStatusText.T("bms.ck.why", BookmarkParameterResolver.RecordLabel(ck, true)));
        // When no pr/fit/us evidence exists, names is empty and why falls back to the generic real
        // phrase. Otherwise the item list gets the tail sentence appended.
        var real = RealKinds.Where(r.Evidence.ContainsKey).Select(k => r.Evidence[k]).ToList();
        var (realKind, realWord) = BookmarkParameterResolver.RealLayer(real);
        var names = string.Join("；", real.Select(e => BookmarkStatusText.T("bms.real.item", BookmarkTemplateDefinition.RecordName(e.Kind), BookmarkParameterResolver.RecordLabel(e, false))));
        Put(st, "real", realKind, realWord ?? BookmarkParameterResolver.StateWord("unverified"), names.Length > 0 ? names + BookmarkStatusText.T("bms.real.tail") : BookmarkParameterResolver.Phrase("real.why"));
    }
}
