/*
 * Defines the parameter schema, naming helpers and presets for a parametric toothbrush rack with
 * three styles. Brush measurements are repeated across seven scopes, one common "cm" scope and one
 * "pos.tN" scope per position, and every field id is built as scope plus field. Optional numbers
 * carry a companion boolean ".set" id, and the set of optional ids is precomputed so lookups and
 * id stripping agree. Parameters() runs once to build Definition, and CreatePreset copies every
 * descriptor default from it, overrides some values for one preset, and finishes with
 * ToothbrushRackParameterResolver.SyncDerived. Static fields initialize in textual order, so each
 * collection must stay below the collections it reads.
 */
using System.Globalization;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>
/// F15 — toothbrush rack template, generalized across THREE styles
/// (立式孔架 / 分隔架 / 带底盘可拆) that share one parameter set.
///
/// A toothbrush is NOT "a brush": the template carries a measured
/// HANDLE PROFILE (ordered segments with their max circumscribing diameter)
/// plus a head envelope, either once for all brushes or per brush.
///
/// The S03 style is an assembly of a rack and a removable drip tray; the
/// other styles have a single body.
/// </summary>
public static class ToothbrushRackTemplateDefinition
{
    /// <summary>
    /// These version numbers are fixed; the Definition below hard-codes its own version fields as 1
    /// instead of reading these constants.
    /// </summary>
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const string TemplateId = "kitchen-bath.toothbrush-rack";
    public const string GeneratorId = "builtin.toothbrush-rack";

    /// <summary>
    /// Member roles of the generated assembly (see <see cref="Members"/>).
    /// </summary>
    public const string BodyRole = "body";
    public const string RackRole = "rack";
    public const string TrayRole = "dripTray";

    /// <summary>Optional numbers travel with a boolean "entered" companion
    /// whose id is <c>key.set</c>.</summary>
    public const string SetSuffix = ".set";

    /// <summary>
    /// Id of the free-text arrangement parameter, whose default is DefaultOrder.
    /// </summary>
    public const string OrderId = "order";
    /// <summary>
    /// Matches the six SlotIds and the Max of 6 given to the global field "n".
    /// </summary>
    public const int MaxPositions = 6;
    public const int MaxCells = 4;
    public const double DefaultEnvelopeMaximum = 90;
    public const double LengthTolerance = 0.0005;
    public const double ContactTolerance = 0.01;
    public const double OverlapMinimum = 0.5;
    public const double WallMinimum = 1.6;
    public const double GuideMinimum = 2.4;
    public const double HoleWeb = 2;
    public const double HoleEdge = 2;
    public const double PassMinimum = 0.3;
    public const double HeadGap = 1;
    public const double HeadClearance = 2;
    public const double LiftClearance = 5;
    public const double DrainGap = 2;
    public const double DrainMinimum = 2;
    public const double SlotWeb = 1.6;
    public const double LeanMaximum = 25;
    public const double SpanMinimum = 40;
    public const double CleanMinimum = 20;
    public const double CleanLip = 40;
    public const double SeatMinimum = 1.6;
    public const double FloorGap = 1;
    public const double LocateMinimum = 2;
    public const double FitTight = 0.15;
    public const double FitLoose = 1;
    public const double FootWidth = 4;
    public const double Fuse = 0.5;
    public const double OverhangMinimum = 5;
    public const double RingPlay = 2;
    public const int CornerSegments = 8;
    public const int CircleSegments = 32;
    public const int RingSegments = 24;
    public const int SlotEndSegments = 8;
    public const int PullSamples = 101;
    public const int LiftSamples = 36;

    /// <summary>
    /// StyleName, StyleUsage and Members treat any value other than S02 or S03 the same way as S01.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = ["S01", "S02", "S03"];
    /// <summary>
    /// With "same", ScopeOf sends every position to the common scope; any other value gives each
    /// position its own scope.
    /// </summary>
    public static IReadOnlyList<string> PerModes { get; } = ["same", "each"];
    /// <summary>One row (单排) · two rows (双排).</summary>
    public static IReadOnlyList<string> Layouts { get; } = ["row", "two"];
    public static IReadOnlyList<string> LayoutBases { get; } = ["pitch", "outer"];
    /// <summary>Cell division basis: equal (等宽) · each (逐格).</summary>
    public static IReadOnlyList<string> CellBases { get; } = ["equal", "each"];
    /// <summary>holes (打孔) · cells (分隔格).</summary>
    public static IReadOnlyList<string> RackForms { get; } = ["holes", "cells"];
    public static IReadOnlyList<string> DripModes { get; } = ["unk", "catch", "counter"];
    public static IReadOnlyList<string> MeasureModes { get; } = ["max", "seg"];
    public static IReadOnlyList<string> Sections { get; } = ["circ", "rect"];
    public static IReadOnlyList<string> HeadOrientations { get; } = ["free", "x", "y"];
    public static IReadOnlyList<string> HoleModes { get; } = ["derive", "manual"];

