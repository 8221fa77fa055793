/*
 * Builds a fixed description of the settings screen for the device stand template and picks which
 * tab opens first for a given role. The screen has three tabs: device, stand and charging. Each
 * tab holds an ordered list of groups, and each group lists fields by parameter id, with optional
 * choice labels, column counts, decimals and visibility flags. The label dictionaries are declared
 * above Definition on purpose. C# runs static field initializers in the order they appear in the
 * text, so each dictionary already exists when Definition reads it; if Definition moved above
 * them, every ChoiceLabels argument would receive null. DefaultTab returns tab ids that must match
 * the tab ids built into Definition.
 */
namespace Brinelor.Desktop.App.Services;

using TorviNia.Core.Templates;

/// <summary>
/// Device Stand template settings descriptor.
/// </summary>
public static class DeviceStandSettingsPresentation
{
    /// <summary>
    /// Keys are the stored choice values of the "usage" field and values are its display labels.
    /// Lookups with the default string comparer are case-sensitive, so each key must match the
    /// stored value exactly. The field that uses this dictionary is laid out with two columns, one
    /// per entry.
    /// </summary>
    private static readonly Dictionary<string, string> UsageLabels =
        new() { ["phone"] = "手机", ["tablet"] = "限定小平板" };

    /// <summary>
    /// Labels for the "orient" choice, one per placement direction. Its field is laid out with two
    /// columns to match these two entries.
    /// </summary>
    private static readonly Dictionary<string, string> OrientLabels =
        new() { ["portrait"] = "竖放", ["landscape"] = "横放" };

    /// <summary>
    /// Labels for the three structure codes. The "struct" field sets ChoiceColumns to 3, so all
    /// three options fit in one row; a fourth code would wrap onto a new row unless that column
    /// count changes too.
    /// </summary>
    private static readonly Dictionary<string, string> StructLabels =
        new() { ["S01"] = "轻量三角一体", ["S02"] = "双侧支撑", ["S03"] = "两片插接便携" };

    /// <summary>
    /// Labels for the two "sizing" options. The sizing group in Definition also adds one hidden
    /// field per sizing key, but those fields take their ids from DeviceStandTemplateDefinition,
    /// not from this dictionary.
    /// </summary>
    private static readonly Dictionary<string, string> SizingLabels =
        new() { ["compact"] = "紧凑", ["wide"] = "宽底支承" };

    /// <summary>
    /// Labels for "angMode". The "vert" key is also written, as a literal string, into the mirror
    /// of the "ang" field in Definition. Renaming this key without changing that literal would
    /// leave the mirror pointing at a value that no longer exists.
    /// </summary>
    private static readonly Dictionary<string, string> AngleLabels =
        new() { ["desk"] = "α 与桌面", ["vert"] = "β 相对竖直" };

    /// <summary>
    /// One dictionary instance is shared by both "DbMode" and "liftMode". Editing an entry here
    /// changes the labels of both fields, and the "auto" and "manual" keys must suit both of them.
    /// </summary>
    private static readonly Dictionary<string, string> ModeLabels =
        new() { ["auto"] = "自动", ["manual"] = "手动" };

    /// <summary>
    /// Labels for "chg.edge", one per device edge: bottom, top, left and right. The field sets no
    /// column count.
    /// </summary>
    private static readonly Dictionary<string, string> EdgeLabels =
        new() { ["bottom"] = "下边", ["top"] = "上边", ["left"] = "左边", ["right"] = "右边" };

    /// <summary>
    /// Labels for "chg.exit", the two directions the cable can leave in: front and back.
    /// </summary>
    private static readonly Dictionary<string, string> ExitLabels =
        new() { ["front"] = "向前", ["back"] = "向后" };

