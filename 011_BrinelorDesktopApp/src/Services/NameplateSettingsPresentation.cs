/*
 * Builds one fixed, read-only description of how the settings for the template keyed
 * "Design.Nameplate" are arranged: three groups (shape, text, pattern), each holding titled
 * sections, and each section listing fields by string id with display options. Those options are a
 * choice column count, an optional editor kind such as GraphicChoice or Font, compact choice
 * display, and labels shown for specific choice values. The whole tree is one nested collection
 * expression, so changing the layout means editing this literal.
 */
using System.Collections.Generic;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Holds no state of its own; callers reach the layout only through Definition.
/// </summary>
public static class NameplateSettingsPresentation
{
    /// <summary>
    /// The getter-only auto-property with an initializer is built once, when the type initializes,
    /// and every read returns that same instance. Field and section ids are plain strings, so a
    /// misspelled id compiles without error. The width and height entries both attach a rule naming
    /// the field "shape" and the value "circle": width's rule also carries the key
    /// "Nameplate.Ui.Diameter", and height's sets Hide. The artwork and pattern-import sections
    /// pass extra positional arguments, and pattern-import lists no fields at all. The placement
    /// section also sets BlockId to "reset-position".
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } =
        new("Design.Nameplate",
        [
            new("shape", "外形与边框",
            [
                new("outline", "牌面外形",
                [
                    new("shape", TemplateSettingsEditor.GraphicChoice, ChoiceColumns: 4)
                ]),
                new("dimensions", "牌面尺寸",
                [
                    new("width", ChoiceColumns: 4,
                        PresentationRule: new TemplateFieldPresentationRule("shape", "circle", "Nameplate.Ui.Diameter")),
                    new("height", ChoiceColumns: 4,
                        PresentationRule: new TemplateFieldPresentationRule("shape", "circle", Hide: true)),
                    new("thickness", ChoiceColumns: 4),
                    new("radius", ChoiceColumns: 4),
                    new("chamfer", ChoiceColumns: 4)
                ]),
                new("border", "边框样式",
                [
                    new("border", TemplateSettingsEditor.GraphicChoice, ChoiceColumns: 2),
                    new("raise", ChoiceColumns: 4, CompactChoices: true),
                    new("borderWidth", ChoiceColumns: 4),
                    new("borderHeight", ChoiceColumns: 4)
                ]),
                new("hole", "孔与挂耳",
                [
                    new("holeEnabled", ChoiceColumns: 4),
                    new("holeKind", ChoiceColumns: 4, ChoiceLabels: new Dictionary<string, string>
                    {
                        ["ear"] = "外接挂耳",
                        ["internal"] = "牌内孔"
                    }),
                    new("holePosition", ChoiceColumns: 4, ChoiceLabels: new Dictionary<string, string>
                    {
                        ["left"] = "左侧",
                        ["right"] = "右侧",
                        ["top"] = "顶部",
                        ["both"] = "左右两侧"
                    }),
                    new("holeDiameter", ChoiceColumns: 4),
                    new("holeMargin", ChoiceColumns: 4)
                ])
            ]),
            new("text", "文字",
            [
                new("content", "文字与字体",
                [
                    new("text", ChoiceColumns: 4),
                    new("fontIdentity", TemplateSettingsEditor.Font, ChoiceColumns: 4)
                ]),
                new("typography", "文字排版",
                [
                    new("textSizeMode", ChoiceColumns: 4, ChoiceLabels: new Dictionary<string, string>
                    {
                        ["auto"] = "自动适应",
                        ["custom"] = "自定义字高"
                    }),
                    new("textSize", ChoiceColumns: 4),
                    new("tracking", ChoiceColumns: 4),
                    new("alignment", ChoiceColumns: 4, ChoiceLabels: new Dictionary<string, string>
                    {
                        ["left"] = "左对齐",
                        ["center"] = "居中",
                        ["right"] = "右对齐"
                    }),
                    new("textX", ChoiceColumns: 4),
                    new("textY", ChoiceColumns: 4),
                    new("textRelief", ChoiceColumns: 4, ChoiceLabels: new Dictionary<string, string>
                    {
                        ["emboss"] = "凸字",
                        ["engrave"] = "凹字"
                    }),
                    new("textRaise", ChoiceColumns: 4),
                    new("textDepth", ChoiceColumns: 4)
                ])
            ]),
            new("pattern", "图案",
            [
                new("artwork", "图案",
                [
                    new("pattern", TemplateSettingsEditor.GraphicChoice, ChoiceColumns: 4, CompactChoices: true)
                ], false, "pattern-tools", true),
                new("pattern-import", "导入与编辑平面图案", [], false, "import-editor", false),
                new("placement", "图文布局",
                [
                    new("layout", TemplateSettingsEditor.GraphicChoice, ChoiceColumns: 4, CompactChoices: true),
                    new("patternSize", ChoiceColumns: 4),
                    new("patternRotation", ChoiceColumns: 4),
                    new("patternX", ChoiceColumns: 4),
                    new("patternY", ChoiceColumns: 4),
                    new("patternRaise", ChoiceColumns: 4)
                ], BlockId: "reset-position")
            ])
        ]);
}