    /// <summary>Brush position ids, t1…t6.</summary>
    public static IReadOnlyList<string> SlotIds { get; } = ["t1", "t2", "t3", "t4", "t5", "t6"];

    /// <summary>Brush data scopes: <c>cm</c> (common, one set for all
    /// brushes) and <c>pos.t1</c>…<c>pos.t6</c> (one brush each). A field id
    /// is <c>{scope}.{field}</c>.</summary>
    public static IReadOnlyList<string> Scopes { get; }
        = [CommonScope, .. SlotIds.Select(id => "pos." + id)];

    /// <summary>
    /// Returns the position part of a scoped id, for example "pos.t3.dP" gives scope "pos.t3" and
    /// then "t3". Common-scope ids such as "cm.hw" and unrecognized ids return null.
    /// </summary>
    public static string? PositionOf(string id)
    {
        var split = SplitBrushId(id);
        return split is not { } s || s.scope == "cm" ? null : s.scope[4..];
    }

    /// <summary>
    /// Splits only the two recognized shapes of id. Global ids such as "h.px" return null.
    /// </summary>
    public static (string scope, string field)? SplitBrushId(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        // A "cm." prefix is checked first, and everything after the three characters becomes the
        // field.
        if (id.StartsWith("cm.", StringComparison.Ordinal)) return ("cm", id[3..]);
        // Length greater than 7 guarantees a non-empty field after "pos.tN.", and only digits 1 to
        // 6 are accepted. For "pos.t4.L" the result is ("pos.t4", "L").
        if (id.Length > 7 && id.StartsWith("pos.t", StringComparison.Ordinal)
            && id[5] is >= '1' and <= '6' && id[6] == '.') return (id[..6], id[7..]);
        return null;
    }

    /// <summary>
    /// Here id is a slot id. ScopeOf("each", "t2") gives "pos.t2", while ScopeOf("same", "t2")
    /// gives "cm".
    /// </summary>
    public static string ScopeOf(string per, string id) =>
        per == "same" ? CommonScope : PositionScope(id);
    public const string CommonScope = "cm";
    public static string PositionScope(string id) => "pos." + id;
    /// <summary>新参数 id：<c>pos.t3.dP</c>，<c>cm.hw</c>。</summary>
    public static string BrushId(string scope, string field) => scope + "." + field;
    /// <summary>列名：<c>pos.t1.dP</c>→<c>b.dP</c>。</summary>
    public static string BaseKey(string id)
    {
        // Ids that are not scoped come back unchanged. Scoped ids from any scope collapse to the
        // same key, so "cm.dP" and "pos.t5.dP" both give "b.dP".
        var split = SplitBrushId(id);
        if (split is not { } s) return id;
        return "b." + s.field;
    }

