/*
 * Declares the desk plate's settings layout as one static, read-only tree: a presentation keyed
 * "Design.DeskPlate" holding four tabs, each holding titled groups of fields. Each field names a
 * stored setting key and may add an editor kind, a number, and a map from stored choice values to
 * the Chinese text shown for them. Two label maps are shared. Pattern labels are borrowed from the
 * door sign settings, and layout labels are defined here and reused by the front and back layout
 * fields. Nothing here is computed at run time beyond building this tree once, when the class is
 * first used.
 */
namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Holds no instance state, so every caller reads the same Definition object and the same label
/// dictionaries behind it. A change to any field, group or label here therefore reaches every place
/// that reads the desk plate layout.
/// </summary>
public static class DeskPlateSettingsPresentation
{
    /// <summary>
    /// Is expression-bodied, so it reads DoorSignSettingsPresentation.PatternLabels on each access
    /// rather than copying it. Any change to the door sign pattern labels also shows up in the four
    /// pattern pickers built below (frontPattern, backPattern and qrIconPattern). Reading it here
    /// also starts the door sign class's own static setup, if that has not already run.
    /// </summary>
    private static IReadOnlyDictionary<string, string> PatternLabels => DoorSignSettingsPresentation.PatternLabels;

    /// <summary>
    /// Must stay above Definition. Static initializers run in text order, so if this field moved
    /// below the property, both layout fields would receive null instead of these four entries. The
    /// one dictionary instance goes to both frontLayout and backLayout, so any key added here, for
    /// example a fifth layout, appears in both pickers at once. The keys are the stored values and
    /// the strings are their display labels.
    /// </summary>
    private static readonly Dictionary<string, string> LayoutLabels = new()
    {
        ["center"] = "文字居中·无图案",
        ["pattern-left"] = "左图右文",
        ["text-left"] = "左文右图",
        ["pattern-top"] = "上图下文"
    };

