/*
 * Builds the one static settings layout for the stencil template. It has three tabs, and each tab
 * opens with the same issue, tip and identity groups, followed by groups of parameter fields that
 * carry their choice labels, editor kind, hidden flag and collapsed state. Helper methods produce
 * the repeated runs of fields: the nine fields of a text line, optional values each paired with a
 * hidden flag field, and record sections built from key lists held in StencilTemplateDefinition.
 * TabOf and GroupOf first reduce a parameter id to its base id with
 * StencilTemplateDefinition.BaseOf, then look that base id up in the finished Definition.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Stencil 模板的设置界面语义声明：页签、分组、字段顺序与选项标签。
/// 读数类字段以 utilityReadout 标示为只读。
/// </summary>
public static class StencilSettingsPresentation
{
    /// <summary>
    /// Each label table maps a stored choice value (the key) to the text shown for it (the value).
    /// Only the key side has to stay in step with the values the field stores. This table serves
    /// the o.src field.
    /// </summary>
    private static readonly Dictionary<string, string> OuterSourceLabels = new()
    {
        ["lib"] = "参数化外形",
        ["svg"] = "导入 SVG",
        ["draw"] = "自绘",
    };

    /// <summary>
    /// Uses the same three keys as OuterSourceLabels, but the text for "lib" differs, so the art
    /// source field i.src gets its own table instead of sharing that one.
    /// </summary>
    private static readonly Dictionary<string, string> ArtSourceLabels = new()
    {
        ["lib"] = "基础图案",
        ["draw"] = "自绘",
        ["svg"] = "导入 SVG",
    };

    private static readonly Dictionary<string, string> FontLabels = new()
    {
        ["sans"] = "内置黑体",
        ["serif"] = "内置宋体",
    };

    /// <summary>
    /// Shared by the alignment field of every text line. Like the font field, it is shown with
    /// CompactChoices.
    /// </summary>
    private static readonly Dictionary<string, string> AlignLabels = new()
    {
        ["l"] = "左",
        ["c"] = "中",
        ["r"] = "右",
    };

    /// <summary>
    /// Serves both pp.src and ob.src, so a change here relabels the paper reference and the
    /// obstacle reference together.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "示例",
        ["meas"] = "用户提供／测量",
        ["unk"] = "存在但尺寸未知",
        ["unrec"] = "来源未记录／待确认",
    };

    /// <summary>
    /// Kept apart from SourceLabels because the pen source also allows "conf" as a choice, which
    /// the other source fields do not offer.
    /// </summary>
    private static readonly Dictionary<string, string> PenSourceLabels = new()
    {
        ["demo"] = "示例笔头",
        ["meas"] = "用户提供",
        ["conf"] = "已确认测量",
        ["unk"] = "存在但尺寸未知",
        ["unrec"] = "来源未记录／待确认",
    };

    /// <summary>
    /// Label table for pn.shape.
    /// </summary>
    private static readonly Dictionary<string, string> PenShapeLabels = new()
    {
        ["round"] = "直立圆截面",
        ["other"] = "倾斜、弯头或非圆（未支持）",
    };

    /// <summary>
    /// Label table for pn.sh.
    /// </summary>
    private static readonly Dictionary<string, string> ShoulderLabels = new()
    {
        ["none"] = "无肩部",
        ["known"] = "有肩部（尺寸已知）",
        ["unk"] = "存在但尺寸未知",
    };

    /// <summary>
    /// Label table for pa.kind, which is shown with CompactChoices.
    /// </summary>
    private static readonly Dictionary<string, string> PathKindLabels = new()
    {
        ["seg"] = "端点线段",
        ["item"] = "源路径中心线",
    };

    /// <summary>
    /// Label table for out.pose, which is shown with CompactChoices.
    /// </summary>
    private static readonly Dictionary<string, string> PoseLabels = new()
    {
        ["flat"] = "平放（下表面贴床）",
        ["flip"] = "翻面平放（上表面贴床）",
        ["side"] = "侧立（绕 X 轴 90°）",
    };

    /// <summary>
    /// Used only by Record, and only for the "pr" section. Every key is its own label except
    /// "other".
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA",
        ["PETG"] = "PETG",
        ["ASA"] = "ASA",
        ["TPU"] = "TPU",
        ["other"] = "其他",
    };

    /// <summary>
    /// Expands one optional parameter into two fields in a fixed order. The visible field comes
    /// first and names its companion through OptionalFlag. The companion is a hidden field whose id
    /// is StencilTemplateDefinition.SetId(key), so both fields come from the same SetId call and
    /// cannot drift apart.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key) => new[]
    {
        new TemplateSettingsField(key, OptionalFlag: StencilTemplateDefinition.SetId(key)),
        new TemplateSettingsField(StencilTemplateDefinition.SetId(key), IsHidden: true),
    };

    /// <summary>
    /// Keeps key order and each key's visible-then-flag pairing. For example, ("ob.w", "ob.h",
    /// "ob.d") yields six fields: ob.w, SetId("ob.w"), ob.h, SetId("ob.h"), ob.d, SetId("ob.d").
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optionals(params string[] keys)
        => keys.SelectMany(Optional);

    /// <summary>
    /// 只凭被选记录的既有性质揭露的结构参数，全部只读，不提供任何写入入口。
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Hidden(string kind) => new List<TemplateSettingsField>
    {
        new(kind + ".st", IsHidden: true),
    }.Concat(StencilTemplateDefinition.RecordHiddenSuffixes.Select(
        s => new TemplateSettingsField(kind + "." + s, IsHidden: true)));

    /// <summary>
    /// Same as a plain field except it uses the MultilineText editor. Record uses it for keys
    /// listed in RecordContentKeys.
    /// </summary>
    private static TemplateSettingsField Multi(string key)
        => new(key, Editor: TemplateSettingsEditor.MultilineText);

    /// <summary>
    /// Builds a record section for the given prefix in three parts: an optional leading material
    /// choice, then the text keys under that prefix, then the hidden fields from Hidden. The fields
    /// for a section are fixed by the key lists in StencilTemplateDefinition, not by anything
    /// listed in this file.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Record(string kind)
    {
        // A fresh list is built on every call. Definition calls this once each for "ck", "pr",
        // "fit" and "us".
        var fields = new List<TemplateSettingsField>();
        // Only the "pr" section gets the material field, and because it is added before the text
        // keys it always appears first in that group.
        if (kind == "pr")
        {
            // The field id is written out as "pr.mat" rather than built from kind. That matches
            // the branch condition, which only lets "pr" reach this line.
            fields.Add(new(
                "pr.mat",
                ChoiceLabels: MaterialLabels));
        }

        // Matches on kind plus "." with an ordinal comparison. This means "ck" matches "ck.x" but
        // not "ckx.y", and the result does not depend on the current culture. The matching keys
        // keep their order from RecordTextKeys. Keys also found in RecordContentKeys get the
        // multiline editor, and the rest get the default editor.
        fields.AddRange(StencilTemplateDefinition.RecordTextKeys
            .Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal))
            .Select(k => StencilTemplateDefinition.RecordContentKeys.Contains(k)
                ? Multi(k)
                : new TemplateSettingsField(k)));
        // The hidden fields are appended after every visible one, so within the group the editable
        // entries come before the hidden ".st" field and the suffix fields.
        fields.AddRange(Hidden(kind));
        // Returned as the concrete list. Each caller spreads it into a collection expression for
        // its group.
        return fields;
    }

    /// <summary>
    /// Produces the nine fields of one text line in display order: on, s, f, al, h, x, y, rot, sp.
    /// Every id is built with StencilTemplateDefinition.LineKey(n, suffix). The font and alignment
    /// fields use the shared compact label tables, so Line(1) and Line(2) differ only in n.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Line(int n) => new[]
    {
        new TemplateSettingsField(StencilTemplateDefinition.LineKey(n, "on")),
        new TemplateSettingsField(StencilTemplateDefinition.LineKey(n, "s")),
        new TemplateSettingsField(StencilTemplateDefinition.LineKey(n, "f"), ChoiceLabels: FontLabels, CompactChoices: true),
        new TemplateSettingsField(StencilTemplateDefinition.LineKey(n, "al"), ChoiceLabels: AlignLabels, CompactChoices: true),
        new TemplateSettingsField(StencilTemplateDefinition.LineKey(n, "h")),
        new TemplateSettingsField(StencilTemplateDefinition.LineKey(n, "x")),
        new TemplateSettingsField(StencilTemplateDefinition.LineKey(n, "y")),
        new TemplateSettingsField(StencilTemplateDefinition.LineKey(n, "rot")),
        new TemplateSettingsField(StencilTemplateDefinition.LineKey(n, "sp")),
    };

    /// <summary>
    /// 每个页签自带「需要处理 / 提示 / 生成身份」三组，三者始终出现。
    /// </summary>
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) => new[]
    {
        new TemplateSettingsGroup(
            "issues-" + tab,
            "需要处理",
            [],
            BlockId: "issues",
            BlockFirst: true),
        new TemplateSettingsGroup(
            "tips-" + tab,
            "提示（不阻止）",
            [],
            BlockId: "tips",
            BlockFirst: true),
        new TemplateSettingsGroup(
            "identity-" + tab,
            "生成身份",
            [],
            BlockId: "identity",
            BlockFirst: true),
    };

    /// <summary>
    /// Built once by the auto-property initializer and then returned as the same instance on every
    /// read. Tab order, group order within a tab, and field order within a group all follow the
    /// order written here. Every tab starts with the three groups from Top and ends with a summary
    /// group. The summary groups have distinct ids ("summary-shape", "summary-art", "summary-mold")
    /// but share BlockId "summary", the same way Top suffixes its group ids with the tab id. Groups
    /// given an empty field array still appear and carry only their BlockId and heading. Hidden
    /// fields stay listed in their groups alongside the visible ones.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.Stencil",
        new[]
        {
            new TemplateSettingsTab("shape", "模板与内容",
            [
                .. Top("shape"),
                new TemplateSettingsGroup("style", "候选预设与内容入口", new[] { new TemplateSettingsField("preset", IsHidden: true) }, BlockId: "preset", BlockFirst: true),
                new TemplateSettingsGroup("shape", "板外形与尺寸", new[]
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
                    new TemplateSettingsField("k.t"),
                }, BlockId: "outer-source", BlockFirst: true),
                new TemplateSettingsGroup("margin", "内容安全边距（检查条件）", new[] { new TemplateSettingsField("k.m") }, BlockId: "margin-readout", BlockFirst: false),
                new TemplateSettingsGroup("src", "开口来源", new[]
                {
                    new TemplateSettingsField("i.on"),
                    new TemplateSettingsField("i.src", ChoiceLabels: ArtSourceLabels, CompactChoices: true),
                    new TemplateSettingsField("i.lib", IsHidden: true),
                    new TemplateSettingsField("i.items", IsHidden: true),
                    new TemplateSettingsField("i.svg", IsHidden: true),
                }, BlockId: "art-source", BlockFirst: true),
                new TemplateSettingsGroup("place", "图案整体位置与缩放", new[]
                {
                    new TemplateSettingsField("i.dx"),
                    new TemplateSettingsField("i.dy"),
                    new TemplateSettingsField("i.sc"),
                    new TemplateSettingsField("i.rot"),
                }, BlockId: "place-readout"),
                new TemplateSettingsGroup("stroke", "线条通槽宽", new[]
                {
                    new TemplateSettingsField("k.w"),
                }, BlockId: "stroke-readout"),
                new TemplateSettingsGroup("text1", "主行文字", [.. Line(1)], BlockId: "text1-readout"),
                new TemplateSettingsGroup("text2", "副行文字", [.. Line(2)], Collapsed: true, BlockId: "text2-readout"),
                new TemplateSettingsGroup("trace", "描摹参考图（只在 2D 画布显示，不进入制造路径）", new[]
                {
                    new TemplateSettingsField("tr.use"),
                    new TemplateSettingsField("tr.keep"),
                    new TemplateSettingsField("tr", IsHidden: true),
                }, Collapsed: true, BlockId: "trace-readout"),
                new TemplateSettingsGroup("draw", "描画示意（源图、最终开口、可达范围、选定笔路）", Array.Empty<TemplateSettingsField>(), BlockId: "draw-readout"),
                new TemplateSettingsGroup("observe", "观察与参考", Array.Empty<TemplateSettingsField>(), BlockId: "observe"),
                new TemplateSettingsGroup("summary-shape", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
            ]),
            new TemplateSettingsTab("art", "连接桥与定位",
            [
                .. Top("art"),
                new TemplateSettingsGroup("island", "孤岛与桥接建议", Array.Empty<TemplateSettingsField>(), BlockId: "island-readout"),
                new TemplateSettingsGroup("bridge", "连接桥", new[]
                {
                    new TemplateSettingsField("br.w"),
                    new TemplateSettingsField("br.items", IsHidden: true),
                    new TemplateSettingsField("br.n", IsHidden: true),
                }, BlockId: "bridge-readout"),
                new TemplateSettingsGroup("web", "结构检查条件（本模板候选）", new[]
                {
                    new TemplateSettingsField("k.web"),
                    new TemplateSettingsField("k.bmin"),
                }, BlockId: "web-readout"),
                new TemplateSettingsGroup("holes", "定位孔", new[]
                {
                    new TemplateSettingsField("hole.on"),
                    new TemplateSettingsField("hole.items", IsHidden: true),
                    new TemplateSettingsField("hole.n", IsHidden: true),
                }, BlockId: "holes-readout"),
                new TemplateSettingsGroup("summary-art", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
            ]),
            new TemplateSettingsTab("mold", "笔具与检查",
            [
                .. Top("mold"),
                new TemplateSettingsGroup("pen", "笔具（参考，不打印）", new[]
                {
                    new TemplateSettingsField("pn.use"),
                    new TemplateSettingsField("pn.src", ChoiceLabels: PenSourceLabels),
                    new TemplateSettingsField("pn.shape", ChoiceLabels: PenShapeLabels),
                    new TemplateSettingsField("pn.d0"),
                    new TemplateSettingsField("pn.lc"),
                    new TemplateSettingsField("pn.dc"),
                    new TemplateSettingsField("pn.uk"),
                    new TemplateSettingsField("pn.sh", ChoiceLabels: ShoulderLabels),
                    new TemplateSettingsField("pn.us"),
                    new TemplateSettingsField("pn.dsh"),
                    new TemplateSettingsField("pn.ed"),
                    new TemplateSettingsField("pn.exy"),
                    new TemplateSettingsField("pn.ez"),
                }, BlockId: "pen-readout"),
                new TemplateSettingsGroup("reach", "可达范围", Array.Empty<TemplateSettingsField>(), BlockId: "reach-readout"),
                new TemplateSettingsGroup("path", "选定笔路（参考，不打印）", new[]
                {
                    new TemplateSettingsField("pa.use"),
                    new TemplateSettingsField("pa.kind", ChoiceLabels: PathKindLabels, CompactChoices: true),
                    new TemplateSettingsField("pa.x0"),
                    new TemplateSettingsField("pa.y0"),
                    new TemplateSettingsField("pa.x1"),
                    new TemplateSettingsField("pa.y1"),
                    new TemplateSettingsField("pa.ref", IsHidden: true),
                    new TemplateSettingsField("pa.tgt", IsHidden: true),
                    new TemplateSettingsField("pa.split", IsHidden: true),
                }, BlockId: "path-readout"),
                new TemplateSettingsGroup("paper", "纸面参考（不打印）", new[]
                {
                    new TemplateSettingsField("pp.use"),
                    new TemplateSettingsField("pp.src", ChoiceLabels: SourceLabels),
                    new TemplateSettingsField("pp.x"),
                    new TemplateSettingsField("pp.y"),
                    new TemplateSettingsField("pp.w"),
                    new TemplateSettingsField("pp.d"),
                }, BlockId: "paper-readout"),
                new TemplateSettingsGroup("proc", "放置／描画／取下过程", new[]
                {
                    new TemplateSettingsField("mv.lift"),
                    new TemplateSettingsField("mv.app"),
                    new TemplateSettingsField("mv.d0"),
                }, BlockId: "proc-readout"),
                new TemplateSettingsGroup("proc-zoom", "当前段放大", Array.Empty<TemplateSettingsField>(), BlockId: "path-zoom"),
                new TemplateSettingsGroup("obs", "参考障碍（测试夹具性质，不打印）",
                [
                    new TemplateSettingsField("ob.use"),
                    new TemplateSettingsField("ob.src", ChoiceLabels: SourceLabels),
                    new TemplateSettingsField("ob.x"),
                    new TemplateSettingsField("ob.y"),
                    new TemplateSettingsField("ob.z"),
                    .. Optionals("ob.w", "ob.h", "ob.d"),
                    new TemplateSettingsField("ob.ex"),
                    new TemplateSettingsField("ob.ey"),
                    new TemplateSettingsField("ob.ez"),
                ], Collapsed: true, BlockId: "obs-readout"),
                new TemplateSettingsGroup("status", "软件几何检查（自动；九层分开报告，不合成总绿灯）", new[]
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
                new TemplateSettingsGroup("fit", "更多：实物笔具与定位适配记录（可选链接）", [.. Record("fit")], Collapsed: true, BlockId: "fit-record"),
                new TemplateSettingsGroup("us", "更多：实际描画与持续使用记录（可选链接）", [.. Record("us")], Collapsed: true, BlockId: "us-record"),
                new TemplateSettingsGroup("summary-mold", "成品摘要", Array.Empty<TemplateSettingsField>(), BlockId: "summary", BlockFirst: true),
            ]),
        });

    /// <summary>把一条参数 id 先还原到基础 id，再定位到所属页签 / 组。</summary>
    public static string TabOf(string parameterId)
        => Definition.Locate(StencilTemplateDefinition.BaseOf(parameterId)).TabId;

    /// <summary>
    /// Takes the same route as TabOf, BaseOf and then Definition.Locate, but returns GroupId
    /// instead. Each method performs its own lookup, so a caller that needs both the tab and the
    /// group triggers two lookups.
    /// </summary>
    public static string GroupOf(string parameterId)
        => Definition.Locate(StencilTemplateDefinition.BaseOf(parameterId)).GroupId;
}