    /// <summary>Fields carried once per scope. A non-null last item makes the
    /// field optional, with that value as the default of its <c>.set</c>
    /// flag.</summary>
    private static readonly (string Id, string Label, string Unit, double Default, double Min, double Max, bool? Inherit)[] BrushFields
        =
        [
            ("dP", "需穿过孔的手柄段最大外接圆直径 dPass", "mm", 12, 3, 40, null),
            ("cov", "该最大值覆盖到（自尾端起）", "mm", 80, 5, 300, null),
            ("zL", "尾端段上界（自尾端起）", "mm", 6, 0.5, 100, true),
            ("dL", "尾端段最大外接圆直径", "mm", 10, 2, 40, true),
            ("ra", "矩形截面长边 a", "mm", 12, 2, 40, null),
            ("rb", "矩形截面短边 b", "mm", 8, 2, 40, null),
            ("rr", "矩形截面圆角 rc", "mm", 0, 0, 20, null),
            ("z1", "第 1 段上界（自尾端起）", "mm", 30, 1, 300, null),
            ("d1", "第 1 段最大外接圆直径", "mm", 11, 3, 40, null),
            ("z2", "第 2 段上界", "mm", 45, 1, 300, false),
            ("d2", "第 2 段最大外接圆直径", "mm", 14, 3, 40, false),
            ("z3", "第 3 段上界", "mm", 90, 1, 300, false),
            ("d3", "第 3 段最大外接圆直径", "mm", 11, 3, 40, false),
            ("dG", "最终导向段局部手柄直径", "mm", 11, 2, 40, null),
            ("dT", "尾端接触直径", "mm", 10, 2, 40, null),
            ("L", "牙刷总长", "mm", 180, 50, 300, true),
            ("hw", "刷头包络宽", "mm", 18, 3, 40, true),
            ("ht", "刷头包络厚", "mm", 12, 3, 40, true),
            ("hh", "刷头包络高（位于总长顶部）", "mm", 28, 5, 80, true),
            ("dd", "总装入余量 δ（直径方向）", "mm", 0.8, 0, 10, null),
            ("D", "孔净径 D（手动）", "mm", 12.8, 3, 45, null),
            ("Dt", "定位环内径（手动）", "mm", 11, 3, 45, null),
            ("cw", "本格净宽（逐格时）", "mm", 24.8, 5, 120, null),
        ];

    /// <summary>Global fields. A non-null <c>Optional</c> makes the field
    /// optional, with that value as the default of its <c>.set</c> flag;
    /// <c>Integer</c> fields are whole numbers.</summary>
    private static readonly (string Id, string Label, string Unit, double Default, double Min, double Max, bool? Optional, bool Integer)[] GlobalFields
        =
        [
            ("n", "牙刷位数", "位", 4, 1, 6, null, true),
            ("W", "外宽（x）", "mm", 82, 20, 300, null, false),
            ("D", "外深（y）", "mm", 56, 15, 300, null, false),
            ("H", "导向板顶高 / 格框顶高（离台面）", "mm", 74, 20, 300, null, false),
            ("r", "俯视外圆角", "mm", 4, 0, 40, null, false),
            ("tw", "侧板 / 外壁厚", "mm", 2.4, 1.2, 10, null, false),
            ("h.px", "孔心距（左右）", "mm", 32, 5, 150, null, false),
            ("h.py", "排距（前后，两排时）", "mm", 26, 5, 150, null, false),
            ("h.ex", "端孔缘到左右外缘留边", "mm", 18.6, 2, 80, null, false),
            ("h.ey", "孔缘到前后外缘留边", "mm", 8.6, 2, 80, null, false),
            ("h.tg", "导向板厚", "mm", 4, 1.2, 12, null, false),
            ("h.ch", "孔口倒角（顶面每侧）", "mm", 0, 0, 3, null, false),
            ("c.td", "隔板厚", "mm", 2.4, 1.2, 10, null, false),
            ("c.lf", "前挡高（高出底板）", "mm", 30, 5, 150, null, false),
            ("t.dd", "尾端定位总余量 δt", "mm", 1, 0, 6, null, false),
            ("t.hl", "定位环高（高出承托面）", "mm", 4, 1, 20, null, false),
            ("t.rw", "定位环壁厚", "mm", 1.6, 1.2, 5, null, false),
            ("t.bc", "十字承托条宽", "mm", 2.4, 1.2, 8, null, false),
            ("tB", "底板厚", "mm", 3, 2, 10, null, false),
            ("hFt", "支脚高（底板下排水净空）", "mm", 3, 0, 30, null, false),
            ("d.sw", "底板排水槽宽（0＝不开）", "mm", 3, 0, 12, null, false),
            ("tr.hT", "底盘外高（上缘离台面）", "mm", 14, 6, 60, null, false),
            ("tr.tw", "底盘壁厚", "mm", 2.4, 1.2, 8, null, false),
            ("tr.tf", "底盘底厚", "mm", 2.4, 1.2, 8, null, false),
            ("tr.c", "定位单边间隙 c", "mm", 0.3, 0, 3, null, false),
            ("tr.sx", "定位裙边内缩（左右，每侧）", "mm", 6, 1, 40, null, false),
            ("tr.sy", "定位裙边内缩（前后，每侧）", "mm", 7, 1, 40, null, false),
            ("tr.sd", "定位裙边深（插入底盘）", "mm", 4, 1, 30, null, false),
            ("tr.st", "定位裙边壁厚", "mm", 1.6, 1.2, 5, null, false),
            ("tr.top", "溢流上缘预留", "mm", 2, 0, 20, null, false),
            ("tr.dry", "尾端离水余量", "mm", 2, 0, 20, null, false),
            ("tr.lv", "目标液面示意（离台面）", "mm", 12, 0, 80, false, false),
            ("dst.w", "另备接水面宽", "mm", 100, 10, 600, null, false),
            ("dst.d", "另备接水面深", "mm", 70, 10, 600, null, false),
            ("env.top", "上方净空（台面到上方柜体/镜柜底）", "mm", 300, 60, 1500, false, false),
        ];