    /// <summary>
    /// Built once, when the class is first initialized, and then shared. The Concat and ToArray in
    /// the sizing group run only at that moment, so the hidden fields are fixed to the contents of
    /// SizingKeys at that time. For example, three sizing keys give that group four fields: the
    /// visible "sizing" choice followed by three hidden fields whose ids come from ManualId. Groups
    /// with an empty field array exist only to hold an issues list, a summary or a figure block.
    /// The stand and charging tabs end with a summary group, and each tab starts with its own
    /// issues group with a unique id. The "ang" field carries a mirror tied to angMode's "vert"
    /// value, the constant 90 and a resource key. The "more" group is the only one built with
    /// Collapsed set to true. Fields such as the "scr.on", "cam.on", "pad.on", "chg.on" and
    /// "chg.bootOn" switches take only default options.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.DeviceStand",
        new[]
        {
            new TemplateSettingsTab(
                "device",
                "设备与姿态",
                new[]
                {
                    new TemplateSettingsGroup("issues-device", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", true),
                    new TemplateSettingsGroup(
                        "usage",
                        "用途与放置方向",
                        new[]
                        {
                            new TemplateSettingsField("usage", TemplateSettingsEditor.GraphicChoice, 2, ChoiceLabels: UsageLabels),
                            new TemplateSettingsField("orient", TemplateSettingsEditor.GraphicChoice, 2, ChoiceLabels: OrientLabels),
                        },
                        BlockId: "usage-note"),
                    new TemplateSettingsGroup(
                        "device-size",
                        "参考设备（不打印）",
                        new[]
                        {
                            new TemplateSettingsField("dW", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("dH", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("dT", ChoiceColumns: 4, CompactChoices: false),
                        },
                        BlockId: "device-figure"),
                    new TemplateSettingsGroup(
                        "angle",
                        "角度",
                        new[]
                        {
                            new TemplateSettingsField("angMode", ChoiceLabels: AngleLabels),
                            new TemplateSettingsField(
                                "ang",
                                CompactChoices: false,
                                RangeDecimals: 2,
                                Mirror: new TemplateFieldMirror("angMode", "vert", 90d, "DeviceStand.Ui.Beta")),
                        },
                        BlockId: "angle-figure"),
                    new TemplateSettingsGroup("fit", "设备容纳", new TemplateSettingsField[] { new("gap", ChoiceColumns: 4, CompactChoices: false) }, BlockId: "fit-note"),
                    new TemplateSettingsGroup(
                        "screen",
                        "有效屏幕区（选填）",
                        new[]
                        {
                            new TemplateSettingsField("scr.on"),
                            new TemplateSettingsField("scr.b", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("scr.t", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("scr.s", ChoiceColumns: 4, CompactChoices: false),
                        },
                        BlockId: "screen-note"),
                    new TemplateSettingsGroup(
                        "cam",
                        "背面凸起 / 接触禁区（选填）",
                        new[]
                        {
                            new TemplateSettingsField("cam.on"),
                            new TemplateSettingsField("cam.x", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("cam.y", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("cam.w", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("cam.h", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("cam.p", ChoiceColumns: 4, CompactChoices: false),
                        },
                        BlockId: "cam-note"),
                    new TemplateSettingsGroup(
                        "more",
                        "更多：外形圆角与质量",
                        new[] { new TemplateSettingsField("dR", ChoiceColumns: 4, CompactChoices: false), new TemplateSettingsField("dM", ChoiceColumns: 4, CompactChoices: false) },
                        Collapsed: true),
                }),
            new TemplateSettingsTab(
                "stand",
                "支架与支撑",
                new[]
                {
                    new TemplateSettingsGroup("issues-stand", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", true),
                    new TemplateSettingsGroup(
                        "struct",
                        "结构",
                        new[] { new TemplateSettingsField("struct", TemplateSettingsEditor.GraphicChoice, ChoiceColumns: 3, ChoiceLabels: StructLabels) },
                        BlockId: "struct-note"),
                    new TemplateSettingsGroup(
                        "sizing",
                        "支承规格",
                        new[] { new TemplateSettingsField("sizing", TemplateSettingsEditor.GraphicChoice, 2, ChoiceLabels: SizingLabels) }
                            .Concat(DeviceStandTemplateDefinition.SizingKeys
                                .Select(k => new TemplateSettingsField(DeviceStandTemplateDefinition.ManualId(k), ChoiceColumns: 4, CompactChoices: false, IsHidden: true)))
                            .ToArray(),
                        BlockId: "sizing-note"),
                    new TemplateSettingsGroup(
                        "base",
                        "底座",
                        new[]
                        {
                            new TemplateSettingsField("Ws", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("cc", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("ws2", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("DbMode", ChoiceLabels: ModeLabels),
                            new TemplateSettingsField("Db", ChoiceColumns: 4, CompactChoices: false, RangeDecimals: 2),
                            new TemplateSettingsField("mr", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("mf", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("tb", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("rb", ChoiceColumns: 4, CompactChoices: false),
                        },
                        BlockId: "base-derived"),
                    new TemplateSettingsGroup(
                        "support",
                        "承托、托台与前挡",
                        new[]
                        {
                            new TemplateSettingsField("Ls", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("ts", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("tl", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("hl", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("tlip", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("liftMode", ChoiceLabels: ModeLabels),
                            new TemplateSettingsField("lift", ChoiceColumns: 4, CompactChoices: false, RangeDecimals: 2),
                        },
                        BlockId: "support-figure"),
                    new TemplateSettingsGroup(
                        "strut",
                        "后撑与横梁",
                        new[]
                        {
                            new TemplateSettingsField("tr", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("ra", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("tx", ChoiceColumns: 4, CompactChoices: false),
                        },
                        BlockId: "strut-note"),
                    new TemplateSettingsGroup(
                        "joint",
                        "插接（两片配合）",
                        new[]
                        {
                            new TemplateSettingsField("tp", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("dj", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("Lins", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("eEnd", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("wt", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("ct", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("dx", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("wb", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("bh", ChoiceColumns: 4, CompactChoices: false),
                        },
                        BlockId: "joint-figure"),
                    new TemplateSettingsGroup("insert", "装入轨迹与观察", Array.Empty<TemplateSettingsField>(), BlockId: "insert-figure"),
                    new TemplateSettingsGroup(
                        "pads",
                        "脚垫槽与另备脚垫（选填）",
                        new[]
                        {
                            new TemplateSettingsField("pad.on"),
                            new TemplateSettingsField("pad.d", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("pad.s", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("pad.t", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("pad.m", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("pad.use"),
                        },
                        BlockId: "pad-figure"),
                    new TemplateSettingsGroup("summary", "成品摘要", Array.Empty<TemplateSettingsField>(), false, "summary", true),
                }),
            new TemplateSettingsTab(
                "charging",
                "充电与细节",
                new[]
                {
                    new TemplateSettingsGroup("issues-charging", "需要处理", Array.Empty<TemplateSettingsField>(), false, "issues", true),
                    new TemplateSettingsGroup(
                        "charge",
                        "边充边用与端口",
                        new[]
                        {
                            new TemplateSettingsField("chg.on"),
                            new TemplateSettingsField("chg.edge", ChoiceLabels: EdgeLabels),
                            new TemplateSettingsField("chg.pos", ChoiceColumns: 4, CompactChoices: false),
                        },
                        BlockId: "port-note"),
                    new TemplateSettingsGroup(
                        "plug",
                        "接头包络",
                        new[]
                        {
                            new TemplateSettingsField("chg.w", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("chg.t", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("chg.L", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("chg.s", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("chg.d", ChoiceColumns: 4, CompactChoices: false),
                        },
                        BlockId: "plug-note"),
                    new TemplateSettingsGroup(
                        "boot",
                        "护套与弯曲包络（候选）",
                        new[]
                        {
                            new TemplateSettingsField("chg.bootOn"),
                            new TemplateSettingsField("chg.bL", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("chg.bD", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("chg.bR", ChoiceColumns: 4, CompactChoices: false),
                        }),
                    new TemplateSettingsGroup(
                        "channel",
                        "通道与出线",
                        new[]
                        {
                            new TemplateSettingsField("chg.exit", ChoiceLabels: ExitLabels),
                            new TemplateSettingsField("chg.chc", ChoiceColumns: 4, CompactChoices: false),
                            new TemplateSettingsField("chg.desk", ChoiceColumns: 4, CompactChoices: false),
                        },
                        BlockId: "charge-figure"),
                    new TemplateSettingsGroup("summary-charging", "成品摘要", Array.Empty<TemplateSettingsField>(), false, "summary", true),
                }),
        });

    /// <summary>
    /// Roles "plate" and "base" open the "stand" tab, and every other value opens "device". The
    /// matching is case-sensitive, so "Base" goes to "device". A null role also gets "device",
    /// because a constant pattern against null is simply false and throws nothing. Both returned
    /// ids are tab ids defined in Definition, so renaming a tab there means changing this method as
    /// well.
    /// </summary>
    public static string DefaultTab(string role) => role is "plate" or "base" ? "stand" : "device";
}
