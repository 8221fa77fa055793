/*
 * Describes a parametric phone and tablet stand template: it sets up the parameter descriptors,
 * the choice lists, the role and preset lookups and a circle-segment helper. Type initialization
 * builds Definition by running Parameters() once. CreateDefaults then reads the default of each
 * descriptor from Definition. CreatePreset starts from those defaults and overwrites the entries
 * that differ for one representative preset. Each call to CreateDefaults, CreatePreset or
 * SizingValues returns a new dictionary, so a caller can edit the result without affecting the
 * next call.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// F09《带壳平板/手机桌面支架》参数化模板（定制型几何体生成器面板）。
/// </summary>
public static class DeviceStandTemplateDefinition
{
    /// <summary>布局规范版本。</summary>
    public const int LayoutPolicyVersion = 1;
    /// <summary>几何版本。</summary>
    public const int GeometryVersion = 2;

    /// <summary>
    /// The two ids below are passed into Definition when the type is initialized.
    /// </summary>
    public const string TemplateId = "stands-holders.device-stand";
    public const string GeneratorId = "builtin.device-stand";
    /// <summary>
    /// The role strings must stay const because the switch arms in PoseCandidates and RoleName use
    /// them as constant patterns.
    /// </summary>
    public const string BodyRole = "body";
    public const string PlateRole = "plate";
    public const string BaseRole = "base";
    public const double DefaultEnvelopeMaximum = 90.0;
    public const double LengthTolerance = 0.0005;
    public const double ContactTolerance = 0.01;
    public const double MinimumBackContact = 20.0;
    public const double MinimumLedgeTotal = 12.0;
    public const double MinimumLedgeSegment = 5.0;
    public const double BackRatioWarn = 0.3;
    public const double StabilityWarn = 5.0;
    public const double MinimumResidual = 1.0;
    public const double PadWall = 1.0;
    public const double StrutMinimumAngle = 30.0;
    public const double WobbleWarn = 2.0;
    public const double MinimumLipSegment = 4.0;
    public const double OverhangMinimum = 5.0;
    public const double TongueGap = 4.0;
    public const double TongueEdge = 2.0;
    public const double StrutFootAngle = 75.0;
    public const double StrutEmbed = 0.5;
    public const double StrutRearMargin = 0.5;
    public const double RearMargin = 2.0;
    public const double InsertStart = 6.0;
    public const int DescendSteps = 24;
    public const int SeatSteps = 4;
    public const int LeanSteps = 12;
    public const double SlotAgreement = 0.005;
    public const double TabletWidth = 150.0;
    public const double TabletHeight = 215.0;
    public const double TabletThickness = 12.0;

    /// <summary>
    /// Each list below is passed to a Choice descriptor as its allowed values, and each such
    /// descriptor's default is the list's first entry.
    /// </summary>
    public static IReadOnlyList<string> Usages { get; } = ["phone", "tablet"];

    public static IReadOnlyList<string> Orients { get; } = ["portrait", "landscape"];

    public static IReadOnlyList<string> Structures { get; } = ["S01", "S02", "S03"];

    public static IReadOnlyList<string> Sizings { get; } = ["compact", "wide"];

    public static IReadOnlyList<string> AngleModes { get; } = ["desk", "vert"];

    public static IReadOnlyList<string> Modes { get; } = ["auto", "manual"];

    public static IReadOnlyList<string> PortEdges { get; } = ["bottom", "top", "left", "right"];

    public static IReadOnlyList<string> Exits { get; } = ["front", "back"];

    /// <summary>
    /// These keys match the keys SizingValues returns and produce one manual flag each in
    /// Parameters. The compact values SizingValues returns (70, 60, 12, 12, 2) equal the Number
    /// defaults of Ws, cc, ws2, mr and mf. Any sizing other than "wide", including null, falls into
    /// the compact arm.
    /// </summary>
    public static IReadOnlyList<string> SizingKeys { get; } = ["Ws", "cc", "ws2", "mr", "mf"];

    /// <summary>支承规格 → { Ws, cc, ws2, mr, mf } 推荐值。</summary>
    public static IReadOnlyDictionary<string, double> SizingValues(string sizing) => sizing switch
    {
        "wide" => new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["Ws"] = 80.0, ["cc"] = 70.0, ["ws2"] = 14.0, ["mr"] = 16.0, ["mf"] = 3.0,
        },
        _ => new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["Ws"] = 70.0, ["cc"] = 60.0, ["ws2"] = 12.0, ["mr"] = 12.0, ["mf"] = 2.0,
        },
    };

    /// <summary>手动修改标记的参数 ID：`manual.<key>`。</summary>
    public static string ManualId(string key) => "manual." + key;

    /// <summary>S03（两片插接便携）的成员角色；其余结构单体。</summary>
    public static IReadOnlyList<string> Members(string structure) => structure == "S03"
        ? [PlateRole, BaseRole]
        : [BodyRole];

    /// <summary>
    /// Any role other than plate or base, such as body, gets the default list, which puts
    /// "base-down" before "side-down".
    /// </summary>
    public static IReadOnlyList<string> PoseCandidates(string role) => role switch
    {
        PlateRole => ["side-down", "back-down"],
        BaseRole => ["base-down"],
        _ => ["base-down", "side-down"],
    };

    /// <summary>典型配置代表款清单；默认参数对应 F09-A。</summary>
    public static IReadOnlyList<string> PresetIds { get; } = ["F09-A", "F09-B", "F09-C", "F09-CT", "F09-D"];

    public static IReadOnlyList<string> FamilyAliases { get; } =
        ["手机支架", "平板支架", "桌面支架", "充电支架", "两片插接", "手机座", "懒人支架", "平板座",
         "phone stand", "tablet stand"];

    /// <summary>
    /// An unrecognized role falls through to the body name, not an error.
    /// </summary>
    public static string RoleName(string role) => role switch
    {
        PlateRole => "承托板",
        BaseRole => "插接底座",
        _ => "支架主体",
    };

    /// <summary>
    /// Any structure other than S02 or S03, including unknown strings, is named as S01.
    /// </summary>
    public static string StructureName(string structure) => structure switch
    {
        "S02" => "双侧支撑",
        "S03" => "两片插接便携",
        _ => "轻量三角一体",
    };

    /// <summary>
    /// An unknown preset id is returned unchanged as its own name, whereas CreatePreset throws for
    /// the same input.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F09-A" => "F09-A 竖放手机轻量一体款",
        "F09-B" => "F09-B 边充边用手机款",
        "F09-C" => "F09-C 双侧宽支承款（手机横放）",
        "F09-CT" => "F09-CT 限定小平板（横放）",
        "F09-D" => "F09-D 两片插接便携款",
        _ => presetId,
    };

    /// <summary>代表款的用途：F09-CT 为平板，其余为手机。</summary>
    public static string PresetUsage(string presetId) => presetId == "F09-CT" ? "tablet" : "phone";

    /// <summary>圆角轮廓分段数。</summary>
    public const int CornerSegments = 10;
    /// <summary>圆弧离散的弦高容差。</summary>
    public const double PocketSagitta = 0.01;

    /// <summary>
    /// 按弦高容差折算圆的分段数，不少于 16 段。
    /// </summary>
    public static int CircleSegments(double radius)
    {
        // The negated comparison also catches NaN. It also keeps Acos from getting an argument
        // below -1, which happens when the radius is below half the sagitta; such small radii fall
        // back to 16.
        if (!(radius > PocketSagitta))
        {
            return 16;
        }
        // A chord with half-angle θ has sagitta r(1 − cos θ), so θ = acos(1 − s/r) and a full
        // circle needs π/θ chords. For r = 10, acos(0.999) ≈ 0.04472 and π/0.04472 ≈ 70.25, which
        // gives 71. The small subtraction stops an exact integer ratio from being rounded up by
        // floating-point noise.
        int n = (int)Math.Ceiling(Math.PI / Math.Acos(1.0 - PocketSagitta / radius) - 1e-9);
        // Small radii still get a floor of 16. For example, r = 0.1 gives π/acos(0.9) ≈ 6.97, so 7
        // is raised to 16.
        return Math.Max(16, n);
    }
    /// <summary>
    /// Static initializers run in textual order. Usages through SizingKeys sit above this line, so
    /// Parameters() sees them already populated; moving this property above them would leave those
    /// lists null when it runs. The spread runs the iterator once, which fixes the descriptor order
    /// for the lifetime of the type.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        GeneratorId,
        1,
        1,
        "手机与平板支架",
        "轻量三角一体、双侧支撑与两片插接便携；按带壳厚度与设备尺寸适配，可选边充边用通道与底板脚垫槽",
        ["stands-holders", "lifestyle"],
        ["device-stand", "phone-stand", "tablet-stand"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.device-stand",
        "Proprietary",
        null,
        null,
        true);

    /// <summary>
    /// Yield order becomes the order of Definition.Parameters: choices first, then device, stand,
    /// two-piece, pad and charging groups, then manual flags. Ids must be unique, because
    /// CreateDefaults uses ToDictionary, which throws on a duplicate key.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("usage", "用途", "phone", Usages.ToArray());
        yield return Choice("orient", "放置方向", "portrait", Orients.ToArray());
        yield return Choice("struct", "结构", "S01", Structures.ToArray());
        yield return Choice("sizing", "支承规格", "compact", Sizings.ToArray());
        yield return Choice("angMode", "角度表达", "desk", AngleModes.ToArray());
        yield return Choice("DbMode", "底座深方式", "auto", Modes.ToArray());
        yield return Choice("liftMode", "额外抬高方式", "auto", Modes.ToArray());

        yield return Number("dW", "设备宽（竖放时）", 80.0, 40.0, 240.0);
        yield return Number("dH", "设备高（竖放时）", 166.0, 80.0, 320.0);
        // Thickness uses a 0.1 step instead of the helper's default of 1.
        yield return Number("dT", "带壳厚度", 11.0, 6.0, 16.0, step: 0.1);
        // This and "ra" override the helper's millimetre unit with degrees and percent.
        yield return Number("ang", "屏幕与桌面夹角 α", 65.0, 50.0, 75.0, "°");
        yield return Number("dR", "设备外形圆角", 8.0, 0.0, 20.0);
        // Mass uses grams, a step of 10 and zero decimals. Its default of 0 sits at the minimum of
        // the range.
        yield return Number("dM", "设备质量", 0.0, 0.0, 2000.0, "g", 10.0, 0);
        yield return Flag("scr.on", "有效屏幕区检查", false);
        yield return Number("scr.b", "屏幕下边框（竖放时）", 6.0, 0.0, 40.0);
        yield return Number("scr.t", "屏幕上边框（竖放时）", 6.0, 0.0, 40.0);
        yield return Number("scr.s", "屏幕左右边框（竖放时）", 3.0, 0.0, 30.0);
        yield return Flag("cam.on", "背面凸起", false);
        yield return Number("cam.x", "背面凸起中心距原左边", 20.0, 0.0, 240.0);
        yield return Number("cam.y", "背面凸起中心距原顶边", 22.0, 0.0, 320.0);
        yield return Number("cam.w", "背面凸起宽", 24.0, 2.0, 120.0);
        yield return Number("cam.h", "背面凸起高", 30.0, 2.0, 160.0);
        yield return Number("cam.p", "背面凸起高出壳面", 1.5, 0.2, 6.0, step: 0.1);
        yield return Number("gap", "设备容纳总间隙 δd", 0.6, 0.3, 1.0, step: 0.05);

        yield return Number("Ws", "支架宽", 70.0, 30.0, 200.0);
        yield return Number("cc", "左右支承中心距", 60.0, 20.0, 220.0);
        yield return Number("ws2", "单侧支承宽", 12.0, 8.0, 40.0);
        yield return Number("Db", "底座深（手动）", 60.0, 30.0, 200.0);
        yield return Number("mr", "重心后余量", 12.0, 5.0, 60.0);
        yield return Number("mf", "前缘余量", 2.0, 0.0, 15.0);
        yield return Number("tb", "底板厚", 3.0, 2.0, 8.0);
        yield return Number("Ls", "承托长度", 76.0, 20.0, 200.0);
        yield return Number("ts", "承托板厚", 3.2, 2.0, 8.0);
        yield return Number("tl", "托台厚", 3.0, 2.0, 8.0);
        yield return Number("hl", "前挡高", 8.0, 3.0, 25.0);
        yield return Number("tlip", "前挡厚", 2.4, 1.6, 6.0, step: 0.1);
        yield return Number("tr", "后撑厚", 3.2, 2.0, 8.0);
        yield return Number("ra", "后撑上端位置", 85.0, 50.0, 100.0, "%");
        yield return Number("tx", "横梁厚", 5.0, 3.0, 12.0);
        yield return Number("lift", "设备下缘额外抬高（手动）", 0.0, 0.0, 80.0);

        yield return Number("tp", "承托板厚（插接段）", 4.0, 3.0, 8.0, step: 0.1);
        yield return Number("dj", "装配总间隙 δj", 0.4, 0.2, 0.8, step: 0.05);
        yield return Number("Lins", "插入深", 14.0, 8.0, 30.0);
        yield return Number("eEnd", "槽底余量", 1.0, 0.5, 3.0, step: 0.1);
        yield return Number("wt", "插舌宽", 12.0, 6.0, 30.0);
        yield return Number("ct", "插舌中心距", 36.0, 10.0, 180.0);
        yield return Number("dx", "插舌横向总间隙", 0.4, 0.2, 0.8, step: 0.05);
        yield return Number("wb", "槽块后壁厚", 3.0, 2.0, 8.0);
        yield return Number("bh", "槽底残厚", 1.2, 0.8, 4.0, step: 0.1);
        yield return Number("rb", "底座圆角", 3.0, 0.0, 10.0);

        yield return Flag("pad.on", "底面预留脚垫槽", false);
        yield return Flag("pad.use", "已安装另备脚垫", true);
        yield return Number("pad.d", "脚垫槽直径", 10.0, 6.0, 20.0);
        yield return Number("pad.s", "脚垫槽深", 1.0, 0.4, 2.0, step: 0.1);
        yield return Number("pad.t", "脚垫实测厚", 1.6, 0.8, 4.0, step: 0.1);
        yield return Number("pad.m", "脚垫槽中心距边", 7.0, 5.0, 20.0);

        yield return Flag("chg.on", "边充边用", false);
        yield return Choice("chg.edge", "端口所在边", "bottom", PortEdges.ToArray());
        yield return Number("chg.pos", "端口位置", 0.0, -60.0, 60.0);
        yield return Number("chg.w", "接头壳体宽", 13.0, 4.0, 24.0);
        yield return Number("chg.t", "接头截面厚", 6.0, 2.0, 14.0);
        yield return Number("chg.L", "接合后外露长度", 18.0, 4.0, 45.0);
        yield return Number("chg.s", "插拔行程", 6.5, 2.0, 15.0);
        yield return Number("chg.d", "线径", 4.0, 2.0, 9.0);
        yield return Flag("chg.bootOn", "护套与弯曲包络", false);
        yield return Number("chg.bL", "线尾护套长", 8.0, 0.0, 30.0);
        yield return Number("chg.bD", "护套直径", 6.0, 2.0, 12.0);
        yield return Number("chg.bR", "弯曲包络半径", 12.0, 4.0, 40.0);
        yield return Choice("chg.exit", "出线方向", "front", Exits.ToArray());
        yield return Number("chg.chc", "通道每侧余量", 1.0, 0.5, 4.0, step: 0.1);
        yield return Number("chg.desk", "桌面余量", 2.0, 1.0, 10.0);

        // Builds ids "manual.Ws", "manual.cc" and so on through ManualId. Every flag starts false.
        foreach (string sizingKey in SizingKeys)
        {
            yield return Flag(ManualId(sizingKey), "手动修改标记", false);
        }
    }

    /// <summary>参数 ID → 默认值。</summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults()
        => Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    /// <summary>
    /// 代表款参数预设：先生成默认参数，再按代表款覆盖差异。
    /// 每次返回独立的新字典。
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // A fresh dictionary keeps preset edits out of Definition and out of later calls.
        Dictionary<string, TemplateParameterValue> values = CreateDefaults();
        // Indexer assignment adds or replaces an entry. An id here therefore only overrides a
        // default when it matches an id yielded by Parameters exactly.
        void N(string id, double value) => values[id] = new TemplateNumberValue(value);
        void E(string id, string value) => values[id] = new TemplateEnumValue(value);
        void B(string id, bool value) => values[id] = new TemplateBooleanValue(value);

        switch (presetId)
        {
            // Both values equal the Number defaults, so F09-A yields the same values as
            // CreateDefaults.
            case "F09-A":
                N("Ws", 70.0);
                N("Ls", 76.0);
                break;
            // Turns on charging and the boot envelope. It also writes edge "bottom" and position
            // 0, which equal the defaults.
            case "F09-B":
                N("Ws", 76.0);
                N("Ls", 62.0);
                B("chg.on", true);
                E("chg.edge", "bottom");
                N("chg.pos", 0.0);
                B("chg.bootOn", true);
                break;
            case "F09-C":
                E("orient", "landscape");
                E("struct", "S02");
                N("cc", 64.0);
                N("ws2", 12.0);
                N("Ls", 52.0);
                break;
            // Sets sizing to "wide" and writes ws2, mr and mf to the wide recommendations (14, 16,
            // 3). It writes cc as 72 rather than the wide 70 and leaves Ws at its default of 70.
            // Nothing in this method derives values from sizing.
            case "F09-CT":
                E("usage", "tablet");
                E("orient", "landscape");
                E("struct", "S02");
                E("sizing", "wide");
                N("dW", 140.0);
                N("dH", 205.0);
                N("dT", 10.0);
                N("ang", 60.0);
                N("cc", 72.0);
                N("ws2", 14.0);
                N("mr", 16.0);
                N("mf", 3.0);
                N("Ls", 70.0);
                break;
            case "F09-D":
                E("struct", "S03");
                N("Ws", 70.0);
                N("Ls", 68.0);
                break;
            // Only the five ids in PresetIds are accepted.
            default:
                throw new ArgumentException("未登记的 F09 代表款。", nameof(presetId));
        }
        return values;
    }

    /// <summary>
    /// The label fills both text slots. Unit, step and decimals default to millimetres, 1 and 2.
    /// The default value is not checked against min or max here.
    /// </summary>
    private static TemplateParameterDescriptor Number(
        string id, string label, double value, double min, double max,
        string unit = "mm", double step = 1.0, int decimals = 2)
        => new(id, TemplateParameterKind.Number, label, label,
            new TemplateNumberValue(value), unit, min, max, step, DecimalPlaces: decimals);

    /// <summary>
    /// The default is not checked against the allowed choices here.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices)
        => new(id, TemplateParameterKind.Enum, label, label,
            new TemplateEnumValue(value), AllowedValues: choices);

    /// <summary>
    /// Boolean descriptors carry no unit, range or choice list.
    /// </summary>
    private static TemplateParameterDescriptor Flag(string id, string label, bool value)
        => new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));
}