    /// <summary>
    /// Keeps the BrushFields order. The 23 brush fields are expanded into NumberKeys once for each
    /// of the seven scopes.
    /// </summary>
    public static IReadOnlyList<string> BrushNumberFields { get; } = [.. BrushFields.Select(f => f.Id)];
    /// <summary>
    /// Per-scope choice and flag fields. Parameters() emits them ahead of the numeric brush fields
    /// in every scope.
    /// </summary>
    public static IReadOnlyList<string> BrushChoiceFields { get; } = ["use", "mm", "sec", "ho", "hm"];
    /// <summary>
    /// Lists the brush fields whose last tuple item is non-null: zL, dL, z2, d2, z3, d3, L, hw, ht
    /// and hh.
    /// </summary>
    public static IReadOnlyList<string> BrushOptionalFields { get; }
        = [.. BrushFields.Where(f => f.Inherit is not null).Select(f => f.Id)];

    /// <summary>Global field ids.</summary>
    public static IReadOnlyList<string> GlobalNumberKeys { get; }
        =
        [
            "n", "W", "D", "H", "r", "tw", "h.px", "h.py", "h.ex", "h.ey", "h.tg", "h.ch",
            "c.td", "c.lf", "t.dd", "t.hl", "t.rw", "t.bc",
            "tB", "hFt", "d.sw",
            "tr.hT", "tr.tw", "tr.tf", "tr.c", "tr.sx", "tr.sy", "tr.sd", "tr.st", "tr.top",
            "tr.dry", "tr.lv", "dst.w", "dst.d", "env.top"
        ];

    /// <summary>Every number parameter id (global + brush).</summary>
    public static IReadOnlyList<string> NumberKeys { get; } =
    [
        .. GlobalNumberKeys,
        .. Scopes.SelectMany(s => BrushNumberFields.Select(f => BrushId(s, f))),
    ];
    /// <summary>Optional fields: each carries its <c>.set</c> boolean.</summary>
    public static IReadOnlyList<string> OptionalKeys { get; } =
    [
        .. GlobalFields.Where(f => f.Optional is not null).Select(f => f.Id),
        .. Scopes.SelectMany(s => BrushOptionalFields.Select(f => BrushId(s, f))),
    ];
    /// <summary>
    /// Built from OptionalKeys with an ordinal comparer, so IsOptional, IsSetId and BaseOf all
    /// share one exact-match test.
    /// </summary>
    private static readonly HashSet<string> OptionalSet =
        new(OptionalKeys, StringComparer.Ordinal);
    public static bool IsOptional(string key) => OptionalSet.Contains(key);
    public static string SetId(string key) => key + SetSuffix;
    /// <summary>
    /// An id counts as a set id only if its base is a known optional field. "cm.L.set" qualifies,
    /// but "W.set" does not, because W is not optional.
    /// </summary>
    public static bool IsSetId(string id) =>
        id.EndsWith(SetSuffix, StringComparison.Ordinal)
        && OptionalSet.Contains(id[..^SetSuffix.Length]);
    public static string BaseOf(string id) =>
        IsSetId(id) ? id[..^SetSuffix.Length] : id;
    /// <summary>
    /// Only "n" is a whole number. Parameters() gives it the WholeNumber kind.
    /// </summary>
    public static IReadOnlyList<string> IntegerKeys { get; } = ["n"];
    /// <summary>
    /// Lists the global enum ids only. The per-scope choice ids such as "cm.sec" are not included
    /// here.
    /// </summary>
    public static IReadOnlyList<string> EnumKeys { get; }
        = ["style", "per", "lay", "layBy", "c.by", "rk.form", "dst.mode"];

