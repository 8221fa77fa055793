/*
 * Builds the fixed settings layout for the emboss-tool template: one TemplateSettingsPresentation
 * with three tabs, "shape", "art" and "mold", each made of groups whose fields carry a key plus
 * optional choice labels, hidden flags or an editor kind. The label dictionaries map stored choice
 * codes to the Chinese text shown in choice editors. Small helpers expand repeated patterns:
 * optional fields paired with hidden flag fields, the nine fields of a text line, record groups
 * drawn from key lists on EmbossToolTemplateDefinition, and the three status groups that open
 * every tab. TabOf and GroupOf answer lookups against the finished Definition.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>压纹工具模板的设置展示登记：三个页签及其各组字段。</summary>
public static class EmbossToolSettingsPresentation
{
    /// <summary>
    /// Maps the stored style codes to their display text; only the "style" field in the shape tab
    /// uses it, shown as compact choices.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "平面压纹板",
        ["S02"] = "带握柄的圆柱纹理滚轮",
    };
    /// <summary>
    /// Choice labels for the polarity field "k.pol"; its two codes are "pos" and "neg".
    /// </summary>
    private static readonly Dictionary<string, string> PolarityLabels = new()
    {
        ["pos"] = "工具凸纹",
        ["neg"] = "工具凹纹",
    };
    /// <summary>
    /// Uses the same three codes as ArtSourceLabels but a different label for "lib", so the
    /// outer-shape and art-content sources each keep their own map.
    /// </summary>
    private static readonly Dictionary<string, string> OuterSourceLabels = new()
    {
        ["lib"] = "参数化外形",
        ["svg"] = "导入 SVG",
        ["draw"] = "自绘",
    };
    /// <summary>
    /// Choice labels for "i.src", the texture content source; "lib" here is labelled as a basic
    /// pattern rather than a parametric outline.
    /// </summary>
    private static readonly Dictionary<string, string> ArtSourceLabels = new()
    {
        ["lib"] = "基础图案",
        ["draw"] = "自绘",
        ["svg"] = "导入 SVG",
    };
    /// <summary>
    /// Font codes shared by both text lines, because Line(n) attaches this map to the "f" key of
    /// every line it builds.
    /// </summary>
    private static readonly Dictionary<string, string> FontLabels = new()
    {
        ["sans"] = "内置黑体",
        ["serif"] = "内置宋体",
    };
    /// <summary>
    /// Alignment codes "l", "c" and "r", attached by Line(n) to each line's "al" key.
    /// </summary>
    private static readonly Dictionary<string, string> AlignLabels = new()
    {
        ["l"] = "左",
        ["c"] = "中",
        ["r"] = "右",
    };
    /// <summary>
    /// Choice labels for "ar.clip" in the planar array group.
    /// </summary>
    private static readonly Dictionary<string, string> ClipLabels = new()
    {
        ["keep"] = "保留完整单元",
        ["clip"] = "裁切到工作区",
    };
    // 来源记录：`hw.src` / `mt.src` / `sp.src` / `ob.src` 共用这一张。
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "示例占位",
        ["meas"] = "用户提供／测量",
        ["conf"] = "已确认测量",
        ["unk"] = "存在但尺寸未知",
        ["unrec"] = "来源未记录／待确认",
    };
    /// <summary>
    /// Choice labels for "hw.dir" in the fastener group.
    /// </summary>
    private static readonly Dictionary<string, string> DirectionLabels = new()
    {
        ["tail"] = "轴端先入",
        ["head"] = "轴头先入",
    };
    /// <summary>
    /// Choice labels for the radius mode "mv.rkm"; it sits next to the "mv.rk" value field in the
    /// process group.
    /// </summary>
    private static readonly Dictionary<string, string> RadiusLabels = new()
    {
        ["auto"] = "取最大工作半径",
        ["manual"] = "手动",
    };
    /// <summary>
    /// Plate poses for "out.pose". The code "flat" also appears in YokePoseLabels with a different
    /// label, so each pose field needs its own map.
    /// </summary>
    private static readonly Dictionary<string, string> PlatePoseLabels = new()
    {
        ["flat"] = "底面贴床（工作面朝上）",
        ["flip"] = "工作面贴床",
        ["side"] = "侧立（绕 X 轴 90°）",
    };
    /// <summary>
    /// Roller poses for "out.rp" in the output group.
    /// </summary>
    private static readonly Dictionary<string, string> RollerPoseLabels = new()
    {
        ["axis"] = "轴线竖直（端面贴床）",
        ["lay"] = "轴线水平",
    };
    /// <summary>
    /// Yoke poses for "out.yp"; reuses the code "flat" with a yoke-specific label.
    /// </summary>
    private static readonly Dictionary<string, string> YokePoseLabels = new()
    {
        ["flat"] = "叉架平放（侧面贴床）",
        ["stand"] = "握柄朝上立放",
    };
    /// <summary>
    /// Material choices. Record attaches this map only when the kind is "pr", so it appears only as
    /// "pr.mat" in the print record group.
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
    /// Emits two fields for one optional value. The visible field gets OptionalFlag set to the id
    /// from SetId(key), and a second, hidden field is registered under that same id. The flag is
    /// then placed in the same group without being shown. For example, Optional("cy.tpu") yields
    /// "cy.tpu" followed by the hidden SetId("cy.tpu").
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key) =>
    [
        new TemplateSettingsField(key, OptionalFlag: EmbossToolTemplateDefinition.SetId(key)),
        new TemplateSettingsField(EmbossToolTemplateDefinition.SetId(key), IsHidden: true),
    ];
    /// <summary>
    /// Flattens Optional over several keys and keeps the pairs in order. For example, ("ob.w",
    /// "ob.h", "ob.d") gives six fields: w, its flag, h, its flag, d, its flag.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optionals(params string[] keys) => keys.SelectMany(Optional);
    /// <summary>
    /// Hidden bookkeeping fields for a record kind. First comes kind + ".st", then one hidden field
    /// per entry of RecordHiddenSuffixes, each joined with a dot. For kind "ck" that gives "ck.st"
    /// followed by "ck." plus each suffix.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Hidden(string kind) =>
    [
        new(kind + ".st", IsHidden: true),
        ..EmbossToolTemplateDefinition.RecordHiddenSuffixes.Select(s => new TemplateSettingsField(kind + "." + s, IsHidden: true)),
    ];

    /// <summary>
    /// A field that uses the multiline text editor instead of the default one; Record uses it for
    /// keys listed in RecordContentKeys.
    /// </summary>
    private static TemplateSettingsField Multi(string key) => new(key, TemplateSettingsEditor.MultilineText);

    /// <summary>
    /// Assembles a record group's fields in three steps. For kind "pr" only, it starts with the
    /// "pr.mat" material choice. Next come all keys in RecordTextKeys that begin with kind plus a
    /// dot, compared ordinally, in that list's order; keys also in RecordContentKeys become
    /// multiline. The hidden fields from Hidden(kind) come last. The trailing dot in the prefix
    /// means kind "fit" matches "fit.x" but not a key such as "fitx.y".
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Record(string kind) =>
    [
        ..kind == "pr"
            ? new TemplateSettingsField[]
            {
                new(kind + ".mat", ChoiceLabels: MaterialLabels),
            }
            : [],
        ..EmbossToolTemplateDefinition.RecordTextKeys
            .Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal))
            .Select(k => EmbossToolTemplateDefinition.RecordContentKeys.Contains(k) ? Multi(k) : new(k)),
        ..Hidden(kind),
    ];

    /// <summary>
    /// The nine fields of text line n in a fixed order, each key built by LineKey(n, suffix). Only
    /// font and alignment carry choice labels. The shape tab calls this with n = 1 for the main
    /// line and n = 2 for the sub line.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Line(int n) =>
    [
        new(EmbossToolTemplateDefinition.LineKey(n, "on")),
        new(EmbossToolTemplateDefinition.LineKey(n, "s")),
        new(EmbossToolTemplateDefinition.LineKey(n, "f"), ChoiceLabels: FontLabels, CompactChoices: true),
        new(EmbossToolTemplateDefinition.LineKey(n, "al"), ChoiceLabels: AlignLabels, CompactChoices: true),
        new(EmbossToolTemplateDefinition.LineKey(n, "h")),
        new(EmbossToolTemplateDefinition.LineKey(n, "x")),
        new(EmbossToolTemplateDefinition.LineKey(n, "y")),
        new(EmbossToolTemplateDefinition.LineKey(n, "rot")),
        new(EmbossToolTemplateDefinition.LineKey(n, "sp")),
    ];

    /// <summary>
    /// The three leading groups every tab begins with. Group ids get the tab id appended, giving
    /// for instance "issues-shape", "issues-art" and "issues-mold", so they differ across tabs. The
    /// BlockId stays "issues", "tips" or "identity", so the same block appears in each tab. Their
    /// field lists are empty. Each tab's closing "summary-&lt;tab&gt;" group follows the same
    /// pattern with BlockId "summary".
    /// </summary>
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) =>
    [
        new("issues-" + tab, "需要处理", [], Collapsed: false, BlockId: "issues", BlockFirst: true),
        new("tips-" + tab, "提示（不阻止）", [], Collapsed: false, BlockId: "tips", BlockFirst: true),
        new("identity-" + tab, "生成身份", [], Collapsed: false, BlockId: "identity", BlockFirst: true),
    ];

    /// <summary>
    /// Built once when the type is first used. Static initializers run in textual order, and every
    /// label dictionary is declared above this property, so none is still null when the fields
    /// reference it. Moving this property above them would leave those ChoiceLabels null. A field's
    /// tab and group come only from where it is listed here, not from its key prefix: "r.db" sits
    /// in the yoke group of the mold tab, while "r.R0" sits in the shape tab. The mold tab already
    /// has a group with id "fit", so the fit record group uses id "rfit" while its fields keep the
    /// "fit." prefix from Record("fit").
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new("Design.EmbossTool",
    [
        // ====== 工具与纹理 ======
        new TemplateSettingsTab("shape", "工具与纹理",
        [
            ..Top("shape"),

            new("style", "候选预设与内容入口",
            [
                new TemplateSettingsField("preset", IsHidden: true),
                new TemplateSettingsField("style", ChoiceLabels: StyleLabels, CompactChoices: true),
            ], Collapsed: false, BlockId: "preset", BlockFirst: true),

            new("shape", "工具结构与板形",
            [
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
            ], Collapsed: false, BlockId: "outer-source", BlockFirst: true),
            new("roller", "滚筒基体（等半径圆柱；另一结构的数据休眠保留）",
            [
                new TemplateSettingsField("r.R0"),
                new TemplateSettingsField("r.B"),
                new TemplateSettingsField("r.band"),
            ], Collapsed: false, BlockId: "roller-readout"),
            new("pol", "工具极性与深度",
            [
                new TemplateSettingsField("k.pol", ChoiceLabels: PolarityLabels, CompactChoices: true),
                new TemplateSettingsField("k.a"),
            ], Collapsed: false, BlockId: "pol-readout"),
            new("margin", "内容安全边距与检查条件",
            [
                new TemplateSettingsField("k.m"),
                new TemplateSettingsField("k.rmin"),
                new TemplateSettingsField("r.mw"),
            ], Collapsed: false, BlockId: "margin-readout"),
            new("src", "纹理内容来源",
            [
                new TemplateSettingsField("i.on"),
                new TemplateSettingsField("i.src", ChoiceLabels: ArtSourceLabels, CompactChoices: true),
                new TemplateSettingsField("i.lib", IsHidden: true),
                new TemplateSettingsField("i.items", IsHidden: true),
                new TemplateSettingsField("i.svg", IsHidden: true),
            ], Collapsed: false, BlockId: "art-source", BlockFirst: true),
            new("place", "图案布局",
            [
                new TemplateSettingsField("i.dx"),
                new TemplateSettingsField("i.dy"),
                new TemplateSettingsField("i.sc"),
                new TemplateSettingsField("i.rot"),
            ], Collapsed: false, BlockId: "place-readout"),
            new("stroke", "纹理线宽", [new TemplateSettingsField("k.w")], Collapsed: false, BlockId: "stroke-readout"),

            new("text1", "主行文字",
                [.. Line(1)],
                Collapsed: false, BlockId: "text1-readout"),
            new("text2", "副行文字",
                [.. Line(2)],
                Collapsed: true, BlockId: "text2-readout"),

            new("trace", "描摹参考图（只在 2D 画布显示，不进入制造路径）",
            [
                new TemplateSettingsField("tr.use"),
                new TemplateSettingsField("tr.keep"),
                new TemplateSettingsField("tr", IsHidden: true),
            ], true, "trace-readout"),

            new("observe", "观察与参考", [], Collapsed: false, BlockId: "observe"),
            new("summary-shape", "成品摘要", [], Collapsed: false, BlockId: "summary", BlockFirst: true),
        ]),

        // ====== 重复与接缝 ======
        new TemplateSettingsTab("art", "重复与接缝",
        [
            ..Top("art"),

            new("array", "平面阵列",
            [
                new TemplateSettingsField("ar.on"),
                new TemplateSettingsField("ar.nx"),
                new TemplateSettingsField("ar.ny"),
                new TemplateSettingsField("ar.px"),
                new TemplateSettingsField("ar.py"),
                new TemplateSettingsField("ar.ox"),
                new TemplateSettingsField("ar.oy"),
                new TemplateSettingsField("ar.clip", ChoiceLabels: ClipLabels, CompactChoices: true),
            ], Collapsed: false, BlockId: "array-readout"),
            new("cyl", "圆周周期",
                [
                    new TemplateSettingsField("cy.on"),
                    new TemplateSettingsField("cy.nx"),
                    new TemplateSettingsField("cy.nth"),
                    new TemplateSettingsField("cy.px"),
                    new TemplateSettingsField("cy.ox"),
                .. Optional("cy.tpu"),
                ], Collapsed: false, BlockId: "cyl-readout"),
            new("seam", "相位与接缝",
            [
                new TemplateSettingsField("r.ph"),
                new TemplateSettingsField("r.seam"),
            ], Collapsed: false, BlockId: "seam-readout"),
            new("view", "展开与印迹（解释图，不是打印件）", [], Collapsed: false, BlockId: "view-readout"),
            new("summary-art", "成品摘要", [], Collapsed: false, BlockId: "summary", BlockFirst: true),
        ]),

        // ====== 装配与检查 ======
        new TemplateSettingsTab("mold", "装配与检查",
        [
            ..Top("mold"),

            new("yoke", "叉架与轴孔",
            [
                new TemplateSettingsField("r.db"),
                new TemplateSettingsField("y.df"),
                new TemplateSettingsField("y.ga"),
                new TemplateSettingsField("y.tf"),
                new TemplateSettingsField("y.gr"),
                new TemplateSettingsField("y.bd"),
                new TemplateSettingsField("y.zh"),
                new TemplateSettingsField("y.yf"),
                new TemplateSettingsField("y.hw"),
                new TemplateSettingsField("y.hl"),
            ], Collapsed: false, BlockId: "yoke-readout"),
            new("hw", "另备轴紧固组（参考，不打印；示例占位，非指定标准件）",
            [
                new TemplateSettingsField("hw.use"),
                new TemplateSettingsField("hw.show"),
                new TemplateSettingsField("hw.src", ChoiceLabels: SourceLabels),
                new TemplateSettingsField("hw.dir", ChoiceLabels: DirectionLabels, CompactChoices: true),
                new TemplateSettingsField("hw.ds"),
                new TemplateSettingsField("hw.L"),
                new TemplateSettingsField("hw.Ls"),
                new TemplateSettingsField("hw.dh"),
                new TemplateSettingsField("hw.th"),
                new TemplateSettingsField("hw.wd"),
                new TemplateSettingsField("hw.wi"),
                new TemplateSettingsField("hw.wt"),
                new TemplateSettingsField("hw.nt"),
                new TemplateSettingsField("hw.nf"),
            ], Collapsed: false, BlockId: "hw-readout"),
            new("fit", "配合读数（单边径向、轴向端面逐对判定）",
            [
                new TemplateSettingsField("hw.ed"),
                new TemplateSettingsField("hw.ax"),
                new TemplateSettingsField("hw.ea"),
            ], Collapsed: false, BlockId: "fit-readout"),
            new("mat", "材料试片（不打印、不计入包络）",
            [
                new TemplateSettingsField("mt.use"),
                new TemplateSettingsField("mt.show"),
                new TemplateSettingsField("mt.src", ChoiceLabels: SourceLabels),
                new TemplateSettingsField("mt.cx"),
                new TemplateSettingsField("mt.cy"),
                new TemplateSettingsField("mt.w"),
                new TemplateSettingsField("mt.d"),
                new TemplateSettingsField("mt.D"),
            ], Collapsed: false, BlockId: "mat-readout"),
            new("sup", "刚性支承面（有限范围；不打印）",
            [
                new TemplateSettingsField("sp.use"),
                new TemplateSettingsField("sp.show"),
                new TemplateSettingsField("sp.src", ChoiceLabels: SourceLabels),
                new TemplateSettingsField("sp.cx"),
                new TemplateSettingsField("sp.cy"),
                new TemplateSettingsField("sp.w"),
                new TemplateSettingsField("sp.d"),
                new TemplateSettingsField("sp.z"),
                new TemplateSettingsField("sp.ez"),
            ], Collapsed: false, BlockId: "sup-readout"),
            new("proc", "过程（每段有起点、终点、运动对象和固定对象）",
            [
                new TemplateSettingsField("mv.proc", IsHidden: true),
                new TemplateSettingsField("mv.p"),
                new TemplateSettingsField("mv.d0"),
                new TemplateSettingsField("mv.y0"),
                new TemplateSettingsField("mv.n"),
                new TemplateSettingsField("mv.rkm", ChoiceLabels: RadiusLabels, CompactChoices: true),
                new TemplateSettingsField("mv.rk"),
            ], Collapsed: false, BlockId: "proc-readout"),
            new("proc-zoom", "当前段放大", [], Collapsed: false, BlockId: "path-zoom"),
            new("obs", "参考障碍（刚性盒形测试夹具，不打印）",
            [
                new TemplateSettingsField("ob.use"),
                new TemplateSettingsField("ob.show"),
                new TemplateSettingsField("ob.src", ChoiceLabels: SourceLabels),
                new TemplateSettingsField("ob.x"),
                new TemplateSettingsField("ob.y"),
                new TemplateSettingsField("ob.z"),
                .. Optionals("ob.w", "ob.h", "ob.d"),
                new TemplateSettingsField("ob.ex"),
                new TemplateSettingsField("ob.ey"),
                new TemplateSettingsField("ob.ez"),
            ], Collapsed: true, BlockId: "obs-readout"),
            // 检查结果字段不可见：`id.log`／`res.lost`。
            new("status", "软件几何检查（自动；九层分开报告，不合成总绿灯）",
            [
                new TemplateSettingsField("id.log", IsHidden: true),
                new TemplateSettingsField("res.lost", IsHidden: true),
            ], Collapsed: false, BlockId: "status-readout"),
            new("sec", "剖面（真实材料截面）", [], Collapsed: true, BlockId: "section-readout"),
            new("out", "本次输出姿态与设备（推荐姿态是候选，待切片确认）",
            [
                new TemplateSettingsField("out.pose", ChoiceLabels: PlatePoseLabels, CompactChoices: true),
                new TemplateSettingsField("out.rp", ChoiceLabels: RollerPoseLabels, CompactChoices: true),
                new TemplateSettingsField("out.yp", ChoiceLabels: YokePoseLabels, CompactChoices: true),
                new TemplateSettingsField("out.rot"),
            ], true, "pose-readout"),

            new("ck", "软件检查记录（可选链接）", [.. Record("ck")],
                Collapsed: true, BlockId: "ck-record"),
            new("pr", "更多：实际打印记录（可选链接）", [.. Record("pr")],
                Collapsed: true, BlockId: "pr-record"),
            new("rfit", "更多：实物装配／转动记录（可选链接）", [.. Record("fit")],
                Collapsed: true, BlockId: "fit-record"),
            new("us", "更多：实物压纹／脱模／持续使用记录（可选链接）", [.. Record("us")],
                Collapsed: true, BlockId: "us-record"),
            new("summary-mold", "成品摘要", [], Collapsed: false, BlockId: "summary", BlockFirst: true),
        ]),
    ]);

    /// <summary>返回该登记项所属的页签和组。</summary>
    public static string TabOf(string parameterId) =>
        Definition.Locate(EmbossToolTemplateDefinition.BaseOf(parameterId)).TabId;
    /// <summary>
    /// TabOf and GroupOf first reduce the parameter id with EmbossToolTemplateDefinition.BaseOf,
    /// then look up the base in Definition.Locate and return its TabId or GroupId. Moving a field
    /// to another group in Definition therefore changes what both methods return.
    /// </summary>
    public static string GroupOf(string parameterId) =>
        Definition.Locate(EmbossToolTemplateDefinition.BaseOf(parameterId)).GroupId;
}
