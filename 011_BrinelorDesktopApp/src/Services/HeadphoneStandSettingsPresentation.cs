/*
 * Declares the settings layout for a headphone stand template as one static object tree of three
 * tabs, each holding ordered groups of parameter fields. Small label dictionaries map the stored
 * choice keys of some fields to Chinese display text. The Optional helper turns one parameter key
 * into a visible field followed by a hidden companion whose id comes from
 * HeadphoneStandTemplateDefinition.SetId. TabOf reduces a parameter id with
 * HeadphoneStandTemplateDefinition.BaseOf and asks the finished layout which tab holds it. All
 * state is static and built once, when the type is first initialized.
 */
using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Static field and property initializers here run in the order they appear, so every label
/// dictionary is built before Definition reads it. If Definition moved above any dictionary, that
/// dictionary would still be null while the layout is built, and the fields using it would get null
/// labels.
/// </summary>
public static class HeadphoneStandSettingsPresentation
{
    /// <summary>
    /// Maps the keys of the "style" field to its labels; only that field uses this map, and it is
    /// the one field shown with the GraphicChoice editor. Its key order (S02, S03, S01) differs
    /// from the sorted order of the keys.
    /// </summary>
    private static readonly Dictionary<string, string> StyleLabels = new Dictionary<string, string>
    {
        ["S02"] = "桌边夹持",
        ["S03"] = "两孔壁挂",
        ["S01"] = "桌面独立"
    };

    /// <summary>
    /// Labels for the "form" field in the saddle group. The key "flat" also appears in
    /// PostureLabels and EdgeLabels with different text; each map is attached to its own field, so
    /// the same stored key shows different text depending on the field.
    /// </summary>
    private static readonly Dictionary<string, string> FormLabels =
        new Dictionary<string, string>
        {
            ["convex"] = "受控凸弧",
            ["flat"] = "平面"
        };

    /// <summary>
    /// Labels for the "posture" field, which is the first data group in the "hp" tab, after the
    /// issues and tips blocks. Three keys give three options, shown in two columns.
    /// </summary>
    private static readonly Dictionary<string, string> PostureLabels =
        new Dictionary<string, string>
        {
            ["unfold"] = "展开悬挂",
            ["flat"] = "耳罩转平",
            ["fold"] = "折叠（用户实测）"
        };

    /// <summary>
    /// Labels for the "d.feet" field in the mount tab's "feet" group, which sits next to the d.pd,
    /// d.pt and d.pm fields.
    /// </summary>
    private static readonly Dictionary<string, string> FeetLabels =
        new Dictionary<string, string>
        {
            ["direct"] = "底座直接接触",
            ["pads"] = "另备防滑垫"
        };

    /// <summary>
    /// Labels for "k.edge", the last field of the "deskboard" group. Its "flat" key has different
    /// text from the "flat" keys in FormLabels and PostureLabels.
    /// </summary>
    private static readonly Dictionary<string, string> EdgeLabels =
        new Dictionary<string, string>
        {
            ["flat"] = "平行上下表面＋直角桌沿",
            ["other"] = "其他桌沿"
        };

    /// <summary>
    /// Labels for "w.hb", the first field of the "holes" group in the mount tab.
    /// </summary>
    private static readonly Dictionary<string, string> BasisLabels =
        new Dictionary<string, string>
        {
            ["derive"] = "按背板推导",
            ["fixed"] = "固定孔距"
        };

    /// <summary>
    /// This one map is passed to two fields: "acc.side" in the "hp" tab and "k.side" in the
    /// "clampMore" group of the "style" tab. Changing an entry here changes the text of both
    /// fields.
    /// </summary>
    private static readonly Dictionary<string, string> SideLabels =
        new Dictionary<string, string>
        {
            ["L"] = "左",
            ["R"] = "右"
        };

    /// <summary>
    /// Labels for "k.padIn". It reuses the "L" and "R" keys of SideLabels with its own text and
    /// adds "auto" and "in". Because it is a separate map, editing SideLabels does not change this
    /// field.
    /// </summary>
    private static readonly Dictionary<string, string> PadInLabels =
        new Dictionary<string, string>
        {
            ["auto"] = "自动",
            ["in"] = "桌内侧",
            ["R"] = "右侧",
            ["L"] = "左侧"
        };

    /// <summary>
    /// Labels for "acc.dir" in the optional attachment group of the "hp" tab. It has three
    /// direction keys.
    /// </summary>
    private static readonly Dictionary<string, string> AccDirLabels =
        new Dictionary<string, string>
        {
            ["down"] = "向下",
            ["front"] = "向前",
            ["back"] = "向后"
        };

