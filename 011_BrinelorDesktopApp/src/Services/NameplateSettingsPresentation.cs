using System.Collections.Generic;
using Brinelor.Desktop.Content;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Declarative layout for the nameplate template's settings panel: three tabs (outline and border,
/// text, pattern), each split into titled groups of fields keyed by the template's setting names.
/// Field keys must match the template's parameter names, or the field has nothing to bind to.
/// </summary>
public static class NameplateSettingsPresentation
{
    /// <summary>
    /// Built once and shared, since the auto-property initializer runs a single time. ColumnSpan
    /// values of 4 and 2 are widths on the group's layout grid, so a 2 sits beside other fields
    /// where a 4 takes more room. For a circular plate, the presentation rules relabel width with
    /// the "Nameplate.Ui.Diameter" key and hide height, so a circle exposes one size field. Option
    /// dictionaries map stored setting values (left keys) to display labels; the keys are what the
    /// template receives, so renaming one changes saved values, not just text. Only "raise"
    /// requests a preview refresh when it changes. The pattern-import group has no fields and
    /// exists only to host its "import-editor" mode.
    /// </summary>
    public static TemplateSettingsPresentation Definition { get; } =
        new("Design.Nameplate",
        [
            new("shape", "外形与边框",
            [
                new("outline", "牌面外形",
                [
                    new("shape", TemplateSettingsEditor.GraphicChoice, ColumnSpan: 4)
                ]),
                new("dimensions", "牌面尺寸",
                [
                    new("width", ColumnSpan: 4,
                        Presentation: new TemplateFieldPresentationRule("shape", "circle", "Nameplate.Ui.Diameter")),
                    new("height", ColumnSpan: 4,
                        Presentation: new TemplateFieldPresentationRule("shape", "circle", HideWhenMatches: true)),
                    new("thickness", ColumnSpan: 4),
                    new("radius", ColumnSpan: 4),
                    new("chamfer", ColumnSpan: 4)
                ]),
                new("border", "边框样式",
                [
                    new("border", TemplateSettingsEditor.GraphicChoice, ColumnSpan: 2),
                    new("raise", ColumnSpan: 4, RefreshPreview: true),
                    new("borderWidth", ColumnSpan: 4),
                    new("borderHeight", ColumnSpan: 4)
                ]),
                new("hole", "孔与挂耳",
                [
                    new("holeEnabled", ColumnSpan: 4),
                    new("holeKind", ColumnSpan: 4, Options: new Dictionary<string, string>
                    {
                        ["ear"] = "外接挂耳",
                        ["internal"] = "牌内孔"
                    }),
                    new("holePosition", ColumnSpan: 4, Options: new Dictionary<string, string>
                    {
                        ["left"] = "左侧",
                        ["right"] = "右侧",
                        ["top"] = "顶部",
                        ["both"] = "左右两侧"
                    }),
                    new("holeDiameter", ColumnSpan: 4),
                    new("holeMargin", ColumnSpan: 4)
                ])
            ]),
            new("text", "文字",
            [
                new("content", "文字与字体",
                [
                    new("text", ColumnSpan: 4),
                    new("fontIdentity", TemplateSettingsEditor.Font, ColumnSpan: 4)
                ]),
                new("typography", "文字排版",
                [
                    new("textSizeMode", ColumnSpan: 4, Options: new Dictionary<string, string>
                    {
                        ["auto"] = "自动适应",
                        ["custom"] = "自定义字高"
                    }),
                    new("textSize", ColumnSpan: 4),
                    new("tracking", ColumnSpan: 4),
                    new("alignment", ColumnSpan: 4, Options: new Dictionary<string, string>
                    {
                        ["left"] = "左对齐",
                        ["center"] = "居中",
                        ["right"] = "右对齐"
                    }),
                    new("textX", ColumnSpan: 4),
                    new("textY", ColumnSpan: 4),
                    new("textRelief", ColumnSpan: 4, Options: new Dictionary<string, string>
                    {
                        ["emboss"] = "凸字",
                        ["engrave"] = "凹字"
                    }),
                    new("textRaise", ColumnSpan: 4),
                    new("textDepth", ColumnSpan: 4)
                ])
            ]),
            new("pattern", "图案",
            [
                new("artwork", "图案",
                [
                    new("pattern", TemplateSettingsEditor.GraphicChoice, ColumnSpan: 4, HasActions: true)
                ], false, "pattern-tools", true),
                new("pattern-import", "导入与编辑平面图案", [], false, "import-editor", false),
                new("placement", "图文布局",
                [
                    new("layout", TemplateSettingsEditor.GraphicChoice, ColumnSpan: 4, HasActions: true),
                    new("patternSize", ColumnSpan: 4),
                    new("patternRotation", ColumnSpan: 4),
                    new("patternX", ColumnSpan: 4),
                    new("patternY", ColumnSpan: 4),
                    new("patternRaise", ColumnSpan: 4)
                ], Mode: "reset-position")
            ])
        ]);
}
