/*
 * Supplies the fixed phone-side presentation for the F08 nameplate as one static
 * CadMobileTemplatePresentation. It holds five labelled parameter groups, Chinese help per
 * parameter Id, help for the hole, text-size and relief choices, and a set of hidden pattern
 * choices. All lookups use ordinal comparison, so Ids must match exactly. Of the hidden lists,
 * only HiddenChoices is set here. The object is created once at class initialisation and shared by
 * every caller.
 */
using TorviNia.Core.Templates;
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.Mobile;

/// <summary>
/// F08 手机端文案与分组：只改变标签与说明，不修改任何字段 Id。
/// </summary>
public static class NameplateMobilePresentation
{
    /// <summary>
    /// The hidden set is derived at type initialisation from
    /// DoorSignTemplateDefinition.ImportPatternIds through ChoiceKey("pattern", id). An import
    /// pattern added to that list is therefore hidden without changing this file. The help texts
    /// state limits such as 32 characters and at least 1.2 mm left after engraving. For example, by
    /// that text a 3 mm base allows an engrave depth of at most 1.8 mm.
    /// </summary>
    public static CadMobileTemplatePresentation Value { get; } = new CadMobileTemplatePresentation
    {
        Groups =
        [
            new("牌面", ["shape", "width", "height", "thickness", "radius", "chamfer"]),
            new("边框", ["border", "raise", "borderWidth", "borderHeight"]),
            new("挂孔", ["holeEnabled", "holeKind", "holePosition", "holeDiameter", "holeMargin"]),
            new("文字", ["text", "fontIdentity", "textSizeMode", "textSize", "tracking", "alignment", "textX", "textY", "textRelief", "textRaise", "textDepth"]),
            new("图案", ["pattern", "layout", "patternSize", "patternRotation", "patternX", "patternY", "patternRaise"]),
        ],
        Help = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["text"] = "挂牌上的文字，单行，最多 32 个字。",
            ["fontIdentity"] = "文字使用的字体（App 内置字体）。",
            ["shape"] = "挂牌的外形。",
            ["width"] = "牌面整体宽度。",
            ["height"] = "牌面整体高度。",
            ["thickness"] = "牌面底板厚度。",
            ["radius"] = "圆角矩形四角的圆角半径。",
            ["chamfer"] = "切角外形每个角切掉的长度。",
            ["border"] = "牌面边缘的装饰边框样式。",
            ["raise"] = "开启后外圈边框凸出牌面。",
            ["borderWidth"] = "边框的线宽。",
            ["borderHeight"] = "边框凸起的高度。",
            ["holeEnabled"] = "是否打孔，用于穿绳或挂钥匙圈。",
            ["holeKind"] = "孔开在牌面内，还是在牌外加一个挂耳。",
            ["holePosition"] = "挂孔所在的位置。",
            ["holeDiameter"] = "挂孔直径。",
            ["holeMargin"] = "孔边到牌边至少保留的实体宽度。",
            ["textSizeMode"] = "字高由软件按牌面自动适配，还是使用下方“可见字高”。",
            ["textSize"] = "文字的可见高度，字高方式为自定时生效。",
            ["tracking"] = "字与字之间额外增加的间距，可以为负数。",
            ["alignment"] = "文字的对齐方式。",
            ["textX"] = "文字相对默认位置的左右偏移。",
            ["textY"] = "文字相对默认位置的上下偏移。",
            ["textRelief"] = "文字凸出牌面，还是刻进牌面。",
            ["textRaise"] = "凸字高出牌面的高度。",
            ["textDepth"] = "凹字刻入的深度，刻后剩余厚度不少于 1.2 mm。",
            ["pattern"] = "牌面上的小图案；选“无图案”则只显示文字。",
            ["layout"] = "图案与文字的排列方式。",
            ["patternSize"] = "图案长边的尺寸。",
            ["patternRotation"] = "图案的旋转角度。",
            ["patternX"] = "图案相对默认位置的左右偏移。",
            ["patternY"] = "图案相对默认位置的上下偏移。",
            ["patternRaise"] = "图案凸起的高度。",
        },
        ChoiceHelp = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["holeKind=internal"] = "在牌面内打孔",
            ["holeKind=ear"] = "在牌外加一个挂耳再打孔",
            ["textSizeMode=auto"] = "按牌面自动取合适字高",
            ["textSizeMode=custom"] = "使用“可见字高”的值",
            ["textRelief=emboss"] = "文字凸出牌面",
            ["textRelief=engrave"] = "文字刻进牌面",
        },
        // 导入兼容用的图案从手机端下拉隐藏；集合取模板同一份 ImportPatternIds。
        HiddenChoices = new HashSet<string>(DoorSignTemplateDefinition.ImportPatternIds
            .Select(id => CadMobileTemplatePresentation.ChoiceKey("pattern", id)), StringComparer.Ordinal),
    };
}
