/*
 * Describes the holiday pendant settings screen as data: a Definition tree of three tabs, each
 * holding groups that list parameter fields by ID, with dictionaries that map stored choice values
 * to Chinese display labels. Small iterator helpers expand repeated patterns into the tree:
 * optional values paired with hidden set flags, hidden record fields, eight bridge slots, and the
 * banner groups at the top of every tab. Key shapes and suffix lists come from
 * HolidayPendantTemplateDefinition, so the field IDs here follow that class. TabOf and GroupOf
 * reverse the mapping by reducing a parameter ID to its base and asking Definition where that base
 * sits.
 */
namespace Brinelor.Desktop.App.Services;

using TorviNia.Core.Templates;

/// <summary>
/// Static fields initialize in textual order, which is why every label dictionary is declared above
/// Definition. Moving one below it would hand Definition a null ChoiceLabels reference when its
/// initializer runs.
/// </summary>
public static class HolidayPendantSettingsPresentation
{
    /// <summary>
    /// Keys are the stored choice values and values are the displayed text. The dictionary uses the
    /// default string comparer, which is ordinal and case-sensitive, so a key must match the stored
    /// value exactly.
    /// </summary>
    private static readonly Dictionary<string, string> StructureLabels = new()
    {
        ["solid"] = "实心底片",
        ["open"] = "镂空连片"
    };

    /// <summary>
    /// Feeds the compact theme picker in the body group, next to the structure picker.
    /// </summary>
    private static readonly Dictionary<string, string> ThemeLabels = new()
    {
        ["birthday"] = "生日",
        ["holiday"] = "节日",
        ["family"] = "家庭装饰",
        ["custom"] = "个性姓名"
    };

    /// <summary>
    /// Labels for "b.sh", shown as compact choices alongside the body dimension fields.
    /// </summary>
    private static readonly Dictionary<string, string> ShapeLabels = new()
    {
        ["circle"] = "圆形",
        ["capsule"] = "胶囊",
        ["rrect"] = "圆角矩形"
    };

    /// <summary>
    /// Used by "pt.src" without CompactChoices, unlike the pickers in the body group, so the
    /// pattern source field keeps the default choice layout.
    /// </summary>
    private static readonly Dictionary<string, string> PatternLabels = new()
    {
        ["none"] = "无图案",
        ["cake"] = "生日蛋糕",
        ["heart"] = "爱心",
        ["star"] = "五角星",
        ["snow6"] = "冬季六辐／窗花",
        ["svg"] = "本地 SVG"
    };

    /// <summary>
    /// Shared by "pt.role" and "tx.role", so an edit here changes the labels on both the pattern
    /// and the text role pickers.
    /// </summary>
    private static readonly Dictionary<string, string> RoleLabels = new()
    {
        ["engrave"] = "凹刻",
        ["emboss"] = "凸起",
        ["cut"] = "贯穿",
        ["solid"] = "实体"
    };

    /// <summary>
    /// Labels for "pt.unit", shown as compact choices.
    /// </summary>
    private static readonly Dictionary<string, string> UnitLabels = new()
    {
        ["fit"] = "按图案尺寸归一化",
        ["file"] = "按文件单位"
    };

    /// <summary>
    /// Labels for "tx.f", shown as compact choices.
    /// </summary>
    private static readonly Dictionary<string, string> FontLabels = new()
    {
        ["sans"] = "内置黑体",
        ["serif"] = "内置宋体"
    };

    /// <summary>
    /// This dictionary and CapLabels both contain an "unk" key. Because they are separate
    /// dictionaries, the same key gets a different label depending on which field shows it.
    /// </summary>
    private static readonly Dictionary<string, string> SourceLabels = new()
    {
        ["demo"] = "示例",
        ["meas"] = "用户实测",
        ["unk"] = "未知",
        ["unrec"] = "来源未记录／待确认"
    };

    /// <summary>
    /// Labels for "r.cap", shown as compact choices.
    /// </summary>
    private static readonly Dictionary<string, string> CapLabels = new()
    {
        ["none"] = "无端头（裸绳）",
        ["known"] = "已知圆柱端头",
        ["unk"] = "有端头、尺寸未知"
    };

    /// <summary>
    /// Labels for "r.mode", which keeps the default, non-compact choice layout.
    /// </summary>
    private static readonly Dictionary<string, string> ModeLabels = new()
    {
        ["single"] = "单股直线穿入",
        ["knot"] = "已打结的绳",
        ["double"] = "双股折入",
        ["ring"] = "闭合金属环"
    };

