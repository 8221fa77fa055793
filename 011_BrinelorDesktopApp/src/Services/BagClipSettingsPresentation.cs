/*
 * Builds one static description of the bag clip settings screen: three tabs, each holding ordered
 * groups of parameter fields, optional display blocks, collapse flags and Chinese labels for
 * choice values. The Optional and Thin helpers produce field shapes that repeat across groups. The
 * label dictionaries are fed into the fields as ChoiceLabels. TabOf and GroupOf find where a
 * parameter appears by first reducing its id with BaseOf and then asking Definition.Locate. Every
 * tab opens with field-less issues and tips groups and closes with a field-less summary group, all
 * marked BlockFirst.
 */
namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 买袋夹「设置位置」的中文呈现。
/// 这里只做「参数 → 中文」的一一对照：不追加依据文字、不打印候选标签，也不改任何模型值。
///
/// 设计要点：
/// - 每个枚举都列全目录里出现过的取值，标签只把运行时的值翻译成中文。
/// - 可选参数成对出现：先是参数本身（由它的"启用"项控制），再是在安静模式下隐藏的"启用"项。
/// - 单层厚的单位由 bag.tu 选择：选 um 时，该字段的单位显示为 μm。
/// </summary>
public static class BagClipSettingsPresentation
{
    /// <summary>
    /// Expands one optional parameter into two consecutive fields, which the groups spread in place
    /// with the .. operator. The visible field for the key carries OptionalFlag set to SetId(key).
    /// The second field uses that same SetId(key) as its own key and is hidden, so the flag is
    /// present in the group without being shown. Both fields must call SetId with the same key so
    /// the visible field and its hidden flag refer to each other; bag.h, edge.sT, edge.zT and env.s
    /// are built this way.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key) =>
    [
        new(key, TemplateSettingsEditor.Default, OptionalFlag: TorviNia.Core.Templates.BagClipTemplateDefinition.SetId(key)),
        new(TorviNia.Core.Templates.BagClipTemplateDefinition.SetId(key), TemplateSettingsEditor.Default, IsHidden: true),
    ];
    /// <summary>
    /// Shapes a default-editor field with a fixed list of positional arguments, used for bag.T,
    /// l.h, l.cg, e.g0 and e.toe. len.Le and len.Lt are written out with the same arguments instead
    /// of calling this helper. bag.t differs from them only in its second-to-last argument, which
    /// is 4 instead of 3.
    /// </summary>
    private static TemplateSettingsField Thin(string key) => new(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3);
    /// <summary>
    /// Static initializers run in textual order, and Definition is declared below these
    /// dictionaries, so the dictionaries already exist when Definition is built. If a dictionary
    /// were moved below Definition, the field that uses it would receive null as its ChoiceLabels.
    /// Keys are the raw runtime values of the style parameter, and values are the Chinese text
    /// shown by its GraphicChoice editor.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new()
    {
        ["S01"] = "插杆式",
        ["S02"] = "滑动夹",
        ["S03"] = "弹性夹设计候选",
    };
    /// <summary>
    /// Used only by bag.fold, to translate the stored fold value into its Chinese label; a value
    /// missing from these keys has no entry here.
    /// </summary>
    private static readonly Dictionary<string, string> FoldLabels = new()
    {
        ["flat"] = "平放",
        ["over"] = "横向折一次",
        ["sides"] = "两侧内折",
    };
    /// <summary>
    /// Used by bag.by, which picks how stack thickness is given: a measured total, or one layer's
    /// thickness times the number of layers. This stack group also holds bag.T, bag.t, bag.tu and
    /// bag.n.
    /// </summary>
    private static readonly Dictionary<string, string> StackLabels = new()
    {
        ["meas"] = "实测叠层总厚",
        ["layers"] = "单层厚 × 层数",
    };
    /// <summary>
    /// Used by bag.tu. The "um" key here must match the "um" value in bag.t's
    /// TemplateFieldUnitRule, because that rule switches bag.t's unit text to μm. If one of them is
    /// renamed and the other is not, the label and the unit switch stop agreeing.
    /// </summary>
    private static readonly Dictionary<string, string> UnitLabels = new()
    {
        ["mm"] = "mm",
        ["um"] = "μm",
    };
    /// <summary>
    /// Used by len.by, whose choice is between the effective clamping length and the total clip
    /// body length. The two matching inputs, len.Le and len.Lt, follow it in the same len group.
    /// </summary>
    private static readonly Dictionary<string, string> LengthLabels = new()
    {
        ["eff"] = "按有效夹持长度",
        ["total"] = "按夹体总长",
    };
    /// <summary>
    /// Used by ev.mat in the evidence group. Three material names map to themselves, and "other"
    /// maps to the same Chinese word as the "other" key in DirectionLabels.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA",
        ["PETG"] = "PETG",
        ["TPU"] = "TPU",
        ["other"] = "其他",
    };
    /// <summary>
    /// Used by ev.dir in the evidence group, labelling which face of the part lay on the print bed.
    /// </summary>
    private static readonly Dictionary<string, string> DirectionLabels = new()
    {
        ["side"] = "侧面贴床（轮廓平放）",
        ["bottom"] = "底面贴床",
        ["other"] = "其他",
    };

    /// <summary>
    /// Strips the id with BaseOf so that a derived id resolves to the tab of its base parameter,
    /// then returns the first element of the tuple from Locate. How an id with no match is handled
    /// depends on Locate.
    /// </summary>
    public static string TabOf(string parameterId) => Definition.Locate(TorviNia.Core.Templates.BagClipTemplateDefinition.BaseOf(parameterId)).Item1;
    /// <summary>
    /// Does the same lookup as TabOf but returns the second tuple element, the group. Each of these
    /// two methods calls Locate separately, so a caller that needs both the tab and the group makes
    /// two lookups.
    /// </summary>
    public static string GroupOf(string parameterId) => Definition.Locate(TorviNia.Core.Templates.BagClipTemplateDefinition.BaseOf(parameterId)).Item2;

    /// <summary>
    /// 买袋夹整份设置的呈现：三页（袋口与尺寸→结构与配合→开合与检查），
    /// 每页由若干分组和其中的参数字段组成。参数键与
    /// <see cref="TorviNia.Core.Templates.BagClipTemplateDefinition"/> 一致；这里只做「参数 → 中文」的呈现，
    /// 不改任何模型值。
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        AutomationPrefix: "Design.BagClip",
        Tabs:
        [
            new TemplateSettingsTab("bag", "袋口与尺寸",
            [
                new TemplateSettingsGroup("issues-bag", "需要处理",
                    [], BlockId: "issues", BlockFirst: true),
                new TemplateSettingsGroup("tips-bag", "提示（不阻止）",
                    [], BlockId: "tips", BlockFirst: true),
                new TemplateSettingsGroup("style", "款式",
                    [new TemplateSettingsField("style", TemplateSettingsEditor.GraphicChoice, 3, ChoiceLabels: StyleLabels)],
                    BlockId: "style-note", BlockFirst: false),
                new TemplateSettingsGroup("bag", "袋口测量（参考，不打印）",
                [
                    new TemplateSettingsField("bag.use"),
                    new TemplateSettingsField("bag.w"),
                    ..Optional("bag.h"),
                    new TemplateSettingsField("bag.fold", ChoiceLabels: FoldLabels),
                    new TemplateSettingsField("bag.sf"),
                    new TemplateSettingsField("bag.hf"),
                ], BlockId: "bag-readout"),
                new TemplateSettingsGroup("stack", "叠层（夹持处整叠厚度）",
                [
                    new TemplateSettingsField("bag.by", ChoiceLabels: StackLabels),
                    Thin("bag.T"), new TemplateSettingsField("bag.tu", ChoiceLabels: UnitLabels),
                    // bag.tu 选 um 时，这里的单位显示为 μm。
                    new TemplateSettingsField("bag.t", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 4, 3, UnitRule: new TemplateFieldUnitRule("bag.tu", "um", "μm")),
                    new TemplateSettingsField("bag.n"),
                ], BlockId: "stack-figure"),
                new TemplateSettingsGroup("edge", "更多：局部厚边（封边、拉链/压条）",
                [
                    new TemplateSettingsField("edge.seal"), new TemplateSettingsField("edge.sw"),
                    ..Optional("edge.sT"),
                    new TemplateSettingsField("edge.zip"), new TemplateSettingsField("edge.zy"), new TemplateSettingsField("edge.zw"),
                    ..Optional("edge.zT"),
                ], Collapsed: true),
                new TemplateSettingsGroup("len", "夹持长度与主要尺寸",
                [
                    new TemplateSettingsField("len.by", ChoiceLabels: LengthLabels),
                    new TemplateSettingsField("len.Le", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3), new TemplateSettingsField("len.Lt", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 3, 3),
                ], BlockId: "size-readout"),
                new TemplateSettingsGroup("observe", "观察与参考",
                    [], BlockId: "observe"),
                new TemplateSettingsGroup("summary-bag", "成品摘要",
                    [], BlockId: "summary", BlockFirst: true),
            ]),
            new TemplateSettingsTab("fit", "结构与配合",
            [
                new TemplateSettingsGroup("issues-fit", "需要处理",
                    [], BlockId: "issues", BlockFirst: true),
                new TemplateSettingsGroup("tips-fit", "提示（不阻止）",
                    [], BlockId: "tips", BlockFirst: true),
                new TemplateSettingsGroup("rod", "插杆（落座基准在止肩）",
                [
                    new TemplateSettingsField("r.d"), new TemplateSettingsField("r.ds"), new TemplateSettingsField("r.tc"),
                    new TemplateSettingsField("r.lt"), new TemplateSettingsField("r.ov"), new TemplateSettingsField("r.ls"),
                ]),
                new TemplateSettingsGroup("rodMore", "更多：握持端",
                [
                    new TemplateSettingsField("r.hw"), new TemplateSettingsField("r.hh"), new TemplateSettingsField("r.hl"), new TemplateSettingsField("r.hr"),
                ], Collapsed: true),
                new TemplateSettingsGroup("sleeve", "开缝外套（随插杆派生内径）",
                [
                    new TemplateSettingsField("s.k"), new TemplateSettingsField("s.t"), new TemplateSettingsField("s.ws"), new TemplateSettingsField("s.r"),
                ], BlockId: "rod-readout"),
                new TemplateSettingsGroup("sleeveMore", "更多：入口导向与握持环",
                [
                    new TemplateSettingsField("s.fl"), new TemplateSettingsField("s.fe"), new TemplateSettingsField("s.fw"), new TemplateSettingsField("s.fx"),
                ], Collapsed: true),
                new TemplateSettingsGroup("base", "底座（夹持带＋止边＋导向舌＋端部止挡）",
                [
                    new TemplateSettingsField("b.bw"), new TemplateSettingsField("b.tb"), new TemplateSettingsField("b.tg"),
                    new TemplateSettingsField("b.cw"), new TemplateSettingsField("b.cb"), new TemplateSettingsField("b.rb"),
                    new TemplateSettingsField("b.ls"), new TemplateSettingsField("b.le"), new TemplateSettingsField("b.sz"),
                ]),
                new TemplateSettingsGroup("slider", "滑块（C 形：背板＋下唇＋上导向垫＋上臂＋夹持筋）",
                [
                    Thin("l.h"), Thin("l.cg"), new TemplateSettingsField("l.ry"), new TemplateSettingsField("l.rw"),
                    new TemplateSettingsField("l.ld"), new TemplateSettingsField("l.hb"), new TemplateSettingsField("l.ub"),
                ], BlockId: "slide-readout"),
                new TemplateSettingsGroup("sliderMore", "更多：臂厚、净空与圆角",
                [
                    new TemplateSettingsField("l.cc"), new TemplateSettingsField("l.ta"), new TemplateSettingsField("l.tw"), new TemplateSettingsField("l.tl"), new TemplateSettingsField("l.r"),
                ], Collapsed: true),
                new TemplateSettingsGroup("arm", "夹臂与间隙（自由状态＝打印源）",
                [
                    new TemplateSettingsField("e.W"), Thin("e.g0"), Thin("e.toe"),
                    new TemplateSettingsField("e.ta"), new TemplateSettingsField("e.gl"), new TemplateSettingsField("e.gf"),
                ]),
                new TemplateSettingsGroup("loop", "弹性回环（连续回折，不是铰链）",
                [
                    new TemplateSettingsField("e.Dl"), new TemplateSettingsField("e.tl"), new TemplateSettingsField("e.rr"),
                ], BlockId: "elastic-figure"),
                new TemplateSettingsGroup("summary-fit", "成品摘要",
                    [], BlockId: "summary", BlockFirst: true),
            ]),
            new TemplateSettingsTab("check", "开合与检查",
            [
                new TemplateSettingsGroup("issues-check", "需要处理",
                    [], BlockId: "issues", BlockFirst: true),
                new TemplateSettingsGroup("tips-check", "提示（不阻止）",
                    [], BlockId: "tips", BlockFirst: true),
                new TemplateSettingsGroup("path", "开合动作与全过程检查",
                    [..Optional("env.s")], BlockId: "path-readout"),
                new TemplateSettingsGroup("open", "张开需求（只报位移）",
                    [new TemplateSettingsField("e.go", DisplayDecimals: 3)], BlockId: "open-readout"),
                new TemplateSettingsGroup("deform", "变形需求（只报几何量，不算力）",
                    [], BlockId: "deform-readout"),
                new TemplateSettingsGroup("checks", "检查状态（分开报告）",
                    [], BlockId: "status-readout"),
                new TemplateSettingsGroup("ev", "弹性验证记录（可选链接）",
                [
                    new TemplateSettingsField("ev.mat", ChoiceLabels: MaterialLabels),
                    new TemplateSettingsField("ev.dir", ChoiceLabels: DirectionLabels),
                    new TemplateSettingsField("ev.bag", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("ev.act", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("ev.obs", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("ev.lim", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("ev.st", IsHidden: true),
                    new TemplateSettingsField("ev.sig", IsHidden: true),
                    new TemplateSettingsField("ev.geo", IsHidden: true),
                ], BlockId: "evidence"),
                new TemplateSettingsGroup("summary-check", "成品摘要",
                    [], BlockId: "summary", BlockFirst: true),
            ]),
        ]);
}
