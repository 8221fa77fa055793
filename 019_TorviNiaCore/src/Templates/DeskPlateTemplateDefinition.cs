/*
 * Declares the built-in desk-plate template: one static ParametricTemplateDefinition that carries
 * its parameter descriptors, plus a fixed set of named presets. BuildParameters assembles the
 * descriptor list once, during static initialization, using the small Number/Choice/Flag/Text
 * factories and the QrFace helper. QrFace is called twice, so the front and back QR faces get
 * matching parameter sets under different id prefixes. CreateDefaults turns the descriptors into a
 * fresh id-to-value dictionary. CreatePreset starts from those defaults and overwrites only the
 * ids that a given preset lists.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// 内置桌面铭牌的编译期定义。字体真实字面、二维码编码与立体生成
/// 由宿主和纯核心分别实现；本定义只声明受控契约与可解释约束。
/// </summary>
public static class DeskPlateTemplateDefinition
{
    public const string TemplateId = "text-signage.desk-plate";
    public const int LayoutPolicyVersion = 1;
    /// <summary>
    /// Expression-bodied, so TemplatePatternCatalog.GeneralIds is read again on every access rather
    /// than captured once.
    /// </summary>
    public static IReadOnlyList<string> PatternIds => TemplatePatternCatalog.GeneralIds;

    /// <summary>
    /// Created once in the static initializer, which is also the only place BuildParameters runs.
    /// Every caller therefore shares the same descriptor list.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        "builtin.desk-plate",
        1,
        1,
        "桌面铭牌",
        "经典文字与二维码立牌，一体倾斜、可换插片与双面三角三种结构",
        ["text-signage"],
        ["desk-plate", "qr-stand"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Experimental,
        TemplateSourceKind.BuiltIn,
        BuildParameters(),
        "Pp.Brush.Brand.Surface",
        "template.desk-sign",
        "Proprietary",
        null,
        null,
        true);

    /// <summary>
    /// These six ids are exactly the cases CreatePreset handles. Adding a preset means updating
    /// both this list and the switch.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } = [
        "F02-A", "F02-B", "F02-C",
        "F02-Q1", "F02-Q2", "F02-Q3",
];

    /// <summary>
    /// Returns a new dictionary on each call, so callers may mutate it freely. Keys use ordinal
    /// comparison, so "Width" would not match "width". ToDictionary throws if two descriptors share
    /// an Id, which makes unique ids a requirement of BuildParameters, including the ids QrFace
    /// expands.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>
    /// Unlisted parameters keep their defaults. For example, F02-Q2 sets width and height to 80 but
    /// leaves thickness at its default of 2.4.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        var values = CreateDefaults();
        // Each local helper wraps the raw value in its typed TemplateParameterValue and assigns
        // through the indexer. The indexer replaces an existing entry, or adds one if the id is
        // absent.
        void N(string id, double value) => values[id] = new TemplateNumberValue(value);
        void E(string id, string value) => values[id] = new TemplateEnumValue(value);
        void T(string id, string value) => values[id] = new TemplateTextValue(value);
        void B(string id, bool value) => values[id] = new TemplateBooleanValue(value);
        switch (presetId)
        {
            // Returns the unmodified defaults, so F02-A is the default configuration.
            case "F02-A": return values;
            // Front and back receive the same subtitle, pattern and layout. With the default
            // faceMode of "front", the back values are stored but only the front ones are set
            // through faceMode.
            case "F02-B": E("structure", "S02"); T("frontSubtitle", "Product Team"); E("frontPattern", "star"); E("frontLayout", "pattern-left"); T("backSubtitle", "Product Team"); E("backPattern", "star"); E("backLayout", "pattern-left"); return values;
            // Sets faceMode to "separate", sets backInitialized to true and fills its own back
            // title and subtitle, so the back face carries content distinct from the front.
            case "F02-C": E("structure", "S03"); E("border", "flat"); E("faceMode", "separate"); B("backInitialized", true); T("frontSubtitle", "Designer"); E("frontPattern", "none"); E("frontLayout", "center"); T("backTitle", "Visitor"); T("backSubtitle", "Welcome"); E("backPattern", "none"); E("backLayout", "center"); return values;
            // Overrides several slot-related sizes (insertDepth, clearance, tongueWidth,
            // slotBase*) along with a portrait 70 by 84 face.
            case "F02-Q1": E("use", "qr"); E("structure", "S02"); N("width", 70); N("height", 84); N("thickness", 2.4); N("angle", 70); N("insertDepth", 8); N("clearance", 0.25); N("tongueWidth", 50); N("slotBaseWidth", 74); N("slotBaseDepth", 32); N("slotBaseHeight", 12); E("border", "flat"); E("qrLayout", "top"); E("qrFrontType", "url"); T("qrFrontText", "https://example.com/brinelor"); T("qrFrontTitle", "BrineLor"); B("qrFrontSubOn", true); T("qrFrontSubtitle", "扫码查看说明"); return values;
            case "F02-Q2": E("use", "qr"); E("structure", "S01"); N("width", 80); N("height", 80); N("angle", 70); N("baseWidth", 84); N("baseDepth", 42); E("border", "rounded"); E("qrFrontType", "url"); T("qrFrontText", "https://example.org/menu"); T("qrFrontTitle", "Menu"); return values;
            // Pairs qrLink "separate" with qrBackInitialized true and fills every shown qrBack
            // field, including an explicitly empty qrBackSubtitle with qrBackSubOn false.
            case "F02-Q3": E("use", "qr"); E("structure", "S03"); N("width", 80); N("height", 80); N("angle", 70); E("border", "flat"); E("qrLink", "separate"); B("qrBackInitialized", true); E("qrFrontType", "url"); T("qrFrontText", "https://example.com/welcome"); T("qrFrontTitle", "Welcome"); B("qrFrontSubOn", true); T("qrFrontSubtitle", "来宾登记"); E("qrBackType", "text"); T("qrBackText", "会议室 A · 14:00 设计评审"); T("qrBackTitle", "Agenda"); B("qrBackSubOn", false); T("qrBackSubtitle", ""); return values;
            // A null presetId matches no case and also lands here, raising ArgumentException with
            // the presetId parameter name.
            default: throw new ArgumentException("未登记的 F02 预设。", nameof(presetId));
        }
    }
    /// <summary>
    /// String constants for part roles; nothing in this class reads them.
    /// </summary>
    public static class Roles
    {
        public const string Body = "body";
        public const string Panel = "panel";
        public const string Base = "base";
    }

    /// <summary>
    /// Produces eleven descriptors whose ids are the prefix plus a fixed suffix, such as "qrFront"
    /// + "Type" giving "qrFrontType". The text and title arguments become the defaults for the
    /// encoded content and the title, while the password always defaults to empty.
    /// </summary>
    private static TemplateParameterDescriptor[] QrFace(string prefix, string text, string title)
    {
        return
        [
            Choice(prefix + "Type", "内容类型", "url", ["text", "url", "wifi"]),
            new(prefix + "Text", TemplateParameterKind.Text, "编码内容", "原始负载，本地编码不联网", new TemplateTextValue(text), MaxLength: 2953),
            Text(prefix + "Ssid", "网络名称", "BrineLor-Guest", 32), Choice(prefix + "Security", "加密方式", "WPA", ["WPA", "WEP", "nopass"]), new(prefix + "Password", TemplateParameterKind.Text, "密码", "默认遮掩，仅本地编码", new TemplateTextValue(string.Empty), MaxLength: 64),
            Flag(prefix + "Hidden", "隐藏网络", false), Text(prefix + "Title", "标题", title, 32), Flag(prefix + "SubOn", "显示说明", false), Text(prefix + "Subtitle", "说明", string.Empty, 32),
            Number(prefix + "Total", "二维码宽度（含留白）", 44.4, 20, 120, "mm", 1, 2), Number(prefix + "Module", "模块尺寸", 1.2, .4, 5, "mm", .1, 3)
        ];
    }
    /// <summary>
    /// Reuses the label as the description. The optional arguments default to millimetres, a step
    /// of 1 and 2 decimals, so Number("corner", ..., 4, .5, 12) yields a 0.5–12 mm range stepped by
    /// 1.
    /// </summary>
    private static TemplateParameterDescriptor Number(string id, string label, double value, double min, double max, string unit = "mm", double step = 1, int decimals = 2) => new(id, TemplateParameterKind.Number, label, label, new TemplateNumberValue(value), unit, min, max, step, decimals);
    /// <summary>
    /// Does not check that the default value appears in choices; each call site must keep the two
    /// consistent.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) => new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);
    private static TemplateParameterDescriptor Flag(string id, string label, bool value) => new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));
    /// <summary>
    /// Caps input length through MaxLength. Several ids built here allow 32 characters.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, string value, int max) => new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), MaxLength: max);

    /// <summary>
    /// The list order becomes the order of Definition.Parameters and of CreateDefaults' entries,
    /// with QrFace output spliced in by the spread operator. Both pattern choices combine "none"
    /// with TemplatePatternCatalog.Ids and DoorSignTemplateDefinition.ImportPatternIds.
    /// qrIconPattern offers only the catalog ids, with no "none" entry. qrQuietZone is the only
    /// WholeNumber parameter, defaulting to 4 within a range of 4–8 modules.
    /// </summary>
    private static IReadOnlyList<TemplateParameterDescriptor> BuildParameters() =>
    [
        Choice("use", "用途", "classic", ["classic", "qr"]),
        Choice("structure", "结构款式", "S01", ["S01", "S02", "S03"]),
        Choice("shape", "牌面外形", "rounded", ["rounded", "chamfer", "arch"]),
        Number("width", "牌面宽", 90, 50, 220), Number("height", "牌面高", 36, 24, 100), Number("angle", "牌面与桌面夹角", 70, 50, 85, "°", 1, 2), Number("thickness", "牌面厚", 2.4, 1.8, 5, "mm", .1, 2), Number("corner", "圆角", 4, .5, 12), Number("chamfer", "切角", 5, 1, 15),
        Number("baseWidth", "底座宽", 94, 50, 230), Number("baseDepth", "底座深度", 32, 20, 80), Number("baseThickness", "底板厚", 3.6, 2, 8),
        Choice("supportMode", "支撑形式", "side", ["side", "mid"]), Number("supportThickness", "支撑厚", 2.4, 2, 6, "mm", .1, 2), Flag("padGrooves", "防滑垫浅槽", false),
        Number("insertDepth", "插入深度 e", 8, 5, 15), Number("clearance", "单边间隙 c", .25, .1, .6, "mm", .05, 2), Number("tongueWidth", "插舌宽", 70, 20, 210),
        Number("slotBaseWidth", "底座宽", 94, 50, 230), Number("slotBaseDepth", "底座深", 30, 20, 80), Number("slotBaseHeight", "底座高", 12, 8, 30), Number("triBaseThickness", "底板厚", 2.4, 2, 8),
        Choice("faceMode", "两面内容", "front", ["front", "same", "separate"]), Flag("backInitialized", "背面已初始化", false),
        Text("frontTitle", "主标题", "Alex", 32), Flag("frontSubOn", "显示副标题", true), Text("frontSubtitle", "副标题", "Design Studio", 32),
        Choice("frontLayout", "图文构图", "text-left", ["center", "pattern-left", "text-left", "pattern-top"]),
        Choice("frontPattern", "图案", "leaf", ["none", .. TemplatePatternCatalog.Ids, .. DoorSignTemplateDefinition.ImportPatternIds]),
        Text("backTitle", "主标题", "Alex", 32), Flag("backSubOn", "显示副标题", true), Text("backSubtitle", "副标题", "Design Studio", 32),
        Choice("backLayout", "图文构图", "text-left", ["center", "pattern-left", "text-left", "pattern-top"]),
        Choice("backPattern", "图案", "leaf", ["none", .. TemplatePatternCatalog.Ids, .. DoorSignTemplateDefinition.ImportPatternIds]),
        new("fontMain", TemplateParameterKind.Text, "字体", "由宿主解析真实字体字面", new TemplateTextValue(string.Empty), MaxLength: 512), new("fontSub", TemplateParameterKind.Text, "副标题字体", "同一字体家族的真实字面", new TemplateTextValue(string.Empty), MaxLength: 512),
        Choice("sizeMode", "字高方式", "auto", ["auto", "custom"]), Number("titleHeight", "主标题字高", 12, 3, 40), Number("subtitleHeight", "副标题字高", 6.6, 3, 40), Choice("alignment", "文字对齐", "center", ["center", "left", "right"]), Number("tracking", "字距", 0, -2, 10, "mm", .1, 2), Number("lineGap", "净行距", 2, 1, 8),
        Number("textX", "文字组 X", 0, -60, 60), Number("textY", "文字组 Y", 0, -30, 30), Number("textRaise", "文字凸起高度", .8, .4, 2, "mm", .1, 2), Number("patternSize", "图案长边", 18, 3, 60), Number("patternRaise", "图案凸起高度", .8, .4, 2, "mm", .1, 2),
        Choice("border", "边框", "rounded", ["none", "flat", "rounded", "double"]), Number("borderWidth", "边框宽", 1.2, .8, 3, "mm", .1, 2), Number("borderHeight", "边框高", .6, .4, 2, "mm", .1, 2),
        Choice("qrLink", "两面内容关系", "front", ["front", "same", "samecode", "separate"]),
        .. QrFace("qrFront", "https://example.com/brinelor", "BrineLor"), .. QrFace("qrBack", "https://example.com/brinelor", "BrineLor"), Flag("qrBackInitialized", "背面二维码已初始化", false), Choice("qrSizeMode", "尺寸输入方式", "total", ["total", "module"]), new("qrQuietZone", TemplateParameterKind.WholeNumber, "静区（每侧模块）", "静区（每侧模块）", new TemplateIntegerValue(4), "模块", 4, 8, 1, 0),
        Choice("qrErrorCorrection", "纠错等级", "M", ["L", "M", "Q", "H"]), Choice("qrLayout", "版式", "top", ["top", "left", "right"]), Number("qrOffsetX", "码区 X 偏移", 0, -60, 60), Number("qrOffsetY", "码区 Y 偏移", 0, -60, 60),
        Choice("qrIcon", "码外图标", "none", ["none", "title", "bottom"]), Choice("qrIconPattern", "图标图案", "star", TemplatePatternCatalog.Ids.ToArray()), Number("qrIconSize", "图标长边", 8, 4, 30), Choice("qrRelief", "码点表面", "raise", ["raise", "engrave"]), Number("qrRaise", "码点凸起高度", .8, .4, 2, "mm", .1, 2), Number("qrDepth", "凹刻深度", .6, .3, 1.2, "mm", .1, 2), Number("qrGap", "静区外内容间距", 2, 1, 8), Choice("qrTitleMode", "标题字高", "auto", ["auto", "custom"]), Number("qrTitleHeight", "标题字高", 6, 3, 20), Choice("qrTarget", "目标打印配置", "none", ["none", "nozzle-0.2", "nozzle-0.4", "nozzle-0.6", "nozzle-0.8"])
    ];
}
