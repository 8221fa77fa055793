/*
 * Holds the fixed catalogue for a headphone-stand template: styles, enum choices,
 * optional-measurement keys, display names, presets, demo sizes and the numeric field table.
 * Parameters() turns the choice lists, flags and s_fields into descriptors, and these are gathered
 * once into Definition. CreateDefaults reads Definition back into an id-to-value dictionary.
 * CreatePreset starts from those defaults, and SetOptional then edits a dictionary of that shape.
 * The optional measurements are paired with a boolean parameter whose id is the key plus
 * SetSuffix, which records whether the value was entered.
 */
namespace TorviNia.Core.Templates;

/// <summary>耳机支架模板：桌边夹持、两孔壁挂与桌面独立三款。单位 mm。</summary>
public static class HeadphoneStandTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 1;
    public const string TemplateId = "stands-holders.headphone-stand";
    public const string GeneratorId = "builtin.headphone-stand";
    public const string BodyRole = "body";
    public const string PadRole = "pressurePad";
    /// <summary>
    /// SetId and IsSetId use this suffix to form and recognise the flag ids, so "hp.m" pairs with
    /// "hp.m.set".
    /// </summary>
    public const string SetSuffix = ".set";
    /// <summary>
    /// Used below as the Max of "sd.w" and "k.T", so changing it moves both upper bounds.
    /// </summary>
    public const double DefaultEnvelopeMaximum = 90;
    public const double LengthTolerance = 0.0005;
    public const double ContactTolerance = 0.01;
    public const double OverlapMinimum = 0.5;
    public const double WallMinimum = 1.6;
    public const double BearMinimum = 2.4;
    public const double RecessResidual = 1.2;
    public const double NutTurnMinimum = 0.2;
    public const double InsertMinimum = 0.5;
    public const double StrokeReserve = 2;
    public const double HeadBearing = 0.8;
    public const double HoleEdge = 1;
    public const double ToolClearance = 1;
    public const double HandHeight = 40;
    public const double LiftClearance = 2;
    public const double LipMinimum = 3;
    public const double BandClearance = 1;
    public const double ContactBand = 0.2;
    public const double StabilityWarn = 5;
    public const double OverhangMinimum = 5;
    public const double FingerClearance = 12;
    public const int PadInsertSteps = 20;
    public const int InstallSteps = 10;
    public const int PlaceSteps = 8;

    /// <summary>
    /// Passed as the allowed values of "style", whose default is "S02".
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } = ["S02", "S03", "S01"];
    public static IReadOnlyList<string> Forms { get; } = ["convex", "flat"];
    public static IReadOnlyList<string> Postures { get; } = ["unfold", "flat", "fold"];
    public static IReadOnlyList<string> FeetModes { get; } = ["direct", "pads"];
    public static IReadOnlyList<string> Edges { get; } = ["flat", "other"];
    public static IReadOnlyList<string> HoleBases { get; } = ["derive", "fixed"];
    public static IReadOnlyList<string> Sides { get; } = ["L", "R"];
    public static IReadOnlyList<string> PadInserts { get; } = ["auto", "in", "R", "L"];
    public static IReadOnlyList<string> PadDirections { get; } = ["in", "R", "L"];
    public static IReadOnlyList<string> AccessoryDirections { get; } = ["down", "front", "back"];
    /// <summary>
    /// Each of these 13 keys has a non-null Present in s_fields, so each one also gets a ".set"
    /// flag parameter; IsSetId and SetOptional accept only these keys.
    /// </summary>
    public static IReadOnlyList<string> OptionalKeys { get; } =
        ["hb.b", "hb.t", "hb.R", "hp.L", "hp.Sx", "hp.Cx", "hp.Cy", "hp.Cz", "hp.m", "d.m", "k.Df", "w.dk", "w.hk"];

    /// <summary>
    /// The first eight optional keys; hp.m, d.m, k.Df, w.dk and w.hk are left out, and the keys
    /// match those of both demo dictionaries.
    /// </summary>
    public static IReadOnlyList<string> HeadphoneKeys { get; } =
        ["hb.b", "hb.t", "hb.R", "hp.L", "hp.Sx", "hp.Cx", "hp.Cy", "hp.Cz"];

    /// <summary>
    /// Appends the suffix without checking the key, so SetId("acc.l") yields an id that IsSetId
    /// rejects.
    /// </summary>
    public static string SetId(string key) => key + SetSuffix;
    /// <summary>
    /// Both checks use ordinal comparison: "hp.m.set" passes, but "acc.l.set" fails because "acc.l"
    /// is not an optional key.
    /// </summary>
    public static bool IsSetId(string id) => id.EndsWith(SetSuffix, StringComparison.Ordinal)
        && OptionalKeys.Contains(id[..^SetSuffix.Length]);
    /// <summary>
    /// Strips the suffix only from real flag ids; any other id, including "acc.l.set", comes back
    /// unchanged.
    /// </summary>
    public static string BaseOf(string id) => IsSetId(id) ? id[..^SetSuffix.Length] : id;

    /// <summary>
    /// Only S02 has a separate pad part; every other style, including an unknown one, has just the
    /// body.
    /// </summary>
    public static IReadOnlyList<string> Members(string style)
        => style == "S02" ? [BodyRole, PadRole] : [BodyRole];

    /// <summary>部位展示名，按 role 与款式。</summary>
    public static string RoleName(string role, string style) => role == PadRole ? "压脚" : style == "S02" ? "夹体" : "支架主体";
    /// <summary>
    /// S02 and any unrecognised style fall to the default branch and get the clamp name.
    /// </summary>
    public static string StyleName(string style) => style switch { "S03" => "两孔壁挂", "S01" => "桌面独立", _ => "桌边夹持" };

    /// <summary>外形候选朝向，按 role 与款式。</summary>
    public static IReadOnlyList<string> PoseCandidates(string role, string style)
        => role == PadRole ? ["top-down", "base-down"]
          : style switch { "S01" => ["base-down", "side-down"], "S02" => ["side-down", "base-down"], _ => ["side-down", "back-down"] };

    /// <summary>F12 代表款。</summary>
    public static IReadOnlyList<string> PresetIds { get; } = ["F12-B", "F12-C", "F12-A"];
    /// <summary>模板名称别名。</summary>
    public static IReadOnlyList<string> FamilyAliases { get; } =
        ["耳机支架", "耳机架", "头戴耳机架", "桌面耳机架", "桌边耳机挂架", "桌边耳机架", "壁挂耳机架", "耳机挂架", "耳机挂钩", "耳机收纳", "headphone stand", "headset hanger", "headphone holder"];

    /// <summary>
    /// An unknown id is returned unchanged as its own name, not rejected.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F12-B" => "F12-B 桌边夹持推荐款",
        "F12-C" => "F12-C 两孔壁挂款",
        "F12-A" => "F12-A 桌面小尺寸起点",
        _ => presetId,
    };

    /// <summary>
    /// Unknown ids map to "S02" here, whereas CreatePreset throws for them.
    /// </summary>
    public static string PresetStyle(string presetId) => presetId switch { "F12-C" => "S03", "F12-A" => "S01", _ => "S02" };
    /// <summary>
    /// Example: "F12-A" maps to S01 and gives "desk"; "F12-B" and "F12-C" give "mount".
    /// </summary>
    public static string PresetUsage(string presetId) => PresetStyle(presetId) == "S01" ? "desk" : "mount";

    /// <summary>演示用头戴耳机尺寸。</summary>
    public static IReadOnlyDictionary<string, double> DemoHeadphone { get; } = new Dictionary<string, double>(StringComparer.Ordinal)
    {
        ["hb.b"] = 30, ["hb.t"] = 8, ["hb.R"] = 85,
        ["hp.L"] = 160, ["hp.Sx"] = 180, ["hp.Cx"] = 45, ["hp.Cy"] = 80, ["hp.Cz"] = 95,
    };

    /// <summary>演示用头戴式小耳机尺寸（F12-A）。</summary>
    public static IReadOnlyDictionary<string, double> DemoSmall { get; } = new Dictionary<string, double>(StringComparer.Ordinal)
    {
        ["hb.b"] = 26, ["hb.t"] = 7, ["hb.R"] = 70,
        ["hp.L"] = 62, ["hp.Sx"] = 120, ["hp.Cx"] = 30, ["hp.Cy"] = 56, ["hp.Cz"] = 44,
    };

    /// <summary>
    /// present=null 为无“已输入”标记的参数；否则为选填测量，值为“已输入”标记的默认状态。
    /// </summary>
    private static readonly (string Key, string Label, string Unit, double Value, double Min, double Max, bool? Present)[] s_fields =
    {
        ("hb.b", "头梁宽 b（带宽方向）", "mm", 30, 10, 60, false),
        ("hb.t", "头梁局部厚 t", "mm", 8, 2, 30, false),
        ("hb.R", "头梁顶部内侧半径 Rb", "mm", 85, 30, 250, false),
        ("hp.L", "悬垂距离 L（承托基准→耳罩最低点）", "mm", 160, 20, 320, false),
        ("hp.Sx", "左右耳罩外侧跨度", "mm", 180, 60, 320, false),
        ("hp.Cx", "单个耳罩厚（左右向）", "mm", 45, 10, 100, false),
        ("hp.Cy", "耳罩前后宽", "mm", 80, 20, 160, false),
        ("hp.Cz", "耳罩高", "mm", 95, 20, 160, false),
        ("hp.m", "耳机质量", "g", 300, 20, 2000, false),
        ("acc.l", "硬附件伸出长度", "mm", 60, 5, 220, null), ("acc.d", "硬附件截面直径", "mm", 8, 3, 40, null),
        ("sd.c", "承托接触弦长（左右向）", "mm", 42, 20, 140, null), ("sd.R", "凸弧半径 Rs", "mm", 60, 25, 400, null),
        ("sd.t", "承托板厚（垂直于弧面）", "mm", 4, 2.4, 12, null), ("sd.re", "两端圆润半径", "mm", 2, 0.5, 8, null),
        ("sd.w", "挡边间净距（最窄开口）", "mm", 34, 10, DefaultEnvelopeMaximum, null), ("sd.h", "挡边高（高出承托基准）", "mm", 6, 2, 25, null), ("sd.lt", "挡边厚", "mm", 3, 1.6, 10, null),
        ("d.Hp", "支架承托高（从底座底面量）", "mm", 80, 30, 320, null), ("d.Wb", "底座宽（左右）", "mm", 88, 30, 240, null), ("d.Db", "底座深（前后）", "mm", 84, 30, 240, null),
        ("d.tb", "底座厚", "mm", 6, 3, 20, null), ("d.rb", "底座俯视圆角", "mm", 10, 0, 40, null), ("d.wc", "立柱宽（左右）", "mm", 24, 8, 80, null),
        ("d.dc", "立柱深（前后）", "mm", 20, 8, 80, null), ("d.rh", "加强筋高", "mm", 18, 0, 80, null), ("d.rl", "加强筋长", "mm", 14, 0, 60, null), ("d.rt", "加强筋厚", "mm", 4, 2, 12, null),
        ("d.pd", "防滑垫直径（另备）", "mm", 12, 6, 30, null), ("d.pt", "防滑垫厚（另备）", "mm", 2, 0.5, 6, null), ("d.pm", "防滑垫中心距底座边", "mm", 10, 4, 40, null),
        ("d.m", "支架质量（称重后填）", "g", 80, 5, 3000, false), ("req.e", "所需底部净距", "mm", 8, 0, 80, null),
        ("c.Dy", "承托中心离桌沿", "mm", 34, 15, 160, null), ("c.wa", "承托臂宽", "mm", 24, 10, 80, null), ("c.ta", "承托臂厚", "mm", 8, 4, 24, null), ("c.W", "夹体宽（沿桌沿）", "mm", 44, 20, 120, null),
        ("c.ws", "夹体脊厚", "mm", 8, 4, 24, null), ("c.tu", "上钳口厚", "mm", 7, 4, 24, null), ("c.Dt", "喉深", "mm", 30, 15, 140, null), ("c.G", "裸钳口内侧间距 G", "mm", 36, 10, 140, null), ("c.gE", "夹体脊与桌沿间隙", "mm", 1, 0, 6, null),
        ("c.ys", "螺杆轴离桌沿", "mm", 18, 6, 130, null), ("c.wT", "螺母座上壁厚", "mm", 3, 1, 12, null), ("c.wB", "螺母座下壁厚（承压层）", "mm", 3.6, 1, 14, null),
        ("k.T", "桌板实测厚 T", "mm", 25, 4, DefaultEnvelopeMaximum, null), ("k.Df", "可夹持平面深度", "mm", 100, 8, 400, false), ("k.yo", "桌底障碍离桌沿", "mm", 40, 2, 400, null), ("k.zo", "桌底障碍下垂深", "mm", 30, 2, 300, null),
        ("k.pU", "上软垫厚（另备）", "mm", 1, 0.3, 6, null), ("k.pL", "下软垫厚（另备）", "mm", 1, 0.3, 6, null), ("k.dP", "压脚直径", "mm", 24, 10, 60, null), ("k.tP", "压脚基准厚 tP", "mm", 4, 2, 16, null),
        ("k.dr", "压脚凹座直径", "mm", 6.8, 3, 24, null), ("k.hr", "压脚凹座深", "mm", 2, 0.5, 10, null), ("k.dS", "螺杆直径（另备，实测）", "mm", 6, 2, 14, null), ("k.dh", "过孔净径", "mm", 6.6, 2.4, 16, null),
        ("k.s", "螺母对边（另备，实测）", "mm", 10, 4, 26, null), ("k.m", "螺母厚（另备，实测）", "mm", 5, 2, 16, null), ("k.cn", "螺母座对边余量", "mm", 0.3, 0.1, 1.5, null), ("k.cm", "螺母座厚度余量", "mm", 0.4, 0.1, 1.5, null),
        ("k.Ls", "螺杆有效长（头下到端部）", "mm", 40, 10, 160, null), ("k.dK", "手柄直径（另备）", "mm", 25, 6, 70, null), ("k.hK", "手柄高（另备）", "mm", 10, 3, 40, null),
        ("w.Dw", "承托中心离墙", "mm", 40, 15, 160, null), ("w.wa", "悬臂宽", "mm", 20, 10, 80, null), ("w.ta", "悬臂厚", "mm", 10, 4, 24, null), ("w.za", "悬臂中心高（离背板底）", "mm", 30, 6, 220, null),
        ("w.Wp", "背板宽", "mm", 45, 20, 140, null), ("w.Hp", "背板高", "mm", 76, 30, 240, null), ("w.tp", "背板厚", "mm", 6, 3, 16, null), ("w.rp", "背板圆角", "mm", 6, 0, 30, null), ("w.eB", "下孔中心离背板底", "mm", 17, 3, 200, null), ("w.eT", "上孔中心离背板顶", "mm", 17, 3, 200, null),
        ("w.z1", "下孔中心高（固定孔距）", "mm", 17, 3, 230, null), ("w.sH", "孔中心距（固定）", "mm", 42, 8, 230, null), ("w.dh", "安装孔通孔径", "mm", 4.5, 2, 12, null), ("w.dk", "螺钉头直径（另备，实测）", "mm", 8, 3, 24, true), ("w.hk", "螺钉头高（另备）", "mm", 3, 0.5, 10, true),
        ("w.tool", "安装工具外径", "mm", 6, 3, 24, null), ("req.s", "耳罩所需最小间隙", "mm", 3, 0, 40, null),
    };

    /// <summary>
    /// Holds only the s_fields keys in table order, with no enum ids, flag ids or ".set" ids.
    /// </summary>
    public static IReadOnlyList<string> NumberKeys { get; } = [.. s_fields.Select(f => f.Key)];
    /// <summary>
    /// Static initializers run in textual order, and the spread enumerates Parameters() right here.
    /// This property must therefore stay below s_fields and the choice lists, or it would read them
    /// while they are still null.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin", TemplateId, 1, GeneratorId, 1, 1, "耳机支架", "桌边夹持、两孔壁挂与桌面独立三款同一参数体系；按实测头梁与耳机包络检查承托、净空、取放与安装过程",
        ["stands-holders", "lifestyle"], ["headphone-stand", "headset-hanger"],
        TemplateResultKind.GeneratedMesh, TemplateLifecycleState.Stable, TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface", "template.headphone-stand", "Proprietary", null, null, true);

    /// <summary>代表款预设：在默认值上改款式与两端圆润半径。</summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Each call builds a new dictionary, so editing a preset does not change Definition's
        // defaults.
        var values = CreateDefaults();
        // Only "style" and "sd.re" differ from the defaults, e.g. F12-C gives style S03 with sd.re
        // 1.5.
        switch (presetId)
        {
            case "F12-B":
                values["style"] = new TemplateEnumValue("S02");
                values["sd.re"] = new TemplateNumberValue(1);
                break;
            case "F12-C":
                values["style"] = new TemplateEnumValue("S03");
                values["sd.re"] = new TemplateNumberValue(1.5);
                break;
            case "F12-A":
                values["style"] = new TemplateEnumValue("S01");
                values["sd.re"] = new TemplateNumberValue(2);
                break;
            default:
                throw new ArgumentException("未登记的 F12 代表款。", nameof(presetId));
        }

        return values;
    }

    /// <summary>
    /// 选填测量的读写口：有值时写入数值，并以 key+SetSuffix 标记是否已输入。
    /// </summary>
    public static void SetOptional(IDictionary<string, TemplateParameterValue> values, string key, double? value)
    {
        // Validation comes before any write, so a bad key leaves the dictionary untouched.
        ArgumentNullException.ThrowIfNull(values);
        if (!OptionalKeys.Contains(key))
            throw new ArgumentException("不是选填测量。", nameof(key));

        // With a null value the stored number is left as it was and only the flag is cleared. For
        // example, SetOptional(v, "hp.m", null) keeps v["hp.m"] and sets v["hp.m.set"] to false.
        if (value is { } measured)
            values[key] = new TemplateNumberValue(measured);

        // Written in both cases, so after any successful call the ".set" entry exists and says
        // whether a value was supplied.
        values[SetId(key)] = new TemplateBooleanValue(value is not null);
    }

    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        // The ten enum choices and four flags come first, and the numeric fields follow in table
        // order. Each default here must be one of its choices; for "k.side" it is "R", not the
        // first entry.
        yield return Choice("style", "款式", "S02", [.. Styles]);
        yield return Choice("form", "鞍面形式", "convex", [.. Forms]);
        yield return Choice("posture", "测量对应姿态", "unfold", [.. Postures]);
        yield return Choice("d.feet", "桌面接触", "direct", [.. FeetModes]);
        yield return Choice("k.edge", "桌沿形状", "flat", [.. Edges]);
        yield return Choice("w.hb", "孔位依据", "derive", [.. HoleBases]);
        yield return Choice("k.side", "螺母装入侧", "R", [.. Sides]);
        yield return Choice("k.padIn", "压脚装入方向", "auto", [.. PadInserts]);
        yield return Choice("acc.side", "硬附件所在侧", "L", [.. Sides]);
        yield return Choice("acc.dir", "硬附件伸出方向", "down", [.. AccessoryDirections]);
        yield return Flag("acc.on", "随耳机移动的硬附件", false);
        yield return Flag("k.ob", "桌底障碍", false);
        yield return Flag("k.pUon", "上软垫", true);
        yield return Flag("k.pLon", "下软垫", true);

        // Every parameter id must be unique, because CreateDefaults uses ToDictionary, which
        // throws on a duplicate key.
        foreach (var field in s_fields)
        {
            // The argument after Max is 1 for gram fields or coarse ranges and 0.5 otherwise, and
            // the last argument is 0 for grams and 2 for mm. For example, "k.cn" (0.1 to 1.5, span
            // 1.4 ≤ 5) gets 0.5, "hb.b" (10 to 60) gets 1, "k.dS" is listed in KeepsFineStep and
            // gets 0.5, and "hp.m" is in grams and gets 1.
            yield return new TemplateParameterDescriptor(field.Key, TemplateParameterKind.Number, field.Label, field.Label, new TemplateNumberValue(field.Value),
                field.Unit, field.Min, field.Max, field.Unit == "g" || !KeepsFineStep(field.Key, field.Min, field.Max) ? 1 : 0.5, field.Unit == "g" ? 0 : 2);
            // A field's flag follows directly after it. Present false gives an unentered default,
            // true (w.dk, w.hk) a pre-marked one, and null no flag at all.
            if (field.Present is { } present) yield return Flag(SetId(field.Key), field.Label + "（已输入）", present);
        }
    }

    /// <summary>使用 0.5 步长的参数。</summary>
    private static bool KeepsFineStep(string key, double min, double max)
        => max - min <= 5 || key is "k.dS" or "k.dh" or "w.dh" or "k.dr" or "w.dk" or "w.hk" or "c.gE" or "k.pU" or "k.pL" or "d.pt" or "k.s" or "k.m";

    /// <summary>
    /// Enum, flag, number and ".set" ids all land in one ordinal-keyed dictionary holding the
    /// descriptors' default value objects.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults()
        => Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>
    /// The choices array is not checked against the default value.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices)
        => new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);

    /// <summary>
    /// Used both for plain switches and for the ".set" markers that SetOptional later overwrites.
    /// </summary>
    private static TemplateParameterDescriptor Flag(string id, string label, bool value)
        => new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));
}