    /// <summary>The assembly's members for one style: one body — or the S03
    /// set's rack and drip tray.</summary>
    public static IReadOnlyList<string> Members(string style) =>
        style == "S03" ? [RackRole, TrayRole] : [BodyRole];

    /// <summary>Catalog display name of one member role.</summary>
    public static string RoleName(string role) => role switch
    {
        RackRole => "架体",
        TrayRole => "接水底盘",
        _ => "牙刷架",
    };

    /// <summary>Catalog family display name of one style.</summary>
    public static string StyleName(string style) => style switch
    {
        "S02" => "分隔架",
        "S03" => "可拆底盘款",
        _ => "立式孔架",
    };

    /// <summary>
    /// Usage tag of a style. Unknown styles fall back to "holes", the same fallback StyleName uses
    /// for S01.
    /// </summary>
    public static string StyleUsage(string style) => style switch
    {
        "S02" => "cells",
        "S03" => "tray",
        _ => "holes",
    };

    /// <summary>The ordered pose candidates of one member: the tray, cell
    /// racks and hole racks each have their own list.</summary>
    public static IReadOnlyList<string> PoseCandidates(string role, string form) =>
        role == TrayRole ? ["base-down", "top-down"]
        : form == "cells" ? ["base-down", "front-down", "top-down"]
        : ["front-down", "base-down", "top-down", "side-down"];

    /// <summary>Every pose candidate any member may claim.</summary>
    public static IReadOnlyList<string> AllPoses { get; }
        = ["front-down", "base-down", "top-down", "side-down"];

    /// <summary>
    /// Default text of the arrangement parameter, listing all six slot ids in order.
    /// </summary>
    public const string DefaultOrder = "t1,t2,t3,t4,t5,t6";
    /// <summary>Representative presets; the generation default is F15-C.</summary>
    public static IReadOnlyList<string> PresetIds { get; }
        = ["F15-C", "F15-A", "F15-B"];

    /// <summary>Search aliases of the family.</summary>
    public static IReadOnlyList<string> FamilyAliases { get; } =
    [
        "牙刷收纳架", "牙刷架", "立式牙刷架", "孔式牙刷架", "分隔牙刷架", "带底盘牙刷架",
        "可拆底盘牙刷架", "牙刷座", "toothbrush holder", "toothbrush rack", "toothbrush stand"
    ];