    public static TemplateSettingsPresentation Definition { get; } = new(
        "Design.DeskPlate",
        [
            new TemplateSettingsTab("style", "款式与尺寸", [
                new TemplateSettingsGroup("use", "用途", [
                    new TemplateSettingsField("use", TemplateSettingsEditor.GraphicChoice, 2, new Dictionary<string, string>
                    {
                        ["classic"] = "经典文字",
                        ["qr"] = "二维码立牌"
                    })
                ], BlockId: "use-note"),
                new TemplateSettingsGroup("structure", "结构款式", [
                    new TemplateSettingsField("structure", TemplateSettingsEditor.GraphicChoice, 3, new Dictionary<string, string>
                    {
                        ["S01"] = "一体倾斜",
                        ["S02"] = "可换插片",
                        ["S03"] = "双面三角"
                    })
                ], BlockId: "structure-note"),
                new TemplateSettingsGroup("outline", "牌面外形", [
                    new TemplateSettingsField("shape", TemplateSettingsEditor.GraphicChoice, 3, new Dictionary<string, string>
                    {
                        ["rounded"] = "圆角矩形",
                        ["chamfer"] = "切角",
                        ["arch"] = "拱顶"
                    })
                ], BlockId: "shape-note"),
                new TemplateSettingsGroup("dimensions", "牌面尺寸与角度", [
                    new TemplateSettingsField("width"),
                    new TemplateSettingsField("height"),
                    new TemplateSettingsField("angle")
                ]),
                new TemplateSettingsGroup("summary", "成品外包络（上次有效结果）", [], BlockId: "summary"),
                new TemplateSettingsGroup("more-structure", "更多结构设置", [
                    new TemplateSettingsField("thickness"),
                    new TemplateSettingsField("corner"),
                    new TemplateSettingsField("chamfer"),
                    new TemplateSettingsField("backInitialized"),
                    new TemplateSettingsField("qrBackInitialized")
                ], Collapsed: true)
            ]),
            new TemplateSettingsTab("content", "文字与图案", [
                new TemplateSettingsGroup("face", "两面内容", [
                    new TemplateSettingsField("faceMode", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["front"] = "只显示正面",
                        ["same"] = "两面同内容",
                        ["separate"] = "正反面分别编辑"
                    })
                ], BlockId: "face-target", BlockFirst: true),
                new TemplateSettingsGroup("front-title", "标题", [
                    new TemplateSettingsField("frontTitle"),
                    new TemplateSettingsField("frontSubOn"),
                    new TemplateSettingsField("frontSubtitle")
                ]),
                new TemplateSettingsGroup("back-title", "背面标题", [
                    new TemplateSettingsField("backTitle"),
                    new TemplateSettingsField("backSubOn"),
                    new TemplateSettingsField("backSubtitle")
                ]),
                new TemplateSettingsGroup("font", "字体", [
                    new TemplateSettingsField("fontMain", TemplateSettingsEditor.Font),
                    new TemplateSettingsField("fontSub", TemplateSettingsEditor.FontFace)
                ], BlockId: "font-note"),
                new TemplateSettingsGroup("size-mode", "字高", [
                    new TemplateSettingsField("sizeMode", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["auto"] = "自动适应",
                        ["custom"] = "自定义字高"
                    }),
                    new TemplateSettingsField("titleHeight"),
                    new TemplateSettingsField("subtitleHeight")
                ], BlockId: "text-height"),
                new TemplateSettingsGroup("front-layout", "图文构图", [
                    new TemplateSettingsField("frontLayout", TemplateSettingsEditor.GraphicChoice, 4, LayoutLabels, true)
                ]),
                new TemplateSettingsGroup("front-pattern", "图案", [
                    new TemplateSettingsField("frontPattern", TemplateSettingsEditor.GraphicChoice, 4, PatternLabels, true)
                ], BlockId: "pattern-tools", BlockFirst: true),
                new TemplateSettingsGroup("back-layout", "背面图文构图", [
                    new TemplateSettingsField("backLayout", TemplateSettingsEditor.GraphicChoice, 4, LayoutLabels, true)
                ]),
                new TemplateSettingsGroup("back-pattern", "背面图案", [
                    new TemplateSettingsField("backPattern", TemplateSettingsEditor.GraphicChoice, 4, PatternLabels, true)
                ], BlockId: "pattern-tools-back", BlockFirst: true),
                new TemplateSettingsGroup("pattern-import", "导入与编辑平面图案", [], BlockId: "import-editor"),
                new TemplateSettingsGroup("border", "边框", [
                    new TemplateSettingsField("border", TemplateSettingsEditor.GraphicChoice, 2)
                ], BlockId: "border-note"),
                new TemplateSettingsGroup("more-text", "更多设置", [
                    new TemplateSettingsField("alignment", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["center"] = "居中",
                        ["left"] = "左对齐",
                        ["right"] = "右对齐"
                    }),
                    new TemplateSettingsField("tracking"),
                    new TemplateSettingsField("lineGap"),
                    new TemplateSettingsField("textX"),
                    new TemplateSettingsField("textY"),
                    new TemplateSettingsField("textRaise"),
                    new TemplateSettingsField("patternSize"),
                    new TemplateSettingsField("patternRaise"),
                    new TemplateSettingsField("borderWidth"),
                    new TemplateSettingsField("borderHeight")
                ], true, "reset-position")
            ], new TemplateFieldPresentationRule("use", "classic")),
            new TemplateSettingsTab("qr", "二维码与内容", [
                new TemplateSettingsGroup("qr-link", "两面内容关系", [
                    new TemplateSettingsField("qrLink", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["front"] = "只正面有码",
                        ["same"] = "两面同码同内容",
                        ["samecode"] = "同码不同标题",
                        ["separate"] = "两面独立内容"
                    })
                ], BlockId: "face-target", BlockFirst: true),
                new TemplateSettingsGroup("qr-type", "内容类型", [
                    new TemplateSettingsField("qrFrontType", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["text"] = "文本",
                        ["url"] = "网址",
                        ["wifi"] = "Wi-Fi（受限）"
                    }),
                    new TemplateSettingsField("qrBackType", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["text"] = "文本",
                        ["url"] = "网址",
                        ["wifi"] = "Wi-Fi（受限）"
                    })
                ]),
                new TemplateSettingsGroup("qr-payload", "编码内容", [
                    new TemplateSettingsField("qrFrontText", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("qrFrontSsid"),
                    new TemplateSettingsField("qrFrontSecurity", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["WPA"] = "WPA/WPA2",
                        ["WEP"] = "WEP",
                        ["nopass"] = "无密码"
                    }),
                    new TemplateSettingsField("qrFrontPassword", TemplateSettingsEditor.Secret),
                    new TemplateSettingsField("qrFrontHidden"),
                    new TemplateSettingsField("qrBackText", TemplateSettingsEditor.MultilineText),
                    new TemplateSettingsField("qrBackSsid"),
                    new TemplateSettingsField("qrBackSecurity", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["WPA"] = "WPA/WPA2",
                        ["WEP"] = "WEP",
                        ["nopass"] = "无密码"
                    }),
                    new TemplateSettingsField("qrBackPassword", TemplateSettingsEditor.Secret),
                    new TemplateSettingsField("qrBackHidden")
                ], BlockId: "qr-payload-note"),
                new TemplateSettingsGroup("qr-title", "标题 / 说明", [
                    new TemplateSettingsField("qrFrontTitle"),
                    new TemplateSettingsField("qrFrontSubOn"),
                    new TemplateSettingsField("qrFrontSubtitle"),
                    new TemplateSettingsField("qrBackTitle"),
                    new TemplateSettingsField("qrBackSubOn"),
                    new TemplateSettingsField("qrBackSubtitle"),
                    new TemplateSettingsField("fontMain", TemplateSettingsEditor.Font, IsReference: true),
                    new TemplateSettingsField("fontSub", TemplateSettingsEditor.FontFace, IsReference: true)
                ]),
                new TemplateSettingsGroup("qr-size", "二维码大小", [
                    new TemplateSettingsField("qrFrontTotal"),
                    new TemplateSettingsField("qrFrontModule"),
                    new TemplateSettingsField("qrBackTotal"),
                    new TemplateSettingsField("qrBackModule")
                ], BlockId: "qr-derived"),
                new TemplateSettingsGroup("qr-layout", "版式与码外图标", [
                    new TemplateSettingsField("qrLayout", TemplateSettingsEditor.GraphicChoice, 3, new Dictionary<string, string>
                    {
                        ["top"] = "标题在上·码居中",
                        ["left"] = "码左文右",
                        ["right"] = "码右文左"
                    }),
                    new TemplateSettingsField("qrIcon", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["none"] = "无",
                        ["title"] = "标题旁",
                        ["bottom"] = "底部"
                    }),
                    new TemplateSettingsField("qrIconPattern", TemplateSettingsEditor.GraphicChoice, 4, PatternLabels, true),
                    new TemplateSettingsField("qrIconSize"),
                    new TemplateSettingsField("qrOffsetX"),
                    new TemplateSettingsField("qrOffsetY")
                ]),
                new TemplateSettingsGroup("qr-preview", "码图预览", [], BlockId: "qr-preview"),
                new TemplateSettingsGroup("qr-status", "分层状态", [], BlockId: "qr-status"),
                new TemplateSettingsGroup("qr-more", "更多二维码设置", [
                    new TemplateSettingsField("qrSizeMode", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["total"] = "二维码宽度（含留白）",
                        ["module"] = "模块尺寸"
                    }),
                    new TemplateSettingsField("qrErrorCorrection", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["L"] = "L（约 7%）",
                        ["M"] = "M（约 15%）",
                        ["Q"] = "Q（约 25%）",
                        ["H"] = "H（约 30%）"
                    }),
                    new TemplateSettingsField("qrRelief", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["raise"] = "凸起码点",
                        ["engrave"] = "凹刻码点"
                    }),
                    new TemplateSettingsField("qrRaise"),
                    new TemplateSettingsField("qrDepth"),
                    new TemplateSettingsField("qrTitleMode", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["auto"] = "自动",
                        ["custom"] = "自定义"
                    }),
                    new TemplateSettingsField("qrTitleHeight"),
                    new TemplateSettingsField("qrQuietZone"),
                    new TemplateSettingsField("qrGap"),
                    new TemplateSettingsField("qrTarget", ChoiceLabels: new Dictionary<string, string>
                    {
                        ["none"] = "未选择（不判断）",
                        ["nozzle-0.2"] = "0.2 mm 喷嘴",
                        ["nozzle-0.4"] = "0.4 mm 喷嘴",
                        ["nozzle-0.6"] = "0.6 mm 喷嘴",
                        ["nozzle-0.8"] = "0.8 mm 喷嘴"
                    }),
                    new TemplateSettingsField("border", TemplateSettingsEditor.GraphicChoice, 2, IsReference: true),
                    new TemplateSettingsField("borderWidth", IsReference: true),
                    new TemplateSettingsField("borderHeight", IsReference: true),
                    new TemplateSettingsField("textRaise", IsReference: true),
                    new TemplateSettingsField("patternRaise", IsReference: true),
                    new TemplateSettingsField("tracking", IsReference: true)
                ], true),
                new TemplateSettingsGroup("qr-manufacturing", "制造说明", [], BlockId: "qr-manufacturing")
            ], new TemplateFieldPresentationRule("use", "qr")),
            new TemplateSettingsTab("base", "底座与配合", [
                new TemplateSettingsGroup("parts", "部件", [], BlockId: "parts"),
                new TemplateSettingsGroup("s01-base", "底座", [
                    new TemplateSettingsField("baseWidth"),
                    new TemplateSettingsField("baseDepth"),
                    new TemplateSettingsField("baseThickness")
                ]),
                new TemplateSettingsGroup("s01-support", "支撑形式", [
                    new TemplateSettingsField("supportMode", TemplateSettingsEditor.GraphicChoice, 2, new Dictionary<string, string>
                    {
                        ["side"] = "左右支撑",
                        ["mid"] = "中部支撑"
                    }),
                    new TemplateSettingsField("supportThickness"),
                    new TemplateSettingsField("padGrooves")
                ], BlockId: "support-note"),
                new TemplateSettingsGroup("fit", "插片与配合", [
                    new TemplateSettingsField("insertDepth"),
                    new TemplateSettingsField("clearance"),
                    new TemplateSettingsField("tongueWidth")
                ], BlockId: "fit"),
                new TemplateSettingsGroup("s02-base", "底座", [
                    new TemplateSettingsField("slotBaseWidth"),
                    new TemplateSettingsField("slotBaseDepth"),
                    new TemplateSettingsField("slotBaseHeight")
                ]),
                new TemplateSettingsGroup("s03", "三角结构", [
                    new TemplateSettingsField("triBaseThickness")
                ], BlockId: "s03-summary"),
                new TemplateSettingsGroup("assembly", "装配与输出", [], BlockId: "assembly-output")
            ])
        ]);
}
