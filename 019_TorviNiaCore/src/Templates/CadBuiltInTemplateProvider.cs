/*
 * Builds a fixed, in-memory catalog of parametric CAD template definitions and serves filtered
 * snapshots of it. Static helpers turn compact argument lists into parameter descriptors and
 * template definitions. The local list and the one from CadAdvancedTemplateDefinitions.Create()
 * are joined once into a single static list. GetCatalogAsync then narrows that list by source,
 * category and lifecycle on each request. No per-instance state exists, so every provider instance
 * exposes the same definitions.
 */
using System.Runtime.CompilerServices;

namespace TorviNia.Core.Templates;

public sealed class CadBuiltInTemplateProvider : IDesignTemplateProvider
{
    /// <summary>
    /// Allowed values for every StandardSize parameter. Defaults such as "M3" or "M4" in the
    /// definitions below must appear here, and nothing in this class checks that.
    /// </summary>
    private static readonly IReadOnlyList<string> MetricSizes = new[] { "M2", "M2.5", "M3", "M4", "M5", "M6", "M8" };
    /// <summary>
    /// Shared allowed values for the hole-fit Enum parameters.
    /// </summary>
    private static readonly IReadOnlyList<string> Fits = new[] { "close", "normal", "loose" };

    /// <summary>
    /// Declared after MetricSizes and Fits on purpose. Static field initializers run in textual
    /// order, and CreateDefinitions reads Fits while StandardSize reads MetricSizes. If this field
    /// moved above them, those values would still be null while the definitions were built. The
    /// local definitions come first, followed by the advanced ones.
    /// </summary>
    private static readonly IReadOnlyList<ParametricTemplateDefinition> Definitions =
        [.. CreateDefinitions(), .. CadAdvancedTemplateDefinitions.Create()];

