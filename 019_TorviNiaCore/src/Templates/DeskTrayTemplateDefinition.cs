/*
 * Holds everything that defines the built-in desk tray template: size limits, the allowed codes
 * for each choice, the display names for those codes, and the full parameter list.
 * CreateDefinition builds the descriptor list once into the static Definition property.
 * CreateDefaults copies each parameter's default out of Definition, keyed by id. CreatePreset
 * starts from those defaults and overwrites a subset of them for one of seven named presets. The
 * name helpers and LayoutsFor turn a code into text or into the layouts a shape allows, and any
 * code they do not list takes their final arm.
 */
namespace TorviNia.Core.Templates;

public static class DeskTrayTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;

    /// <summary>
    /// Passed as the template id when CreateDefinition builds the definition.
    /// </summary>
    public const string TemplateId = "containers.desk-tray";
    public const string BodyRole = "body";
    public const double DefaultEnvelopeMaximum = 90;
    /// <summary>
    /// MaximumWidth and MaximumDepth are upper bounds in the parameter list, for the outer sizes
    /// directly and for the flat-floor and zone sizes after a margin is subtracted.
    /// </summary>
    public const double MaximumWidth = 260;
    public const double MaximumDepth = 200;
    /// <summary>
    /// Serves as the lower bound for the flat-floor sizes, the notch width and the fixed zone
    /// widths, and is subtracted from the maxima of those widths: w2 and Wm top out at 260 − 10 =
    /// 250 and Ls at 200 − 10 = 190.
    /// </summary>
    public const double MinimumZone = 10;
    public const double MinimumFloor = 16;
    /// <summary>
    /// Sets the lowest custom text height allowed for both the floor text (flTh) and the front text
    /// (frTh).
    /// </summary>
    public const double MinimumTextHeight = 3.5;
    public const double NotchResidual = 3;
    /// <summary>
    /// Sets the minimum for the floor, wall and divider thicknesses (t, tw, td). It is also
    /// subtracted twice from the flat-floor maxima, so Wf tops out at 260 − 2 × 1.6 = 256.8, and
    /// Df, Dmf and Sf at 200 − 3.2 = 196.8.
    /// </summary>
    public const double MinimumResidualFloor = 1.6;
    public const double DividerTopDrop = 1;
    /// <summary>
    /// Also serves as the default raised height frRel of front text or pattern.
    /// </summary>
    public const double DividerEmbed = 0.6;
    public const double DecorationMargin = 2;
    public const double MinimumNetDepth = 5;
    public const double MinimumFrontFace = 14;
    public const double HeartK = 0.7;
    /// <summary>
    /// FloorTextMaximum and FrontTextMaximum are passed as the length limits of the flText and
    /// frText parameters.
    /// </summary>
    public const int FloorTextMaximum = 12;
    public const int FrontTextMaximum = 10;

    /// <summary>
    /// These codes are the allowed values of the shape choice, and they are the same strings
    /// switched on in SizeGroup, LayoutsFor and ShapeName.
    /// </summary>
    public static IReadOnlyList<string> Shapes { get; } = ["rrect", "capsule", "circle", "ellipse", "hex", "heart"];

    public static IReadOnlyList<string> Layouts { get; } = ["L01", "L02", "L03", "L04"];

    public static IReadOnlyList<string> Rims { get; } = ["straight", "rolled", "flared"];

    public static IReadOnlyList<string> Bases { get; } = ["outer", "inner"];

    public static IReadOnlyList<string> Edges { get; } = ["front", "back", "left", "right"];

    /// <summary>
    /// Both the notch zone and the floor decoration zone choose from these ids.
    /// </summary>
    public static IReadOnlyList<string> ZoneIds { get; } = ["A1", "A2", "B1", "B2", "S1"];

    public static IReadOnlyList<string> DecorationModes { get; } = ["none", "text", "pat", "textpat"];

    public static IReadOnlyList<string> ReferenceKinds { get; } = ["none", "key", "ring", "coin", "pencil"];

    public static IReadOnlyList<string> PresetIds { get; } =
        [
            "F06-A", "F06-B", "F06-C", "F06-D",
            "F06-E", "F06-F", "F06-G"
        ];

    /// <summary>
    /// Comes from the pattern catalog; the floor and front pattern choices put "none" ahead of
    /// these ids.
    /// </summary>
    public static IReadOnlyList<string> PatternIds => TemplatePatternCatalog.Ids;

    /// <summary>
    /// Only circle and hex get their own group; every other code, including heart and any unknown
    /// string, falls to "wd".
    /// </summary>
    public static string SizeGroup(string shape) => shape switch
    {
        "circle" => "dm",
        "hex" => "s",
        _ => "wd"
    };

    /// <summary>
    /// Sets which layouts each shape allows. rrect allows all four, capsule drops L03, circle and
    /// ellipse allow L01 and L02, and hex, heart and any unknown code allow only L01.
    /// </summary>
    public static IReadOnlyList<string> LayoutsFor(string shape) => shape switch
    {
        "rrect" => ["L01", "L02", "L03", "L04"],
        "capsule" => ["L01", "L02", "L04"],
        "circle" or "ellipse" => ["L01", "L02"],
        _ => ["L01"]
    };

    /// <summary>
    /// Any code other than the first five, including an unknown one, gets the heart's name.
    /// </summary>
    public static string ShapeName(string shape) => shape switch
    {
        "rrect" => "圆角矩形",
        "capsule" => "胶囊",
        "circle" => "圆形",
        "ellipse" => "椭圆",
        "hex" => "正六边形",
        _ => "心形"
    };

    /// <summary>
    /// An unknown layout code gets the L04 name.
    /// </summary>
    public static string LayoutName(string layout) => layout switch
    {
        "L01" => "整盘",
        "L02" => "左右双区",
        "L03" => "主盘＋两小格",
        _ => "主盘＋长槽"
    };

    /// <summary>
    /// Any rim other than straight or rolled gets the flared name.
    /// </summary>
    public static string RimName(string rim) => rim switch
    {
        "straight" => "直立盘沿",
        "rolled" => "圆润口沿",
        _ => "外扩斜沿"
    };

    /// <summary>
    /// Only the exact string "inner" selects the inner-size label; everything else reads as outer.
    /// </summary>
    public static string BasisName(string basis) => basis == "inner" ? "按内尺寸" : "按外尺寸";

    /// <summary>
    /// An unknown edge code gets the right-side name.
    /// </summary>
    public static string EdgeName(string edge) => edge switch
    {
        "front" => "前侧",
        "back" => "后侧",
        "left" => "左侧",
        _ => "右侧"
    };

    /// <summary>
    /// An unknown preset id comes back unchanged rather than throwing, unlike CreatePreset.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F06-A" => "F06-A 钥匙浅盘",
        "F06-B" => "F06-B 床头首饰盘",
        "F06-C" => "F06-C 随身小物分类盘",
        "F06-D" => "F06-D 长槽小文具盘",
        "F06-E" => "F06-E 圆形零钱盘",
        "F06-F" => "F06-F 椭圆双区盘",
        "F06-G" => "F06-G 六边形小盘",
        _ => presetId
    };

    /// <summary>
    /// Must stay below the list properties it reads, because static initializers run in textual
    /// order and CreateDefinition calls Shapes.ToArray() and the other lists. Placed above them,
    /// those lists would still be null when it runs.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = CreateDefinition();

    /// <summary>
    /// Builds a new dictionary on each call, so callers can overwrite entries freely. Keys compare
    /// ordinally, so "w" and "W" are distinct, and a duplicated parameter id would make
    /// ToDictionary throw.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() =>
        Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Starting from the defaults gives every parameter a value; each preset only overrides the
        // keys it names.
        var values = CreateDefaults();
        // These local helpers wrap raw values in the matching typed value record and overwrite the
        // entry under that id.
        void N(string id, double value) => values[id] = new TemplateNumberValue(value);
        void E(string id, string value) => values[id] = new TemplateEnumValue(value);
        void T(string id, string value) => values[id] = new TemplateTextValue(value);
        void B(string id, bool value) => values[id] = new TemplateBooleanValue(value);
        // Sets the four flat-floor sizes together; each preset call supplies its own fixed
        // figures.
        void Dormant(double wf, double df, double dmf, double sf)
        {
            N("Wf", wf); N("Df", df); N("Dmf", dmf); N("Sf", sf);
        }

        // Any id outside the seven cases reaches the default arm and throws, so no partial
        // dictionary is returned.
        switch (presetId)
        {
            // Keeps the default shape rrect and layout L01, and turns on the notch at the front
            // edge.
            case "F06-A":
                N("W", 86); N("D", 66); N("r", 10);
                E("rim", "rolled");
                B("ntOn", true);
                E("ntEdge", "front");
                E("flMode", "text"); T("flText", "Keys");
                E("refKind", "key");
                Dormant(76.6, 56.6, 76.6, 56.6);
                break;
            case "F06-B":
                E("shape", "heart"); N("W", 76); N("D", 70);
                E("rim", "flared");
                N("al", 10);
                E("flMode", "pat"); E("flPat", "flower");
                E("refKind", "ring");
                Dormant(63.107252, 55.969198, 63.107252, 55.969198);
                break;
            // Keeps the default rrect shape, which is the only shape for which LayoutsFor allows
            // L03.
            case "F06-C":
                N("W", 86); N("D", 68); N("r", 8);
                E("layout", "L03"); E("side3", "left"); N("Wm", 48);
                E("refKind", "coin");
                Dormant(78.2, 60.2, 78.2, 60.2);
                break;
            // L04 is allowed for capsule, so this preset stays inside LayoutsFor.
            case "F06-D":
                E("shape", "capsule"); N("W", 86); N("D", 64);
                E("layout", "L04"); E("side4", "back"); N("Ls", 20);
                E("refKind", "pencil");
                Dormant(78.2, 56.2, 78.2, 56.2);
                break;
            // A circle is sized through Dm, so W and D keep their defaults of 86 and 66.
            case "F06-E":
                E("shape", "circle"); N("Dm", 80); E("rim", "rolled");
                E("layout", "L02"); E("ax2", "x"); E("m2", "ratio"); N("p2", 50);
                Dormant(70.6, 70.6, 70.6, 70.6);
                break;
            case "F06-F":
                E("shape", "ellipse"); N("W", 88); N("D", 62);
                E("rim", "flared"); N("al", 8);
                // Uses a fixed split, giving side a a net width of 26 along x instead of a
                // percentage.
                E("layout", "L02"); E("ax2", "x"); E("m2", "fixed"); E("s2", "a"); N("w2", 26);
                E("flMode", "text"); T("flText", "MIA"); E("flZone", "A2");
                Dormant(76.160093, 50.160093, 76.160093, 50.160093);
                break;
            case "F06-G":
                // A hex is sized through S. frText matches its default "HOME", but frMode "text"
                // is what turns the front text on.
                E("shape", "hex"); N("S", 72);
                E("frMode", "text"); T("frText", "HOME");
                E("flMode", "pat"); E("flPat", "star");
                Dormant(74.131775, 64.2, 74.131775, 64.2);
                break;
            default:
                throw new ArgumentException("未登记的 F06 代表款。", nameof(presetId));
        }

        return values;
    }

    /// <summary>
    /// Optional arguments default to millimetres, step 1 and 2 decimals. For example, p2 passes
    /// "%", 1 and 4 to get a percentage with four decimals.
    /// </summary>
    private static TemplateParameterDescriptor Number(
        string id,
        string label,
        double value,
        double min,
        double max,
        string unit = "mm",
        double step = 1,
        int decimals = 2) => new(
            id, TemplateParameterKind.Number, label, label, new TemplateNumberValue(value), unit,
            min, max, step, decimals, null, null, true, false, true);

    /// <summary>
    /// Only AllowedValues is named; every other descriptor field keeps its declared default.
    /// </summary>
    private static TemplateParameterDescriptor Choice(
        string id,
        string label,
        string value,
        string[] choices) => new(
            id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value),
            AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) => new(
        id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    /// <summary>
    /// Puts max into the descriptor's length slot, which FloorTextMaximum or FrontTextMaximum fills
    /// in the parameter list.
    /// </summary>
    private static TemplateParameterDescriptor Text(string id, string label, string value, int max) => new(
        id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null,
        null, null, null, 1, null, max, false, false, true, null, null, null, null, true, true);

    /// <summary>
    /// Gives a different description from the label, with a fixed length limit of 512 in the same
    /// slot that Text uses for max.
    /// </summary>
    private static TemplateParameterDescriptor Font(string id, string label) => new(
        id, TemplateParameterKind.Text, label, "由宿主解析真实字体字面",
        new TemplateTextValue(string.Empty), null,
        null, null, null, 1, null, 512, false, false, true, null, null, null, null, true, false);

    private static ParametricTemplateDefinition CreateDefinition()
    {
        // Flat-floor sizes use four decimals. Thickness-like values step by 0.1, and the
        // decoration offsets span −120 to 120 mm.
        IReadOnlyList<TemplateParameterDescriptor> parameters =
        [
            Choice("shape", "外形", "rrect", Shapes.ToArray()),
            Choice("basis", "尺寸依据", "outer", Bases.ToArray()),
            Number("W", "外宽", 86, 40, MaximumWidth, step: 1),
            Number("D", "外深", 66, 30, MaximumDepth, step: 1),
            Number("Dm", "外径 Ø", 76, 40, MaximumDepth, step: 1),
            Number("S", "对边距离 S", 72, 40, MaximumDepth, step: 1),
            Number("Wf", "平底宽", 78.2, MinimumZone, MaximumWidth - 2 * MinimumResidualFloor, decimals: 4),
            Number("Df", "平底深", 58.2, MinimumZone, MaximumDepth - 2 * MinimumResidualFloor, decimals: 4),
            Number("Dmf", "平底直径", 68.2, MinimumZone, MaximumDepth - 2 * MinimumResidualFloor, decimals: 4),
            Number("Sf", "平底对边", 64.2, MinimumZone, MaximumDepth - 2 * MinimumResidualFloor, decimals: 4),
            Number("H", "外总高 H", 18, 8, 40, step: 1),
            Number("t", "底厚 t", 2.4, MinimumResidualFloor, 5, step: 0.1),
            Number("tw", "壁厚", 2.4, MinimumResidualFloor, 5, step: 0.1),
            Number("rf", "底角过渡", 1.5, 0, 4, step: 0.1),
            Number("r", "外圆角 r", 10, 2, 40, step: 1),
            Number("rh", "顶点圆角", 0, 0, 8, step: 1),
            Number("rt", "尖底圆角", 4, 2, 8, step: 1),
            Number("rn", "凹口过渡", 3, 1.5, 6, step: 0.5),
            Choice("layout", "分区", "L01", Layouts.ToArray()),
            Number("td", "隔板厚", 2, MinimumResidualFloor, 4, step: 0.1),
            Choice("ax2", "分隔方向", "x", ["x", "y"]),
            Choice("m2", "分配依据", "ratio", ["ratio", "fixed"]),
            Number("p2", "左/前区占比", 50, 1, 99, "%", 1, 4),
            Choice("s2", "固定侧", "a", ["a", "b"]),
            Number("w2", "固定侧净宽", 28, MinimumZone, MaximumWidth - MinimumZone),
            Choice("side3", "主区位置", "left", ["left", "right"]),
            Number("Wm", "主区净宽", 48, MinimumZone, MaximumWidth - MinimumZone),
            Choice("side4", "长槽位置", "back", ["back", "front"]),
            Number("Ls", "长槽净宽", 20, MinimumZone, MaximumDepth - MinimumZone),
            Choice("rim", "盘沿", "straight", Rims.ToArray()),
            Number("tr", "口沿厚", 4, 3.2, 6, step: 0.1),
            Number("eo", "口沿外凸", .8, 0, 2, step: .1),
            Number("al", "外扩角 α", 10, 5, 20, "°"),
            Flag("ntOn", "取物缺口", false),
            Choice("ntEdge", "缺口所在边", "front", Edges.ToArray()),
            Number("ntW", "缺口宽", 24, MinimumZone, 40),
            Number("ntD", "缺口下降深", 6, 2, 20),
            Number("ntOff", "缺口沿边偏移", 0, -120, 120),
            Choice("ntZone", "缺口所属区域", "A1", ZoneIds.ToArray()),
            Choice("flMode", "盘底装饰", "none", DecorationModes.ToArray()),
            Text("flText", "盘底文字", "Keys", FloorTextMaximum),
            Font("flFont", "盘底字体"),
            Choice("flPat", "盘底图案", "flower", ["none", .. PatternIds]),
            Choice("flHm", "盘底字高", "auto", ["auto", "custom"]),
            Number("flTh", "盘底指定字高", 8, MinimumTextHeight, 30),
            Number("flDx", "盘底左右偏移", 0, -120, 120),
            Number("flDy", "盘底前后偏移", 0, -120, 120),
            Choice("flRot", "盘底旋转", "0", ["0", "90", "180", "270"]),
            Number("flD", "凹刻深度 d", .4, .2, .8, step: .1),
            Choice("flZone", "盘底所在区域", "A1", ZoneIds.ToArray()),
            Choice("frMode", "前侧装饰", "none", DecorationModes.ToArray()),
            Text("frText", "前侧文字", "HOME", FrontTextMaximum),
            Font("frFont", "前侧字体"),
            Choice("frPat", "前侧图案", "star", ["none", .. PatternIds]),
            Choice("frHm", "前侧字高", "auto", ["auto", "custom"]),
            Number("frTh", "前侧指定字高", 6, MinimumTextHeight, 20),
            Number("frDx", "前侧水平偏移", 0, -120, 120),
            Number("frRel", "文字/图案凸起高度", DividerEmbed, .4, 1.2, step: .1),
            Choice("refKind", "参考占位", "none", ReferenceKinds.ToArray())
        ];

        // Builds the definition with TemplateId, category and search tags, a generated-mesh result
        // kind and an experimental lifecycle state.
        return new("builtin", TemplateId, 1, "builtin.desk-tray", 1, 1,
            "桌面托盘",
            "六外形、四受限分区与三种盘沿；按外尺寸或真实平底定尺寸，盘底凹刻与前侧凸字",
            ["containers", "lifestyle"], ["desk-tray", "tray", "key-tray", "jewelry-tray"],
            TemplateResultKind.GeneratedMesh, TemplateLifecycleState.Experimental, TemplateSourceKind.BuiltIn,
            parameters, "Pp.Brush.Brand.Surface", "template.desk-tray", "Proprietary");
    }
}
