/*
 * Describes the settings screen of the desk tray template as one fixed object graph: three tabs,
 * for shape and size, for zones and rim, and for text and pattern, each a list of groups holding
 * field definitions. The code-to-label dictionaries declared first are handed to choice fields,
 * and several go to more than one field, so editing a shared map changes every field that uses it.
 * Groups with an empty field array exist only to carry a BlockId, and each tab opens with the same
 * "issues" block flagged BlockFirst. Collapsed: true marks the measure, more and resources groups,
 * and the whole graph is exposed through the single Definition property.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 托盘模板的设置页、分组与字段定义。
/// 编码名（shape、basis、W…）即保存的项目与模板所用的键。
/// </summary>
public static class DeskTraySettingsPresentation
{
    /// <summary>
    /// Maps each stored shape code to its displayed label and feeds only the shape field on the
    /// first tab. Ordinal comparison matches character by character, ignoring culture and keeping
    /// case, so "hex" finds its label while "Hex" or "hex " finds none. The six keys here are the
    /// only shape codes this map can label, so adding a shape means adding its key here.
    /// </summary>
    private static readonly Dictionary<string, string> ShapeLabels = new(StringComparer.Ordinal)
    {
        ["rrect"] = "圆角矩形",
        ["capsule"] = "胶囊",
        ["circle"] = "圆形",
        ["ellipse"] = "椭圆",
        ["hex"] = "正六边形",
        ["heart"] = "心形",
    };

    /// <summary>
    /// Feeds only the basis field. Only two codes exist, "outer" and "inner". Any other stored
    /// basis value has no entry under the Ordinal comparer, including a differently cased one such
    /// as "Outer".
    /// </summary>
    private static readonly Dictionary<string, string> BasisLabels = new(StringComparer.Ordinal)
    {
        ["outer"] = "按外尺寸",
        ["inner"] = "按内尺寸",
    };

    /// <summary>
    /// Feeds only the layout field on the zone tab. Codes are zero-padded strings compared
    /// ordinally, so "L1" and "L01" are different keys, and only the four padded forms L01 to L04
    /// have labels. The layout-params group on the same tab does not use this map: ax2, m2, s2,
    /// side3 and side4 each declare their own inline dictionary.
    /// </summary>
    private static readonly Dictionary<string, string> LayoutLabels = new(StringComparer.Ordinal)
    {
        ["L01"] = "整盘",
        ["L02"] = "左右双区",
        ["L03"] = "主盘＋两小格",
        ["L04"] = "主盘＋长槽",
    };

    /// <summary>
    /// Feeds only the rim field, which shares its group with tr, eo and al under BlockId
    /// "section-figure". The three codes are the only rim values this map can label. Any new rim
    /// code needs an entry here, or its field choice has no text.
    /// </summary>
    private static readonly Dictionary<string, string> RimLabels = new(StringComparer.Ordinal)
    {
        ["straight"] = "直立盘沿",
        ["rolled"] = "圆润口沿",
        ["flared"] = "外扩斜沿",
    };

    /// <summary>
    /// Feeds only ntEdge in the notch group. The side3 and side4 fields declare their own two-entry
    /// inline maps that reuse the same left/right and back/front codes. Relabelling a side here
    /// therefore does not change them, and those maps must be edited separately to keep the wording
    /// consistent.
    /// </summary>
    private static readonly Dictionary<string, string> EdgeLabels = new(StringComparer.Ordinal)
    {
        ["front"] = "前侧",
        ["back"] = "后侧",
        ["left"] = "左侧",
        ["right"] = "右侧",
    };

    /// <summary>
    /// Shared by flMode in the floor group and frMode in the front group of the decoration tab, so
    /// a change to a code or a label here alters both fields at once. The text, font and height
    /// fields in those two groups are listed whichever mode code is chosen. This definition holds
    /// no per-mode field list.
    /// </summary>
    private static readonly Dictionary<string, string> ModeLabels = new(StringComparer.Ordinal)
    {
        ["none"] = "无装饰",
        ["text"] = "文字",
        ["pat"] = "图案",
        ["textpat"] = "文字＋图案",
    };

    /// <summary>
    /// Shared in the same way by flHm and frHm, so both height-mode fields offer exactly the codes
    /// "auto" and "custom". flTh and frTh are listed right after them in their groups.
    /// </summary>
    private static readonly Dictionary<string, string> HeightLabels = new(StringComparer.Ordinal)
    {
        ["auto"] = "自动",
        ["custom"] = "指定字高",
    };

    /// <summary>
    /// Each label is identical to its code, so the choices read as the bare zone identifiers A1,
    /// A2, B1, B2 and S1. The map is shared by ntZone, which passes CompactChoices: true, and by
    /// flZone, which does not. The two fields therefore receive the same entries but different
    /// display options.
    /// </summary>
    private static readonly Dictionary<string, string> ZoneLabels = new(StringComparer.Ordinal)
    {
        ["A1"] = "A1",
        ["A2"] = "A2",
        ["B1"] = "B1",
        ["B2"] = "B2",
        ["S1"] = "S1",
    };

    /// <summary>
    /// Static field initialisers run in textual order, so this property's initialiser must stay
    /// below the label dictionaries; placed above them, it would hand null maps to the fields that
    /// use them. It is built once, no later than the first access, and every get returns that same
    /// instance. The eight size fields W to Sf in the dims group pass one identical positional
    /// argument list ending in 2, whereas p2 and w2 on the zone tab end theirs in 4. The flPat and
    /// frPat fields take DoorSignSettingsPresentation.PatternLabels, so their entries follow that
    /// class's map.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.DeskTray",
        new[]
        {
            new TemplateSettingsTab(
                "shape",
                "外形与尺寸",
                new[]
                {
                    new TemplateSettingsGroup(
                        "issues-shape",
                        "需要处理",
                        Array.Empty<TemplateSettingsField>(),
                        BlockId: "issues",
                        BlockFirst: true),
                    new TemplateSettingsGroup(
                        "outline",
                        "外形",
                        new[]
                        {
                            new TemplateSettingsField(
                                "shape", TemplateSettingsEditor.GraphicChoice, 3, ShapeLabels),
                        },
                        BlockId: "shape-note"),
                    new TemplateSettingsGroup(
                        "basis",
                        "尺寸依据",
                        new[]
                        {
                            new TemplateSettingsField(
                                "basis", TemplateSettingsEditor.GraphicChoice, 2, BasisLabels),
                        },
                        BlockId: "basis-note"),
                    new TemplateSettingsGroup(
                        "dims",
                        "外形尺寸",
                        new[]
                        {
                            new TemplateSettingsField("W", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 2),
                            new TemplateSettingsField("D", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 2),
                            new TemplateSettingsField("Dm", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 2),
                            new TemplateSettingsField("S", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 2),
                            new TemplateSettingsField("Wf", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 2),
                            new TemplateSettingsField("Df", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 2),
                            new TemplateSettingsField("Dmf", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 2),
                            new TemplateSettingsField("Sf", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 2),
                            new TemplateSettingsField("H"),
                            new TemplateSettingsField("t"),
                        },
                        BlockId: "dims-derived"),
                    new TemplateSettingsGroup(
                        "summary",
                        "外形 · 上口 · 平底",
                        new[]
                        {
                            new TemplateSettingsField(
                                "refKind",
                                TemplateSettingsEditor.Default,
                                4,
                                new Dictionary<string, string>
                                {
                                    ["none"] = "无",
                                    ["key"] = "钥匙",
                                    ["ring"] = "戒指",
                                    ["coin"] = "硬币",
                                    ["pencil"] = "短件",
                                }),
                        },
                        BlockId: "summary"),
                    new TemplateSettingsGroup(
                        "measure",
                        "俯视测量示意",
                        Array.Empty<TemplateSettingsField>(),
                        Collapsed: true,
                        BlockId: "measure-figure"),
                    new TemplateSettingsGroup(
                        "more",
                        "更多：壁厚与圆角",
                        new[]
                        {
                            new TemplateSettingsField("tw"),
                            new TemplateSettingsField("rf"),
                            new TemplateSettingsField("r"),
                            new TemplateSettingsField("rh"),
                            new TemplateSettingsField("rt"),
                            new TemplateSettingsField("rn"),
                        },
                        Collapsed: true),
                }),
            new TemplateSettingsTab(
                "zone",
                "分区与盘沿",
                new[]
                {
                    new TemplateSettingsGroup(
                        "issues-zone",
                        "需要处理",
                        Array.Empty<TemplateSettingsField>(),
                        BlockId: "issues",
                        BlockFirst: true),
                    new TemplateSettingsGroup(
                        "layout",
                        "分区",
                        new[]
                        {
                            new TemplateSettingsField(
                                "layout", TemplateSettingsEditor.GraphicChoice, 2, LayoutLabels),
                        },
                        BlockId: "layout-note"),
                    new TemplateSettingsGroup(
                        "layout-params",
                        "分区参数",
                        new[]
                        {
                            new TemplateSettingsField(
                                "ax2",
                                TemplateSettingsEditor.Default,
                                4,
                                new Dictionary<string, string>
                                {
                                    ["x"] = "左右（竖隔板）",
                                    ["y"] = "前后（横隔板）",
                                }),
                            new TemplateSettingsField(
                                "m2",
                                TemplateSettingsEditor.Default,
                                4,
                                new Dictionary<string, string>
                                {
                                    ["ratio"] = "两侧比例",
                                    ["fixed"] = "固定一侧净宽",
                                }),
                            new TemplateSettingsField("p2", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 4),
                            new TemplateSettingsField(
                                "s2",
                                TemplateSettingsEditor.Default,
                                4,
                                new Dictionary<string, string>
                                {
                                    ["a"] = "A1（左/前）",
                                    ["b"] = "A2（右/后）",
                                }),
                            new TemplateSettingsField("w2", TemplateSettingsEditor.Default, 4, null, false, null, false, false, 4),
                            new TemplateSettingsField(
                                "side3",
                                TemplateSettingsEditor.Default,
                                4,
                                new Dictionary<string, string>
                                {
                                    ["left"] = "左",
                                    ["right"] = "右",
                                }),
                            new TemplateSettingsField("Wm"),
                            new TemplateSettingsField(
                                "side4",
                                TemplateSettingsEditor.Default,
                                4,
                                new Dictionary<string, string>
                                {
                                    ["back"] = "后",
                                    ["front"] = "前",
                                }),
                            new TemplateSettingsField("Ls"),
                            new TemplateSettingsField("td"),
                        },
                        BlockId: "layout-params-note"),
                    new TemplateSettingsGroup(
                        "zones", "俯视分区与区域", Array.Empty<TemplateSettingsField>(), BlockId: "zone-map"),
                    new TemplateSettingsGroup(
                        "region", "所选区域", Array.Empty<TemplateSettingsField>(), BlockId: "region"),
                    new TemplateSettingsGroup(
                        "rim",
                        "盘沿截面",
                        new[]
                        {
                            new TemplateSettingsField(
                                "rim", TemplateSettingsEditor.GraphicChoice, 3, RimLabels),
                            new TemplateSettingsField("tr"),
                            new TemplateSettingsField("eo"),
                            new TemplateSettingsField("al"),
                        },
                        BlockId: "section-figure"),
                    new TemplateSettingsGroup(
                        "notch",
                        "取物缺口",
                        new[]
                        {
                            new TemplateSettingsField("ntOn"),
                            new TemplateSettingsField("ntEdge", TemplateSettingsEditor.Default, 4, EdgeLabels),
                            new TemplateSettingsField("ntW"),
                            new TemplateSettingsField("ntD"),
                            new TemplateSettingsField("ntOff"),
                            new TemplateSettingsField(
                                "ntZone", TemplateSettingsEditor.Default, 4, ZoneLabels, CompactChoices: true),
                        },
                        BlockId: "notch-note"),
                }),
            new TemplateSettingsTab(
                "deco",
                "文字与图案",
                new[]
                {
                    new TemplateSettingsGroup(
                        "issues-deco",
                        "需要处理",
                        Array.Empty<TemplateSettingsField>(),
                        BlockId: "issues",
                        BlockFirst: true),
                    new TemplateSettingsGroup(
                        "target", "装饰目标", Array.Empty<TemplateSettingsField>(), BlockId: "deco-target"),
                    new TemplateSettingsGroup(
                        "floor",
                        "盘底装饰 · 凹刻",
                        new[]
                        {
                            new TemplateSettingsField("flMode", TemplateSettingsEditor.Default, 4, ModeLabels),
                            new TemplateSettingsField("flText"),
                            new TemplateSettingsField("flFont", TemplateSettingsEditor.Font),
                            new TemplateSettingsField(
                                "flHm", TemplateSettingsEditor.Default, 4, HeightLabels),
                            new TemplateSettingsField("flTh"),
                            new TemplateSettingsField("flZone", TemplateSettingsEditor.Default, 4, ZoneLabels),
                            new TemplateSettingsField("flDx"),
                            new TemplateSettingsField("flDy"),
                            new TemplateSettingsField(
                                "flRot",
                                TemplateSettingsEditor.Default,
                                4,
                                new Dictionary<string, string>
                                {
                                    ["0"] = "0°",
                                    ["90"] = "90°",
                                    ["180"] = "180°",
                                    ["270"] = "270°",
                                }),
                            new TemplateSettingsField("flD"),
                        },
                        BlockId: "floor-note"),
                    new TemplateSettingsGroup(
                        "floor-pattern",
                        "盘底图案",
                        new[]
                        {
                            new TemplateSettingsField(
                                "flPat",
                                TemplateSettingsEditor.GraphicChoice,
                                5,
                                DoorSignSettingsPresentation.PatternLabels,
                                CompactChoices: true),
                        },
                        BlockId: "floor-pattern-tools",
                        BlockFirst: true),
                    new TemplateSettingsGroup(
                        "front",
                        "前侧标识区 · 凸起",
                        new[]
                        {
                            new TemplateSettingsField("frMode", TemplateSettingsEditor.Default, 4, ModeLabels),
                            new TemplateSettingsField("frText"),
                            new TemplateSettingsField("frFont", TemplateSettingsEditor.Font),
                            new TemplateSettingsField(
                                "frHm", TemplateSettingsEditor.Default, 4, HeightLabels),
                            new TemplateSettingsField("frTh"),
                            new TemplateSettingsField("frDx"),
                            new TemplateSettingsField("frRel"),
                        },
                        BlockId: "front-elevation"),
                    new TemplateSettingsGroup(
                        "front-pattern",
                        "前侧图案",
                        new[]
                        {
                            new TemplateSettingsField(
                                "frPat",
                                TemplateSettingsEditor.GraphicChoice,
                                5,
                                DoorSignSettingsPresentation.PatternLabels,
                                CompactChoices: true),
                        },
                        BlockId: "front-pattern-tools",
                        BlockFirst: true),
                    new TemplateSettingsGroup(
                        "resources",
                        "资源与依赖",
                        Array.Empty<TemplateSettingsField>(),
                        Collapsed: true,
                        BlockId: "resources"),
                }),
        });
}