    /// <summary>
    /// Expands one parameter key into a pair of fields. The first field is visible, uses the
    /// default editor and has its companion id SetId(key) as its last argument; the second field
    /// carries that same id and is hidden. For example, Optional("hp.m") yields the field "hp.m"
    /// followed by a hidden field named SetId("hp.m"). Callers splice the pair into a group with
    /// the ".." spread, so the pair stays adjacent and in that order.
    /// </summary>
    private static IEnumerable<TemplateSettingsField> Optional(string key)
    {
        // The collection expression builds a new two-element sequence on every call, so different
        // call sites never share the same field instances.
        return
        [
            new TemplateSettingsField(key, TemplateSettingsEditor.Default, 4, null, false, null, false, false, -1, 2, null, HeadphoneStandTemplateDefinition.SetId(key)),
            new TemplateSettingsField(HeadphoneStandTemplateDefinition.SetId(key), IsHidden: true)
        ];
    }

    /// <summary>
    /// The layout has three tabs: "hp", "style" and "mount". Every tab opens with an issues group
    /// and a tips group and closes with a summary group. These groups have no fields of their own,
    /// set BlockFirst to true and reuse the same BlockId ("issues", "tips", "summary") in all three
    /// tabs. Their group ids carry a tab suffix such as "-hp" so that the three copies stay
    /// distinct. The groups given true as their fourth positional argument (acc, mass, deskMore,
    /// clampMore, wallMore) are exactly the ones whose titles mark them as optional or "more".
    /// Within each group, the fields appear in the order listed.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.HeadphoneStand",
        [
            new TemplateSettingsTab(
                "hp",
                "耳机与承托",
                [
                    new TemplateSettingsGroup("issues-hp", "需要处理", [], BlockId: "issues", BlockFirst: true),
                    new TemplateSettingsGroup("tips-hp", "提示（不阻止）", [], BlockId: "tips", BlockFirst: true),
                    new TemplateSettingsGroup("posture", "测量对应姿态",
                        [
                            new TemplateSettingsField("posture", ChoiceColumns: 2, ChoiceLabels: PostureLabels)
                        ],
                        false, "posture-note", false),
                    new TemplateSettingsGroup("band", "头梁测量",
                        [
                            .. Optional("hb.b"),
                            .. Optional("hb.t"),
                            .. Optional("hb.R")
                        ],
                        false, "band-figure", false),
                    new TemplateSettingsGroup("hang", "悬垂与耳罩占位",
                        [
                            .. Optional("hp.L"),
                            .. Optional("hp.Sx"),
                            .. Optional("hp.Cx"),
                            .. Optional("hp.Cy"),
                            .. Optional("hp.Cz")
                        ],
                        false, "space-figure", false),
                    new TemplateSettingsGroup("acc", "随耳机移动的硬附件（选填）",
                        [
                            new TemplateSettingsField("acc.on", ChoiceColumns: 2),
                            new TemplateSettingsField("acc.side", ChoiceColumns: 2, ChoiceLabels: SideLabels),
                            new TemplateSettingsField("acc.dir", ChoiceColumns: 2, ChoiceLabels: AccDirLabels),
                            new TemplateSettingsField("acc.l", ChoiceColumns: 2),
                            new TemplateSettingsField("acc.d", ChoiceColumns: 2)
                        ],
                        true),
                    new TemplateSettingsGroup("mass", "耳机质量（选填）", [.. Optional("hp.m")], true),
                    new TemplateSettingsGroup("saddle", "承托鞍面",
                        [
                            new TemplateSettingsField(
                                "form",
                                ChoiceColumns: 2,
                                ChoiceLabels: FormLabels),
                            new TemplateSettingsField("sd.c", ChoiceColumns: 2),
                            new TemplateSettingsField("sd.R", ChoiceColumns: 2),
                            new TemplateSettingsField("sd.t", ChoiceColumns: 2),
                            new TemplateSettingsField("sd.re", ChoiceColumns: 2)
                        ],
                        false, "arc-figure", false),
                    new TemplateSettingsGroup("lip", "挡边与开口",
                        [
                            new TemplateSettingsField("sd.w", ChoiceColumns: 2),
                            new TemplateSettingsField("sd.h", ChoiceColumns: 2),
                            new TemplateSettingsField("sd.lt", ChoiceColumns: 2)
                        ],
                        false, "lip-readout", false),
                    new TemplateSettingsGroup("observe", "观察与参考", [], false, "observe", false),
                    new TemplateSettingsGroup("summary-hp", "成品摘要", [], BlockId: "summary", BlockFirst: true)
                ]),
            new TemplateSettingsTab(
                "style",
                "款式与尺寸",
                [
                    new TemplateSettingsGroup("issues-style", "需要处理", [], BlockId: "issues", BlockFirst: true),
                    new TemplateSettingsGroup("tips-style", "提示（不阻止）", [], BlockId: "tips", BlockFirst: true),
                    new TemplateSettingsGroup("style", "款式",
                        [
                            new TemplateSettingsField(
                                "style",
                                TemplateSettingsEditor.GraphicChoice,
                                3,
                                StyleLabels)
                        ],
                        false, "style-note", false),
                    new TemplateSettingsGroup("desk", "底座与立柱",
                        [
                            new TemplateSettingsField("d.Hp", ChoiceColumns: 2),
                            new TemplateSettingsField("d.Wb", ChoiceColumns: 2),
                            new TemplateSettingsField("d.Db", ChoiceColumns: 2),
                            new TemplateSettingsField("d.tb", ChoiceColumns: 2),
                            new TemplateSettingsField("d.rb", ChoiceColumns: 2),
                            new TemplateSettingsField("d.wc", ChoiceColumns: 2),
                            new TemplateSettingsField("d.dc", ChoiceColumns: 2)
                        ]),
                    new TemplateSettingsGroup("deskMore", "更多：加强筋",
                        [
                            new TemplateSettingsField("d.rh", ChoiceColumns: 2),
                            new TemplateSettingsField("d.rl", ChoiceColumns: 2),
                            new TemplateSettingsField("d.rt", ChoiceColumns: 2)
                        ],
                        true),
                    new TemplateSettingsGroup("clamp", "夹体与承托臂",
                        [
                            new TemplateSettingsField("c.Dy", ChoiceColumns: 2),
                            new TemplateSettingsField("c.wa", ChoiceColumns: 2),
                            new TemplateSettingsField("c.ta", ChoiceColumns: 2),
                            new TemplateSettingsField("c.W", ChoiceColumns: 2),
                            new TemplateSettingsField("c.ws", ChoiceColumns: 2),
                            new TemplateSettingsField("c.tu", ChoiceColumns: 2),
                            new TemplateSettingsField("c.Dt", ChoiceColumns: 2),
                            new TemplateSettingsField("c.G", ChoiceColumns: 2)
                        ]),
                    new TemplateSettingsGroup("clampMore", "更多：螺杆轴与螺母座",
                        [
                            new TemplateSettingsField("c.gE", ChoiceColumns: 2),
                            new TemplateSettingsField("c.ys", ChoiceColumns: 2),
                            new TemplateSettingsField("c.wT", ChoiceColumns: 2),
                            new TemplateSettingsField("c.wB", ChoiceColumns: 2),
                            new TemplateSettingsField("k.side", ChoiceColumns: 2, ChoiceLabels: SideLabels)
                        ],
                        true),
                    new TemplateSettingsGroup("wall", "背板与悬臂",
                        [
                            new TemplateSettingsField("w.Dw", ChoiceColumns: 2),
                            new TemplateSettingsField("w.wa", ChoiceColumns: 2),
                            new TemplateSettingsField("w.ta", ChoiceColumns: 2),
                            new TemplateSettingsField("w.za", ChoiceColumns: 2),
                            new TemplateSettingsField("w.Wp", ChoiceColumns: 2),
                            new TemplateSettingsField("w.Hp", ChoiceColumns: 2),
                            new TemplateSettingsField("w.tp", ChoiceColumns: 2)
                        ]),
                    new TemplateSettingsGroup("wallMore", "更多：背板圆角", [new TemplateSettingsField("w.rp", ChoiceColumns: 2)], true),
                    new TemplateSettingsGroup("summary-style", "成品摘要", [], BlockId: "summary", BlockFirst: true)
                ]),
            new TemplateSettingsTab(
                "mount",
                "安装与检查",
                [
                    new TemplateSettingsGroup("issues-mount", "需要处理", [], BlockId: "issues", BlockFirst: true),
                    new TemplateSettingsGroup("tips-mount", "提示（不阻止）", [], BlockId: "tips", BlockFirst: true),
                    new TemplateSettingsGroup("feet", "桌面接触",
                        [
                            new TemplateSettingsField("d.feet", ChoiceColumns: 2, ChoiceLabels: FeetLabels),
                            new TemplateSettingsField("d.pd", ChoiceColumns: 2),
                            new TemplateSettingsField("d.pt", ChoiceColumns: 2),
                            new TemplateSettingsField("d.pm", ChoiceColumns: 2)
                        ]),
                    new TemplateSettingsGroup("stab", "净空与静态稳定",
                        [new TemplateSettingsField("req.e", ChoiceColumns: 2), .. Optional("d.m")],
                        false, "stab-readout", false),
                    new TemplateSettingsGroup("deskboard", "桌板",
                        [new TemplateSettingsField("k.T", ChoiceColumns: 2), .. Optional("k.Df"), new TemplateSettingsField("k.edge", ChoiceColumns: 2, ChoiceLabels: EdgeLabels)]),
                    new TemplateSettingsGroup("obst", "桌底障碍",
                        [
                            new TemplateSettingsField("k.ob", ChoiceColumns: 2),
                            new TemplateSettingsField("k.yo", ChoiceColumns: 2),
                            new TemplateSettingsField("k.zo", ChoiceColumns: 2)
                        ]),
                    new TemplateSettingsGroup("pads", "另备软垫",
                        [
                            new TemplateSettingsField("k.pUon", ChoiceColumns: 2),
                            new TemplateSettingsField("k.pU", ChoiceColumns: 2),
                            new TemplateSettingsField("k.pLon", ChoiceColumns: 2),
                            new TemplateSettingsField("k.pL", ChoiceColumns: 2)
                        ]),
                    new TemplateSettingsGroup("pad", "压脚",
                        [
                            new TemplateSettingsField("k.dP", ChoiceColumns: 2),
                            new TemplateSettingsField("k.tP", ChoiceColumns: 2),
                            new TemplateSettingsField("k.dr", ChoiceColumns: 2),
                            new TemplateSettingsField("k.hr", ChoiceColumns: 2),
                            new TemplateSettingsField("k.padIn", ChoiceColumns: 2, ChoiceLabels: PadInLabels)
                        ],
                        false, "pad-install", false),
                    new TemplateSettingsGroup("hw", "另备螺杆与螺母",
                        [
                            new TemplateSettingsField("k.dS", ChoiceColumns: 2),
                            new TemplateSettingsField("k.dh", ChoiceColumns: 2),
                            new TemplateSettingsField("k.s", ChoiceColumns: 2),
                            new TemplateSettingsField("k.m", ChoiceColumns: 2),
                            new TemplateSettingsField("k.cn", ChoiceColumns: 2),
                            new TemplateSettingsField("k.cm", ChoiceColumns: 2),
                            new TemplateSettingsField("k.Ls", ChoiceColumns: 2),
                            new TemplateSettingsField("k.dK", ChoiceColumns: 2),
                            new TemplateSettingsField("k.hK", ChoiceColumns: 2)
                        ],
                        false, "clamp-figure", false),
                    new TemplateSettingsGroup("holes", "两孔安装",
                        [
                            new TemplateSettingsField("w.hb", ChoiceColumns: 2, ChoiceLabels: BasisLabels),
                            new TemplateSettingsField("w.eB", ChoiceColumns: 2),
                            new TemplateSettingsField("w.eT", ChoiceColumns: 2),
                            new TemplateSettingsField("w.z1", ChoiceColumns: 2),
                            new TemplateSettingsField("w.sH", ChoiceColumns: 2),
                            new TemplateSettingsField("w.dh", ChoiceColumns: 2),
                            .. Optional("w.dk"),
                            .. Optional("w.hk"),
                            new TemplateSettingsField("w.tool", ChoiceColumns: 2)
                        ],
                        false, "wall-figure", false),
                    new TemplateSettingsGroup("req", "耳罩间隙要求", [new TemplateSettingsField("req.s", ChoiceColumns: 2)]),
                    new TemplateSettingsGroup("summary-mount", "成品摘要", [], BlockId: "summary", BlockFirst: true)
                ])
        ]);

    /// <summary>
    /// Passes the id through BaseOf before the lookup, so any id that BaseOf maps to a key declared
    /// in Definition gets that key's tab. Which ids BaseOf maps, and what Locate does with a base
    /// id that no tab declares, depends on those methods. The lookup searches the whole layout
    /// again on every call.
    /// </summary>
    public static string TabOf(string parameterId)
        => Definition.Locate(HeadphoneStandTemplateDefinition.BaseOf(parameterId)).TabId;
}
