/*
 * Builds the knob/pull template's settings layout as one static tree: three tabs (shape, mount,
 * check), each holding groups that list parameter fields by key. Some groups have an empty field
 * list and carry only a BlockId. The label dictionaries map stored choice values to the Chinese
 * text shown, and each is handed to the fields that offer those choices. The Optional helper
 * expands one key into two fields: the value field and a hidden companion whose id comes from
 * KnobPullTemplateDefinition.SetId. TabOf and GroupOf first reduce an id or alias with BaseOf,
 * then ask Definition.Locate for the tab key and group key.
 */
namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 拉手/圆钮模板的设置表。
/// </summary>
public static class KnobPullSettingsPresentation
{
    /// <summary>
    /// Keys are the stored style values and values are their display names. The dictionary is
    /// passed only to the "style" field, which uses the GraphicChoice editor rather than Default.
    /// Adding a style means adding a key here, or the field has no label for it.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "圆钮", ["S02"] = "花瓣钮", ["S03"] = "双孔拉手",
    };

    /// <summary>
    /// Maps the direction strings stored for "k.dir" to display text. Keep keys exactly as written,
    /// sign included: "+x" shows as 朝左 and "-x" as 朝右, so swapping them only swaps the labels, not
    /// the stored value.
    /// </summary>
    private static readonly Dictionary<string, string> EntryLabels = new()
    {
        ["+z"] = "朝上", ["-z"] = "朝下", ["+x"] = "朝左", ["-x"] = "朝右",
    };

    /// <summary>
    /// Choices for "u.by", which picks between matching the existing hole spacing ("match") and
    /// designing it freely ("free").
    /// </summary>
    private static readonly Dictionary<string, string> HoleLabels = new()
    {
        ["match"] = "匹配原孔距", ["free"] = "自由设计孔距",
    };

    /// <summary>
    /// Choices for "n.by", which picks between sizing the nut pocket from hardware plus total
    /// allowance ("margin") and entering the pocket size directly ("size").
    /// </summary>
    private static readonly Dictionary<string, string> PocketLabels = new()
    {
        ["margin"] = "五金＋总余量", ["size"] = "直接槽尺寸",
    };

    /// <summary>
    /// Shared by both "b.src" and "h.src", so the board and the hardware record their data source
    /// from the same four values. Editing a label here changes it in both groups at once.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "演示参数", ["user"] = "用户提供", ["meas"] = "已确认测量",
        ["unrec"] = "来源未记录／待确认",
    };

    /// <summary>
    /// Choices for "f.at" in the grip group: the valley or the petal tip as the target point.
    /// </summary>
    private static readonly Dictionary<string, string> TargetLabels = new()
    {
        ["valley"] = "谷部", ["tip"] = "花瓣尖",
    };

    /// <summary>
    /// Choices for "ev.mat". Three keys display as themselves; "other" is shown as 其他.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA", ["PETG"] = "PETG", ["ASA"] = "ASA", ["other"] = "其他",
    };

    /// <summary>
    /// Choices for "ev.dir" in the evidence group. The key "other" also appears in MaterialLabels,
    /// but the two dictionaries are separate and are used by different fields.
    /// </summary>
    private static readonly Dictionary<string, string> DirectionLabels = new()
    {
        ["pose"] = "推荐打印姿态", ["board"] = "贴板面贴床", ["other"] = "其他",
    };

    /// <summary>值 key 及“已启用”开关。</summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key) =>
    [
        new(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null,
            TorviNia.Core.Templates.KnobPullTemplateDefinition.SetId(key)),
        new(TorviNia.Core.Templates.KnobPullTemplateDefinition.SetId(key), TemplateSettingsEditor.Default, 4,
            IsHidden: true),
    ];

    /// <summary>
    /// Builds a single field with no hidden companion, unlike Optional. It passes 3, 3 in the last
    /// two positions where Optional's value field passes -1, 2, and it omits the set-id argument.
    /// It is used for "h.v1", "n.gf", "n.ga" and "n.dw".
    /// </summary>
    private static TemplateSettingsField Thin(string key) =>
        new(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3);

    /// <summary>
    /// C# runs static initializers in textual order, so every label dictionary above must stay
    /// declared before this property. If one were moved below it, that dictionary would still be
    /// null when this tree is built. The same three blocks, "issues", "tips" and "summary", appear
    /// in every tab, each time under a group key with the tab suffix ("issues-shape",
    /// "issues-mount", "issues-check"), so group keys stay distinct while BlockId repeats. The
    /// groups named headMore, pullMore and hwMore are marked Collapsed. In hwMore and tool, the
    /// spread of Optional adds two entries per key: for example, .. Optional("h.u1") yields "h.u1"
    /// plus its hidden SetId("h.u1") field. The evidence fields from "ev.st" to "ev.prev" pass true
    /// in the eighth position, where the other ev fields use the shorter constructor forms.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.KnobPull",
        [
            new TemplateSettingsTab("shape", "款式与尺寸",
            [
                new TemplateSettingsGroup("issues-shape", "需要处理", [], BlockId: "issues", BlockFirst: true),
                new TemplateSettingsGroup("tips-shape", "提示（不阻止）", [], BlockId: "tips", BlockFirst: true),
                new TemplateSettingsGroup("style", "款式", [new TemplateSettingsField("style", TemplateSettingsEditor.GraphicChoice, 3, StyleLabels)], BlockId: "style-note"),
                new TemplateSettingsGroup("head", "握持头与安装颈",
                [
                    new TemplateSettingsField("k.D"), new TemplateSettingsField("k.Dm"),
                    new TemplateSettingsField("k.Dv"), new TemplateSettingsField("k.n"), new TemplateSettingsField("k.th"), new TemplateSettingsField("k.dn"),
                    new TemplateSettingsField("k.hb"),
                ], BlockId: "head-readout"),
                new TemplateSettingsGroup("pull", "孔距、安装脚与握持桥",
                [
                    new TemplateSettingsField("u.by", TemplateSettingsEditor.Default, 4, HoleLabels),
                    new TemplateSettingsField("u.P"), new TemplateSettingsField("u.fx"), new TemplateSettingsField("u.fz"), new TemplateSettingsField("u.yu"),
                    new TemplateSettingsField("u.bz"), new TemplateSettingsField("u.bt"),
                ], BlockId: "pull-readout"),
                new TemplateSettingsGroup("headMore", "更多：外缘圆润与颈根过渡",
                [
                    new TemplateSettingsField("k.re"), new TemplateSettingsField("k.rf"),
                ], Collapsed: true),
                new TemplateSettingsGroup("pullMore", "更多：内部过渡圆角与脚圆角",
                [
                    new TemplateSettingsField("u.ri"), new TemplateSettingsField("u.fr"),
                ], Collapsed: true),
                new TemplateSettingsGroup("observe", "观察与参考", [], BlockId: "observe"),
                new TemplateSettingsGroup("summary-shape", "成品摘要", [], BlockId: "summary", BlockFirst: true),
            ]),
            new TemplateSettingsTab("mount", "五金与安装",
            [
                new TemplateSettingsGroup("issues-mount", "需要处理", [], BlockId: "issues", BlockFirst: true),
                new TemplateSettingsGroup("tips-mount", "提示（不阻止）", [], BlockId: "tips", BlockFirst: true),
                new TemplateSettingsGroup("board", "家具板与原孔（参考，不打印）",
                [
                    new TemplateSettingsField("b.use"),
                    new TemplateSettingsField("b.src", TemplateSettingsEditor.Default, 4, SourceLabels),
                    new TemplateSettingsField("b.T"), new TemplateSettingsField("b.Dh"), new TemplateSettingsField("b.P0"),
                ], BlockId: "board-readout"),
                new TemplateSettingsGroup("hw", "另备五金（螺钉＋六角螺母；不打印）",
                [
                    new TemplateSettingsField("h.use"),
                    new TemplateSettingsField("h.src", TemplateSettingsEditor.Default, 4, SourceLabels),
                    new TemplateSettingsField("h.d"), new TemplateSettingsField("h.L"), new TemplateSettingsField("h.Dk"), new TemplateSettingsField("h.k"),
                    new TemplateSettingsField("h.sf"), new TemplateSettingsField("h.m"), new TemplateSettingsField("h.ss"), new TemplateSettingsField("h.ns"),
                    new TemplateSettingsField("h.pk"), new TemplateSettingsField("h.same"),
                ], BlockId: "hw-readout"),
                new TemplateSettingsGroup("hwMore", "更多：有效牙段、螺母实测与垫圈",
                [
                    .. Optional("h.u1"), .. Optional("h.u2"),
                    Thin("h.v1"),
                    .. Optional("h.e"), .. Optional("h.nb"),
                    new TemplateSettingsField("h.wu"),
                    .. Optional("h.w"), .. Optional("h.wo"), .. Optional("h.wi"),
                ], Collapsed: true),
                new TemplateSettingsGroup("pocket", "螺母座、侧入口与螺钉通道（本体内）",
                [
                    new TemplateSettingsField("k.dir", TemplateSettingsEditor.Default, 4, EntryLabels),
                    new TemplateSettingsField("n.by", TemplateSettingsEditor.Default, 4, PocketLabels),
                    Thin("n.gf"), Thin("n.ga"),
                    new TemplateSettingsField("n.W"), new TemplateSettingsField("n.H"),
                    Thin("n.dw"),
                    new TemplateSettingsField("n.s"), new TemplateSettingsField("n.dc"), new TemplateSettingsField("n.b"),
                ], BlockId: "pocket-readout"),
                new TemplateSettingsGroup("chain", "安装尺寸链（同一基准：板面 Y＝0）", [], BlockId: "chain-readout"),
                new TemplateSettingsGroup("summary-mount", "成品摘要", [], BlockId: "summary", BlockFirst: true),
            ]),
            new TemplateSettingsTab("check", "握持与检查",
            [
                new TemplateSettingsGroup("issues-check", "需要处理", [], BlockId: "issues", BlockFirst: true),
                new TemplateSettingsGroup("tips-check", "提示（不阻止）", [], BlockId: "tips", BlockFirst: true),
                new TemplateSettingsGroup("grip", "握持空间与手指参考（可选）",
                [
                    new TemplateSettingsField("f.use"),
                    new TemplateSettingsField("f.at", TemplateSettingsEditor.Default, 4, TargetLabels),
                    new TemplateSettingsField("f.t"), new TemplateSettingsField("f.w"), new TemplateSettingsField("f.d"),
                ], BlockId: "grip-readout"),
                new TemplateSettingsGroup("tool", "板背面工具与可用空间",
                [
                    new TemplateSettingsField("t.d1"), new TemplateSettingsField("t.l1"),
                    new TemplateSettingsField("t.d2"), new TemplateSettingsField("t.l2"),
                    .. Optional("e.Sb"), .. Optional("e.xo"), .. Optional("e.xl"), .. Optional("e.xr"), .. Optional("e.do"),
                    new TemplateSettingsField("e.thru"),
                ], BlockId: "tool-readout"),
                new TemplateSettingsGroup("path", "安装与拆卸过程（同一顺序驱动动画与检查）", [], BlockId: "path-readout"),
                new TemplateSettingsGroup("section", "局部剖面", [], BlockId: "section-readout"),
                new TemplateSettingsGroup("checks", "检查状态（分开报告）", [], BlockId: "status-readout"),
                new TemplateSettingsGroup("ev", "用途验证记录（可选链接）",
                [
                    new TemplateSettingsField("ev.mat", TemplateSettingsEditor.Default, 4, MaterialLabels),
                    new TemplateSettingsField("ev.dir", TemplateSettingsEditor.Default, 4, DirectionLabels),
                    new TemplateSettingsField("ev.mnt", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("ev.sub", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("ev.load", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("ev.cyc", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("ev.obs", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("ev.lim", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("ev.st", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
                    new TemplateSettingsField("ev.fmt", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
                    new TemplateSettingsField("ev.cond", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
                    new TemplateSettingsField("ev.sig", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
                    new TemplateSettingsField("ev.lk", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
                    new TemplateSettingsField("ev.prev", TemplateSettingsEditor.Default, 4, null, false, null, false, true),
                ], BlockId: "evidence"),
                new TemplateSettingsGroup("summary-check", "成品摘要", [], BlockId: "summary", BlockFirst: true),
            ]),
        ]);

    /// <summary>参数标识（或别名）所属标签 key。</summary>
    public static string TabOf(string parameterId) =>
        Definition.Locate(TorviNia.Core.Templates.KnobPullTemplateDefinition.BaseOf(parameterId)).Item1;

    /// <summary>参数标识（或别名）所属组 key。</summary>
    public static string GroupOf(string parameterId) =>
        Definition.Locate(TorviNia.Core.Templates.KnobPullTemplateDefinition.BaseOf(parameterId)).Item2;
}
