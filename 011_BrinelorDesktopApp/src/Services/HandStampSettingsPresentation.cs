/*
 * Defines the hand-stamp settings layout as one static TemplateSettingsPresentation, built once
 * from label dictionaries and small helper builders that produce fields and groups. The helpers
 * return field sequences that are spread into the group lists of Definition, so the order in which
 * they yield fields is the order of the fields within each group. Each of the three tabs opens
 * with the same three field-less groups from Top and ends with a field-less summary group. TabOf
 * and GroupOf answer lookups against Definition after passing the parameter id through
 * HandStampTemplateDefinition.BaseOf.
 */
namespace Brinelor.Desktop.App.Services;

/// <summary>
/// The hand-stamp surface of the generic template-settings presentation:
/// three tabs (款式与印面 / 图案与文字 / 章体与检查) with their declared groups,
/// mutually-exclusive selectors (阳文/阴文, 基础图案/自绘/SVG), a main and a
/// secondary text line, and optional record groups.
/// </summary>
public static class HandStampSettingsPresentation
{
    /// <summary>
    /// Each label dictionary maps a stored choice key to the text passed as ChoiceLabels for a
    /// field; the keys, not the labels, are what the selector values must match.
    /// </summary>
    private static readonly Dictionary<string, string> PolarityLabels = new() { ["pos"] = "阳文", ["neg"] = "阴文" };
    /// <summary>
    /// Holds the same three keys as ArtSourceLabels but in a different insertion order, and with a
    /// different label for "lib"; the two are kept separate because of these differences.
    /// </summary>
    private static readonly Dictionary<string, string> OuterSourceLabels = new() { ["lib"] = "参数化外形", ["svg"] = "导入 SVG", ["draw"] = "自绘" };
    private static readonly Dictionary<string, string> ArtSourceLabels = new() { ["lib"] = "基础图案", ["draw"] = "自绘", ["svg"] = "导入 SVG" };
    private static readonly Dictionary<string, string> FontLabels = new() { ["sans"] = "内置黑体", ["serif"] = "内置宋体" };
    private static readonly Dictionary<string, string> AlignLabels = new() { ["l"] = "左", ["c"] = "中", ["r"] = "右" };
    /// <summary>
    /// Shared by both pp.src and ob.src, so a change here alters the choices of both groups.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new() { ["demo"] = "示例", ["meas"] = "用户提供／测量", ["unk"] = "存在但尺寸未知", ["unrec"] = "来源未记录／待确认" };
    private static readonly Dictionary<string, string> StructureLabels = new() { ["split"] = "分件打印（推荐）", ["whole"] = "一体打印" };
    private static readonly Dictionary<string, string> PoseLabels = new() { ["back"] = "背面／握柄端贴床（工作面朝上）", ["face"] = "工作面贴床（印面朝下）", ["side"] = "侧放（绕 X 轴 90°）" };
    /// <summary>
    /// Used only by the "pr" record, through the extra material field that Record adds for that
    /// kind.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new() { ["PLA"] = "PLA", ["PETG"] = "PETG", ["ASA"] = "ASA", ["TPU"] = "TPU", ["other"] = "其他" };

    /// <summary>
    /// Yields two fields per key, visible one first: the field for key, whose OptionalFlag names
    /// the id returned by SetId(key), and a hidden field under that same id. Both must stay in the
    /// list, since the visible field points at the hidden one by id.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key) => new[]
    {
        new TemplateSettingsField(key, OptionalFlag: TorviNia.Core.Templates.HandStampTemplateDefinition.SetId(key)),
        new TemplateSettingsField(TorviNia.Core.Templates.HandStampTemplateDefinition.SetId(key), IsHidden: true),
    };

    /// <summary>
    /// Flattens in argument order, so ("ob.w", "ob.h", "ob.d") yields six fields: ob.w, its SetId
    /// field, ob.h, its SetId field, ob.d, its SetId field.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optionals(params string[] keys) =>
        keys.SelectMany(Optional);

    /// <summary>
    /// Always yields kind + ".st" first, then one hidden field per entry of RecordHiddenSuffixes.
    /// For kind "ck", this gives "ck.st" followed by "ck." + each suffix.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Hidden(string kind) =>
        new[] { new TemplateSettingsField(kind + ".st", IsHidden: true) }
        .Concat(TorviNia.Core.Templates.HandStampTemplateDefinition.RecordHiddenSuffixes.Select(s => new TemplateSettingsField(kind + "." + s, IsHidden: true)));

