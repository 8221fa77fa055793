/*
 * Describes the soap dish template: its parameter schema, its fixed limits and its presets. A
 * private table of numeric fields and several enum lists feed the lazy Parameters() sequence,
 * which builds the static Definition. CreatePreset copies Definition's defaults into a dictionary,
 * overlays the values of one preset and passes the result to
 * SoapDishParameterResolver.SyncDerived. Small switch helpers map style codes to their roles,
 * display names and usage, and preset ids to styles. Optional numbers carry a companion boolean
 * whose id is the key plus SetSuffix; SetOptional writes both entries together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

public static class SoapDishTemplateDefinition
{
    /// <summary>
    /// Both versions are passed into Definition's constructor, with GeometryVersion in the third
    /// argument and LayoutPolicyVersion in the sixth.
    /// </summary>
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const string TemplateId = "kitchen-bath.soap-dish";
    public const string GeneratorId = "builtin.soap-dish";
    /// <summary>
    /// These role strings are what Members returns and what RoleName and PoseCandidates switch on.
    /// </summary>
    public const string BodyRole = "body";
    public const string SupportRole = "soapSupport";
    public const string TrayRole = "waterTray";
    public const string SetSuffix = ".set";
    public const double DefaultEnvelopeMaximum = 90;

    public const double LengthTolerance = .0005;
    public const double ContactTolerance = .01;
    public const double OverlapMinimum = .5;
    public const double WallMinimum = 1.6;
    public const double SeatMinimum = 1;
    public const double LocateMinimum = 2;
    public const double LipMinimum = 3;
    public const double CollectMinimum = 3;
    public const double Approach = 6;
    public const double OutletMinimum = 4;
    public const double FingerWidth = 16;
    /// <summary>
    /// FootGap is also the default value of the "t.c" field in the table below.
    /// </summary>
    public const double FootGap = .3;
    public const double RetentionTolerance = .05;
    public const double SpoutSideWall = 2;
    public const double SpoutWallRise = 3;
    public const double LipThickness = 1.6;
    /// <summary>
    /// GripMinimum is also the lower bound of the "g.ws", "g.m" and "g.me" fields.
    /// </summary>
    public const double GripMinimum = 1.5;
    public const double CapacityStep = .02;
    public const double OverhangMinimum = 5;
    public const double FootSeparation = 1;
    public const double FootContact = .5;
    public const double LiftClearance = 5;
    public const int CornerSegments = 8;
    public const int FootSegments = 20;
    public const int SlotEndSegments = 8;
    public const int EllipseSegments = 48;
    public const int SupportSamples = 21;
    public const int SoapCleanSamples = 41;
    public const int SupportCleanSamples = 66;

    /// <summary>
    /// Each row becomes one numeric descriptor in Parameters(). When Optional is non-null, the row
    /// also gets a companion boolean whose default is that value. When WholeNumber is true, the row
    /// becomes an integer descriptor instead. The rows with a non-null Optional are exactly the
    /// ones listed in OptionalKeys.
    /// </summary>
    private static readonly (string Key, string Label, string Unit, double Value, double Minimum, double Maximum, bool? Optional, bool WholeNumber)[] Fields =
    [
        ("s.L", "肥皂实测长", "mm", 70, 10, 200, null, false),
        ("s.W", "肥皂实测宽", "mm", 44, 10, 150, null, false),
        ("s.T", "肥皂实测厚", "mm", 24, 3, 80, null, false),
        ("s.r", "皂块圆角", "mm", 6, 0, 40, null, false),
        ("s.wmin", "最小残块宽", "mm", 20, 5, 150, false, false),

        ("W", "主体宽（x，不含出水嘴）", "mm", 80, 30, 300, null, false),
        ("D", "主体深（y，不含出水嘴）", "mm", 56, 25, 300, null, false),
        ("H", "主体高（一体盒 / 接水盘）", "mm", 18, 8, 150, null, false),
        ("r", "外圆角", "mm", 4, 0, 60, null, false),
        ("ex", "左右放置余量（每侧）", "mm", 2.6, 0, 40, null, false),
        ("ey", "前后放置余量（每侧）", "mm", 3.6, 0, 40, null, false),
        ("tw", "侧墙厚", "mm", 2.4, 1.2, 10, null, false),
        ("tb", "最小底厚（最低处，竖直量）", "mm", 2.4, 1.2, 10, null, false),

        ("rb.n", "承托筋条数", "条", 5, 2, 15, null, true),
        ("rb.b", "筋宽", "mm", 3, 1.2, 10, null, false),
        ("rb.p", "筋中心距", "mm", 14, 4, 60, null, false),
        ("rb.h", "筋顶高出排水面最高处", "mm", 2, .5, 20, null, false),
        ("rb.g", "前部汇水区宽（筋端到出口侧内壁）", "mm", 6, 0, 40, null, false),
        ("g.n", "通槽数", "条", 6, 1, 30, null, true),
        ("g.ws", "槽宽", "mm", 4, GripMinimum, 20, null, false),
        ("g.bw", "承托条宽", "mm", 3, 1.2, 20, null, false),
        ("g.t", "格栅厚", "mm", 3, 1.2, 10, null, false),
        ("g.m", "外框留边（槽列两侧）", "mm", 4, GripMinimum, 30, null, false),
        ("g.me", "槽端留边", "mm", 6, GripMinimum, 40, null, false),

        ("dr.a", "排水坡角", "°", 4, 0, 15, null, false),
        ("dr.dh", "坡面高差", "mm", 3.58, 0, 40, null, false),
        ("dr.wo", "出口宽", "mm", 12, 3, 60, null, false),
        ("dr.uo", "出口偏移（沿出口侧墙，自中线）", "mm", 0, -60, 60, null, false),
        ("dr.hs", "出口门槛高出出口处内底", "mm", 0, 0, 20, null, false),
        ("dr.ho", "出口开口高（双层下盘）", "mm", 4, 2, 20, null, false),
        ("dr.ls", "出水嘴伸出", "mm", 8, 0, 40, null, false),

        ("env.x", "出口侧外面到台面边沿", "mm", 4, 0, 300, null, false),
        ("env.h", "台面边沿挡坎高", "mm", 0, 0, 40, null, false),
        ("env.t", "挡坎厚", "mm", 3, .5, 40, null, false),

        ("t.c", "定位单边间隙", "mm", FootGap, -2, 3, null, false),
        ("t.wl", "落座台阶宽", "mm", 2, .5, 10, null, false),
        ("t.hs", "格栅底离盘内底最低处", "mm", 10, 2, 80, null, false),
        ("t.lip", "防溅内沿（向内伸出）", "mm", 0, 0, 10, null, false),
        ("t.fd", "支脚直径", "mm", 6, 3, 20, null, false),
        ("t.fi", "四角支脚内缩", "mm", 8, 3, 60, null, false),
        ("t.nw", "提取缺口宽", "mm", 20, 8, 60, null, false),
        ("t.nd", "缺口底低于格栅顶", "mm", 2, 0, 20, null, false),

        ("w.res", "顶部预留", "mm", 2, 0, 20, null, false),
        ("w.dry", "离水余量", "mm", 2, 0, 20, null, false),
        ("w.lv", "当前液面示意（距盘内最低处）", "mm", 6, 0, 150, false, false),
        ("w.tgt", "目标接水量", "mL", 40, 1, 2000, false, false)
    ];

    /// <summary>
    /// This order is the order of the choices offered for "style". It matches the order of
    /// PresetIds, where F13-B maps to S02, F13-C to S03 and F13-A to S01.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = ["S02", "S03", "S01"];
    public static IReadOnlyList<string> SoapShapes { get; } = ["block", "oval"];
    public static IReadOnlyList<string> SoapRotations { get; } = ["0", "90"];
    public static IReadOnlyList<string> DimensionBases { get; } = ["outer", "soap"];
    public static IReadOnlyList<string> DrainDirections { get; } = ["front", "right", "back", "left"];
    public static IReadOnlyList<string> SlopeBases { get; } = ["angle", "rise"];
    public static IReadOnlyList<string> FeetLayouts { get; } = ["none", "center2", "corner4"];
    public static IReadOnlyList<string> EnvironmentModes { get; } = ["none", "edge"];
    public static IReadOnlyList<string> OptionalKeys { get; } = ["s.wmin", "w.lv", "w.tgt"];
    public static IReadOnlyList<string> IntegerKeys { get; } = ["rb.n", "g.n"];
    public static string SetId(string key) => $"{key}{SetSuffix}";

    /// <summary>
    /// Worked example: "w.lv.set" has the suffix and its base "w.lv" is optional, so the result is
    /// true. "W.set" has the suffix but "W" is not optional, so the result is false. The comparison
    /// is ordinal, so case matters.
    /// </summary>
    public static bool IsSetId(string id) => id.EndsWith(SetSuffix, StringComparison.Ordinal) && OptionalKeys.Contains(id[..^SetSuffix.Length]);

    /// <summary>
    /// Only recognised companion ids are trimmed. For any other id, such as "W.set", the input is
    /// returned unchanged.
    /// </summary>
    public static string BaseOf(string id) => IsSetId(id) ? id[..^SetSuffix.Length] : id;

    public static bool IsTwoPiece(string style) => style is "S02" or "S03";

    public static bool Drains(string style) => style is "S01" or "S03";

    /// <summary>
    /// Only "S01" is a single body. Every other string, including an unknown one, yields the
    /// support and tray pair, which is consistent with IsTwoPiece for S02 and S03.
    /// </summary>
    public static IReadOnlyList<string> Members(string style) => style switch
    {
        "S01" => [BodyRole],
        _ => [SupportRole, TrayRole]
    };

    public static string RoleName(string role) => role switch
    {
        SupportRole => "皂托",
        TrayRole => "接水盘",
        _ => "皂盒主体"
    };

    /// <summary>
    /// The fallback branch returns the grid-plus-tray name. That name is the one S02 gets, and so
    /// does any unrecognised code.
    /// </summary>
    public static string StyleName(string style) => style switch
    {
        "S03" => "可拆双层外排",
        "S01" => "一体斜排水",
        _ => "格栅＋接水盘"
    };

    /// <summary>
    /// S02 is the only style that collects water. S01 and S03, the two styles for which Drains is
    /// true, report "drain", and any other code does as well.
    /// </summary>
    public static string StyleUsage(string style) => style == "S02" ? "collect" : "drain";

    /// <summary>
    /// The support lists "top-down" first. Every other role, including the tray and the body, lists
    /// "base-down" first.
    /// </summary>
    public static IReadOnlyList<string> PoseCandidates(string role) =>
        role == SupportRole ? ["top-down", "base-down"] : ["base-down", "top-down"];

    public static IReadOnlyList<string> PresetIds { get; } = ["F13-B", "F13-C", "F13-A"];

    public static IReadOnlyList<string> FamilyAliases { get; } =
        ["皂盒", "沥水皂盒", "肥皂架", "香皂托", "格栅皂托", "接水皂盒", "双层皂盒", "肥皂盒", "香皂盒",
         "soap dish", "soap holder", "soap tray"];

    public static string PresetName(string presetId) => presetId switch
    {
        "F13-B" => "F13-B 格栅接水",
        "F13-C" => "F13-C 可拆双层外排",
        "F13-A" => "F13-A 一体斜排水",
        _ => presetId
    };

    /// <summary>
    /// An unknown preset id falls back to S02 here. CreatePreset, by contrast, throws for an
    /// unknown id.
    /// </summary>
    public static string PresetStyle(string presetId) => presetId switch
    {
        "F13-C" => "S03",
        "F13-A" => "S01",
        _ => "S02"
    };

    public static string PresetUsage(string presetId) => StyleUsage(PresetStyle(presetId));

    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // The method starts from every descriptor's default, so the result contains each parameter
        // id, including enums, flags and ".set" companions, even where no preset overrides that
        // id.
        var values = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        void Num(string key, double value) => values[key] = new TemplateNumberValue(value);
        values["style"] = new TemplateEnumValue("S02");
        // These shared values are the F13-B baseline. The cases below only overwrite the entries
        // that differ from it.
        Num("s.L", 70); Num("s.W", 45); Num("s.T", 25); Num("s.r", 6);
        Num("W", 86); Num("D", 62); Num("H", 24); Num("r", 6);
        Num("ex", 5.6); Num("ey", 6.1); Num("tw", 2.4); Num("tb", 2.4);
        Num("dr.a", 3); Num("dr.dh", 2.788);
        switch (presetId)
        {
            // F13-C changes the style to S03, narrows W to 84, raises H to 28, changes ex to 4.6
            // and switches the support feet to "center2". Every other value stays at the baseline.
            case "F13-C":
                values["style"] = new TemplateEnumValue("S03");
                Num("W", 84); Num("H", 28);
                Num("ex", 4.6);
                values["t.feet"] = new TemplateEnumValue("center2");
                break;
            case "F13-A":
                values["style"] = new TemplateEnumValue("S01");
                Num("s.W", 44); Num("s.T", 24);
                Num("W", 80); Num("D", 56); Num("H", 18); Num("r", 4);
                Num("ex", 2.6); Num("ey", 3.6);
                Num("dr.a", 4); Num("dr.dh", 3.58);
                break;
            case "F13-B":
                break;
            // This throws only after the shared overrides have been written, but the local
            // dictionary is then discarded, so the caller never sees partial values.
            default:
                throw new ArgumentException("未登记的 F13 代表款。", nameof(presetId));
        }
        // The caller receives the dictionary returned by SyncDerived, not the local values
        // directly.
        return SoapDishParameterResolver.SyncDerived(values);
    }

    /// <summary>
    /// Write both the number and its ".set" flag through this method so the two entries stay
    /// consistent. Keys outside OptionalKeys are rejected before any write is made.
    /// </summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (!OptionalKeys.Contains(key)) throw new ArgumentException("不是选填字段。", nameof(key));
        // When value is null, any number already stored under key is left in place and only the
        // flag becomes false.
        if (value is { } number) values[key] = new TemplateNumberValue(number);
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    /// <summary>
    /// The keys follow the order of the table rows. They include the two whole-number keys but none
    /// of the enum or flag ids.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } =
        [.. Fields.Select(f => f.Key)];

    /// <summary>
    /// Static initialisers run in textual order, so Fields and the enum lists are already assigned
    /// when Parameters() runs here. If this property were moved above them, it would read null
    /// arrays.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin", TemplateId, GeometryVersion, GeneratorId, 1, LayoutPolicyVersion,
        "沥水皂盒", "格栅＋接水盘、可拆双层外排与一体斜排水三款同一参数体系；按实测肥皂检查承托、排水或接水容量、落座与拆洗路径",
        CategoryIds: ["kitchen-bath", "lifestyle"], Tags: ["soap-dish", "soap-holder"],
        ResultKind: TemplateResultKind.GeneratedMesh, LifecycleState: TemplateLifecycleState.Stable,
        Source: TemplateSourceKind.BuiltIn, Parameters: [.. Parameters()],
        AccentToken: "Pp.Brush.Brand.Surface", IconKey: "template.soap-dish", License: "Proprietary");

    /// <summary>
    /// Worked example: "t.c" is in mm with a range of -2 to 3, a span of exactly 5, so it keeps the
    /// fine step. "W" spans 30 to 300 and does not. A unit of "°" always keeps the fine step.
    /// </summary>
    private static bool KeepsFineStep(string unit, double min, double max) =>
        unit != "mm" || max - min <= 5;

    /// <summary>
    /// The sequence yields the eight enum choices first, then the two standalone flags, then each
    /// table row in order, with its optional flag placed directly after it.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("style", "款式", "S02", [.. Styles]);
        yield return Choice("s.shape", "皂块俯视外形", "block", [.. SoapShapes]);
        yield return Choice("s.rot", "肥皂摆放方向", "0", [.. SoapRotations]);
        yield return Choice("dimBy", "尺寸依据", "outer", [.. DimensionBases]);
        yield return Choice("dr.dir", "排水方向", "front", [.. DrainDirections]);
        yield return Choice("dr.by", "坡面依据", "angle", [.. SlopeBases]);
        yield return Choice("t.feet", "皂托支脚", "none", [.. FeetLayouts]);
        yield return Choice("env.mode", "出口外去向", "none", [.. EnvironmentModes]);
        yield return Flag("t.notch", "提取缺口", true);
        yield return Flag("dr.keep", "接受局部滞留", false);
        foreach (var f in Fields)
        {
            // Whole-number rows use step 1 and zero decimals. Rows in mL use step 1 and zero
            // decimals. Rows in mm spanning more than 5 use step 1. All other number rows use step
            // .5. Every non-mL number row shows two decimals.
            yield return f.WholeNumber
                ? new TemplateParameterDescriptor(
                    f.Key, TemplateParameterKind.WholeNumber, f.Label, f.Label,
                    new TemplateIntegerValue((int)f.Value), f.Unit, f.Minimum, f.Maximum, 1, 0)
                : new TemplateParameterDescriptor(
                    f.Key, TemplateParameterKind.Number, f.Label, f.Label,
                    new TemplateNumberValue(f.Value), f.Unit, f.Minimum, f.Maximum,
                    f.Unit == "mL" || !KeepsFineStep(f.Unit, f.Minimum, f.Maximum) ? 1 : .5, f.Unit == "mL" ? 0 : 2);
            // The flag label appends a suffix to the field's label. Its id is the one that IsSetId
            // recognises.
            if (f.Optional is { } flag) yield return Flag(SetId(f.Key), $"{f.Label}（已输入）", flag);
        }
    }

    private static TemplateParameterDescriptor Choice(
        string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// The defaults are the F13-B preset after SyncDerived, not the raw descriptor defaults. For
    /// example, W comes out as 86 here, whereas the table default is 80.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset("F13-B");
}
