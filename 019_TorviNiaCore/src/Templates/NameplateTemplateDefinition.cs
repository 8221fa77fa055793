/*
 * Declares the built-in nameplate template: its parameter list with defaults, ranges and allowed
 * choices, plus helpers that build value dictionaries from those defaults. CreateDefaults reads
 * each descriptor's default, CreatePreset starts from that set and overrides a few values per
 * preset id, and WithLaterDefaults fills only the ids in LaterParameterIds into a copy of caller
 * values. All the dictionaries built here use ordinal keys, so ids must match case exactly.
 */
namespace TorviNia.Core.Templates;

public static class NameplateTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;
    /// <summary>
    /// Shared as the default border width and as the upper bound of the text depth, so both limits
    /// move together when it changes.
    /// </summary>
    public const double MinimumResidual = 1.2d;

    /// <summary>
    /// The pattern choice is "none" followed by the catalog ids and the door-sign import ids spread
    /// in order, so its allowed set grows with those lists.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        ProviderId: "builtin", Id: "text-signage.nameplate", Version: 1,
        "builtin.nameplate", 1, 1,
            DisplayNameKey: "姓名挂牌", DescriptionKey: "可持续编辑的姓名挂牌",
            CategoryIds: ["text-signage"],
            Tags: ["nameplate"],
        ResultKind: TemplateResultKind.GeneratedMesh, LifecycleState: TemplateLifecycleState.Experimental, Source: TemplateSourceKind.BuiltIn,
        Parameters:
        [
            Choice("shape", "外形", "capsule", ["rounded-rectangle", "capsule", "ellipse", "circle", "chamfered", "arch", "heart", "bone"]),
            Number("width", "牌面宽", 70d, 30d, 150d), Number("height", "牌面高", 28d, 15d, 80d), Number("thickness", "底厚", 2.4d, 1.6d, 6d, step: 0.1d),
            Number("radius", "圆角半径", 3d, 0d, 40d), Number("chamfer", "切角长度", 3d, 0d, 24d),
            Choice("border", "边框", "rounded", ["none", "flat", "rounded", "double"]), Flag("raise", "外圈凸起", true),
            Number("borderWidth", "边框宽", MinimumResidual, 0.8d, 3d, step: 0.1d), Number("borderHeight", "边框高", 0.6d, 0.4d, 2d, step: 0.1d),
            Flag("holeEnabled", "打孔", true), Choice("holeKind", "打孔方式", "ear", ["internal", "ear"]),
            Choice("holePosition", "孔位置", "left", ["left", "right", "top", "both"]), Number("holeDiameter", "孔径", 5d, 3d, 10d), Number("holeMargin", "实体余量", 2d, 2d, 5d, step: 0.5d),
            new(
                Id: "text", Kind: TemplateParameterKind.Text,
                LabelKey: "姓名", HelpKey: "单行，最多 32 个字",
                DefaultValue: new TemplateTextValue("Alex"),
                null, null, null, null, 1, null, 32, true, false, true, null, null, null, null, false, true
            ),
            new(
                Id: "fontIdentity", Kind: TemplateParameterKind.Text,
                LabelKey: "字体", HelpKey: "由宿主解析真实字体身份",
                DefaultValue: new TemplateTextValue(string.Empty),
                null, null, null, null, 1, null, 512, true, false, true, null, null, null, null, false, false
            ),
            Choice("textSizeMode", "字高方式", "auto", ["auto", "custom"]),
            Number("textSize", "可见字高", 10d, 3d, 40d), Number("tracking", "字距", 0d, -2d, 10d, step: 0.1d), Choice("alignment", "对齐", "center", ["left", "center", "right"]),
            Number("textX", "文字 X", 0d, -50d, 50d), Number("textY", "文字 Y", 0d, -30d, 30d),
            Number("textRaise", "文字凸起高度", 0.8d, 0.4d, 2d, step: 0.1d), Choice("textRelief", "凸字/凹字", "emboss", ["emboss", "engrave"]),
            Number("textDepth", "文字凹深", 0.6d, 0.3d, MinimumResidual, step: 0.1d), Choice("pattern", "图案", "paw", ["none", .. TemplatePatternCatalog.Ids, .. DoorSignTemplateDefinition.ImportPatternIds]),
            Choice("layout", "图文布局", "text-left", ["text-left", "pattern-left", "text-top", "pattern-top"]),
            Number("patternSize", "图案长边", 9d, 3d, 60d), Number("patternRotation", "图案旋转", 0d, -180d, 180d, unit: "°"),
            Number("patternX", "图案 X", 0d, -50d, 50d), Number("patternY", "图案 Y", 0d, -30d, 30d), Number("patternRaise", "图案凸起高度", 0.8d, 0.4d, 2d, step: 0.1d)
        ],
        "Pp.Brush.Brand.Surface", "template.name-tag", "Proprietary", null, null, false);

    /// <summary>
    /// Only these ids are back-filled by WithLaterDefaults; every other missing id stays missing.
    /// </summary>
    public static IReadOnlyList<string> LaterParameterIds { get; } = ["textRelief", "textDepth"];

    /// <summary>
    /// Returns a new dictionary and leaves the caller's values untouched.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> WithLaterDefaults(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var filled = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Existing entries are kept as given; Single throws unless the id occurs exactly once in
        // Parameters. Example: input holding only "shape" comes back with shape, textRelief
        // "emboss" and textDepth 0.6.
        foreach (var id in LaterParameterIds) if (!filled.ContainsKey(id)) filled[id] = Definition.Parameters.Single(p => p.Id == id).DefaultValue;
        return filled;
    }
    /// <summary>
    /// ToDictionary throws if two descriptors share an id, so parameter ids must stay unique.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
    public static IReadOnlyList<string> PresetIds { get; } = ["F01-A", "F01-B", "F01-C", "F01-D"];
    /// <summary>
    /// Unknown ids fall through to the id itself as the display name.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F01-A" => "F01-A 钥匙牌", "F01-B" => "F01-B 宠物牌", "F01-C" => "F01-C 行李牌", "F01-D" => "F01-D 心形挂牌", _ => presetId
    };
    /// <summary>
    /// "F01-A" and any unknown id have no case below, so they return the plain defaults.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        var values = CreateDefaults();
        // These local helpers write into the captured values dictionary, replacing the default for
        // that id.
        void N(string id, double value) => values[id] = new TemplateNumberValue(value);
        void E(string id, string value) => values[id] = new TemplateEnumValue(value);
        switch (presetId)
        {
            case "F01-B": E("shape", "bone"); N("width", 60); N("height", 30); E("holePosition", "top"); E("pattern", "paw"); E("layout", "pattern-left"); break;
            // Turns off the border and the raised rim and moves to an internal top hole, giving a
            // flat luggage-style tag.
            case "F01-C": E("shape", "rounded-rectangle"); N("width", 80); N("height", 45); N("radius", 6); E("holeKind", "internal"); E("holePosition", "top"); N("holeDiameter", 6); E("border", "none"); values["raise"] = new TemplateBooleanValue(false); E("pattern", "none"); break;
            case "F01-D": E("shape", "heart"); N("width", 56); N("height", 50); E("holePosition", "top"); E("pattern", "none"); break;
        }
        return values;
    }
    /// <summary>
    /// Unit defaults to millimetres and step to 1; the label is passed as both label and help key.
    /// </summary>
    private static TemplateParameterDescriptor Number(string id, string label, double value, double min, double max, string unit = "mm", double step = 1)
        => new(id, TemplateParameterKind.Number, label, label, new TemplateNumberValue(value), unit, min, max, step, 2);
    /// <summary>
    /// The default value is not checked against the choices list.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices)
        => new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);
    private static TemplateParameterDescriptor Flag(string id, string label, bool value)
        => new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));
}