    /// <summary>
    /// Each entry lists its id, generator id, localization keys, categories, accent brush token,
    /// icon key and parameter descriptors, in that order. Optional arguments set legacy ids,
    /// lifecycle and versions. Entries that omit them get Stable and version 1 from Definition. A
    /// hole parameter such as holeDiameter passes "holeEnabled" as visibleWhen, so it is tied to
    /// that Boolean being "true".
    /// </summary>
    private static IReadOnlyList<ParametricTemplateDefinition> CreateDefinitions() => new[]
    {
        Definition("text-signage.name-tag", "builtin.name-tag", "Template.Name.NameTag", "Template.Description.NameTag",
            new[] { "text-signage", "lifestyle" }, "Pp.Brush.Brand.Surface", "template.name-tag",
            [Text("text", "文字", "姓名", 32), Enum("font", "字体", "sans", ["sans", "serif"]),
            Number("width", "宽度", 70, 30, 180), Number("depth", "高度", 28, 15, 80), Number("thickness", "厚度", 4, 1.2, 12),
            Number("textHeight", "字高", 10, 3, 40), Number("cornerRadius", "圆角", 3, 1, 16),
            Boolean("holeEnabled", "启用挂孔", true), Number("holeDiameter", "挂孔直径", 6, 2, 20, 0.1, 1, "holeEnabled"),
            Number("holeOffsetX", "挂孔横向位置", -26.6, -80, 80, 0.1, 1, "holeEnabled"),
            Number("holeOffsetY", "挂孔纵向位置", 0, -30, 30, 0.1, 1, "holeEnabled")],
            legacyIds: new[] { "name-tag" }, lifecycle: TemplateLifecycleState.Stable, definitionVersion: 2, generatorVersion: 2),
        Definition("text-signage.desk-sign", "builtin.desk-sign", "Template.Name.DeskSign", "Template.Description.DeskSign",
            new[] { "text-signage", "stands-holders", "lifestyle" }, "Pp.Brush.Brand.Surface", "template.desk-sign",
            [Text("text", "文字", "BRINELOR", 32), Enum("font", "字体", "sans", ["sans", "serif"]),
            Number("width", "宽度", 90, 40, 220), Number("depth", "底深", 34, 20, 120), Number("height", "立面高度", 42, 20, 120),
            Number("tiltAngle", "立面倾角", 70, 50, 85, 1, 0, unit: "°"), Number("baseThickness", "底座厚度", 4, 2, 12),
            Number("faceThickness", "立面厚度", 3, 1.2, 8), Number("margin", "文字边距", 6, 3, 30), Number("textHeight", "字高", 12, 4, 36)],
            legacyIds: new[] { "desk-sign" }, lifecycle: TemplateLifecycleState.Experimental, definitionVersion: 2, generatorVersion: 2),
        Definition("containers.open-box", "builtin.open-box", "Template.Name.OpenBox", "Template.Description.OpenBox",
            new[] { "containers", "lifestyle" }, "Pp.Brush.Success.Bg", "template.open-box",
            [Number("width", "外宽", 70, 30, 260), Number("depth", "外深", 55, 30, 260), Number("height", "高度", 35, 10, 180),
            Number("wall", "壁厚", 2.4, 1.2, 12), Number("bottom", "底厚", 2.4, 1.2, 12), Number("cornerRadius", "圆角", 4, 1, 24),
            Integer("dividerCount", "分隔板数量", 0, 0, 4), Number("dividerThickness", "分隔板厚度", 1.6, 1.2, 6)],
            legacyIds: new[] { "storage-box" }, definitionVersion: 2, generatorVersion: 2),
        Definition("creative-decor.star-wheel", "builtin.star-wheel", "Template.Name.StarWheel", "Template.Description.StarWheel",
            new[] { "creative-decor", "lifestyle" }, "Pp.Brush.Warning.Bg", "template.star-wheel",
            [Number("diameter", "外径", 52, 20, 200), Integer("points", "星角数量", 24, 6, 120),
            Number("innerRadiusRatio", "内径比例", 0.82, 0.35, 0.9, 0.01, 2, unit: null),
            Number("thickness", "厚度", 8, 2, 40), Number("bore", "中心孔", 9.4, 2, 80)],
            legacyIds: new[] { "gear" }, definitionVersion: 2, generatorVersion: 2),
        Definition("creative-decor.photo-frame", "builtin.photo-frame", "Template.Name.PhotoFrame", "Template.Description.PhotoFrame",
            new[] { "creative-decor", "lifestyle" }, "Pp.Brush.Success.Bg", "template.photo-frame",
            [Number("width", "外宽", 90, 40, 260), Number("height", "外高", 70, 40, 260), Number("thickness", "厚度", 5, 2, 30),
            Number("border", "边框", 8, 3, 40), Number("cornerRadius", "外框圆角", 5, 1, 24)],
            legacyIds: new[] { "photo-frame" }, definitionVersion: 2, generatorVersion: 2),
        Definition("containers.hollow-jar", "builtin.hollow-jar", "Template.Name.HollowJar", "Template.Description.HollowJar",
            new[] { "containers", "lifestyle" }, "Pp.Brush.Brand.Surface", "template.hollow-jar",
            [Number("diameterX", "直径 X", 54, 20, 220), Number("diameterY", "直径 Y", 54, 20, 220), Number("height", "高度", 60, 10, 240),
            Number("wall", "壁厚", 2, 1.2, 12), Number("bottom", "底厚", 2, 1.2, 12), Number("rimHeight", "口沿高度", 4, 1.2, 16),
            Number("rimThickness", "口沿增厚", 1.2, 0.6, 6)], legacyIds: new[] { "threaded-jar" }, lifecycle: TemplateLifecycleState.Stable,
            definitionVersion: 2, generatorVersion: 2),
        Definition("fastener-interfaces.through-hole-block", "builtin.through-hole-block", "Template.Name.ThroughHoleBlock", "Template.Description.ThroughHoleBlock",
            new[] { "fastener-interfaces", "engineering-holes" }, "Pp.Brush.Brand.Surface", "template.through-hole-block",
            [Number("width", "块宽", 30, 12, 160), Number("depth", "块深", 30, 12, 160), Number("height", "块高", 10, 2, 80),
            Number("holeDiameter", "孔径", 4, 1, 40)]),
        Definition("fastener-interfaces.metric-clearance-hole", "builtin.metric-clearance-hole", "Template.Name.MetricClearanceHole", "Template.Description.MetricClearanceHole",
            new[] { "fastener-interfaces", "engineering-holes" }, "Pp.Brush.Brand.Surface", "template.metric-clearance-hole",
            [StandardSize("metricSize", "公称规格", "M3"), Enum("fit", "孔配合", "normal", Fits),
            Number("depth", "块厚", 12, 3, 80), Number("margin", "边距", 8, 3, 60)]),
        Definition("fastener-interfaces.countersink-hole", "builtin.countersink-hole", "Template.Name.CountersinkHole", "Template.Description.CountersinkHole",
            new[] { "fastener-interfaces", "engineering-holes" }, "Pp.Brush.Brand.Surface", "template.countersink-hole",
            [StandardSize("metricSize", "公称规格", "M3"), Enum("fit", "孔配合", "normal", Fits),
            Number("depth", "块厚", 12, 4, 80), Number("margin", "边距", 8, 3, 60)],
            definitionVersion: 2, generatorVersion: 2),
        Definition("fastener-interfaces.counterbore-hole", "builtin.counterbore-hole", "Template.Name.CounterboreHole", "Template.Description.CounterboreHole",
            new[] { "fastener-interfaces", "engineering-holes" }, "Pp.Brush.Brand.Surface", "template.counterbore-hole",
            [StandardSize("metricSize", "公称规格", "M4"), Enum("fit", "孔配合", "normal", Fits),
            Number("depth", "块厚", 16, 5, 100), Number("headDepth", "沉孔深度", 5, 1, 30), Number("margin", "边距", 10, 3, 80)]),
        Definition("fastener-interfaces.captive-nut-trap", "builtin.captive-nut-trap", "Template.Name.CaptiveNutTrap", "Template.Description.CaptiveNutTrap",
            new[] { "fastener-interfaces", "threads-inserts" }, "Pp.Brush.Brand.Surface", "template.captive-nut-trap",
            [StandardSize("metricSize", "螺母规格", "M3"), Number("entryClearance", "入口间隙", 0.25, 0, 1.5, 0.05, 2),
            Number("blockHeight", "块高", 10, 4, 80), Number("margin", "边距", 8, 3, 60)]),
        Definition("fastener-interfaces.heat-set-insert-boss", "builtin.heat-set-insert-boss", "Template.Name.HeatSetInsertBoss", "Template.Description.HeatSetInsertBoss",
            new[] { "fastener-interfaces", "threads-inserts" }, "Pp.Brush.Brand.Surface", "template.heat-set-insert-boss",
            [Number("holeDiameter", "安装孔径", 4.2, 1.5, 16, 0.1, 1), Number("outerDiameter", "柱外径", 10, 5, 40),
            Number("height", "柱高", 8, 3, 60)], lifecycle: TemplateLifecycleState.Experimental),
        Definition("fastener-interfaces.self-tapping-boss", "builtin.self-tapping-boss", "Template.Name.SelfTappingBoss", "Template.Description.SelfTappingBoss",
            new[] { "fastener-interfaces", "threads-inserts" }, "Pp.Brush.Warning.Bg", "template.self-tapping-boss",
            [Number("pilotHole", "导孔", 2.4, 1, 8), Number("outerDiameter", "柱外径", 8, 4, 30), Number("height", "柱高", 10, 4, 60),
            Integer("ribCount", "加强筋数量", 4, 0, 8)], lifecycle: TemplateLifecycleState.Experimental),
        Definition("fastener-interfaces.round-standoff", "builtin.round-standoff", "Template.Name.RoundStandoff", "Template.Description.RoundStandoff",
            new[] { "fastener-interfaces", "standoffs-washers" }, "Pp.Brush.Success.Bg", "template.round-standoff",
            [Number("innerDiameter", "内孔", 3.4, 1, 30), Number("outerDiameter", "外径", 8, 3, 50), Number("height", "高度", 12, 2, 120)]),
        Definition("fastener-interfaces.hex-standoff", "builtin.hex-standoff", "Template.Name.HexStandoff", "Template.Description.HexStandoff",
            new[] { "fastener-interfaces", "standoffs-washers" }, "Pp.Brush.Success.Bg", "template.hex-standoff",
            [Number("innerDiameter", "内孔", 3.4, 1, 30), Number("acrossFlats", "对边", 8, 4, 50), Number("height", "高度", 12, 2, 120)]),
        Definition("fastener-interfaces.flat-washer", "builtin.flat-washer", "Template.Name.FlatWasher", "Template.Description.FlatWasher",
            new[] { "fastener-interfaces", "standoffs-washers" }, "Pp.Brush.Success.Bg", "template.flat-washer",
            [Number("innerDiameter", "内径", 3.4, 1, 40), Number("outerDiameter", "外径", 9, 3, 100), Number("thickness", "厚度", 1.2, 0.5, 12)]),
        Definition("fastener-interfaces.l-bracket", "builtin.l-bracket", "Template.Name.LBracket", "Template.Description.LBracket",
            new[] { "fastener-interfaces", "stands-holders", "mounting" }, "Pp.Brush.Warning.Bg", "template.l-bracket",
            [Number("length", "长度", 40, 20, 180), Number("width", "宽度", 24, 12, 100), Number("height", "高度", 30, 15, 140),
            Number("thickness", "板厚", 3, 1.5, 12), Number("holeDiameter", "孔径", 4.5, 1, 24)]),
        Definition("fastener-interfaces.panel-clip", "builtin.panel-clip", "Template.Name.PanelClip", "Template.Description.PanelClip",
            new[] { "fastener-interfaces", "stands-holders", "mounting" }, "Pp.Brush.Warning.Bg", "template.panel-clip",
            [Number("panelThickness", "板厚", 3, 1, 12), Number("clipWidth", "夹宽", 18, 8, 80), Number("clipDepth", "夹深", 24, 10, 100),
            Number("wall", "壁厚", 2.4, 1.2, 8), Number("cableDiameter", "夹持径", 6, 2, 30)], lifecycle: TemplateLifecycleState.Experimental)
    };

