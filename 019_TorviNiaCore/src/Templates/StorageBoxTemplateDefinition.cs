/*
 * Defines the parameter catalogue for a storage-box parametric template, with size limits,
 * display-name lookups and the descriptor list that is built once into Definition. CreateDefaults
 * copies each descriptor's default into a fresh ordinal-keyed dictionary. CreatePreset starts from
 * those defaults and overwrites the entries for one preset. It then asks
 * StorageBoxParameterResolver.SolveBody for the body size and writes back the inner width, depth,
 * usable height and front usable height so they agree with the overridden values. The Set helpers
 * keep each entry's value type matching its descriptor kind.
 */
namespace TorviNia.Core.Templates;

public static class StorageBoxTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;
    public const string TemplateId = "containers.storage-box";
    public const string BodyRole = "body";
    public const double DefaultEnvelopeMaximum = 90;
    public const double BodyMaximumSpan = 260;
    public const double BodyMaximumHeight = 140;
    public const int MaxStrips = 6;
    public const double MinimumCell = 10;
    public const double MinimumUsableHeight = 5;
    public const double MinimumTextHeight = 3.5;
    public const double NotchResidual = 3;
    public static IReadOnlyList<string> Bases { get; } = new[] { "outer", "inner", "space" };
    public static IReadOnlyList<string> Layouts { get; } = new[] { "L01", "L02", "L03", "L04", "L05", "L06" };
    public static IReadOnlyList<string> PresetIds { get; } = new[] { "F05-A", "F05-B", "F05-C", "F05-D", "F05-E", "F05-F" };
    /// <summary>
    /// Shared with the door-sign template; the lbPat choice list puts "none" in front of these ids.
    /// </summary>
    public static IReadOnlyList<string> PatternIds => DoorSignTemplateDefinition.PatternIds;
    /// <summary>
    /// Strip ids run from 1 to MaxStrips, matching the loop in CreateDefinition, so
    /// LockParameter(2) is "lock2".
    /// </summary>
    public static string LockParameter(int index) => "lock" + index;
    public static string WidthParameter(int index) => "w" + index;
    public static string WeightParameter(int index) => "k" + index;

    /// <summary>
    /// Any layout that is not L01 to L05, unknown strings included, falls to the last name.
    /// </summary>
    public static string LayoutName(string layout) => layout switch
    {
        "L01" => "单格",
        "L02" => "条格等分",
        "L03" => "网格等分",
        "L04" => "自定格宽",
        "L05" => "长格＋小格",
        _ => "低前口零件盘"
    };

    /// <summary>
    /// Every basis other than "outer" and "inner" gets the placement-space name.
    /// </summary>
    public static string BasisName(string basis) => basis switch
    {
        "outer" => "按外尺寸",
        "inner" => "按内腔尺寸",
        _ => "按放置空间"
    };

    /// <summary>
    /// Unknown ids are returned unchanged rather than rejected.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F05-A" => "F05-A 常用网格",
        "F05-B" => "F05-B 固定长件",
        "F05-C" => "F05-C 长格＋小格",
        "F05-D" => "F05-D 低前口零件盘",
        "F05-E" => "F05-E 抽屉适配",
        "F05-F" => "F05-F 单格↔等分",
        _ => presetId
    };

    /// <summary>
    /// Static initializers run in textual order, so Bases and Layouts above are already set when
    /// CreateDefinition calls ToArray on them; declaring this property first would make them null
    /// at that point.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = CreateDefinition();

    /// <summary>
    /// Each call builds a new dictionary that callers may mutate; a duplicate parameter id would
    /// make ToDictionary throw.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults() =>
        Definition.Parameters.ToDictionary(parameter => parameter.Id, parameter => parameter.DefaultValue, StringComparer.Ordinal);

    /// <summary>
    /// Number descriptors default to millimetres, step 1 and two decimals.
    /// </summary>
    private static TemplateParameterDescriptor Number(
        string id,
        string label,
        double value,
        double min,
        double max,
        string unit = "mm",
        double step = 1,
        int decimals = 2) =>
        new(id, TemplateParameterKind.Number, label, label, new TemplateNumberValue(value), unit, min, max, step, decimals);

    /// <summary>
    /// Whole-number descriptors carry no unit, step 1 and zero decimals.
    /// </summary>
    private static TemplateParameterDescriptor Whole(string id, string label, int value, int min, int max) =>
        new(id, TemplateParameterKind.WholeNumber, label, label, new TemplateIntegerValue(value), null, min, max, 1, 0);

    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices) =>
        new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), null, null, null, null, 1, choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value) =>
        new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    private static TemplateParameterDescriptor Text(string id, string label, string value, int max) =>
        new(id, TemplateParameterKind.Text, label, label, new TemplateTextValue(value), null, null, null, null, 1, null, max, false, false, true, null, null, null, null, true, true);

    private static void Set(string id, double value, ref Dictionary<string, TemplateParameterValue> values)
    {
        // Reading values[id] first throws KeyNotFoundException for an unknown id. Integer entries
        // keep their kind, and the cast truncates, so 2.9 would become 2.
        values[id] = values[id] is TemplateIntegerValue ? new TemplateIntegerValue((int)value) : new TemplateNumberValue(value);
    }

    /// <summary>
    /// The indexer setter adds the key if it is absent, so a misspelt id silently creates a new
    /// entry.
    /// </summary>
    private static void Set(string id, string value, ref Dictionary<string, TemplateParameterValue> values) => values[id] = new TemplateEnumValue(value);
    private static void Set(string id, bool value, ref Dictionary<string, TemplateParameterValue> values) => values[id] = new TemplateBooleanValue(value);
    private static void SetText(string id, string value, ref Dictionary<string, TemplateParameterValue> values) => values[id] = new TemplateTextValue(value);

    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // F05-A keeps every default and differs only by the derived inner values written after the
        // switch.
        var values = CreateDefaults();
        switch (presetId)
        {
            case "F05-A":
                break;
            case "F05-B":
                // Three strips run along x, with strip 1 locked; w1 to w3 are set to 24, 28.6 and
                // 28.6.
                Set("layout", "L04", ref values); Set("ax4", "x", ref values); Set("n4", 3, ref values);
                Set(LockParameter(1), true, ref values); Set(WidthParameter(1), 24, ref values); Set(WidthParameter(2), 28.6, ref values); Set(WidthParameter(3), 28.6, ref values);
                break;
            case "F05-C":
                Set("basis", "space", ref values);
                Set("Sw", DefaultEnvelopeMaximum, ref values);
                Set("Sd", 80, ref values);
                Set("Sh", 40, ref values);
                Set("layout", "L05", ref values);
                Set("side5", "front", ref values); Set("Ld", 30, ref values); Set("m5", 2, ref values); Set("n5", 2, ref values);
                Set("lbOn", true, ref values);
                SetText("lbText", "电子配件", ref values);
                break;
            case "F05-D":
                Set("Wo", 80, ref values); Set("Do", 65, ref values); Set("Ho", 35, ref values);
                Set("layout", "L06", ref values); Set("n6", 3, ref values); Set("hfO", 20, ref values);
                Set("lbOn", true, ref values); SetText("lbText", "螺丝", ref values);
                Set("ntOn", true, ref values);
                break;
            case "F05-E":
                Set("basis", "space", ref values); Set("Sw", DefaultEnvelopeMaximum, ref values); Set("Sd", 70, ref values); Set("Sh", 40, ref values);
                Set("layout", "L02", ref values); Set("ax2", "x", ref values); Set("n2", 2, ref values);
                Set("rmMode", "out", ref values); Set("lbOn", true, ref values); SetText("lbText", "文具", ref values);
                break;
            case "F05-F":
                Set("layout", "L02", ref values); Set("ax2", "x", ref values); Set("n2", 3, ref values);
                break;
            default:
                // Unknown presets throw before any solving happens.
                throw new ArgumentException("未登记的 F05 代表款。", nameof(presetId));
        }

        // The solver reads the overridden values, so presets that switch basis to "space" get a
        // body sized from Sw, Sd and Sh.
        var solution = StorageBoxParameterResolver.SolveBody(values);
        var wall = StorageBoxParameterResolver.N(values, "tw");
        var bottom = StorageBoxParameterResolver.N(values, "tb");
        // Inner width is body width minus two walls; for example W 90 with tw 2.4 gives 85.2, the
        // Wi default.
        Set("Wi", StorageBoxParameterResolver.Round6(solution.W - (2 * wall)), ref values);
        Set("Di", StorageBoxParameterResolver.Round6(solution.D - (2 * wall)), ref values);
        // Only the bottom is subtracted for height: 35 minus 2.4 gives 32.6, the Hi default.
        Set("Hi", StorageBoxParameterResolver.Round6(solution.Hb - bottom), ref values);
        // hfI derives from hfO alone, not from the solution: 20 minus 2.4 gives the 17.6 default.
        Set("hfI", StorageBoxParameterResolver.Round6(StorageBoxParameterResolver.N(values, "hfO") - bottom), ref values);
        return values;
    }

    private static ParametricTemplateDefinition CreateDefinition()
    {
        // List order becomes the order of Parameters and of CreateDefaults. The inner maxima 256.8
        // and 138.4 equal BodyMaximumSpan less twice the 1.6 minimum of tw, and BodyMaximumHeight
        // less the 1.6 minimum of tb.
        var parameters = new List<TemplateParameterDescriptor>
        {
            Choice("basis","尺寸依据","outer", Bases.ToArray()),
            Number("Wo","盒身外宽",DefaultEnvelopeMaximum,30,BodyMaximumSpan), Number("Do","盒身外深",70,30,BodyMaximumSpan), Number("Ho","盒身外高",35,15,BodyMaximumHeight),
            Number("Wi","内腔宽",85.2,MinimumCell,256.8), Number("Di","内腔深",65.2,MinimumCell,256.8), Number("Hi","内腔可用高",32.6,MinimumUsableHeight,138.4),
            Number("Sw","放置空间宽",DefaultEnvelopeMaximum,30,300), Number("Sd","放置空间深",70,30,300), Number("Sh","放置空间高",40,15,160),
            Number("gx","左右各留",.5,0,5,step:.5),Number("gy","前后各留",.5,0,5,step:.5),Number("gz","顶部预留",2,0,MinimumCell),Choice("shape","外形","rrect",["rect","rrect"]),Number("r","外圆角 r",6,0,130),
            Number("tw","壁厚",2.4,1.6,6,step:.1),Number("tb","底厚",2.4,1.6,6,step:.1),Choice("layout","分格布局","L03",Layouts.ToArray()),
            Number("td","隔板厚",2,1.6,6,step:.1),Choice("ax2","等分方向","x",["x","y"]),Whole("n2","格数 n",3,2,6),Whole("m3","行数 m（沿深）",2,1,6),Whole("n3","列数 n（沿宽）",3,1,6),Choice("ax4","条格方向","x",["x","y"]),Whole("n4","条格数",3,2,6),Choice("alloc4","剩余空间分配","equal",["equal","ratio"])
        };

        // Each strip gets a lock flag, a locked width and a ratio weight, so ids lock1 to lock6,
        // w1 to w6 and k1 to k6 always exist, even when fewer strips are used.
        for (var i = 1; i <= MaxStrips; i++)
        {
            parameters.Add(Flag(LockParameter(i), "固定此条净宽", false));
            parameters.Add(Number(WidthParameter(i), "锁定净宽", 30, MinimumCell, 256.8));
            // Weights range from 0.1 to MinimumCell in 0.1 steps, shown with the "×" unit.
            parameters.Add(Number(WeightParameter(i), "比例权重", 1, .1, MinimumCell, "×", .1));
        }

        // The font descriptor is built directly with named arguments: its text may be up to 512
        // characters and it is marked as not affecting topology.
        parameters.AddRange(new TemplateParameterDescriptor[]
        {
            Choice("side5","长格位置","front",["front","back","left","right"]),Number("Ld","长格净跨",30,MinimumCell,250),Whole("m5","小格行数",2,1,6),Whole("n5","小格列数",2,1,6),
            Whole("n6","沿宽格数",3,1,4),
            Number("hfO","前外高",20,MinimumCell,BodyMaximumHeight),Number("hfI","前端可用高",17.6,MinimumUsableHeight,138.4),
            Flag("lbOn","前壁文字 / 图案",false),Choice("lbLay","内容","text",["text","patText","pat"]),Text("lbText","前壁文字","电子配件",12),new("font",TemplateParameterKind.Text,"字体","由宿主解析真实字体字面",new TemplateTextValue(string.Empty),MaxLength:512,AffectsTopology:false),
            Choice("lbPat","图案","tools",PatternIds.Prepend("none").ToArray()),Choice("lbHm","字高","auto",["auto","custom"]),Number("lbTh","自定义字高",8,MinimumTextHeight,40),Number("lbRel","文字/图案凸起高度",.8,.4,2,step:.1),Choice("lbPos","位置","center",["center","left"]),Number("lbX","标签距前壁左外边",8,0,BodyMaximumSpan-4),
            Flag("hoOn","前壁圆孔",false),Number("hoD","孔径 φ",5,3,12),Number("hoX","孔心距前壁左外边",12,0,BodyMaximumSpan),Number("hoZ","孔心距外底面",15,0,BodyMaximumHeight),
            Flag("ntOn","取物缺口",false),Number("ntW","缺口宽",16,6,250),Number("ntD","缺口深（自前壁上缘）",6,2,BodyMaximumHeight-5),
            Choice("rmMode","口沿","none",["none","out"]),Number("rmE","口沿外凸",1.2,.8,3,step:.1),Number("rmH","口沿带高",2.4,1.2,6,step:.1)
        });

        // The result kind is GeneratedMesh and the lifecycle is Experimental; the parameters list
        // is passed as built above.
        return new("builtin", TemplateId, 1, "builtin.storage-box", 1, 1, "分格收纳盒", "单格、等分、网格、不等宽、长格＋小格与低前口；按外尺寸、内腔或放置空间定尺寸", ["containers", "lifestyle"], ["storage-box", "organizer", "drawer-bin"], TemplateResultKind.GeneratedMesh, TemplateLifecycleState.Experimental, TemplateSourceKind.BuiltIn, parameters, "Pp.Brush.Brand.Surface", "template.storage-box", "Proprietary");
    }
}
