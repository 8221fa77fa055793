/*
 * Declares the cable organizer template's ids, tolerances, choice lists and parameter descriptors,
 * and builds the static Definition from them. Parameters yields descriptors in a fixed order: six
 * choices, the route count n, four shared equal-diameter values, ten fields for each of eight
 * route slots, then body, pad and screw-mount dimensions. CreateDefaults maps every descriptor id
 * to its default value. CreatePreset starts from those defaults and overwrites a subset for one of
 * four registered preset ids. Number, Choice, Flag and Text fill the descriptor's positional
 * arguments, so each parameter line states only what differs.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 理线夹 F10 应用模板。
/// </summary>
public static class CableOrganizerTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const string TemplateId = "stands-holders.cable-organizer";
    public const string GeneratorId = "builtin.cable-organizer";
    public const string BodyRole = "body";
    public const double DefaultEnvelopeMaximum = 90d;
    public const double LengthTolerance = 0.0005d;
    public const double ContactTolerance = 0.01d;
    public const double ArcSag = 0.002d;
    public const double ArcStepDegrees = 6d;
    public const double PathStep = 0.05d;
    public const double ResidualMinimum = 1.2d;
    public const double LipWarn = 1d;
    public const double HeadClearance = 0.3d;
    public const double HeadSeatRing = 0.5d;
    public const double EarTopGap = 1d;
    public const double OverhangMinimum = 5d;
    /// <summary>
    /// Upper bound for the slot loop in Parameters and for the n descriptor's maximum; raising it
    /// adds ten more descriptors per extra slot.
    /// </summary>
    public const int MaxRoutes = 8;
    public const double ReferenceLength = 22d;
    public const double SwitchTolerance = 1e-6d;

    public const string BodyName = "理线夹主体";

    /// <summary>
    /// Each list is passed as the choice array of one enum descriptor, and every default given in
    /// Parameters appears in its list.
    /// </summary>
    public static IReadOnlyList<string> DiameterModes { get; } = ["equal", "mixed"];
    public static IReadOnlyList<string> Expressions { get; } = ["dd", "D"];
    public static IReadOnlyList<string> Entries { get; } = ["open", "narrow"];
    public static IReadOnlyList<string> Mounts { get; } = ["adhesive", "screw"];
    public static IReadOnlyList<string> LengthModes { get; } = ["fixed", "derived"];
    public static IReadOnlyList<string> MountPositions { get; } = ["auto", "fixed"];
    public static IReadOnlyList<string> PoseCandidates { get; } = ["base-down", "end-down"];
    /// <summary>
    /// Names the ten per-slot fields in the same order that the slot loop in Parameters yields
    /// them.
    /// </summary>
    public static IReadOnlyList<string> SlotFields { get; } =
        ["id", "d", "D", "wo", "wn", "own", "conn.on", "conn.w", "conn.h", "conn.bd"];

    /// <summary>逐路参数标识：<c>r{n}.{字段}</c>。</summary>
    public static string SlotId(int slot, string field) => $"r{slot}.{field}";
    public static IReadOnlyList<string> PresetIds { get; } = ["F10-A", "F10-B", "F10-C", "F10-D"];

    public static IReadOnlyList<string> FamilyAliases { get; } =
        ["线缆固定夹", "理线夹", "线缆收纳夹", "线夹", "数据线整理", "背胶理线",
            "螺钉理线", "线缆夹", "cable clip", "cable organizer"];

    /// <summary>代表款命名。</summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F10-A" => "F10-A 等径背胶整理夹",
        "F10-B" => "F10-B 混径背胶整理夹",
        "F10-C" => "F10-C 混径螺钉固定夹",
        "F10-D" => "F10-D 受控窄口候选",
        _ => presetId,
    };

    /// <summary>
    /// Returns "screw" only for F10-C; any other string, including unregistered ids, gives
    /// "adhesive". This matches the mount each case in CreatePreset sets.
    /// </summary>
    public static string PresetMount(string presetId) =>
        presetId == "F10-C" ? "screw" : "adhesive";

    /// <summary>
    /// Static initializers run in textual order, so the choice lists above must stay declared
    /// before this property; otherwise Parameters would spread a null list and throw during type
    /// initialization.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        1,
        GeometryVersion,
        "线缆固定夹",
        "1–8 路直排平行走线：等径或逐路不同直径、开放导线槽或受控窄口候选、背胶或左右两孔螺钉；按实测线径、孔净径与最窄入口检查入线与安装",
        ["stands-holders", "lifestyle"],
        ["cable-organizer", "cable-clip", "cable-holder"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.cable-organizer",
        "Proprietary",
        null,
        null,
        true
    );

    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("dmode", "线径组织", "equal", [.. DiameterModes]);
        yield return Choice("expr", "直径表达", "dd", [.. Expressions]);
        yield return Choice("entry", "入口模式", "open", [.. Entries]);
        yield return Choice("mount", "安装方式", "adhesive", [.. Mounts]);
        yield return Choice("lenMode", "长度依据", "fixed", [.. LengthModes]);
        yield return Choice("mpos", "孔位依据", "auto", [.. MountPositions]);
        // Whole-number route count: default 3, range 1 to 8, step 1, matching MaxRoutes.
        yield return new TemplateParameterDescriptor(
            "n",
            TemplateParameterKind.WholeNumber,
            "路线数",
            "路线数",
            new TemplateIntegerValue(3),
            "路",
            1,
            8,
            1,
            0,
            null,
            null,
            true,
            false
        );

        // The eq.* values hold one shared diameter set. The r{n}.* slot fields below carry
        // per-route values with the same defaults and ranges.
        yield return Number("eq.d", "实测线径 d（全部）", 6d, 1.5d, 28d, "mm", 0.1d, 2);
        yield return Number("eq.D", "孔净径 D（全部）", 6.7d, 2d, 30d, "mm", 0.1d, 2);
        yield return Number("eq.wo", "最窄入口 w（开放槽，全部）", 6.5d, 1d, 30d, "mm", 0.1d, 2);
        // The narrow-entry width cannot go below ResidualMinimum (1.2 mm); the open-slot width
        // starts at 1 mm.
        yield return Number("eq.wn", "最窄入口 w（窄口，全部）", 3.2d, ResidualMinimum, 16d, "mm", 0.1d, 2);
        // All eight slots are always declared, whatever n is, so the definition carries 80 slot
        // descriptors.
        for (var k = 1; k <= MaxRoutes; k++)
        {
            yield return Text(SlotId(k, "id"), "路线编号");
            yield return Number(SlotId(k, "d"), "实测线径 d", 6d, 1.5d, 28d, "mm", 0.1d, 2);
            yield return Number(SlotId(k, "D"), "孔净径 D", 6.7d, 2d, 30d, "mm", 0.1d, 2);
            yield return Number(SlotId(k, "wo"), "最窄入口 w（开放槽）", 6.5d, 1d, 30d, "mm", 0.1d, 2);
            yield return Number(SlotId(k, "wn"), "最窄入口 w（窄口）", 3.2d, ResidualMinimum, 16d, "mm", 0.1d, 2);
            yield return Flag(SlotId(k, "own"), "单独设置过", false);
            yield return Flag(SlotId(k, "conn.on"), "该路接头数据", false);
            // Connector sizes use step 1 but keep two decimals, since Number's decimals default
            // stays 2.
            yield return Number(SlotId(k, "conn.w"), "接头外壳宽", 11d, 2d, 40d, "mm", 1d);
            yield return Number(SlotId(k, "conn.h"), "接头外壳高", 6.5d, 2d, 40d, "mm", 1d);
            yield return Number(SlotId(k, "conn.bd"), "硬护套直径（0＝无）", 5d, 0d, 30d, "mm", 1d);
        }
        yield return Number("re", "入口边缘圆润", 0.4d, 0d, 3d, "mm", 0.1d, 2);
        // The default comes from HeadClearance (0.3) and the step from PathStep (0.05), so this
        // input moves in 0.05 mm increments.
        yield return Number("ci", "开放槽装入余量", HeadClearance, 0.1d, 2d, "mm", PathStep);
        yield return Number("W", "底座长（沿孔列 X）", 70d, 24d, 220d, "mm");
        yield return Number("Dp", "底座深（沿走线 Y）", 24d, 10d, 80d, "mm");
        yield return Number("H", "主体高（离安装面 Z）", 16d, 4d, 60d, "mm");
        yield return Number("rb", "底座俯视圆角", 2d, 0d, 10d, "mm");
        yield return Number("tb", "孔下残厚", 2.4d, 0.4d, 10d, "mm");
        yield return Number("b", "孔间最小横向实体", 2.4d, ResidualMinimum, 20d, "mm");
        yield return Number("e", "端部最小实体", 3d, ResidualMinimum, 30d, "mm");
        yield return Number("bs", "孔间实体（推导排布）", 2.4d, ResidualMinimum, 220d, "mm");
        yield return Number("es", "端部实体（实际）", 3d, ResidualMinimum, 110d, "mm");
        yield return Flag("pad.on", "输入胶贴尺寸并检查落位", false);
        yield return Number("pad.w", "胶贴宽（沿 X）", 50d, 5d, 220d, "mm");
        yield return Number("pad.l", "胶贴长（沿 Y）", 18d, 5d, 80d, "mm");
        yield return Number("pad.t", "胶贴厚", 1d, 0.2d, 4d, "mm", 0.1d);
        yield return Number("mh", "安装孔径", 3.2d, 2d, 8d, "mm", 0.1d, 2);
        yield return Number("ms", "安装孔心距（固定）", 64d, 10d, 260d, "mm");
        yield return Number("mo", "孔心到底座端", 8d, 3d, 40d, "mm");
        yield return Number("mi", "孔心到主体端", 8d, 3d, 40d, "mm");
        yield return Number("te", "安装耳厚", 4d, 2d, 12d, "mm");
        yield return Number("me", "孔边最小实体", 2d, 1d, 6d, "mm", 0.1d, 2);
        yield return Number("hd", "螺钉头参考直径（0＝未输入）", 6.4d, 0d, 20d, "mm", 0.1d, 2);
        yield return Number("hh", "螺钉头参考高", 2.4d, 0.5d, 8d, "mm", 0.1d, 2);
        yield return Number("td", "工具进退包络直径（0＝未输入）", 7d, 0d, 30d, "mm");
    }

    /// <summary>
    /// Each call returns a new dictionary keyed ordinally. ToDictionary throws on a repeated id, so
    /// every descriptor id in Parameters must be unique.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() =>
        Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>
    /// Local helpers write straight into the defaults dictionary. Any parameter a preset does not
    /// touch, such as the conn.* fields or unused slots, keeps its descriptor default.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        var values = CreateDefaults();
        void N(string id, double value)
        {
            values[id] = new TemplateNumberValue(value);
        }
        void E(string id, string value)
        {
            values[id] = new TemplateEnumValue(value);
        }
        void Route(int slot, double d, double D, double wo, double wn, bool own)
        {
            // Route ids are "r" plus the slot number formatted with the invariant culture, e.g.
            // slot 2 gives "r2".
            values[SlotId(slot, "id")] = new TemplateTextValue("r" + slot.ToString(System.Globalization.CultureInfo.InvariantCulture));
            N(SlotId(slot, "d"), d);
            N(SlotId(slot, "D"), D);
            N(SlotId(slot, "wo"), wo);
            N(SlotId(slot, "wn"), wn);
            values[SlotId(slot, "own")] = new TemplateBooleanValue(own);
        }
        void Mixed4()
        {
            // Mixed4 sets n to 4 and fills slots 1 to 4 only; slots 5 to 8 stay at defaults.
            values["n"] = new TemplateIntegerValue(4);
            double[][] table =
            [
                [3.0d, 3.7d],
                [4.5d, 5.2d],
                [6.0d, 6.7d],
                [8.0d, 8.7d]
            ];
            for (var i = 0; i < table.Length; i++)
            {
                // Each row is d then D, and D is d + 0.7. wo is d + 0.5 rounded to three decimals,
                // so 4.5 gives 5.0 and 8.0 gives 8.5. wn is 3.2 for every row, and own is true.
                Route(i + 1, table[i][0], table[i][1], Math.Round(table[i][0] + 0.5d, 3), 3.2d, true);
            }
        }
        void Equal3()
        {
            // Equal3 writes the same values as the descriptor defaults (6.0, 6.7, 6.5, 3.2), with
            // own false.
            values["n"] = new TemplateIntegerValue(3);
            for (var i = 1; i <= 3; i++)
            {
                Route(i, 6.0d, 6.7d, 6.5d, 3.2d, false);
            }
        }
        // Unlike PresetName, which falls back to the id itself, an unknown id here throws
        // ArgumentException.
        switch (presetId)
        {
            // F10-A's values all equal the descriptor defaults. F10-D below differs from it only
            // by entry "narrow".
            case "F10-A":
                E("dmode", "equal");
                E("entry", "open");
                E("mount", "adhesive");
                Equal3();
                N("W", 70d);
                N("Dp", 24d);
                N("H", 16d);
                break;
            case "F10-B":
                E("dmode", "mixed");
                E("entry", "open");
                E("mount", "adhesive");
                Mixed4();
                N("W", 80d);
                N("Dp", 24d);
                N("H", 18d);
                break;
            case "F10-C":
                E("dmode", "mixed");
                E("entry", "open");
                E("mount", "screw");
                Mixed4();
                N("W", 80d);
                N("Dp", 28d);
                N("H", 18d);
                // These screw-mount values equal their descriptor defaults, so F10-C differs from
                // the defaults mainly in mount, mode, slots and size.
                E("mpos", "auto");
                N("mo", 8d);
                N("mi", 8d);
                N("mh", 3.2d);
                N("hd", 6.4d);
                break;
            case "F10-D":
                E("dmode", "equal");
                E("entry", "narrow");
                E("mount", "adhesive");
                Equal3();
                N("W", 70d);
                N("Dp", 24d);
                N("H", 16d);
                break;
            default:
                throw new ArgumentException("未登记的 F10 代表款。", nameof(presetId));
        }
        return values;
    }

    /// <summary>
    /// The label is passed twice, filling two descriptor text positions. The default step is 1 and
    /// the default decimals 2.
    /// </summary>
    private static TemplateParameterDescriptor Number(
        string id,
        string label,
        double value,
        double min,
        double max,
        string unit = "mm",
        double step = 1d,
        int decimals = 2) => new(
            id,
            TemplateParameterKind.Number,
            label,
            label,
            new TemplateNumberValue(value),
            unit,
            min,
            max,
            step,
            decimals);

    /// <summary>
    /// Enum descriptors pass null for unit, bounds and step, and 1 in the decimals position.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) => new(
        id,
        TemplateParameterKind.Enum,
        label,
        label,
        new TemplateEnumValue(value),
        null,
        null,
        null,
        null,
        1,
        choices
    );

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) => new(
        id,
        TemplateParameterKind.Boolean,
        label,
        label,
        new TemplateBooleanValue(value),
        null,
        null,
        null,
        null,
        1,
        null,
        null,
        true,
        false
    );

    /// <summary>
    /// Text descriptors default to an empty string and pass 32 and false where Flag passes null and
    /// true.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label) => new(
        id,
        TemplateParameterKind.Text,
        label,
        label,
        new TemplateTextValue(string.Empty),
        null,
        null,
        null,
        null,
        1,
        null,
        32,
        false,
        false
    );
}
