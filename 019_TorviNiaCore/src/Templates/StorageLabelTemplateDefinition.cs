/*
 * Builds the parameter schema for the storage-label template and the value dictionaries used to
 * drive it. Each parameter is declared once in Definition through small descriptor factories that
 * set its default, range or allowed choices. CreateDefaults copies every default into an ordinal
 * dictionary, and CreatePreset starts from that dictionary and overwrites a few ids for each named
 * preset. WithLaterDefaults takes a caller's value set and adds defaults only for the ids in
 * LaterParameterIds that are missing. Static initializers run in textual order, so every list
 * Definition reads must be declared above it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>收纳标签模板产品实现 P04（F04 §4）。</summary>
public static class StorageLabelTemplateDefinition
{
    /// <summary>
    /// Passed to Definition as its fifth constructor argument.
    /// </summary>
    public const int LayoutPolicyVersion = 1;
    public const string TemplateId = "text-signage.storage-label";
    /// <summary>
    /// Caps the text length of each hidden import parameter that Definition appends.
    /// </summary>
    public const int ImportedResourceMaxLength = 400_000;
    public const double MinimumResidual = 1.2;

    /// <summary>
    /// These lists must stay above Definition because Definition calls Structures.ToArray() and
    /// similar during static initialization. If they were moved below it, they would still be null
    /// at that point.
    /// </summary>
    public static IReadOnlyList<string> Structures { get; } = ["S01", "S02", "S03", "S04"];
    public static IReadOnlyList<string> Shapes { get; } = ["rrect", "rect", "chamfer", "capsule"];
    public static IReadOnlyList<string> Layouts { get; } = ["textOnly", "patLeft", "textTop", "numName"];
    /// <summary>
    /// Expression-bodied, so each read goes to DoorSignTemplateDefinition. Definition creates one
    /// hidden import parameter per entry this returns while it is being initialized.
    /// </summary>
    public static IReadOnlyList<string> ImportPatternIds => DoorSignTemplateDefinition.ImportPatternIds;
    public static IReadOnlyList<string> PatternIds => DoorSignTemplateDefinition.PatternIds;
    public static IReadOnlyList<string> PresetIds { get; } = ["F04-A", "F04-B", "F04-C", "F04-C-P", "F04-D"];
    /// <summary>
    /// Each entry here and in InsertFitFields matches a parameter id declared in Definition.
    /// </summary>
    public static IReadOnlyList<string> ContentFields { get; } = [
        "layout", "title", "subOn", "subtitle", "number", "pattern", "patternMode", "patternSize",
        "fontMain", "fontSub", "sizeMode", "titleHeight", "subRatio", "alignment", "textX", "textY",
        "relief", "border", "borderWidth", "textRelief", "textDepth"];
    public static IReadOnlyList<string> InsertFitFields { get; } = [
        "insertMode", "insertWidth", "insertHeight", "clearance", "sideClearance", "topClearance", "lipWidth",
        "stopLip", "lipThickness", "sideWall", "bottomWall", "backPlate", "insertShape"];
    /// <summary>
    /// Number descriptors default to "mm", step 1 and 2 decimals unless overridden, as subRatio
    /// does with "%" and 0 decimals. The pattern choices are "none", then PatternIds, then
    /// ImportPatternIds. The list ends with hidden text parameters import1..importN, one per import
    /// pattern id in order, each empty and capped at ImportedResourceMaxLength. fontMain and
    /// fontSub use the same argument shape as Hidden.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin", TemplateId, 1, "builtin.storage-label", LayoutPolicyVersion, 1,
        "收纳标签与标签夹", "贴附平标签、穿绳挂牌、可换插片座与板边挂夹；文字、编号、图案与边框",
        ["text-signage", "containers"], ["storage-label", "label-clip", "label-holder"],
        TemplateResultKind.GeneratedMesh, TemplateLifecycleState.Experimental, TemplateSourceKind.BuiltIn,
        [
            Choice("structure", "结构", "S01", Structures.ToArray()),
            Choice("shape", "外形", "rrect", Shapes.ToArray()),
            Number("width", "牌面宽 W", 60, 30, 120), Number("height", "牌面高 H", 22, 12, 50),
            Number("thickness", "一体牌厚 t", 2.0, 1.6, 4.0, step: .1), Number("corner", "圆角半径", 3, .5, 25),
            Number("chamfer", "切角尺寸", 4, 1, 20),
            Choice("holePosition", "孔位", "top2", "left", "right", "top2"),
            Number("holeDiameter", "穿绳孔径", 4, 3, 8, step: .5),
            Number("holeMargin", "孔边设定余量", 2.5, 1.5, 6, step: .5),
            Number("holePitch", "双孔中心距", 36, 10, 110, decimals: 3),
            Choice("insertMode", "插片方式", "print", "print", "paper"),
            Choice("insertShape", "插片外形", "rect", "rect", "rrect"), Number("insertCorner", "插片圆角", 1, .2, 2, step: .1),
            Number("insertWidth", "插片名义宽", 60, 30, 120), Number("insertHeight", "插片名义高", 22, 12, 50),
            Number("holderCorner", "座体外框圆角", 1.5, 0, 3, step: .5),
            Number("insertThickness", "打印插片板厚 t", 1.2, 1.0, 2.4, step: .1),
            Number("paperThickness", "纸卡/保护片实测总厚", .30, .10, 1.0, step: .05), Number("clearance", "单侧间隙 c（厚度方向）", .25, .10, .60, step: .05),
            Number("sideClearance", "侧向单边间隙", .30, .10, 1.0, step: .05), Number("topClearance", "顶部让位（插深余量）", .30, 0, 1.5, step: .05),
            Number("lipWidth", "左右压边宽", 2.5, 1.5, 5, step: .5), Number("stopLip", "底部止挡压边高", 2.5, 1.5, 5, step: .5),
            Number("lipThickness", "压边厚", 1.2, .8, 2.0, step: .1), Number("sideWall", "侧壁厚", 2, 1.6, 4, step: .1),
            Number("bottomWall", "底壁（止挡）厚", 2, 1.6, 4, step: .1), Number("backPlate", "背板厚", 1.6, 1.2, 3, step: .1),
            Number("notchWidth", "取出缺口宽", 12, 6, 24), Number("notchDepth", "取出缺口深", 4, 2, 8),
            Number("edgeThickness", "被挂板边实测厚 T", 3, 1, 12, step: .1), Choice("gapMode", "槽净距输入方式", "auto", "auto", "manual"),
            Number("hookClearance", "挂钩总间隙", .5, .2, 1.5, step: .05, decimals: 3), Number("hookGap", "挂钩槽净距", 3.5, 1.2, 13.5, step: .05, decimals: 3),
            Number("hookDepth", "挂入深度", 12, 6, 25), Number("hookWall", "挂夹自身壁厚", 2.4, 2, 4, step: .1),
            Number("hookWidth", "挂钩宽", 20, 8, 120),
            Choice("layout", "构图", "patLeft", Layouts.ToArray()), Text("title", "主标题", "线材", 32),
            Flag("subOn", "显示副标题", false), Text("subtitle", "副标题", "", 32), Text("number", "编号", "01", 4),
            Choice("pattern", "图案", "tools", ["none", .. PatternIds, .. ImportPatternIds]),
            Choice("patternMode", "图案大小", "auto", "auto", "custom"), Number("patternSize", "图案长边", 14, 3, 60),
            new TemplateParameterDescriptor("fontMain", TemplateParameterKind.Text, "字体", "由宿主解析真实字体字面",
                new TemplateTextValue(string.Empty), null, null, null, null, 1, null, 512,
                false, false, true, null, null, null, null, true, false),
            new TemplateParameterDescriptor("fontSub", TemplateParameterKind.Text, "副标题字体", "同一字体家族的真实字面",
                new TemplateTextValue(string.Empty), null, null, null, null, 1, null, 512,
                false, false, true, null, null, null, null, true, false),
            Choice("sizeMode", "字高方式", "auto", "auto", "custom"), Number("titleHeight", "主标题实际字高", 8, 3, 40, decimals: 3),
            Number("subRatio", "副标题相对字高", 55, 35, 80, "%", decimals: 0),
            Choice("alignment", "对齐", "center", "center", "left", "right"),
            Number("textX", "水平偏移", 0, -40, 40), Number("textY", "垂直偏移", 0, -20, 20),
            Number("relief", "文字/图案凸起高度", .6, .4, 2, step: .1),
            Choice("textRelief", "凸字/凹字", "emboss", "emboss", "engrave"), Number("textDepth", "文字凹深", .6, .3, 1.2, step: .1),
            Choice("border", "边框", "none", "none", "flat", "round", "double"),
            Number("borderWidth", "边框线宽", 1.2, .8, 3.0, step: .1),
            .. ImportPatternIds.Select((id, i) => Hidden($"import{i + 1}", $"导入图案 {i + 1}", ImportedResourceMaxLength))
        ],
        "Pp.Brush.Brand.Surface", "template.storage-label", "Proprietary");

    /// <summary>
    /// Every id here must appear exactly once in Definition.Parameters, or the Single lookup in
    /// WithLaterDefaults throws.
    /// </summary>
    public static IReadOnlyList<string> LaterParameterIds { get; } = ["textRelief", "textDepth"];

    /// <summary>
    /// Copies the input into a new ordinal dictionary, so the caller's dictionary is not changed,
    /// and keeps every supplied value. Only ids in LaterParameterIds that are absent get their
    /// declared default. For example, an input without textRelief or textDepth comes back with
    /// "emboss" and 0.6 added.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> WithLaterDefaults(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var result = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        foreach (var id in LaterParameterIds)
            if (!result.ContainsKey(id))
                result[id] = Definition.Parameters.Single(p => p.Id == id).DefaultValue;
        return result;
    }

    /// <summary>
    /// One entry per parameter, keyed by id. ToDictionary would throw if two descriptors shared an
    /// id.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => Definition.Parameters
        .ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>
    /// Each preset is the full default set with only the listed ids replaced, so parameters a
    /// preset does not name keep their declared defaults.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        var values = CreateDefaults();
        switch (presetId)
        {
            // F04-A is exactly the declared defaults.
            case "F04-A": break;
            case "F04-B":
                Enum("structure", "S02"); Enum("shape", "capsule");
                Enum("holePosition", "top2"); Number("holeDiameter", 4);
                Number("holeMargin", 2.5); Number("holePitch", 36);
                Text("title", "冬季衣物"); Enum("layout", "textOnly"); Enum("pattern", "none"); break;
            case "F04-C":
                Enum("structure", "S03"); Enum("insertMode", "print");
                Enum("insertShape", "rect"); Number("insertThickness", 1.2);
                Number("clearance", .25); Text("title", "文具"); Enum("pattern", "folder"); break;
            // Differs from F04-C only in insertMode "paper" and in setting paperThickness instead
            // of insertThickness.
            case "F04-C-P":
                Enum("structure", "S03"); Enum("insertMode", "paper");
                Enum("insertShape", "rect"); Number("paperThickness", .30);
                Number("clearance", .25); Text("title", "文具"); Enum("pattern", "folder"); break;
            case "F04-D":
                Enum("structure", "S04"); Enum("gapMode", "auto"); Number("edgeThickness", 3);
                Number("hookClearance", .5); Number("hookGap", 3.5); Number("hookDepth", 12);
                Number("hookWall", 2.4); Number("hookWidth", 20); Text("title", "零件");
                Enum("pattern", "blocks"); Enum("border", "flat"); break;
            // An unregistered id throws here, before any value set is returned.
            default: throw new ArgumentException("未登记的 F04 代表组合。", nameof(presetId));
        }
        return values;

        // These local functions capture values and, inside this method, hide the class-level
        // Number and Text descriptor factories of the same names.
        void Number(string id, double value) => values[id] = new TemplateNumberValue(value);
        void Enum(string id, string value) => values[id] = new TemplateEnumValue(value);
        void Text(string id, string value) => values[id] = new TemplateTextValue(value);
    }

    /// <summary>
    /// Unknown ids fall back to the id itself instead of throwing, unlike CreatePreset.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F04-A" => "A 平贴分类牌", "F04-B" => "B 穿绳挂牌", "F04-C" => "C 换片标签座",
        "F04-C-P" => "C 换片座 · 纸卡", "F04-D" => "D 盒沿挂夹", _ => presetId
    };

    private static TemplateParameterDescriptor Number(string id, string label, double value, double min, double max,
        string unit = "mm", double step = 1, int decimals = 2) =>
        new(id, TemplateParameterKind.Number, label, label, new TemplateNumberValue(value), Minimum: min, Maximum: max,
            Step: step, Unit: unit, DecimalPlaces: decimals);

    /// <summary>
    /// The default is not checked against choices, so a call site must list its default among the
    /// allowed values itself.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, params string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// Text and Hidden pass the same arguments except the default (Hidden is always empty) and the
    /// final flag, which is true here and false in Hidden.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, string value, int max) =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null, null, null, null, 1, null, max,
            false, false, true, null, null, null, null, true, true);

    private static TemplateParameterDescriptor Hidden(string id, string label, int max) =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(string.Empty), null, null, null, null, 1, null, max,
            false, false, true, null, null, null, null, true, false);

    public static class Roles
    {
        public const string Label = "label";
        public const string Holder = "holder";
        public const string Insert = "insert";
        public const string LabelClip = "label-clip";
    }
}