    /// <summary>
    /// Matches the literal "builtin" that Definition writes into every local definition.
    /// </summary>
    public string ProviderId => "builtin";
    /// <summary>
    /// Returns the whole combined list without the lifecycle, source or category filters, so
    /// experimental templates are included.
    /// </summary>
    public static IReadOnlyList<ParametricTemplateDefinition> Templates => Definitions;

    /// <summary>
    /// Completes synchronously with Task.FromResult. The async signature only satisfies the
    /// interface.
    /// </summary>
    public Task<DesignTemplateCatalogSnapshot> GetCatalogAsync(
        DesignTemplateCatalogRequest request,
        CancellationToken cancellationToken)
    {
        // A null request fails before any filtering, and a cancelled token fails before any work
        // is done.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Filters are composed lazily over the shared static list and are evaluated only once, by
        // ToArray below. The static list itself is never modified.
        IEnumerable<ParametricTemplateDefinition> visible = Definitions;
        // Source filtering applies only when the request carries a value. A null Source leaves all
        // sources visible.
        if (request.Source is { } source) visible = visible.Where(item => item.Source == source);
        // A null, empty or whitespace CategoryId means no category filter.
        if (!string.IsNullOrWhiteSpace(request.CategoryId))
        {
            // Matching is exact and case-sensitive. For example, "Containers" would match nothing,
            // while "containers" keeps open-box and hollow-jar.
            visible = visible.Where(item => item.CategoryIds.Contains(request.CategoryId, StringComparer.Ordinal));
        }
        // Unless experimental templates are requested, only Stable ones pass. Every other
        // lifecycle state is dropped, including desk-sign, heat-set-insert-boss,
        // self-tapping-boss, panel-clip and entries that leave lifecycle at its Stable default but
        // are set otherwise.
        if (!request.IncludeExperimental) visible = visible.Where(item => item.LifecycleState == TemplateLifecycleState.Stable);
        // The snapshot records the provider id, the UTC time of the call and a copied array of the
        // visible definitions. It passes an empty string array as the last argument.
        return Task.FromResult(new DesignTemplateCatalogSnapshot(
            ProviderId, DateTimeOffset.UtcNow, visible.ToArray(), Array.Empty<string>()));
    }