    /// <summary>
    /// Same key as a plain field, but with the multiline text editor, for record keys listed as
    /// content.
    /// </summary>
    private static TemplateSettingsField Multi(string key) => new(key, Editor: TemplateSettingsEditor.MultilineText);

    /// <summary>
    /// Builds one record group's field list in a fixed order: an optional material choice, then the
    /// visible text fields, then the hidden fields from Hidden.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Record(string kind)
    {
        var f = new List<TemplateSettingsField>();
        // Only the "pr" kind gets a leading pr.mat choice; every other kind contributes nothing at
        // this step.
        f.AddRange(kind == "pr"
            ? new[] { new TemplateSettingsField("pr.mat", ChoiceLabels: MaterialLabels) }
            : Array.Empty<TemplateSettingsField>());
        // Matching uses the prefix kind + "." with ordinal comparison, so "ck" picks
        // "ck.note"-style keys but not keys that merely start with "ck" followed by another
        // character. Keys from RecordTextKeys keep their order, and those also in
        // RecordContentKeys get the multiline editor.
        f.AddRange(TorviNia.Core.Templates.HandStampTemplateDefinition.RecordTextKeys
            .Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal))
            .Select(k => TorviNia.Core.Templates.HandStampTemplateDefinition.RecordContentKeys.Contains(k)
                ? Multi(k) : new TemplateSettingsField(k)));
        f.AddRange(Hidden(kind));
        return f;
    }

    /// <summary>
    /// Returns the same nine fields for any line number n, each keyed by LineKey(n, suffix); text1
    /// uses n = 1 and text2 uses n = 2, so the two groups differ only in their keys. The font and
    /// alignment fields take compact choices.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Line(int n) => new[]
    {
        new TemplateSettingsField(TorviNia.Core.Templates.HandStampTemplateDefinition.LineKey(n, "on")),
        new TemplateSettingsField(TorviNia.Core.Templates.HandStampTemplateDefinition.LineKey(n, "s")),
        new TemplateSettingsField(TorviNia.Core.Templates.HandStampTemplateDefinition.LineKey(n, "f"), ChoiceLabels: FontLabels, CompactChoices: true),
        new TemplateSettingsField(TorviNia.Core.Templates.HandStampTemplateDefinition.LineKey(n, "al"), ChoiceLabels: AlignLabels, CompactChoices: true),
        new TemplateSettingsField(TorviNia.Core.Templates.HandStampTemplateDefinition.LineKey(n, "h")),
        new TemplateSettingsField(TorviNia.Core.Templates.HandStampTemplateDefinition.LineKey(n, "x")),
        new TemplateSettingsField(TorviNia.Core.Templates.HandStampTemplateDefinition.LineKey(n, "y")),
        new TemplateSettingsField(TorviNia.Core.Templates.HandStampTemplateDefinition.LineKey(n, "rot")),
        new TemplateSettingsField(TorviNia.Core.Templates.HandStampTemplateDefinition.LineKey(n, "sp")),
    };

    /// <summary>
    /// The group ids carry the tab id as a suffix, e.g. "issues-shape", "issues-art" and
    /// "issues-mold", so that each tab has its own group ids while all three share the BlockId
    /// "issues". The same pattern is used for the per-tab summary groups.
    /// </summary>
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) => new[]
    {
        new TemplateSettingsGroup("issues-" + tab, "需要处理", Array.Empty<TemplateSettingsField>(), BlockId: "issues", BlockFirst: true),
        new TemplateSettingsGroup("tips-" + tab, "提示（不阻止）", Array.Empty<TemplateSettingsField>(), BlockId: "tips", BlockFirst: true),
        new TemplateSettingsGroup("identity-" + tab, "生成身份", Array.Empty<TemplateSettingsField>(), BlockId: "identity", BlockFirst: true),
    };

    /// <summary>
    /// Created once when the class is first used. The tabs run in the order shape, art, mold. The
    /// group id "shape" inside the first tab is the same string as that tab's id, and several
    /// groups hold no fields but still carry a BlockId.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.HandStamp",
        new[]
        {
            new TemplateSettingsTab("shape", "款式与印面",
            [
                .. Top("shape"),
                new TemplateSettingsGroup("style", "候选预设与内容入口", new[] { new TemplateSettingsField("preset", IsHidden: true) }, BlockId: "preset", BlockFirst: true),
                new TemplateSettingsGroup("pol", "阳文／阴文", new[] { new TemplateSettingsField("pol", ChoiceLabels: PolarityLabels, CompactChoices: true) }, BlockId: "pol-readout"),
                new TemplateSettingsGroup("shape", "印面外形与尺寸", new[]
                {
                    new TemplateSettingsField("o.src", ChoiceLabels: OuterSourceLabels, CompactChoices: true),
                    new TemplateSettingsField("o.lib", IsHidden: true),
                    new TemplateSettingsField("o.draw", IsHidden: true),
                    new TemplateSettingsField("o.svg", IsHidden: true),
                    new TemplateSettingsField("o.W"),
                    new TemplateSettingsField("o.H"),
                    new TemplateSettingsField("o.rc"),
                    new TemplateSettingsField("o.L"),
                    new TemplateSettingsField("o.rot"),
                }, BlockId: "outer-source", BlockFirst: true),
                new TemplateSettingsGroup("margin", "非着墨外边距", new[] { new TemplateSettingsField("k.m") }, BlockId: "margin-readout"),
                new TemplateSettingsGroup("observe", "观察与参考", Array.Empty<TemplateSettingsField>(), BlockId: "observe"),
                new TemplateSettingsGroup("summary-shape", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
            ]),
            new TemplateSettingsTab("art", "图案与文字",
            [
                .. Top("art"),
                new TemplateSettingsGroup("src", "内容来源", new[]
                {
                    new TemplateSettingsField("i.on"),
                    new TemplateSettingsField("i.src", ChoiceLabels: ArtSourceLabels, CompactChoices: true),
                    new TemplateSettingsField("i.lib", IsHidden: true),
                    new TemplateSettingsField("i.items", IsHidden: true),
                    new TemplateSettingsField("i.svg", IsHidden: true),
                    new TemplateSettingsField("blank"),
                }, BlockId: "art-source", BlockFirst: true),
                new TemplateSettingsGroup("place", "图案整体位置与缩放", new[]
                {
                    new TemplateSettingsField("i.dx"),
                    new TemplateSettingsField("i.dy"),
                    new TemplateSettingsField("i.sc"),
                    new TemplateSettingsField("i.rot"),
                }, BlockId: "place-readout"),
                new TemplateSettingsGroup("stroke", "笔画宽", new[] { new TemplateSettingsField("k.w") }, BlockId: "stroke-readout"),
                new TemplateSettingsGroup("text1", "主行文字", [.. Line(1)], false, "text1-readout"),
                new TemplateSettingsGroup("text2", "副行文字", [.. Line(2)], true, "text2-readout"),
                new TemplateSettingsGroup("border", "边框", new[]
                {
                    new TemplateSettingsField("b.on"),
                    new TemplateSettingsField("b.w"),
                    new TemplateSettingsField("b.c"),
                }, BlockId: "border-readout"),
                new TemplateSettingsGroup("trace", "描摹参考图（只在 2D 画布显示，不进入制造路径）", new[]
                {
                    new TemplateSettingsField("tr.use"),
                    new TemplateSettingsField("tr.keep"),
                    new TemplateSettingsField("tr", IsHidden: true),
                }, Collapsed: true, BlockId: "trace-readout"),
                new TemplateSettingsGroup("imprint", "印迹预览、工作面与内容源", Array.Empty<TemplateSettingsField>(), BlockId: "imprint-readout"),
                new TemplateSettingsGroup("summary-art", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
            ]),
            new TemplateSettingsTab("mold", "章体与检查",
            [
                .. Top("mold"),
                new TemplateSettingsGroup("base", "保底厚度与印面高差", new[] { new TemplateSettingsField("k.t"), new TemplateSettingsField("k.h") }, BlockId: "base-readout"),
                new TemplateSettingsGroup("handle", "握柄与打印结构", new[]
                {
                    new TemplateSettingsField("hl.on"),
                    new TemplateSettingsField("hst.mode", ChoiceLabels: StructureLabels, CompactChoices: true),
                    new TemplateSettingsField("hl.hg"), new TemplateSettingsField("hl.dr"), new TemplateSettingsField("hl.de"),
                    new TemplateSettingsField("hl.x"), new TemplateSettingsField("hl.y"),
                    new TemplateSettingsField("hl.fd"), new TemplateSettingsField("hl.ft"), new TemplateSettingsField("hl.cr"),
                }, BlockId: "handle-readout"),
                new TemplateSettingsGroup("paper", "纸面参考（不打印）", new[]
                {
                    new TemplateSettingsField("pp.use"),
                    new TemplateSettingsField("pp.src", ChoiceLabels: SourceLabels),
                    new TemplateSettingsField("pp.x"), new TemplateSettingsField("pp.y"),
                    new TemplateSettingsField("pp.w"), new TemplateSettingsField("pp.d"),
                    new TemplateSettingsField("pp.z"), new TemplateSettingsField("pp.ez"),
                }, BlockId: "paper-readout"),
                new TemplateSettingsGroup("proc", "接近／保持／离开过程", new[]
                {
                    new TemplateSettingsField("mv.d0"), new TemplateSettingsField("mv.d1"),
                    new TemplateSettingsField("mv.x"), new TemplateSettingsField("mv.y"),
                }, BlockId: "path-readout"),
                new TemplateSettingsGroup("obs", "测试障碍与手部占位（参考，不打印）",
                [
                    new TemplateSettingsField("ob.use"), new TemplateSettingsField("ob.src", ChoiceLabels: SourceLabels),
                    new TemplateSettingsField("ob.x"), new TemplateSettingsField("ob.y"), new TemplateSettingsField("ob.z"),
                    .. Optionals("ob.w", "ob.h", "ob.d"),
                    new TemplateSettingsField("ob.ex"), new TemplateSettingsField("ob.ey"), new TemplateSettingsField("ob.ez"),
                    new TemplateSettingsField("hn.use"),
                ], BlockId: "obs-readout", Collapsed: true),
                new TemplateSettingsGroup("status", "软件几何检查（自动；八层分开报告，不合成总绿灯）", new[]
                {
                    new TemplateSettingsField("id.log", IsHidden: true),
                    new TemplateSettingsField("res.lost", IsHidden: true),
                }, BlockId: "status-readout"),
                new TemplateSettingsGroup("sec", "剖面（真实材料截面）", Array.Empty<TemplateSettingsField>(), Collapsed: true, BlockId: "section-readout"),
                new TemplateSettingsGroup("out", "输出（打印）姿态与设备", new[]
                {
                    new TemplateSettingsField("out.pose", ChoiceLabels: PoseLabels, CompactChoices: true),
                    new TemplateSettingsField("out.rot"),
                }, Collapsed: true, BlockId: "pose-readout"),
                new TemplateSettingsGroup("ck", "软件检查记录（可选链接）", [.. Record("ck")], Collapsed: true, BlockId: "ck-record"),
                new TemplateSettingsGroup("pr", "更多：实际打印记录（可选链接）", [.. Record("pr")], Collapsed: true, BlockId: "pr-record"),
                new TemplateSettingsGroup("ik", "更多：实物着墨／图案验证记录（可选链接）", [.. Record("ik")], Collapsed: true, BlockId: "ik-record"),
                new TemplateSettingsGroup("us", "更多：持续使用／清洁记录（可选链接）", [.. Record("us")], Collapsed: true, BlockId: "us-record"),
                new TemplateSettingsGroup("summary-mold", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
            ]),
        });

    /// <summary>
    /// Looks up the id returned by BaseOf rather than the raw parameterId, then reads TabId from
    /// the result of Definition.Locate.
    /// </summary>
    public static string TabOf(string parameterId) =>
        Definition.Locate(TorviNia.Core.Templates.HandStampTemplateDefinition.BaseOf(parameterId)).TabId;

    /// <summary>
    /// Works the same way as TabOf but reads GroupId. Each method calls Locate separately, so
    /// getting both values means doing the lookup twice.
    /// </summary>
    public static string GroupOf(string parameterId) =>
        Definition.Locate(TorviNia.Core.Templates.HandStampTemplateDefinition.BaseOf(parameterId)).GroupId;
}
