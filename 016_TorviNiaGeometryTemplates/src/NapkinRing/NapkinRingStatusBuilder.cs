/*
 * Fills a napkin-ring evaluation's status slots with Chinese status text, one entry per layer key.
 * NapkinRingStatusText holds a keyed phrase list and formats entries with the invariant culture
 * through T. NapkinRingStatusBuilder.Build first clears the slots and splits the evaluation's
 * issues into errors and warnings. It then writes the layers in a fixed order: geom, tex and net,
 * then the use and manufacturing layers (model, tgt, path, mfg), then the ck and real record
 * layers. The static code sets at the end decide which error or warning codes affect which layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;
using static TorviNia.Geometry.Templates.NapkinRing.NapkinRingStatusText;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>中文状态短词。</summary>
public static class NapkinRingStatusText
{
    /// <summary>
    /// 状态词表的中文基准。
    /// 透明约定：bad = 失败，warn = 部分可用，missing = 待补；不能把 warn／part
    /// 报成 bad，也不能把 missing／pend 报成证据缺失。
    /// </summary>
    public static IReadOnlyList<(string Key, string Zh)> Phrases { get; } =
    [
        ("nks.noSolid", "实体未生成"),
        ("nks.geom.word", "部分（{0}提示）"),
        ("nks.geom.why", "一个连续 body {0} mm"),
        ("nks.partial", "部分（{0}）"),
        ("nks.tex.plain", "不适用（素环；内容休眠）"),
        ("nks.tex.blank", "成立（空白牌面合法）"),
        ("nks.net.thin", "部分（根部低于目标）"),
        ("nks.net.why", "净孔未被侵入"),
        ("nks.net.neck", "；根部实测 ≈{0} mm"),
        ("nks.model.off", "餐巾束未采用（用途未核对）"),
        ("nks.off", "未核对"),
        ("nks.path.off.why", "结构已检查，穿入用途未核对"),
        ("nks.model.unk", "已采用但数据不足"),
        ("nks.tgt.unk", "已保留／未核验"),
        ("nks.path.unk.why", "旧值休眠，不给确定结论"),
        ("nks.model.part", "局部已知（只测到一段；范围外未核对）"),
        ("nks.model.knU", "部分（粗段尺寸未知）"),
        ("nks.model.env", "{0}刚性包络（{1}）"),
        ("nks.model.demo", "示例"),
        ("nks.model.meas", "测量"),
        ("nks.tgt.ok", "在孔内并覆盖环深"),
        ("nks.tgt.part", "已知段在孔内（范围外未核对）"),
        ("nks.tgt.off", "未在目标孔"),
        ("nks.tgt.short", "未覆盖环深"),
        ("nks.tgt.maybe", "按误差可能离孔（未确认）"),
        ("nks.tgt.none", "—"),
        ("nks.device.m100", "当前机型 · 名义 {0}"),
        ("nks.device", "当前设备 · {0}"),
        ("nks.mfg.why", "{0}：{1} {2} mm"),
        ("nks.mfg.def90", "超默认 90（合法）；"),
        ("nks.mfg.default", "默认 ≤ 90；"),
        ("nks.mfg.fit", "当前设备放得下"),
        ("nks.mfg.out", "当前设备放不下"),
        ("nks.ck.why", "{0}（软件记录不计为实物）"),
        ("nks.real.item", "{0}：{1}"),
        ("nks.real.tail", "。穿入松紧、勾丝、根部强度、孔口触感与清洗耐久都待实物验证"),
        // ---- 用户操作硬句 ----
        ("nkf.autoHeight", "改为自动适配字高（比例不变，显示实际字高）"),
        ("nkf.height", "手动字高改为 {0} mm"),
        ("nkf.artScale", "图案缩放改为 {0}%（等比）"),
        ("nkf.plaqueW", "牌头宽改为 {0} mm（不改环孔）"),
        ("nkf.plaqueH", "牌头高改为 {0} mm（不改环孔）"),
        ("nkf.overlap", "牌头搭接改为 2 mm（牌头下缘按尺寸链推导）"),
        ("nkf.rootH", "根部高度改为 {0} mm（上端进入牌头实心）"),
        ("nkf.rootW", "根部目标宽改为 6 mm"),
        ("nkf.noNotch", "取消根部凹口"),
        ("nkf.pos", "字图改为凸字（不再切根部）"),
        ("nkf.artUp", "图案上移 3 mm"),
        ("nkf.boreOv", "牌头搭接改为 {0} mm（离入口留 0.5）"),
        ("nkf.fillet", "内圆润半径改为 0.4 mm"),
        ("nkf.filletOff", "关闭内圆润"),
        ("nkf.depth", "凹深改为 {0} mm（残厚＝候选下限 {1}）"),
        ("nkf.tp", "牌厚改为 {0} mm"),
        ("nkf.swap", "长短轴互换（A {0}、B {1}）"),
        ("nkf.lineThin", "把「{0}」线宽 {1} → {2} mm…"),
        ("nkf.bore.cyl", "孔建议（单侧间隙为本模板候选）：按束 ⌀{0}{1}，单侧留 {2} → 内径 {3}"),
        ("nkf.bore.ell", "孔建议（单侧间隙为本模板候选）：按束 {0}，单侧留 {1} → 椭圆 {2}×{3}"),
        ("nkf.bore.err", "±{0}"),
        ("nkf.bore.d", "⌀{0}"),
        ("nkf.bore.ab", "{0}×{1}"),
        ("nkf.nkOff", "明确不再采用餐巾束：按裸件继续；用途写未核对，不是通过（原值保留）"),
        ("nkf.verified", "已按完整组合复核"),
        ("nkf.verifiedRest", "已消除此项；仍有 {0} 项需另处理"),
        ("nkf.envelope", "；包络 {0} → {1}{2}"),
        ("nkf.envelope90", "（超默认推荐 90，不是限制）"),
        // ---- 输出 ----
        ("nko.lead", "当前有效"),
        ("nko.ok", "{0} · 本次姿态 {1} mm · 可输出"),
        ("nko.limit", "制造限制：本次输出姿态 {0}（打印高度 {1}）超出 {2}{3}"),
        ("nko.limit.slice", " · 不能按此设备切片"),
        ("nko.limit.export", " · 可导出模型，但该设备放不下"),
        ("nko.status", " · {0}"),
        ("nko.def90", " · 超默认推荐 90（合法，照常输出）"),
        ("nko.real", " · 实物（打印、穿入、使用与清洗）待验证"),
        ("nko.bad", "{0}：不能确认尺寸与设备资格 · 不输出"),
        ("nko.pending", "{0} · 不输出"),
        ("nko.advice.row", "{0}：悬空下表面 {1} mm² · 贴床 {2} mm²{3}{4}"),
        ("nko.pose.flat", "牌头背面贴床"),
        ("nko.pose.lay", "环轴水平"),
        ("nko.pose.flip", "环前口贴床"),
        ("nko.advice.noBed", "（只有线／点接触床面：不作推荐）"),
        ("nko.advice.rec", " · 候选推荐"),
        ("nko.advice", "推荐姿态候选：{0}（待切片确认；只说明几何支撑影响）"),
        ("nko.envelope", "本次包络 {0} mm · {1}"),
        ("nko.envelope.fit", "放得下"),
        ("nko.envelope.out", "放不下（阻止该设备切片；仍可保存与普通导出）"),
        ("nko.note", "先按本次姿态与转角真实旋转全部顶点再取包络（不交换尺寸数组，也不转相机）；未切片不写“无需支撑”、耗材或时长。"),
        ("nko.fileName", "餐巾环"),
    ];

    /// <summary>
    /// Built once at type initialisation with ordinal keys. ToDictionary throws on a duplicate key,
    /// so every key added to Phrases must be unique.
    /// </summary>
    static readonly Dictionary<string, string> Table = Phrases.ToDictionary(
        p => p.Key, p => p.Zh, StringComparer.Ordinal);

    /// <summary>按键取句并格式化（culture 不变，不随当前界面漂移）。</summary>
    public static string T(string key, params object[] args)
    {
        var f = Table[key];           // 缺键即显错，绝不静默掉词
        // With no arguments the template is returned as it stands. A placeholder such as {0}
        // therefore stays literal, and braces in an argument-free phrase never reach
        // string.Format.
        return args.Length == 0
            ? f
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, f, args);
    }
}

/// <summary>
/// Stateless helpers: all output goes into the NapkinRingStatus reached through the evaluation
/// passed to Build.
/// </summary>
public static class NapkinRingStatusBuilder
{
    /// <summary>实物验证未做的那个 info。</summary>
    public static NapkinRingIssue RealUnverified() =>
        NapkinRingIssue.Of("realUnverified", "info",
            NapkinRingParameterResolver.Phrase("realUnverified"));

    /// <summary>
    /// 把本结果确定性地写入 Status。
    /// </summary>
    public static void Build(NapkinRingEvaluation r)
    {
        ArgumentNullException.ThrowIfNull(r);

        // ---- 状态槽位 ----
        var st = r.Status;
        // Clearing first makes Build repeatable. Put only adds Word and Why entries when they are
        // non-null, so without this an entry from an earlier run would survive. Lim is cleared
        // here and not refilled by this code.
        st.Value.Clear(); st.Word.Clear(); st.Why.Clear(); st.Lim.Clear();

        // Errors and warnings are taken from r.Issues once and reused by every layer check below.
        var errors = r.Issues.Where(i => i.IsError).ToList();
        var warnings = r.Issues.Where(i => i.IsWarning).ToList();
        // Only errors can turn a layer bad; warnings are consulted separately through Warn and at
        // most make a layer partial.
        bool Has(IReadOnlySet<string> codes) => errors.Any(i => codes.Contains(i.Code));
        // Joins the heads of at most p matching errors with '；' in issue order. When nothing
        // matches, the result is an empty string.
        string Why(IReadOnlySet<string> codes, int p) =>
            string.Join("；", errors.Where(i => codes.Contains(i.Code))
                .Select(i => i.Head).Take(p));
        List<NapkinRingIssue> Warn(HashSet<string> codes) =>
            [.. warnings.Where(i => codes.Contains(i.Code))];

        // Layers that cannot be judged read 'pend' while input is pending and 'unknown' otherwise.
        var pending = r.Pending ? "pend" : "unknown";   // 输入未提交 → 全灯数据未定
        // In the geometry branch below, any geometry error gives 'bad', with up to three error
        // heads as the why. A missing solid with no geometry error reads 'pend' while pending and
        // 'bad' otherwise, and its why falls back to nks.noSolid because no head matches.
        var sp = r.Spec;

        // 几何（geom）：硬错拉红；提示项只到部分
        if (!r.Drawable || Has(GeometryCodes))
            Put(st, "geom", r.Pending && !Has(GeometryCodes) ? "pend" : "bad",
                null, Why(GeometryCodes, 3) is { Length: > 0 } why ? why : T("nks.noSolid"));
        else
        {
            // Reached only with a drawable solid and no geometry error. For example, one wallThin
            // warning gives 'partial' with its tag in the word, while no warning gives 'ok' and
            // leaves the word absent.
            var gw = Warn(GeometryWarnings);
            Put(st, "geom", gw.Count > 0 ? "partial" : "ok",
                gw.Count > 0 ? T("nks.geom.word", Tags(gw)) : null,
                T("nks.geom.why", NapkinRingParameterResolver.Size(r.EnvelopeSize)));
        }

        // 底牌（tex）。素环不给确定结论；内容关闭有别于文案缺失
        if (Has(TextureCodes))
            Put(st, "tex", "bad", null, Why(TextureCodes, 2));
        else if (sp.IsPlain)
            Put(st, "tex", "na", T("nks.tex.plain"), null);
        else if (!r.Drawable)
            Put(st, "tex", pending, null, T("nks.noSolid"));
        else
        {
            // The checks run in order, so a texture error outranks a plain ring, and a plain ring
            // reports 'na' even without a solid. With content switched off and no warning, the
            // word states that a blank plaque is valid instead of leaving the word empty.
            var tw = Warn(TextureWarnings);
            Put(st, "tex", tw.Count > 0 ? "partial" : "ok",
                tw.Count > 0 ? T("nks.partial", Tags(tw))
                : sp.ContentOn ? null : T("nks.tex.blank"),
                null);
        }

        // 净孔（net）：无硬错不拉红；偏薄拉橙；实测读数
        if (Has(NetCodes))
            Put(st, "net", "bad", NapkinRingParameterResolver.StateWord("bad"),
                Why(NetCodes, 3));
        else if (!r.Drawable)
            Put(st, "net", pending, null, T("nks.noSolid"));
        else
        {
            var nw = Warn(NetWarnings);
            // The neck reading is appended to the why only when Dims exists, its Neck has a value
            // and the ring is not plain. Otherwise the empty string leaves the why as nks.net.why
            // alone.
            var neck = r.Dims?.Neck is { } n && !sp.IsPlain
                ? T("nks.net.neck", NapkinRingParameterResolver.R(n, 2)) : "";
            Put(st, "net", nw.Count > 0 ? "partial" : "ok",
                nw.Count > 0 ? T("nks.net.thin") : null,
                T("nks.net.why") + neck);
        }

        // 用途与制造（model / tgt / path / mfg）：无实体或无关系结果时全部待定
        if (!r.Drawable || r.Relations == null)
            foreach (var k in UseLayers) Put(st, k, pending, null, T("nks.noSolid"));
        else
        {
            // Use and Device run only when there is a solid and a relation result. Otherwise all
            // four use layers, mfg included, take the shared pending state.
            Use(r, st, r.Relations);
            Device(r, st);
        }

        // 记录 / 实物（ck / real）
        Records(r, st);
    }

    /// <summary>
    /// Value is always overwritten. Word and why are written only when non-null, so null leaves the
    /// entry absent while an empty string is stored.
    /// </summary>
    static void Put(NapkinRingStatus st, string key, string value,
                    string? word, string? why)
    {
        st.Value[key] = value;
        if (word is not null) st.Word[key] = word;
        if (why is not null) st.Why[key] = why;
    }

    /// <summary>
    /// Each issue contributes its definition's tag when that tag is non-empty, and its raw code
    /// otherwise. Duplicates are removed ordinally, so three wallThin warnings yield a single tag.
    /// </summary>
    static string Tags(IEnumerable<NapkinRingIssue> issues) =>
        string.Join("、", issues.Select(i =>
            NapkinRingTemplateDefinition.Issue(i.Code)?.Tag is { Length: > 0 } tag
                ? tag : i.Code).Distinct(StringComparer.Ordinal));

    static void Use(NapkinRingEvaluation r, NapkinRingStatus st,
                    NapkinRingRelationResult rel)
    {
        var a = r.Spec.Napkin;

        // 束：模型链／目标／出口
        if (rel.Scope == NapkinRingScope.Off)
        {
            // Scope Off sets model, tgt and path to 'off', and only path gets a why.
            Put(st, "model", "off", T("nks.model.off"), null);
            Put(st, "tgt", "off", T("nks.off"), null);
            Put(st, "path", "off", T("nks.off"), T("nks.path.off.why"));
        }
        else if (rel.Scope == NapkinRingScope.Unknown || rel.InputBad.Count > 0)
        {
            // Unknown scope or any bad relation input outranks the computed target and conclusion.
            // The model why comes from the first relation row, and is empty when there is no row
            // or that row's Why is null.
            Put(st, "model", "unknown", T("nks.model.unk"),
                rel.Rows.Count > 0 ? rel.Rows[0].Why ?? "" : "");
            Put(st, "tgt", "unknown", T("nks.tgt.unk"), null);
            Put(st, "path", "unknown", NapkinRingParameterResolver.StateWord("unknown"),
                T("nks.path.unk.why"));
        }
        else
        {
            // Either partial coverage or an unknown knot makes the model layer partial, and in the
            // wording coverage 'part' outranks the knot. Otherwise the why names the demo or
            // measured source together with the section phrase.
            var partial = a.Coverage == "part" || a.Knot == "unk";
            var modelWhy = a.Coverage == "part" ? T("nks.model.part")
                : a.Knot == "unk" ? T("nks.model.knU")
                : T("nks.model.env",
                    T(a.Source == "demo" ? "nks.model.demo" : "nks.model.meas"),
                    NapkinRingParameterResolver.Phrase("nksh." + a.Section));
            Put(st, "model", partial ? "partial" : "ok", modelWhy, null);

            // A null target, or an Uncovered or Maybe state, falls to the default 'partial'. Only
            // Off turns the target layer bad.
            var tgt = rel.Target?.State switch
            {
                NapkinRingTargetState.Ok => "ok",
                NapkinRingTargetState.Part => "partial",
                NapkinRingTargetState.Off => "bad",
                _ => "partial",
            };
            // The text key is chosen separately so Uncovered and Maybe keep their own wording
            // while sharing the 'partial' value. A null target shows a dash.
            var tgtKey = rel.Target?.State switch
            {
                NapkinRingTargetState.Ok => "nks.tgt.ok",
                NapkinRingTargetState.Part => "nks.tgt.part",
                NapkinRingTargetState.Off => "nks.tgt.off",
                NapkinRingTargetState.Uncovered => "nks.tgt.short",
                NapkinRingTargetState.Maybe => "nks.tgt.maybe",
                _ => "nks.tgt.none",
            };
            Put(st, "tgt", tgt, T(tgtKey), null);

            // 接触与可能接触只到部分，不拉红
            var path = rel.Conclusion switch
            {
                NapkinRingPathConclusion.Hit => "bad",
                NapkinRingPathConclusion.Unknown => "unknown",
                NapkinRingPathConclusion.Touch
                    or NapkinRingPathConclusion.PossibleTouch => "partial",
                NapkinRingPathConclusion.Off => "off",
                _ => "ok",
            };
            // Only Hit is bad, Touch and PossibleTouch are partial, and any conclusion not listed
            // reads 'ok'. The word is the readout text for the whole relation result.
            Put(st, "path", path, NapkinRingReadout.ProcText(rel), null);
        }
    }

    static void Device(NapkinRingEvaluation r, NapkinRingStatus st)
    {
        var dev = r.Device;
        // The envelope is requested with both arguments null and checked against the current
        // device. Its size, the device name and the output pose name form the why.
        var env = r.OutputEnvelope(null, null);
        var fit = dev.Fits(env);
        // The word concatenates the default-90 note and then the fit note. For example, a fitting
        // part without Default90 gives '默认 ≤ 90；当前设备放得下'.
        Put(st, "mfg", fit ? "ok" : "out",
            T(r.Default90 ? "nks.mfg.def90" : "nks.mfg.default")
            + T(fit ? "nks.mfg.fit" : "nks.mfg.out"),
            T("nks.mfg.why", dev.Name,
                NapkinRingTemplateDefinition.PoseName(r.Spec.Output.Pose),
                NapkinRingParameterResolver.Size(env)));
    }

    static void Records(NapkinRingEvaluation r, NapkinRingStatus st)
    {
        // ck 孔位资料（record 绿，其余已记录为部分）
        var ck = r.Evidence.GetValueOrDefault("ck");
        // A missing or 'unverified' ck record gives 'none', 'record' gives 'record', and any other
        // state gives 'partial'.
        var ckV = ck is null || ck.State == "unverified" ? "none"
            : ck.State == "record" ? "record" : "partial";
        // The word's phrase key is built from the record state. When there is no ck record, the
        // why is an empty string that is still stored, not an absent entry.
        Put(st, "ck", ckV,
            ck is not null && ck.State != "unverified"
                ? NapkinRingParameterResolver.Phrase("rec.ck." + ck.State)
                : NapkinRingParameterResolver.Phrase("rec.ck.unverified"),
            ck is null ? "" : T("nks.ck.why", NapkinRingParameterResolver.RecordLabel(ck, true)));

        // 实物验证：打印 + 松紧 + 使用
        var have = RealKinds.Where(r.Evidence.ContainsKey).Select(k => r.Evidence[k]).ToList();
        // have holds whichever of the pr, fit and us records exist, in that order. RealLayer turns
        // them into a value and an optional word, and a null word falls back to the unverified
        // state word.
        var (rv, rw) = NapkinRingParameterResolver.RealLayer(have);
        // The why lists each present record as name and label, joined by '；', and always ends with
        // the tail sentence. With no records it is the tail alone, starting with its full stop.
        Put(st, "real", rv, rw ?? NapkinRingParameterResolver.StateWord("unverified"),
            string.Join("；", have.Select(e => T("nks.real.item",
                NapkinRingTemplateDefinition.RecordName(e.Kind),
                NapkinRingParameterResolver.RecordLabel(e, false)))) + T("nks.real.tail"));
    }

    // ---- 分类语义表 ----

    public static IReadOnlySet<string> GeometryCodes { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "range", "txtLong", "ellSwap", "ellExtreme", "filBig", "plaqueNone",
            "noArea", "srcMissing", "svgAdopt", "edgeBudget", "contentOut",
            "contentRing", "glyphMissing", "textFit", "textOut", "residZero",
            "residThrough", "meshInvalid", "island", "memberMissing", "geoRule",
            "internal",
        };

    /// <summary>
    /// These codes overlap GeometryCodes (srcMissing, textFit and others), so one such error marks
    /// both geom and tex bad.
    /// </summary>
    public static IReadOnlySet<string> TextureCodes { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "srcMissing", "svgAdopt", "glyphMissing", "txtLong", "contentOut",
            "contentRing", "textFit", "textOut", "noArea",
        };

    /// <summary>
    /// filBig is also in GeometryCodes, so that single error turns both geom and net bad.
    /// </summary>
    public static IReadOnlySet<string> NetCodes { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "boreHit", "rootGap", "rootTangent", "rootNarrow", "rootCut",
            "filBig",
        };

    /// <summary>
    /// Sets which evidence keys feed the real layer, and the order in which they are listed in its
    /// why.
    /// </summary>
    static readonly string[] RealKinds = ["pr", "fit", "us"];
    /// <summary>
    /// The layers filled with the pending state when there is no solid or no relation result.
    /// </summary>
    static readonly string[] UseLayers = ["model", "tgt", "path", "mfg"];
    /// <summary>
    /// The warning sets are matched only against warnings, never errors, so they can lower a layer
    /// to 'partial' but never to 'bad'.
    /// </summary>
    static readonly HashSet<string> GeometryWarnings =
        new(StringComparer.Ordinal) { "wallThin", "residThin" };
    static readonly HashSet<string> TextureWarnings =
        new(StringComparer.Ordinal)
        { "noArt", "lineThin", "artOverlap", "marginIn", "noBorder" };
    static readonly HashSet<string> NetWarnings =
        new(StringComparer.Ordinal) { "rootThin" };
}
