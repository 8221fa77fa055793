/*
 * Declares the sponge rack template. The Fields table becomes the numeric descriptors, the choice
 * lists and flags become the rest, and Definition wraps them all. Each optional numeric field gets
 * a companion "<key>.set" boolean; SetOptional writes both, and the resolver's Known reads the
 * flag, so a value only counts while its flag is true. CreatePreset starts from every descriptor's
 * default, overrides a few values per preset and passes the result through SyncDerived. The style
 * and preset name lookups fall back to the S01/desk case for unknown ids, but CreatePreset throws
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>
/// The sponge rack (F14) template: its parameters, styles, presets and optional-field flags, in the
/// same shape as the soap dish definition beside it.
/// </summary>
public static class SpongeRackTemplateDefinition
{
    public const string TemplateId = "kitchen-bath.sponge-rack";
    public const string GeneratorId = "builtin.sponge-rack";
    public const string BodyRole = "body";
    /// <summary>
    /// Appended to an optional key to form its flag id, so "k.T" pairs with "k.T.set".
    /// </summary>
    public const string SetSuffix = ".set";

    /// <summary>
    /// Optional is null for required fields and the flag's default for optional ones; it must agree
    /// with OptionalKeys.
    /// </summary>
    private static readonly (string Key, string Label, string Unit, double Value, double Minimum, double Maximum, bool? Optional, bool WholeNumber)[] Fields =
    [
        ("s.L", "海绵实测长", "mm", 75, 10, 250, null, false),
        ("s.W", "海绵实测宽", "mm", 50, 10, 200, null, false),
        ("s.T", "海绵实测厚", "mm", 20, 3, 80, null, false),
        ("s.r", "海绵角部圆角", "mm", 3, 0, 40, null, false),

        ("W", "主体外宽", "mm", 86, 30, 300, null, false),
        ("D", "篮体外深", "mm", 33.8, 15, 300, null, false),
        ("dL", "宽向总余量", "mm", 6.6, 0, 40, null, false),
        ("dT", "厚向总余量", "mm", 9.4, 0, 40, null, false),
        ("H", "主体总高", "mm", 55, 10, 250, null, false),
        ("r", "主体俯视圆角", "mm", 4, 0, 60, null, false),
        ("tw", "篮框与侧栏壁厚", "mm", 2.2, 1.2, 10, null, false),
        ("tf", "承托底厚", "mm", 2.4, 1.2, 10, null, false),

        ("g.n", "通槽数", "条", 7, 1, 30, null, true),
        ("g.ws", "槽宽", "mm", 6, 1.5, 20, null, false),
        ("g.bw", "承托条宽", "mm", 3, 1.2, 20, null, false),
        ("g.m", "两侧留边", "mm", 4, 1.5, 30, null, false),
        ("g.me", "槽端留边", "mm", 4, 1.5, 40, null, false),

        ("hF", "前栏高", "mm", 15, 2, 150, null, false),
        ("hB", "后栏高", "mm", 30, 2, 200, null, false),
        ("b.lip", "前栏内沿", "mm", 2, 0, 10, null, false),
        ("b.fr", "侧窗框宽", "mm", 4, 1, 20, null, false),

        ("a.cl", "前部汇水区深", "mm", 10, 0, 60, null, false),
        ("a.gap", "承托面离导水面最高处", "mm", 4, 0, 40, null, false),
        ("dr.a", "导水坡角", "°", 4, 0, 15, null, false),
        ("dr.dh", "导水高差", "mm", 2.95, 0, 40, null, false),
        ("tb", "导水底最小厚", "mm", 2, 1.2, 10, null, false),
        ("dr.wo", "出口宽", "mm", 12, 3, 60, null, false),
        ("dr.uo", "出口偏移", "mm", 0, -60, 60, null, false),
        ("dr.hs", "出口门槛", "mm", 0, 0, 20, null, false),
        // 5 keeps the spout tip at tb − dr.ls·tan(dr.a) = 2 − 5·tan 4° ≈ 1.65, above the 1.6 that
        // C-SPR-SPOUT-THIN asks (8 left 1.44, and the default preset was refused).
        ("dr.ls", "出水嘴伸出", "mm", 5, 0, 40, null, false),

        ("dst.n", "接水区近边（离安装面）", "mm", 0, 0, 300, null, false),
        ("dst.d", "接水区远边（离安装面）", "mm", 60, 0, 300, null, false),

        ("env.x", "主体前面到盆沿", "mm", 4, 0, 300, null, false),
        ("env.h", "挡坎高", "mm", 0, 0, 40, null, false),
        ("env.t", "挡坎厚", "mm", 3, .5, 40, null, false),

        ("k.T", "被挂边厚", "mm", 8, .5, 60, false, false),
        ("k.rr", "顶面圆角", "mm", 1, 0, 30, null, false),
        ("k.lw", "包边最大外宽", "mm", 10, .5, 80, false, false),
        ("k.lh", "包边高度", "mm", 3, .5, 40, false, false),
        ("k.dh", "挂耳总余量", "mm", .8, 0, 10, null, false),
        ("k.G", "挂耳净距", "mm", 8.8, 1, 60, null, false),
        ("k.e", "挂耳中心距", "mm", 48, 5, 300, null, false),
        ("k.ew", "挂耳宽", "mm", 10, 3, 60, null, false),
        ("k.hr", "回折深度", "mm", 15, 2, 80, null, false),
        ("k.ta", "回折臂厚", "mm", 2, 1, 10, null, false),
        ("k.tbr", "上桥厚", "mm", 2.4, 1, 10, null, false),
        ("k.oz", "下方障碍离顶边", "mm", 10, 0, 150, null, false),
        ("k.op", "下方障碍伸出", "mm", 3, 0, 60, null, false),
        ("k.oh", "下方障碍高", "mm", 3, 0, 60, null, false),

        ("w.s", "孔距", "mm", 54, 5, 300, null, false),
        ("w.e", "孔心到侧缘", "mm", 16, 2, 150, null, false),
        ("w.zh", "孔中心高", "mm", 65, 5, 250, null, false),
        ("w.d", "孔径", "mm", 3.5, 2, 10, null, false),
        ("w.tp", "背板厚", "mm", 3, 1, 10, null, false),
        ("w.rp", "背板圆角", "mm", 4, 0, 60, null, false),
        ("w.dk", "螺钉头径", "mm", 7, 2, 20, false, false),
        ("w.hk", "螺钉头高", "mm", 2.5, .5, 10, false, false),
        ("w.tool", "工具外径", "mm", 6, 2, 40, false, false)
    ];

    /// <summary>
    /// Each list below becomes the AllowedValues of a choice parameter in Parameters, while the
    /// default is passed separately.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = ["S01", "S02", "S03"];
    public static IReadOnlyList<string> Orientations { get; } = ["L", "W"];
    public static IReadOnlyList<string> SpongeStates { get; } = ["dry", "wet", "unk"];
    public static IReadOnlyList<string> DimensionBases { get; } = ["outer", "net"];
    public static IReadOnlyList<string> SlopeBases { get; } = ["angle", "rise"];
    public static IReadOnlyList<string> EnvironmentModes { get; } = ["none", "edge"];
    public static IReadOnlyList<string> DripModes { get; } = ["unk", "sink", "dry"];
    /// <summary>
    /// All of these shapes can be chosen, but CheckHook raises an error for any shape outside
    /// SupportedEdgeShapes.
    /// </summary>
    public static IReadOnlyList<string> EdgeShapes { get; } = ["flat", "round", "lip", "wide", "roll", "wrap", "tube", "seam"];
    /// <summary>The straight edges with a clear top and two faces; the rest are listed only to be refused.</summary>
    public static IReadOnlyList<string> SupportedEdgeShapes { get; } = ["flat", "round", "lip"];
    public static IReadOnlyList<string> HookModes { get; } = ["derive", "fixed"];
    public static IReadOnlyList<string> ObstacleSides { get; } = ["near", "far"];
    public static IReadOnlyList<string> HoleBases { get; } = ["fixed", "derive"];

    /// <summary>Must list exactly the fields whose Optional entry is non-null.</summary>
    public static IReadOnlyList<string> OptionalKeys { get; } = ["k.T", "k.lw", "k.lh", "w.dk", "w.hk", "w.tool"];
    /// <summary>Must match the fields marked WholeNumber.</summary>
    public static IReadOnlyList<string> IntegerKeys { get; } = ["g.n"];
    /// <summary>
    /// This holds every Fields key, including the whole-number g.n, so it overlaps IntegerKeys.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. Fields.Select(f => f.Key)];

    public static string SetId(string key) => $"{key}{SetSuffix}";

    /// <summary>
    /// Only optional keys have flags, so "s.L.set" is not treated as a set id.
    /// </summary>
    public static bool IsSetId(string id) => id.EndsWith(SetSuffix, StringComparison.Ordinal) && OptionalKeys.Contains(id[..^SetSuffix.Length]);

    /// <summary>
    /// Strips the suffix only from real set ids and returns any other id unchanged.
    /// </summary>
    public static string BaseOf(string id) => IsSetId(id) ? id[..^SetSuffix.Length] : id;

    /// <summary>Every style is a single printed body.</summary>
    public static IReadOnlyList<string> Members(string style) => [BodyRole];

    /// <summary>
    /// Any id other than S02 or S03, including unknown ones, gets the S01 name.
    /// </summary>
    public static string StyleName(string style) => style switch
    {
        "S02" => "挂边沥水",
        "S03" => "两孔固定",
        _ => "台面沥水"
    };

    /// <summary>The usage group of a style, as the style switch groups them.</summary>
    public static string StyleUsage(string style) => style switch { "S02" => "hang", "S03" => "holes", _ => "desk" };

    /// <summary>The back-plate style prints lying on its plate first; the others stand on their base first.</summary>
    public static IReadOnlyList<string> PoseCandidates(string style) =>
        style == "S03" ? ["back-down", "base-down", "top-down"] : ["base-down", "back-down", "top-down"];

    /// <summary>
    /// These must match the cases in CreatePreset, which throws for any other id.
    /// </summary>
    public static IReadOnlyList<string> PresetIds { get; } = ["F14-A", "F14-B", "F14-C"];

    public static IReadOnlyList<string> FamilyAliases { get; } =
        ["海绵架", "海绵沥水架", "洗碗海绵架", "海绵收纳架", "水槽海绵架", "挂边海绵架",
         "sponge holder", "sponge rack", "sponge caddy"];

    public static string PresetName(string presetId) => presetId switch
    {
        "F14-A" => "F14-A 台面沥水",
        "F14-B" => "F14-B 挂边沥水",
        "F14-C" => "F14-C 两孔固定",
        _ => presetId
    };

    public static string PresetStyle(string presetId) => presetId switch
    {
        "F14-B" => "S02",
        "F14-C" => "S03",
        _ => "S01"
    };

    public static string PresetUsage(string presetId) => StyleUsage(PresetStyle(presetId));

    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Starts from every descriptor's default, including the set flags, using ordinal keys.
        var values = Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);
        void Num(string key, double value) => values[key] = new TemplateNumberValue(value);
        switch (presetId)
        {
            // The default preset uses the descriptor defaults unchanged.
            case "F14-A":
                break;
            case "F14-B":
                values["style"] = new TemplateEnumValue("S02");
                Num("D", 36); Num("H", 72);
                // This sets the thickness and turns its flag on, because the default flag is off
                // and the hook check would otherwise treat the edge as unknown.
                SetOptional(values, "k.T", 8);
                break;
            case "F14-C":
                values["style"] = new TemplateEnumValue("S03");
                Num("D", 36); Num("H", 76);
                break;
            default:
                // Unlike the name and style lookups, an unknown preset id throws here.
                throw new ArgumentException("未登记的 F14 代表款。", nameof(presetId));
        }
        // SyncDerived runs last, after the overrides, so any derived values follow the preset's
        // own dimensions.
        return SpongeRackParameterResolver.SyncDerived(values);
    }

    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        // Only keys listed in OptionalKeys have flags, so any other key is refused.
        ArgumentNullException.ThrowIfNull(values);
        if (!OptionalKeys.Contains(key)) throw new ArgumentException("不是选填字段。", nameof(key));
        // A null value only clears the flag and leaves the old number in place; Known then ignores
        // it.
        if (value is { } number) values[key] = new TemplateNumberValue(number);
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    /// <summary>
    /// Static initializers run in textual order, so Fields and the choice lists above are set
    /// before Parameters reads them; declaring them below this property would leave them null at
    /// that point.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin", TemplateId, 1, GeneratorId, 1, 1,
        "洗碗海绵架",
        "台面沥水、挂边沥水与两孔固定三款同一参数体系；按实测海绵检查放置、承托、导水与取放路径，挂边款核对挂口，固定款核对孔位与工具",
        ["kitchen-bath", "lifestyle"], ["sponge-rack", "sponge-holder"],
        TemplateResultKind.GeneratedMesh, TemplateLifecycleState.Stable, TemplateSourceKind.BuiltIn,
        [.. Parameters()], "Pp.Brush.Brand.Surface", "template.sponge-rack", "Proprietary");

    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        // The order is choices, then flags, then the fields, with each optional field's flag
        // placed right after it.
        yield return Choice("style", "款式", "S01", [.. Styles]);
        yield return Choice("s.or", "海绵摆放方向", "L", [.. Orientations]);
        yield return Choice("s.st", "海绵测量状态", "dry", [.. SpongeStates]);
        yield return Choice("dimBy", "尺寸依据", "outer", [.. DimensionBases]);
        yield return Choice("dr.by", "坡面依据", "angle", [.. SlopeBases]);
        yield return Choice("env.mode", "出口外去向", "none", [.. EnvironmentModes]);
        yield return Choice("dst.mode", "向下滴水去向", "unk", [.. DripModes]);
        yield return Choice("k.shape", "被挂边截面", "flat", [.. EdgeShapes]);
        yield return Choice("k.gm", "挂口净距依据", "derive", [.. HookModes]);
        yield return Choice("k.os", "下方障碍所在侧", "near", [.. ObstacleSides]);
        yield return Choice("w.hb", "孔位依据", "fixed", [.. HoleBases]);
        yield return Flag("s.use", "采用海绵测量", true);
        yield return Flag("b.win", "侧栏开窗", false);
        yield return Flag("dr.keep", "接受局部滞留", false);
        yield return Flag("k.ob", "下方有障碍", false);
        foreach (var f in Fields)
        {
            // Whole numbers step by 1 with 0 decimals. Other fields step by 0.5 when the unit is
            // not mm or the range spans 5 or less, and by 1 otherwise, always with 2 decimals. For
            // example, dr.a in ° steps 0.5 and k.dh with a range of 10 steps 1.
            yield return f.WholeNumber
                ? new TemplateParameterDescriptor(
                    f.Key, TemplateParameterKind.WholeNumber, f.Label, f.Label,
                    new TemplateIntegerValue((int)f.Value), f.Unit, f.Minimum, f.Maximum, 1, 0)
                : new TemplateParameterDescriptor(
                    f.Key, TemplateParameterKind.Number, f.Label, f.Label,
                    new TemplateNumberValue(f.Value), f.Unit, f.Minimum, f.Maximum,
                    f.Unit != "mm" || f.Maximum - f.Minimum <= 5 ? .5 : 1, 2);
            // The flag default comes from the Optional entry. It is false for every optional field
            // listed, so these start out as not entered.
            if (f.Optional is { } flag) yield return Flag(SetId(f.Key), $"{f.Label}（已输入）", flag);
        }
    }

    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// Produces the same values as the F14-A preset.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() => CreatePreset("F14-A");
}