    /// <summary>
    /// Builds one definition with the provider id "builtin", the built-in source kind, and the
    /// given versions (both default to 1). The category list is reused with "local" and "editable"
    /// appended as a second list. For example, ["containers", "lifestyle"] also yields
    /// ["containers", "lifestyle", "local", "editable"]. legacyIds stays null when omitted.
    /// </summary>
    private static ParametricTemplateDefinition Definition(
        string id,
        string generatorId,
        string nameKey,
        string descriptionKey,
        IReadOnlyList<string> categories,
        string accentToken,
        string iconKey,
        IReadOnlyList<TemplateParameterDescriptor> parameters,
        IReadOnlyList<string>? legacyIds = null,
        TemplateLifecycleState lifecycle = TemplateLifecycleState.Stable,
        int definitionVersion = 1,
        int generatorVersion = 1) => new(
            "builtin",
            id,
            definitionVersion,
            generatorId,
            generatorVersion,
            1,
            nameKey,
            descriptionKey,
            categories,
            [..categories, "local", "editable"],
            id is "containers.hollow-jar" or "fastener-interfaces.self-tapping-boss" or "text-signage.name-tag"
                ? TemplateResultKind.GeneratedMesh
                : TemplateResultKind.GeneratedMesh,
            lifecycle,
            TemplateSourceKind.BuiltIn,
            parameters,
            accentToken,
            iconKey,
            "Brinelor built-in",
            legacyIds);