    /// <summary>
    /// Labels for "out.pose" in the collapsed output group, shown as compact choices.
    /// </summary>
    private static readonly Dictionary<string, string> PoseLabels = new()
    {
        ["flat"] = "平放（底面贴床）",
        ["front"] = "正面贴床（翻转）"
    };

    /// <summary>
    /// Shared by the material fields of the three record groups ("pr.mat", "as.mat" and "ev.mat").
    /// Keys are upper-case material codes plus "other", and they are matched case-sensitively by
    /// the default comparer.
    /// </summary>
    private static readonly Dictionary<string, string> MaterialLabels = new()
    {
        ["PLA"] = "PLA",
        ["PETG"] = "PETG",
        ["ASA"] = "ASA",
        ["TPU"] = "TPU",
        ["other"] = "其他"
    };

    /// <summary>
    /// Each tab opens with the three Top groups, whose IDs take the tab name as a suffix:
    /// Top("hang") yields "issues-hang", "tips-hang" and "identity-hang", while their BlockIds stay
    /// shared. Every tab likewise ends with a summary group that reuses BlockId "summary" under a
    /// distinct group ID. Groups with an empty field list carry only a BlockId. The spread elements
    /// (..) splice the fields produced by Optional, Hidden and Bridges in at the position where
    /// they appear.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        AutomationPrefix: "Design.HolidayPendant",
        Tabs:
        [
            new TemplateSettingsTab(
                "shape",
                "图案与外形",
                [
                    .. Top("shape"),
                    new TemplateSettingsGroup(
                        "body",
                        "结构、主题与主体外形",
                        [
                            new TemplateSettingsField(
                                "st",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: StructureLabels,
                                CompactChoices: true),
                            new TemplateSettingsField(
                                "theme",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: ThemeLabels,
                                CompactChoices: true),
                            new TemplateSettingsField(
                                "b.sh",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: ShapeLabels,
                                CompactChoices: true),
                            new TemplateSettingsField("b.L"),
                            new TemplateSettingsField("b.W"),
                            new TemplateSettingsField("b.R"),
                            new TemplateSettingsField("b.lock"),
                            new TemplateSettingsField("b.t")
                        ],
                        BlockId: "body-readout"),
                    new TemplateSettingsGroup(
                        "open",
                        "外环（镂空连片）",
                        [new TemplateSettingsField("o.w")]),
                    new TemplateSettingsGroup(
                        "pattern",
                        "图案",
                        [
                            new TemplateSettingsField(
                                "pt.src",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: PatternLabels),
                            new TemplateSettingsField("pt.res", IsHidden: true),
                            new TemplateSettingsField(
                                "pt.role",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: RoleLabels,
                                CompactChoices: true),
                            new TemplateSettingsField(
                                "pt.unit",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: UnitLabels,
                                CompactChoices: true),
                            new TemplateSettingsField("pt.s"),
                            new TemplateSettingsField("pt.x"),
                            new TemplateSettingsField("pt.y"),
                            new TemplateSettingsField("pt.rot"),
                            new TemplateSettingsField("pt.mir"),
                            new TemplateSettingsField("pt.lock")
                        ],
                        BlockId: "pattern-readout"),
                    new TemplateSettingsGroup(
                        "snow",
                        "冬季六辐／窗花",
                        [
                            new TemplateSettingsField("sn.n"),
                            new TemplateSettingsField("sn.rc"),
                            new TemplateSettingsField("sn.w"),
                            new TemplateSettingsField("sn.ov0"),
                            new TemplateSettingsField("sn.ov1"),
                            new TemplateSettingsField("sn.a0")
                        ]),
                    new TemplateSettingsGroup(
                        "text",
                        "姓名与文字",
                        [
                            new TemplateSettingsField("tx.on"),
                            new TemplateSettingsField("tx.s"),
                            new TemplateSettingsField(
                                "tx.f",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: FontLabels,
                                CompactChoices: true),
                            new TemplateSettingsField(
                                "tx.role",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: RoleLabels,
                                CompactChoices: true),
                            new TemplateSettingsField("tx.h"),
                            new TemplateSettingsField("tx.sp"),
                            new TemplateSettingsField("tx.x"),
                            new TemplateSettingsField("tx.y"),
                            new TemplateSettingsField("tx.rot"),
                            new TemplateSettingsField("tx.bw")
                        ],
                        BlockId: "text-readout"),
                    new TemplateSettingsGroup(
                        "depth",
                        "凹刻深度与凸起高度",
                        [
                            new TemplateSettingsField("c.dp"),
                            new TemplateSettingsField("c.hh")
                        ],
                        BlockId: "depth-readout"),
                    new TemplateSettingsGroup(
                        "bridge",
                        "连接桥",
                        [.. Bridges()],
                        BlockId: "bridge-readout"),
                    new TemplateSettingsGroup(
                        "tech",
                        "图案来源与诊断详情（技术）",
                        [],
                        Collapsed: true,
                        BlockId: "tech-readout"),
                    new TemplateSettingsGroup("observe", "观察与参考", [], BlockId: "observe"),
                    new TemplateSettingsGroup("summary-shape", "成品摘要", [], BlockId: "summary", BlockFirst: true)
                ]),
            new TemplateSettingsTab(
                "hang",
                "挂孔与悬挂",
                [
                    .. Top("hang"),
                    new TemplateSettingsGroup(
                        "hole",
                        "安装孔",
                        [
                            new TemplateSettingsField("h.on"),
                            new TemplateSettingsField("h.d"),
                            new TemplateSettingsField("h.e"),
                            new TemplateSettingsField("h.dx")
                        ],
                        BlockId: "hole-readout"),
                    new TemplateSettingsGroup(
                        "rope",
                        "绳与端头参考（不打印）",
                        [
                            new TemplateSettingsField("r.use"),
                            new TemplateSettingsField(
                                "r.src",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: SourceLabels),
                            new TemplateSettingsField(
                                "r.cap",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: CapLabels,
                                CompactChoices: true),
                            new TemplateSettingsField(
                                "r.mode",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: ModeLabels),
                            new TemplateSettingsField("r.hole", IsHidden: true),
                            .. Optional("r.d"),
                            new TemplateSettingsField("r.eD"),
                            .. Optional("r.cD"),
                            .. Optional("r.cL"),
                            new TemplateSettingsField("r.eC"),
                            new TemplateSettingsField("r.eL"),
                            new TemplateSettingsField("r.ox"),
                            new TemplateSettingsField("r.oy")
                        ],
                        BlockId: "rope-readout"),
                    new TemplateSettingsGroup(
                        "proc",
                        "穿入／退出过程",
                        [],
                        BlockId: "path-readout"),
                    new TemplateSettingsGroup("summary-hang", "成品摘要", [], BlockId: "summary", BlockFirst: true)
                ]),
            new TemplateSettingsTab(
                "check",
                "检查与输出",
                [
                    .. Top("check"),
                    new TemplateSettingsGroup(
                        "status",
                        "软件几何检查（自动；六层分开报告，不合成总绿灯）",
                        [new TemplateSettingsField("id.log", IsHidden: true)],
                        BlockId: "status-readout"),
                    new TemplateSettingsGroup(
                        "sec",
                        "剖面（真实截面）",
                        [],
                        Collapsed: true,
                        BlockId: "section-readout"),
                    new TemplateSettingsGroup(
                        "out",
                        "输出（打印）姿态与转角",
                        [
                            new TemplateSettingsField(
                                "out.pose",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: PoseLabels,
                                CompactChoices: true),
                            new TemplateSettingsField("out.rot")
                        ],
                        Collapsed: true,
                        BlockId: "pose-readout"),
                    new TemplateSettingsGroup(
                        "ck",
                        "软件检查记录（可选链接）",
                        [Multi("ck.note"), .. Hidden("ck")],
                        Collapsed: true,
                        BlockId: "ck-record"),
                    new TemplateSettingsGroup(
                        "pr",
                        "更多：实际打印记录（可选链接）",
                        [
                            new TemplateSettingsField(
                                "pr.mat",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: MaterialLabels),
                            new TemplateSettingsField("pr.dev"),
                            new TemplateSettingsField("pr.proc"),
                            Multi("pr.obs"),
                            .. Hidden("pr")
                        ],
                        Collapsed: true,
                        BlockId: "pr-record"),
                    new TemplateSettingsGroup(
                        "as",
                        "更多：穿绳／装配记录（可选链接）",
                        [
                            new TemplateSettingsField(
                                "as.mat",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: MaterialLabels),
                            new TemplateSettingsField("as.dev"),
                            new TemplateSettingsField("as.proc"),
                            Multi("as.rope"),
                            new TemplateSettingsField("as.cnt"),
                            Multi("as.obs"),
                            Multi("as.lim"),
                            .. Hidden("as")
                        ],
                        Collapsed: true,
                        BlockId: "as-record"),
                    new TemplateSettingsGroup(
                        "ev",
                        "更多：悬挂使用记录（可选链接）",
                        [
                            new TemplateSettingsField(
                                "ev.mat",
                                TemplateSettingsEditor.Default,
                                ChoiceLabels: MaterialLabels),
                            new TemplateSettingsField("ev.dev"),
                            new TemplateSettingsField("ev.proc"),
                            Multi("ev.place"),
                            Multi("ev.test"),
                            new TemplateSettingsField("ev.when"),
                            Multi("ev.obs"),
                            Multi("ev.lim"),
                            .. Hidden("ev")
                        ],
                        Collapsed: true,
                        BlockId: "ev-record"),
                    new TemplateSettingsGroup("summary-check", "成品摘要", [], BlockId: "summary", BlockFirst: true)
                ])
        ]);

    /// <summary>
    /// Yields two fields per optional value: first the visible field, whose OptionalFlag names a
    /// companion ID, then that companion as a hidden field. For "r.d" this gives "r.d" flagged by
    /// SetId("r.d"), followed by a hidden field with the ID SetId("r.d"). The three Optional calls
    /// in the rope group therefore add six fields.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key)
    {
        // The flag ID is computed from the same key as the hidden field below, so the visible
        // field and its hidden companion refer to one ID.
        yield return new TemplateSettingsField(
            key,
            OptionalFlag: HolidayPendantTemplateDefinition.SetId(key));
        // Emitted right after its value field, which keeps the pair adjacent in the group's field
        // order.
        yield return new TemplateSettingsField(
            HolidayPendantTemplateDefinition.SetId(key),
            IsHidden: true);
    }

    /// <summary>
    /// Appends the hidden fields of one record group: first kind + ".st", then one field per entry
    /// of RecordHiddenSuffixes, in that list's order. Hidden("pr") gives "pr.st" followed by "pr."
    /// plus each suffix. The ck, pr, as and ev groups each call it last, so all four carry the same
    /// hidden tail under their own prefix.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Hidden(string kind)
    {
        // The ".st" field is emitted on its own, ahead of the suffix list.
        yield return new TemplateSettingsField(kind + ".st", IsHidden: true);
        // If the suffix list has no entries, only the ".st" field is produced.
        foreach (var suffix in HolidayPendantTemplateDefinition.RecordHiddenSuffixes)
            yield return new TemplateSettingsField(kind + "." + suffix, IsHidden: true);
    }

    /// <summary>
    /// Switches the editor to multiline text. Every field built here uses that editor, with all
    /// other constructor options left at their defaults.
    /// </summary>
    private static TemplateSettingsField Multi(string key) =>
        new(key, TemplateSettingsEditor.MultilineText);

    /// <summary>
    /// Lays out eight bridge slots in order. Each slot gets two hidden fields (".on" and ".id"),
    /// followed by one visible field per BridgeFields entry, and a single hidden "br.seq" follows
    /// the last slot. The field count is 8 × (2 + n) + 1, where n is the number of BridgeFields
    /// entries; with n = 3 that makes 41 fields.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Bridges()
    {
        // Slots are numbered from 1 through 8 inclusive, and that number is what BridgeSlot
        // receives.
        for (var i = 1; i <= 8; i++)
        {
            var slot = HolidayPendantTemplateDefinition.BridgeSlot(i);
            yield return new TemplateSettingsField(slot + ".on", IsHidden: true);
            yield return new TemplateSettingsField(slot + ".id", IsHidden: true);
            // Only Item1 of each entry is used, as the suffix after the slot prefix. These fields
            // use the default editor and stay visible.
            foreach (var field in HolidayPendantTemplateDefinition.BridgeFields)
                yield return new TemplateSettingsField(slot + "." + field.Item1);
        }
        // Placed outside the loop, so the sequence field appears once for the whole group rather
        // than once per slot.
        yield return new TemplateSettingsField("br.seq", IsHidden: true);
    }

    /// <summary>
    /// 三页共用的问题、提示与身份横幅分组。
    /// </summary>
    private static IEnumerable<TemplateSettingsGroup> Top(string tab) =>
    [
        new TemplateSettingsGroup("issues-" + tab, "需要处理", [], BlockId: "issues", BlockFirst: true),
        new TemplateSettingsGroup("tips-" + tab, "提示（不阻止）", [], BlockId: "tips", BlockFirst: true),
        new TemplateSettingsGroup("identity-" + tab, "生成身份", [], BlockId: "identity", BlockFirst: true)
    ];

    /// <summary>
    /// Reduces the ID with BaseOf first, so a derived ID resolves to the position of its base
    /// field. It then takes the first item of the pair that Locate returns for that base.
    /// </summary>
    public static string TabOf(string parameterId) =>
        Definition.Locate(HolidayPendantTemplateDefinition.BaseOf(parameterId)).Item1;

    /// <summary>
    /// Performs the same lookup as TabOf but returns the second item. Each call runs Locate again,
    /// so a caller that needs both tab and group triggers two lookups.
    /// </summary>
    public static string GroupOf(string parameterId) =>
        Definition.Locate(HolidayPendantTemplateDefinition.BaseOf(parameterId)).Item2;
}