    /// <summary>
    /// An unknown preset id is returned as its own display name.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F15-C" => "F15-C 可拆接水推荐款",
        "F15-A" => "F15-A 四孔立式架",
        "F15-B" => "F15-B 三格分隔架",
        _ => presetId,
    };

    /// <summary>
    /// Unknown preset ids map to S03 here, whereas CreatePreset throws on them.
    /// </summary>
    public static string PresetStyle(string presetId) => presetId switch
    {
        "F15-A" => "S01",
        "F15-B" => "S02",
        _ => "S03",
    };

    /// <summary>
    /// Chains the two lookups, so "F15-B" resolves to S02 and then to "cells".
    /// </summary>
    public static string PresetUsage(string presetId) => StyleUsage(PresetStyle(presetId));

    /// <summary>
    /// Built once when the type is initialized. Parameters() is spread into a list at that point,
    /// so descriptors are not regenerated on each access.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new
        (
            ProviderId: "builtin",
            Id: TemplateId,
            Version: 1,
            GeneratorId: GeneratorId,
            GeneratorVersion: 1,
            ParameterSchemaVersion: 1,
            DisplayNameKey: "牙刷收纳架",
            DescriptionKey: "立式孔架、分隔架与可拆底盘三款同一参数体系；按每位实测牙刷检查整段通过、尾端承托与下定位区、刷头与取刷路径，可拆底盘款核对接水与拆洗",
            CategoryIds: ["kitchen-bath", "lifestyle"],
            Tags: ["toothbrush-rack", "toothbrush-holder"],
            ResultKind: TemplateResultKind.GeneratedMesh,
            LifecycleState: TemplateLifecycleState.Stable,
            Source: TemplateSourceKind.BuiltIn,
            Parameters: [.. Parameters()],
            AccentToken: "Pp.Brush.Brand.Surface",
            IconKey: "template.toothbrush-rack",
            License: "Proprietary",
            LegacyIds: null,
            OnlineExecution: null,
            GeneratesPartSet: true);

    /// <summary>
    /// Global numbers step by 0.5 when their range spans at most 5 mm, or when the key is t.dd. For
    /// example, h.ch (0 to 3) steps by 0.5, t.dd (0 to 6) is forced to 0.5, and W (20 to 300) steps
    /// by 1.
    /// </summary>
    private static bool KeepsFineStep(string key, double min, double max) =>
        max - min <= 5 || key == "t.dd";
    /// <summary>
    /// Diameter, section and allowance brush fields always step by 0.5 whatever their range, so dP
    /// (3 to 40) gets 0.5. Lengths such as cov (5 to 300) get 1.
    /// </summary>
    private static bool KeepsFineBrushStep(string field, double min, double max) =>
        max - min <= 5 || field is "dP" or "dL" or "d1" or "d2" or "d3" or "dG" or "dT"
            or "ra" or "rb" or "dd" or "Dt" or "D";

    /// <summary>
    /// The emission order becomes the order of Definition.Parameters. It runs as global choices,
    /// the order text, each global number with its flag directly after it, and then for every scope
    /// a use flag, four choices, and the numeric brush fields with their flags.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("style", "款式", "S03", Styles.ToArray());
        yield return Choice("rk.form", "架体形式", "holes", RackForms.ToArray());
        yield return Choice("per", "牙刷数据", "same", PerModes.ToArray());
        yield return new(OrderId, TemplateParameterKind.Text, "排列", "排列",
            new TemplateTextValue(DefaultOrder), null, null, null, null, 1, null, 32);
        yield return Choice("lay", "排布", "two", Layouts.ToArray());
        yield return Choice("layBy", "外形依据", "pitch", LayoutBases.ToArray());
        yield return Choice("c.by", "分格依据", "equal", CellBases.ToArray());
        yield return Choice("dst.mode", "排水去向", "unk", DripModes.ToArray());

        // The last two tuple items are deconstructed as the optional-flag default and the integer
        // marker.
        foreach (var (id, label, unit, value, min, max, flag, integer) in GlobalFields)
        {
            // Integer fields are cast to int with a step of 1, so n defaults to 4.
            if (integer)
                yield return new(id, TemplateParameterKind.WholeNumber, label, label,
                    new TemplateIntegerValue((int)value), unit, min, max, 1, 0);
            else
                yield return new(id, TemplateParameterKind.Number, label, label,
                    new TemplateNumberValue(value), unit, min, max,
                    KeepsFineStep(id, min, max) ? 0.5 : 1, 2);
            // Only tr.lv and env.top take this branch, and both flags default to false, meaning
            // not entered.
            if (flag is { } entered)
                yield return Flag(SetId(id), label + "（已输入）", entered);
        }

        // Every scope gets the full field set whatever the value of "per" is, so switching modes
        // never removes a parameter.
        foreach (var scope in Scopes)
        {
            // Each measurement set starts out taking part in the fit checks.
            yield return Flag(BrushId(scope, "use"), "采用这组测量参与适配检查", true);
            yield return Choice(BrushId(scope, "mm"), "测量方式", "max", MeasureModes.ToArray());
            yield return Choice(BrushId(scope, "sec"), "截面", "circ", Sections.ToArray());
            yield return Choice(BrushId(scope, "ho"), "刷头方向", "free",
                HeadOrientations.ToArray());
            yield return Choice(BrushId(scope, "hm"), "孔径方式", "derive",
                HoleModes.ToArray());
            // The last item is named inherit here, but it is used in the same way as Optional: as
            // the default of the .set flag.
            foreach (var (field, label, unit, value, min, max, flag) in BrushFields)
            {
                var id = BrushId(scope, field);
                yield return new(id, TemplateParameterKind.Number, label,
                    label, new TemplateNumberValue(value), unit, min, max,
                    KeepsFineBrushStep(field, min, max) ? 0.5 : 1, 2);
                if (flag is { } inherit)
                    yield return Flag(SetId(id), label + "（已输入）", inherit);
            }
        }
    }

    /// <summary>Defaults: the F15-C preset.</summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() =>
        CreatePreset("F15-C");

    /// <summary>
    /// Starts from every descriptor default, copied into a new ordinal dictionary, so the returned
    /// values are independent of Definition and of earlier calls.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        var values = Definition.Parameters.ToDictionary(
            p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        void Num(string key, double value) =>
            values[key] = new TemplateNumberValue(value);
        switch (presetId)
        {
            // Sets S03 explicitly, even though the style descriptor already defaults to it, and
            // raises the height and the hole margins.
            case "F15-C":
                values["style"] = new TemplateEnumValue("S03");
                Num("H", 84);
                Num("h.ex", 20.6);
                Num("h.ey", 10.6);
                break;
            case "F15-A":
                // Only style and height change; everything else keeps its default.
                values["style"] = new TemplateEnumValue("S01");
                Num("H", 74);
                break;
            // F15-B switches to per-position data, so the pos.t1 to pos.t3 scopes matter, and n =
            // 3 limits the rack to those three positions.
            case "F15-B":
                values["style"] = new TemplateEnumValue("S02");
                values["per"] = new TemplateEnumValue("each");
                values["n"] = new TemplateIntegerValue(3);
                Num("W", 84);
                Num("D", 42);
                Num("H", 70);
                // The tuple columns are the slot id, then dP, dG, dT, dL and L, in millimetres,
                // written into that slot's own scope.
                foreach (var brush in new[] {
                                              ("t1", 13d, 12d, 10d, 10d, 175d),
                                              ("t2", 16d, 15d, 12d, 12d, 180d),
                                              ("t3", 20d, 18d, 14d, 14d, 185d),
                                          })
                {
                    var scope = PositionScope(brush.Item1);
                    Num(BrushId(scope, "dP"), brush.Item2);
                    Num(BrushId(scope, "dG"), brush.Item3);
                    Num(BrushId(scope, "dT"), brush.Item4);
                    Num(BrushId(scope, "dL"), brush.Item5);
                    Num(BrushId(scope, "L"), brush.Item6);
                    // The head envelope fields default to entered, so their flags are cleared
                    // here. dL and L keep their default flags of true.
                    foreach (var f in new[] { "hw", "ht", "hh" })
                        values[SetId(BrushId(scope, f))] = new TemplateBooleanValue(false);
                }
                break;
            // An unregistered preset id throws before any derived values are synchronized.
            default:
                throw new ArgumentException("未登记的 F15 代表款。", nameof(presetId));
        }
        // Runs last so that it sees every override written above.
        return ToothbrushRackParameterResolver.SyncDerived(values);
    }

    /// <summary>Writes an optional number and its set flag in lock step
    /// (absent ↔ false).</summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values,
        string key, double? value)
    {
        // A null value clears only the flag and leaves any stored number in place. SetOptional(v,
        // "cm.L", 175) writes cm.L = 175 and cm.L.set = true.
        ArgumentNullException.ThrowIfNull(values);
        // Rejects a non-optional key before writing anything, so a stray .set id cannot be created
        // for a required field.
        if (!IsOptional(key)) throw new ArgumentException("不是选填字段。", nameof(key));
        if (value is { } v) values[key] = new TemplateNumberValue(v);
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    /// <summary>Display label of a parameter id (a set id resolves to its
    /// base field).</summary>
    public static string FieldLabel(string id)
    {
        // The .set suffix is stripped first, so "pos.t2.dP.set" gets the same label as
        // "pos.t2.dP".
        var key = BaseOf(id);
        var split = SplitBrushId(key);
        if (split is { } s)
            return BrushFields.FirstOrDefault(f => f.Item1 == s.field).Item2 ?? s.field;
        // Global number fields are checked first, then descriptor labels, which cover ids such as
        // "style" and "order", and finally the id itself.
        return GlobalFields.FirstOrDefault(f => f.Id == key).Item2
            ?? Definition.Parameters.FirstOrDefault(p => p.Id == key)?.LabelKey ?? key;
    }
    /// <summary>1-based ordinal text of a 0-based index: 2 ⇒ "3".</summary>
    public static string Ordinal(int index) => (index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Enum descriptors have no unit, range or step values. Only the choice list is set.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value,
        string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label,
            new TemplateEnumValue(value), null, null, null, null, 1, choices);
    /// <summary>
    /// Boolean descriptors use the shorter constructor, with only an id, a label and a default
    /// value.
    /// </summary>
    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));
}