    /// <summary>
    /// Passes the label into both text slots of the descriptor. Defaults are step 0.1, one decimal
    /// place and unit "mm". innerRadiusRatio overrides these to step 0.01, two places and no unit,
    /// and tiltAngle to step 1, zero places and "°". VisibleWhenValue is only set when visibleWhen
    /// is given. holeOffsetX therefore carries ("holeEnabled", "true"), while width carries null
    /// for both.
    /// </summary>
    private static TemplateParameterDescriptor Number(
        string id,
        string label,
        double value,
        double minimum,
        double maximum,
        double step = 0.1,
        int decimalPlaces = 1,
        string? visibleWhen = null,
        string visibleWhenValue = "true",
        string? unit = "mm") => new(
            id,
            TemplateParameterKind.Number,
            label,
            label,
            new TemplateNumberValue(value),
            unit,
            minimum,
            maximum,
            step,
            decimalPlaces,
            VisibleWhenParameterId: visibleWhen,
            VisibleWhenValue: visibleWhen is null ? null : visibleWhenValue);

    /// <summary>
    /// Whole-number descriptor with a fixed step of 1, zero decimal places and no unit. For
    /// example, dividerCount ranges from 0 to 4 and starts at 0.
    /// </summary>
    private static TemplateParameterDescriptor Integer(string id, string label, int value, int minimum, int maximum) => new(
        id,
        TemplateParameterKind.WholeNumber,
        label,
        label,
        new TemplateIntegerValue(value),
        null,
        minimum,
        maximum,
        1,
        0);

    /// <summary>
    /// Text descriptor without unit or range. Only MaxLength bounds it, for example 32 for the
    /// name-tag text.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, string value, int maxLength) => new(
        id,
        TemplateParameterKind.Text,
        label,
        label,
        new TemplateTextValue(value),
        MaxLength: maxLength);

    /// <summary>
    /// Enum descriptor whose default and choices come from the caller. The default is not checked
    /// against allowedValues here.
    /// </summary>
    private static TemplateParameterDescriptor Enum(string id, string label, string value, IReadOnlyList<string> allowedValues) => new(
        id,
        TemplateParameterKind.Enum,
        label,
        label,
        new TemplateEnumValue(value),
        AllowedValues: allowedValues);

    /// <summary>
    /// Uses the same value type as Enum but the StandardSize kind. It always takes its choices from
    /// MetricSizes, so callers supply only the default size.
    /// </summary>
    private static TemplateParameterDescriptor StandardSize(string id, string label, string value) => new(
        id,
        TemplateParameterKind.StandardSize,
        label,
        label,
        new TemplateEnumValue(value),
        AllowedValues: MetricSizes);

    /// <summary>
    /// Boolean descriptor with no range, unit or visibility condition. Other parameters can point
    /// at its id through visibleWhen.
    /// </summary>
    private static TemplateParameterDescriptor Boolean(string id, string label, bool value) => new(
        id,
        TemplateParameterKind.Boolean,
        label,
        label,
        new TemplateBooleanValue(value));
}
