/*
 * Builds the fixed catalogue of advanced built-in parametric templates: creative decor and relief
 * pieces, thread rods, bolts and nuts, a threaded knob, a printable bottle-neck thread, and gears.
 * Create returns a new list on every call, and each entry goes through Definition, which adds the
 * metadata all entries share. Small factory helpers turn each parameter into a
 * TemplateParameterDescriptor carrying its default value and limits. ThreadDefinition and
 * GearParameters build parameter lists outside the main list, and StarPath and
 * RoundedRectanglePath supply the default outlines for the path-based templates.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

internal static class CadAdvancedTemplateDefinitions
{
    /// <summary>
    /// Allowed values of the thread standard enum for the metric rod, bolt and nut and the hand
    /// knob; the "M6x1" default these entries pass appears in this list.
    /// </summary>
    private static readonly IReadOnlyList<string> MetricThreads = ["M2x0.4", "M2.5x0.45", "M3x0.5", "M4x0.7", "M5x0.8", "M6x1", "M8x1.25", "M10x1.5", "M12x1.75"];
    /// <summary>
    /// Allowed values for the three unified thread entries; their "1/4-20 UNC" default appears
    /// here, while the hand knob offers only the metric list.
    /// </summary>
    private static readonly IReadOnlyList<string> UnifiedThreads = ["#4-40 UNC", "#6-32 UNC", "#8-32 UNC", "#10-24 UNC", "1/4-20 UNC", "5/16-18 UNC", "3/8-16 UNC", "#10-32 UNF", "1/4-28 UNF", "5/16-24 UNF", "3/8-24 UNF"];

    /// <summary>
    /// Entries come back in the order written; the first argument is the template id and the second
    /// the generator id. Only the bottle-neck thread and the gear pair pass true for the part-set
    /// flag, and the planar lithophane passes false explicitly. Calls such as Number(..., 0.1, 2)
    /// set step 0.1 and two decimals positionally.
    /// </summary>
    public static IReadOnlyList<ParametricTemplateDefinition> Create() =>
    [
        // Creative decor

        Definition("creative.qr-code", "builtin.qr-code", "Template.Name.QrCode", "Template.Description.QrCode", ["creative-decor", "image-curve"], [
            Text("content", "二维码内容", "https://brinelor.com", 512),
            Enum("errorCorrection", "纠错级别", "Medium", ["Low", "Medium", "Quartile", "High"]),
            Number("moduleSize", "模块尺寸", 0.8, 0.35, 5.0, 0.1, decimals: 1),
            Integer("quietZone", "静区模块", 4, 4, 16),
            Number("baseThickness", "基底厚度", 1.2, 0.4, 20.0, 0.1, decimals: 1),
            Number("featureHeight", "特征高度", 0.8, 0.2, 10.0, 0.1, decimals: 1),
            Boolean("inverted", "反相", false)]),
        Definition("creative.stamp", "builtin.stamp", "Template.Name.Stamp", "Template.Description.Stamp", ["creative-decor", "image-curve"], [
            PathSet("paths", "印章轮廓", StarPath()), Number("margin", "底座边距", 4, 1, 30), Number("baseThickness", "底座厚度", 4, 0.6, 30.0, 0.1, decimals: 1),
            Number("reliefDepth", "印面高度/深度", 1.2, 0.2, 10.0, 0.1, decimals: 1), Boolean("mirrored", "镜像印迹", true), Boolean("recessed", "阴文", false), Boolean("handleEnabled", "增加手柄", true)]),
        Definition("creative.cookie-cutter", "builtin.cookie-cutter", "Template.Name.CookieCutter", "Template.Description.CookieCutter", ["creative-decor", "image-curve"], [
            PathSet("paths", "切模轮廓", RoundedRectanglePath()), Number("wallThickness", "切割壁厚", 0.8, 0.4, 5.0, 0.1, decimals: 1), Number("wallHeight", "切割壁高", 14, 2, 80.0, 0.1, decimals: 1),
            Number("gripWidth", "握持边宽", 4, 0.8, 12.0, 0.1, decimals: 1), Number("gripHeight", "握持边高", 2.4, 0.8, 20.0, 0.1, decimals: 1), Boolean("embossEnabled", "启用压印壁", true),
            Number("embossInset", "压印内缩", 4, 1.6, 30.0, 0.1, decimals: 1, visibleWhen: "embossEnabled"), Number("embossHeight", "压印壁高", 7, 0.8, 60.0, 0.1, decimals: 1, visibleWhen: "embossEnabled")]),
        Definition("creative.christmas-ornament", "builtin.christmas-ornament", "Template.Name.ChristmasOrnament", "Template.Description.ChristmasOrnament", ["creative-decor", "image-curve"], [
            PathSet("paths", "挂件轮廓", StarPath()), Number("border", "边框", 4, 2, 20.0, 0.1, decimals: 1), Number("thickness", "厚度", 2.4, 0.6, 12.0, 0.1, decimals: 1), Number("holeDiameter", "挂孔直径", 4, 1.6, 16.0, 0.1, decimals: 1)]),
        Definition("relief.photo-relief", "builtin.photo-relief", "Template.Name.PhotoRelief", "Template.Description.PhotoRelief", ["creative-decor", "relief"], [
            Image("image", "图片"), Number("width", "物理宽度", 80, 10, 300.0, 0.1, decimals: 1), Number("height", "物理高度", 60, 10, 300.0, 0.1, decimals: 1), Number("baseThickness", "基底厚度", 1.2, 0.2, 20.0, 0.1, decimals: 1),
            Number("maximumThickness", "最大厚度", 4, 0.6, 30.0, 0.1, decimals: 1), Range("brightness", "亮度", 0, -1, 1, null), Range("contrast", "对比度", 1, 0.1, 4, null), Range("gamma", "Gamma", 1, 0.2, 4, null),
            Boolean("invert", "反相", false), Boolean("negativeRelief", "负浮雕", false), Integer("smoothing", "平滑半径", 0, 0, 2), Enum("resolution", "网格精度", "Standard", ["Preview", "Standard", "Fine"]), Integer("borderPixels", "边框采样", 1, 0, 8), Number("cornerRadius", "圆角半径", 3, 0, 40.0, 0.1, decimals: 1)]),
        Definition("relief.planar-lithophane", "builtin.planar-lithophane", "Template.Name.PlanarLithophane", "Template.Description.PlanarLithophane", ["creative-decor", "relief"], [
            Image("image", "图片"), Number("width", "物理宽度", 90, 10, 300.0, 0.1, decimals: 1), Number("height", "物理高度", 65, 10, 300.0, 0.1, decimals: 1), Number("minimumThickness", "最薄厚度", 0.8, 0.2, 10.0, 0.1, decimals: 1),
            Number("maximumThickness", "最厚厚度", 3.2, 0.6, 20.0, 0.1, decimals: 1), Range("brightness", "亮度", 0, -1, 1, null), Range("contrast", "对比度", 1, 0.1, 4, null), Range("gamma", "透光 Gamma", 1.25, 0.2, 4, null), Boolean("invert", "反相", false), Integer("smoothing", "平滑半径", 0, 0, 2), Enum("resolution", "网格精度", "Standard", ["Preview", "Standard", "Fine"]), Integer("borderPixels", "安装边采样", 2, 0, 8), Number("cornerRadius", "圆角半径", 3, 0, 40.0, 0.1, decimals: 1)], false),
        // Fasteners, threads and gears

        ThreadDefinition("threads.metric-rod", "builtin.metric-thread-rod", "Template.Name.MetricThreadRod", "Template.Description.MetricThreadRod", MetricThreads, false, "M6x1", false),
        ThreadDefinition("threads.metric-bolt", "builtin.metric-hex-bolt", "Template.Name.MetricHexBolt", "Template.Description.MetricHexBolt", MetricThreads, true, "M6x1", false),
        ThreadDefinition("threads.metric-nut", "builtin.metric-hex-nut", "Template.Name.MetricHexNut", "Template.Description.MetricHexNut", MetricThreads, true, "M6x1", true),
        ThreadDefinition("threads.unified-rod", "builtin.unified-thread-rod", "Template.Name.UnifiedThreadRod", "Template.Description.UnifiedThreadRod", UnifiedThreads, false, "1/4-20 UNC", false),
        ThreadDefinition("threads.unified-bolt", "builtin.unified-hex-bolt", "Template.Name.UnifiedHexBolt", "Template.Description.UnifiedHexBolt", UnifiedThreads, true, "1/4-20 UNC", false),
        ThreadDefinition("threads.unified-nut", "builtin.unified-hex-nut", "Template.Name.UnifiedHexNut", "Template.Description.UnifiedHexNut", UnifiedThreads, true, "1/4-20 UNC", true),
        Definition("threads.hand-knob", "builtin.threaded-knob", "Template.Name.ThreadedKnob", "Template.Description.ThreadedKnob", ["fastener-interfaces", "threads-inserts"], [
            Enum("standard", "螺纹规格", "M6x1", MetricThreads), Number("length", "螺纹长度", 12, 2, 120.0, 0.1, decimals: 1), Number("knobDiameter", "旋钮外径", 28, 12, 100.0, 0.1, decimals: 1), Number("knobHeight", "旋钮高度", 12, 4, 50.0, 0.1, decimals: 1), Integer("lobes", "旋钮瓣数", 8, 5, 16), Boolean("leftHanded", "左旋", false), Number("compensation", "径向补偿", 0.15, 0, 1.0, 0.1, decimals: 1)]),
        Definition("threads.printable-bottle-neck", "builtin.printable-bottle-neck", "Template.Name.PrintBottleThread", "Template.Description.PrintBottleThread", ["containers", "threads-inserts"], [
            Number("diameter", "公称直径", 36, 18, 120.0, 0.1, decimals: 1), Number("pitch", "打印螺距", 4, 2, 10.0, 0.1, decimals: 1), Number("engagement", "啮合长度", 12, 4, 80.0, 0.1, decimals: 1), Number("wall", "瓶口/盖壁厚", 3, 1.6, 12.0, 0.1, decimals: 1), Number("compensation", "径向补偿", 0.25, 0, 1.0, 0.1, decimals: 1)], true),
        Definition("gears.involute-spur", "builtin.involute-spur-gear", "Template.Name.InvoluteSpurGear", "Template.Description.InvoluteSpurGear", ["gears", "engineering"], GearParameters()),
        Definition("gears.matching-rack", "builtin.matching-rack", "Template.Name.MatchingRack", "Template.Description.MatchingRack", ["gears", "engineering"], [
            Number("module", "模数", 1.5, 0.3, 8.0, 0.1, 2), Integer("toothCount", "齿数", 20, 2, 200), Number("pressureAngle", "压力角", 20, 14.5, 25, 0.5, 1, unit: "°"),
            Number("faceWidth", "齿宽", 8, 0.5, 100.0, 0.1, decimals: 1), Number("baseThickness", "基座厚度", 4, 0.5, 40.0, 0.1, decimals: 1), Number("backlash", "齿侧间隙", 0.12, 0, 2.0, 0.1, decimals: 1)]),
        Definition("gears.gear-pair", "builtin.involute-gear-pair", "Template.Name.InvoluteGearPair", "Template.Description.InvoluteGearPair", ["gears", "engineering"], [
            Number("module", "模数", 1.5, 0.3, 8.0, 0.1, 2), Integer("driverTeeth", "主动轮齿数", 20, 12, 160), Integer("drivenTeeth", "从动轮齿数", 32, 12, 240), Number("pressureAngle", "压力角", 20, 14.5, 25, 0.5, 1, unit: "°"),
            Number("faceWidth", "齿宽", 8, 0.5, 100.0, 0.1, decimals: 1), Number("boreDiameter", "中心孔", 5, 0, 80.0, 0.1, decimals: 1), Number("backlash", "齿侧间隙", 0.12, 0, 2.0, 0.1, decimals: 1)], true)
    ];

    /// <summary>
    /// Builds one thread entry from two switches: internalThread relabels the length as nut
    /// thickness and raises the compensation default from 0.15 to 0.2, and hasBody appends a hex
    /// across-flats size. A rod ends with four parameters; a bolt or nut has five, with
    /// across-flats defaulting to 10 for the bolt and 12 for the nut.
    /// </summary>
    private static ParametricTemplateDefinition ThreadDefinition(string id, string generatorId, string name, string description, IReadOnlyList<string> standards, bool hasBody, string defaultStandard, bool internalThread)
    {
        // A mutable list is used so the body parameter can be appended after the shared four.
        List<TemplateParameterDescriptor> parameters = [
            Enum("standard", "螺纹规格", defaultStandard, standards),
            Number("length", internalThread ? "螺母厚度" : "螺纹长度", 14, 2, 160.0, 0.1, decimals: 1),
            Boolean("leftHanded", "左旋", false), Number("compensation", "径向补偿", internalThread ? 0.2 : 0.15, 0, 1.0, 0.1, decimals: 1)
        ];
        // Only the bolt and nut entries pass hasBody, so rods get no hex size.
        if (hasBody)
        {
            parameters.Add(Number("acrossFlats", "六角对边", internalThread ? 12 : 10, 5, 80.0, 0.1, decimals: 1));
        }
        // Every thread entry shares the same two categories and keeps the default part-set flag of
        // false.
        return Definition(id, generatorId, name, description, ["fastener-interfaces", "threads-inserts"], parameters);
    }

    /// <summary>
    /// Parameter list for the involute spur gear entry. Profile shift overrides the millimetre unit
    /// with null and uses step 0.01 and two decimals; hub diameter and extension default to 0.
    /// Keyslot width is shown only while keyslotEnabled is "true".
    /// </summary>
    private static IReadOnlyList<TemplateParameterDescriptor> GearParameters() =>
    [
        Number("module", "模数", 1.5, 0.3, 8.0, 0.1, 2), Integer("toothCount", "齿数", 24, 6, 240), Number("pressureAngle", "压力角", 20, 14.5, 25, 0.5, 1, unit: "°"),
        Number("faceWidth", "齿宽", 8, 0.5, 100.0, 0.1, decimals: 1), Number("boreDiameter", "中心孔", 5, 0, 80.0, 0.1, decimals: 1), Number("backlash", "齿侧间隙", 0.12, 0, 2.0, 0.1, decimals: 1),
        Number("profileShift", "变位系数", 0, -0.5, 0.8, 0.01, 2, unit: null), Number("hubDiameter", "轮毂直径", 0, 0, 160.0, 0.1, decimals: 1), Number("hubExtension", "轮毂延伸", 0, 0, 80.0, 0.1, decimals: 1),
        Boolean("keyslotEnabled", "启用键槽", false), Number("keyslotWidth", "键槽宽度", 2, 0.5, 20.0, 0.1, decimals: 1, visibleWhen: "keyslotEnabled")
    ];

    /// <summary>
    /// Stamps the fields every entry shares. The tag list is the categories followed by "local" and
    /// "advanced", so ["gears", "engineering"] becomes ["gears", "engineering", "local",
    /// "advanced"]. Each entry gets the "builtin" namespace, the same fixed numeric arguments of 1,
    /// a generated-mesh result, an experimental lifecycle state and a built-in source kind. Only
    /// partSet differs between calls.
    /// </summary>
    private static ParametricTemplateDefinition Definition(string id, string generatorId, string name, string description, IReadOnlyList<string> categories, IReadOnlyList<TemplateParameterDescriptor> parameters, bool partSet = false) =>
        new("builtin", id, 1, generatorId, 1, 1, name, description, categories, [.. categories, "local", "advanced"], TemplateResultKind.GeneratedMesh,
            TemplateLifecycleState.Experimental, TemplateSourceKind.BuiltIn, parameters, "Pp.Brush.Brand.Surface", "template.generated-mesh", "Brinelor built-in",
            GeneratesPartSet: partSet);

    /// <summary>
    /// The label fills both text slots of the descriptor. VisibleWhenValue is set only when a
    /// controlling parameter id is given, defaulting to "true", so embossInset appears only while
    /// embossEnabled is true. The unit defaults to "mm"; callers pass "°" or null to override it.
    /// </summary>
    private static TemplateParameterDescriptor Number(string id, string label, double value, double min, double max, double step = 0.1, int decimals = 1, string? visibleWhen = null, string visibleWhenValue = "true", string? unit = "mm") =>
        new(id, TemplateParameterKind.Number, label, label, new TemplateNumberValue(value), unit, min, max, step, decimals, VisibleWhenParameterId: visibleWhen, VisibleWhenValue: visibleWhen is null ? null : visibleWhenValue);

    /// <summary>
    /// Range sliders always use step 0.05 and two decimals, whatever their bounds. Every caller
    /// passes a null unit.
    /// </summary>
    private static TemplateParameterDescriptor Range(string id, string label, double value, double min, double max, string? unit) =>
        new(id, TemplateParameterKind.Range, label, label, new TemplateRangeValue(value), unit, min, max, Step: 0.05, DecimalPlaces: 2);

    /// <summary>
    /// Whole numbers get step 1, zero decimals and no unit; the int limits are passed to the same
    /// min and max slots that Number uses.
    /// </summary>
    private static TemplateParameterDescriptor Integer(string id, string label, int value, int min, int max) =>
        new(id, TemplateParameterKind.WholeNumber, label, label, new TemplateIntegerValue(value), Unit: null, min, max, Step: 1, DecimalPlaces: 0);

    /// <summary>
    /// The maximum length bounds the text, for example 512 characters for the QR content.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, string value, int maxLength) =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), Unit: null, MaxLength: maxLength);

    /// <summary>
    /// The default is not checked against the allowed values here, so each caller has to pass a
    /// default that is in its list.
    /// </summary>
    private static TemplateParameterDescriptor Enum(string id, string label, string value, IReadOnlyList<string> values) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), Unit: null, AllowedValues: values);

    /// <summary>
    /// Booleans carry only a default, with no unit, limits or step.
    /// </summary>
    private static TemplateParameterDescriptor Boolean(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// Unlike the numeric helpers, the second text slot holds fixed help text instead of repeating
    /// the label, and every image parameter starts from the same fixed built-in image value.
    /// </summary>
    private static TemplateParameterDescriptor Image(string id, string label) => new(id, TemplateParameterKind.Image, label, "选择 PNG/JPEG/WebP；原图仅保存在本次会话内存中。",
        new TemplateImageValue("11111111-1111-1111-1111-111111111111", "built-in-gradient.png", "image/png", 256, new string('0', 64), 32, 24));

    /// <summary>
    /// As with Image, the second text slot holds fixed help text, and the caller supplies the
    /// default outline.
    /// </summary>
    private static TemplateParameterDescriptor PathSet(string id, string label, TemplatePathSetValue value) =>
        new(id, TemplateParameterKind.PathSet, label, "可替换为受控 SVG 轮廓；默认使用内置确定性轮廓。", value);

    /// <summary>
    /// An eight-point outline spanning x from -28 to 28 and y from -16 to 16. Each corner is cut by
    /// a 4-unit diagonal, for example from (24, -16) to (28, -12).
    /// </summary>
    private static TemplatePathSetValue RoundedRectanglePath() => new([
        new TemplatePath([new CadVector2(-24, -16), new CadVector2(24, -16), new CadVector2(28, -12), new CadVector2(28, 12), new CadVector2(24, 16), new CadVector2(-24, 16), new CadVector2(-28, 12), new CadVector2(-28, -12)], false)
    ]);

    /// <summary>
    /// Twenty points alternate between an outer and inner radius, giving a ten-pointed star centred
    /// on the origin and shared by the stamp and ornament defaults.
    /// </summary>
    private static TemplatePathSetValue StarPath() => new([
        new TemplatePath([.. Enumerable.Range(0, 20).Select(index =>
        {
            // Even indices are the outer tips at radius 24; odd indices are the inner notches at
            // radius 11.
            double radius = index % 2 == 0 ? 24 : 11;
            // Each step advances 18 degrees (Tau / 20). The -π/2 offset puts index 0 at (0, -24),
            // and index 1 at about -72 degrees gives about (3.40, -10.46).
            double angle = -Math.PI / 2 + Math.Tau * index / 20d;
            // Converts the polar radius and angle to Cartesian coordinates.
            return new CadVector2(radius * Math.Cos(angle), radius * Math.Sin(angle));
        })], false)
    ]);
}
