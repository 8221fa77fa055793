/*
 * Defines the fixed catalog for a two-part lidded box: tuning constants, the option lists, rules
 * that tie shapes to usages, lids and grips, and the parameter schema published as Definition.
 * Parameters() yields descriptors through the Number, Choice, Flag, Text and Font helpers.
 * Definition collects them once during static initialization, CreateDefaults turns Definition back
 * into an id-to-default map, and CreatePreset overwrites chosen entries of that map for each named
 * preset. The id helpers (TextId, DecoId, LockOnId, LockId, GripKey) build the same keys the
 * schema registers, so presets and callers must use them to reach existing entries. The nested
 * Thread class holds the screw-lid constants and the per-turn segment math.
 */
namespace TorviNia.Core.Templates;

public static class LiddedBoxTemplateDefinition
{
    public const int LayoutPolicyVersion = 1;
    public const int GeometryVersion = 2;
    public const string TemplateId = "containers.lidded-box";
    public const string BodyRole = "body";
    public const string LidRole = "lid";
    public const double DefaultEnvelopeMaximum = 90D;
    public const double LengthTolerance = 0.0005D;
    public const double MinimumCell = 12D;
    public const double DividerGap = 0.5D;
    public const double DividerMinimum = 3D;
    public const double SkirtMargin = 2D;
    public const double MinimumResidual = 1D;
    public const double RailSupport = 4D;
    public const double BorderRelief = 0.6D;
    public const double RailEngagementMinimum = 1D;
    public const double SafeZoneMargin = 1D;
    public const double EdgeMargin = 3D;
    public const double KeepMargin = 2D;
    public const double LabelMargin = 2D;
    public const double LabelBottom = 4D;
    public const double PadMargin = 2.5D;
    public const double PadThickness = 0.8D;
    public const double PadSag = 3D;
    public const double PadOverlap = 0.4D;
    public const double AutoTextMaximum = 12D;
    public const double MinimumTextHeight = 3D;
    /// <summary>
    /// TextMaximum feeds the MaxLength of both text fields as TextMaximum + 3, which gives 163
    /// characters.
    /// </summary>
    public const int TextMaximum = 160;
    public const int TextLines = 4;
    public const double MinimumNetHeight = 5D;
    /// <summary>
    /// MinimumCavity is also the lower bound of the Dn parameter, so changing it moves that bound.
    /// </summary>
    public const double MinimumCavity = 15D;
    public const double EllipseCurvatureMargin = 0.3D;
    /// <summary>
    /// HeartLobeMinimum (0.05) is reused as the step of the clearance and thread-depth parameters
    /// (c, cn, cl, thd, cr, cf), so changing it changes those steps as well.
    /// </summary>
    public const double HeartLobeMinimum = 0.05D;
    public const double HeartLobe = 0.285D;
    public const double HeartTip = 0.07D;
    public const double HeartNotch = 0.06D;
    public const double NotchShoulder = 0.4D;
    public const double NotchExactMinimum = 0.2D;
    public const double NotchChordWarning = 0.5D;
    public const double SkirtKeep = 2D;
    public const double RibbonNotchClearance = 0.3D;
    public const double RibbonFlangeClearance = 0.2D;
    public const double RibbonBottom = 0.6D;
    public const double RibbonTopClearance = 0.5D;
    public const double BowAspect = 0.62D;
    /// <summary>
    /// SupportTolerance (0.01) also serves as the step of HK and fitRec.value.
    /// </summary>
    public const double SupportTolerance = 0.01D;
    public const double SupportArea = 0.02D;
    public const double PlateMargin = 2D;
    public const double KnobChamfer = 1D;
    public const double GripRibBottom = 0.8D;
    public const double GripRibTop = 0.6D;
    public const int GripRibMinimum = 12;
    public const double RibBottom = 1D;
    public const double RibTopClearance = 0.5D;
    public const double RibMinimumHeight = 3D;
    public const double RibClearance = 1D;

    // 旋盖螺纹（PP-F08-T1 v2）：每圈分段数取使弦高不超过 min(cr, cf)/4 的最小值，
    // 夹在 72 与 720 之间。
    public static class Thread
    {
        public const string Family = "PP-F08-T1";
        public const int Version = 2;
        public const double Flank = 45D;
        public const double LeadTurns = 0.5D;
        public const double TopRelief = 0.5D;
        public const double ShoulderGap = 1D;
        public const double SkirtMargin = 0.4D;
        public const double CapTopGap = 0.3D;
        public const double SkirtAllowance = 0.5D;
        public const int SegmentsPerTurn = 72;
        public const int SegmentsMax = 720;
        public const double MarginMinimum = 0.05D;
        public const double TaperMinimum = 0.05D;
        public const double RootEmbed = 0.3D;
        public const double FlatMinimum = 0.3D;
        public const double InnerFlatMinimum = 0.2D;
        public const double CrestOutWarning = 1D;
        public const double ShoulderFloor = 4D;

        /// <summary>
        /// The chord sag of n segments on radius r is r(1 − cos(π/n)); solving for sag ≤ g gives n
        /// ≥ π / acos(1 − g/r). For example, dma=140, cr=0.15, cf=0.1 gives r=70, g=0.025 and acos
        /// ≈ 0.02673, so π/acos ≈ 117.6 and the result is 118. With the defaults (dma=64, cr=0.35,
        /// cf=0.25) the exact count is 51, which the clamp raises to 72.
        /// </summary>
        public static int Segments(double dma, double cr, double cf)
        {
            var r = dma / 2D;
            // The 0.0001 floor keeps g positive when both clearances are zero or negative, so acos
            // never gets exactly 1 and the division never reaches π/0.
            var g = Math.Max(0.0001D, Math.Min(cr, cf) / 4D);
            // When g exceeds 2r (tiny or zero diameter), 1 − g/r drops below −1 and acos would
            // return NaN. The clamp turns that into acos(−1)=π, so exact becomes 1 and is then
            // lifted to 72.
            var cosine = Math.Max(-1D, 1D - g / r);
            // Subtracting 1e-9 stops a quotient that is an exact integer but carries float noise,
            // such as 72.0000000001, from rounding up to 73.
            var exact = (int)Math.Ceiling(Math.PI / Math.Acos(cosine) - 1e-9D);
            return Math.Max(SegmentsPerTurn, Math.Min(SegmentsMax, exact));
        }

        /// <summary>
        /// This is the same sagitta formula that Segments inverts, so Sag(r, Segments(...)) stays
        /// within min(cr, cf)/4 unless the 720 ceiling cut the count. Example: r=32 and 72 segments
        /// give 32 × (1 − cos 2.5°) ≈ 0.0305.
        /// </summary>
        public static double Sag(double radius, int segments)
            => radius * (1D - Math.Cos(Math.PI / segments));
    }

    public static IReadOnlyList<string> Roles { get; } = [BodyRole, LidRole];

    /// <summary>
    /// The map is keyed by lid code with ordinal comparison, and each list holds the three test
    /// levels for that lid. CouponField names the parameter the levels apply to, for example C03 →
    /// cn with 0.2/0.25/0.3. Every level lies inside the range of its target parameter (c 0.1–0.6,
    /// cn 0.1–0.5, cr 0.15–0.6).
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<double>> CouponLevels { get; } =
        new Dictionary<string, IReadOnlyList<double>>(StringComparer.Ordinal)
        {
            ["C01"] = [0.2D, 0.3D, 0.4D],
            ["C02"] = [0.2D, 0.3D, 0.4D],
            ["C03"] = [0.2D, 0.25D, 0.3D],
            ["C04"] = [0.25D, 0.3D, 0.35D]
        };

    /// <summary>
    /// Any lid other than C03 or C04, including an unknown code, maps to "c". The three possible
    /// results are exactly the choices of the fitRec.field parameter.
    /// </summary>
    public static string CouponField(string lid)
        => lid switch { "C03" => "cn", "C04" => "cr", _ => "c" };

    public static IReadOnlyList<string> Usages { get; } = ["storage", "gift"];
    public static IReadOnlyList<string> Shapes { get; } = ["rrect", "square", "circle", "ellipse", "heart"];
    public static IReadOnlyList<string> Lids { get; } = ["C01", "C02", "C03", "C04"];
    public static IReadOnlyList<string> Bases { get; } = ["outer", "inner"];
    public static IReadOnlyList<string> ReferenceKinds { get; } = ["none", "parts", "ring", "gift"];
    public static IReadOnlyList<string> Targets { get; } = ["top", "front"];
    public static IReadOnlyList<string> TextFields { get; } =
        ["on", "text", "wrap", "align", "ls", "lg", "hm", "th", "font",
            "relief", "rel", "dep", "dx", "dy"];
    public static IReadOnlyList<string> AllCells { get; } = ["A1", "A2", "A3", "A4"];
    public static IReadOnlyList<string> FitRecordFields { get; } =
        ["fitRec.on", "fitRec.field", "fitRec.value", "fitRec.coupon",
            "fitRec.mat", "fitRec.dir", "fitRec.baseFp", "fitRec.date"];
    public static IReadOnlyList<string> ImportPatternIds
        => DoorSignTemplateDefinition.ImportPatternIds;
    public static IReadOnlyList<string> PresetIds { get; } =
        ["F08-A", "F08-B", "F08-C", "F08-D", "F08-GA", "F08-GB", "F08-GC", "F08-GD"];
    public static IReadOnlyList<string> FamilyAliases { get; } =
        ["带盖收纳盒", "带盖盒", "收纳盒", "收纳罐", "罐", "礼品盒", "礼物盒", "外套盖", "内塞盖",
            "滑盖", "旋盖", "首饰盒", "小物盒", "生日盒", "心形盒", "gift box", "lidded box", "jar"];

    /// <summary>
    /// Square and heart are accepted only when usage is "gift". Every other shape is accepted for
    /// any usage string as long as it is in Shapes. For example, ("square", "storage") is false,
    /// ("rrect", "gift") is true, and an unknown shape is always false.
    /// </summary>
    public static bool ShapeInUsage(string shape, string usage)
        => shape is "square" or "heart" ? usage == "gift" : Shapes.Contains(shape);

    /// <summary>
    /// Ellipse, heart and any unrecognized shape fall to the default arm and get only C01 and C02.
    /// C03 is offered only for rrect and square, and C04 only for circle, which matches the
    /// restrictions LidWhy explains.
    /// </summary>
    public static IReadOnlyList<string> LidsFor(string shape)
        => shape switch
        {
            "rrect" or "square" => ["C01", "C02", "C03"],
            "circle" => ["C01", "C02", "C04"],
            _ => ["C01", "C02"]
        };

    public static bool ShapePartitions(string shape) => shape is "rrect" or "square";
    /// <summary>
    /// Only the two rectangle-like shapes that allow partitions get "face"; every other shape gets
    /// "pad".
    /// </summary>
    public static string FrontKind(string shape) => ShapePartitions(shape) ? "face" : "pad";
    /// <summary>
    /// Appends the last character of the lid code, so "C03" becomes "grip3", which matches the
    /// grip1–grip4 parameter ids. An empty string throws IndexOutOfRangeException.
    /// </summary>
    public static string GripKey(string lid) => "grip" + lid[^1];
    /// <summary>
    /// The first entry of each list is the default that Parameters registers for the matching gripN
    /// choice.
    /// </summary>
    public static IReadOnlyList<string> GripsFor(string lid) => lid switch
    {
        "C03" => ["tab", "slot"],
        "C04" => ["ribs", "ribsKnob"],
        _ => ["flat", "knob"]
    };
    /// <summary>
    /// Example: TextId("top", "on") gives "txt.top.on". Parameters and CreatePreset both build
    /// their keys through these helpers, so a change to a format string changes every key at once.
    /// </summary>
    public static string TextId(string target, string field) => $"txt.{target}.{field}";
    public static string DecoId(string target, string field) => $"deco.{target}.{field}";
    public static string LockOnId(string cell) => $"part.lkOn.{cell}";
    public static string LockId(string cell) => $"part.lk.{cell}";

    public static string UsageName(string usage) => usage == "gift" ? "礼品盒" : "普通收纳";

    public static string ShapeName(string shape, string usage = "storage")
        => shape switch
        {
            "rrect" => usage == "gift" ? "圆角长方形" : "圆角矩形",
            "square" => "圆角正方形",
            "circle" => "圆形",
            "ellipse" => "椭圆",
            _ => "心形"
        };

    public static string LidName(string lid) => lid switch
    {
        "C01" => "外套盖",
        "C02" => "内塞盖",
        "C03" => "平推滑盖",
        _ => "圆罐旋盖"
    };

    public static string LidWhy(string lid) => lid switch
    {
        "C03" => "滑盖只配圆角矩形/圆角正方形：需要两条平行直边做导轨",
        "C04" => "旋盖只配圆形：内外牙必须同轴回转",
        _ => ""
    };

    public static string BasisName(string basis)
        => basis == "inner" ? "按封盖后净空间" : "按盒身外尺寸";

    public static string TargetName(string target) => target == "top" ? "盖顶" : "盒身前侧";

    /// <summary>
    /// Unregistered ids are returned unchanged instead of throwing.
    /// </summary>
    public static string PresetName(string presetId) => presetId switch
    {
        "F08-A" => "F08-A 圆角小物盒",
        "F08-B" => "F08-B 椭圆首饰盒",
        "F08-C" => "F08-C 滑盖收纳盒",
        "F08-D" => "F08-D 小型旋盖罐",
        "F08-GA" => "F08-GA 生日方盒",
        "F08-GB" => "F08-GB 心形礼盒",
        "F08-GC" => "F08-GC 圆罐纪念盒",
        "F08-GD" => "F08-GD 滑盖祝福盒",
        _ => presetId
    };

    /// <summary>
    /// Only the "F08-G" prefix is tested, so "F08-GA" gives "gift" and "F08-A" gives "storage". Any
    /// other string, registered or not, is reported as storage. This matches the usage that
    /// CreatePreset sets for each gift preset.
    /// </summary>
    public static string PresetUsage(string presetId)
        => presetId.StartsWith("F08-G", StringComparison.Ordinal) ? "gift" : "storage";

    /// <summary>
    /// The spread enumerates Parameters() right away, and Parameters reads Usages, Shapes, Lids,
    /// Bases, Targets, AllCells and ReferenceKinds. Static property initializers run in textual
    /// order, so those lists must stay declared above Definition or they will still be null when
    /// they are read.
    /// </summary>
    public static ParametricTemplateDefinition Definition { get; } = new(
        "builtin",
        TemplateId,
        1,
        "builtin.lidded-box",
        1,
        1,
        "带盖收纳盒与罐／礼品盒",
        "外套盖、内塞盖、平推滑盖与圆罐旋盖；盒体与盖子两件同源，矩形类单轴 2–4 格固定分隔，多行祝福、缎带、蝴蝶结与边框",
        ["containers", "lifestyle"],
        ["lidded-box", "gift-box", "jar", "storage-box"],
        TemplateResultKind.GeneratedMesh,
        TemplateLifecycleState.Stable,
        TemplateSourceKind.BuiltIn,
        [.. Parameters()],
        "Pp.Brush.Brand.Surface",
        "template.lidded-box",
        "Proprietary",
        null,
        null,
        true);

    /// <summary>
    /// Descriptors come out in yield order. AllCells adds a flag and a number per cell, each target
    /// adds 14 fields named as in TextFields, and the eight fitRec entries match FitRecordFields.
    /// </summary>
    private static IEnumerable<TemplateParameterDescriptor> Parameters()
    {
        yield return Choice("usage", "用途", "storage", [.. Usages]);
        yield return Choice("shape", "盒身外形", "rrect", [.. Shapes]);
        // The lid choice uses LidRole ("lid") as its id, so the lid parameter key is the same
        // string as the lid role; CreatePreset relies on this with E(LidRole, ...).
        yield return Choice(LidRole, "盖型", "C01", [.. Lids]);
        yield return Choice("basis", "尺寸依据", "outer", [.. Bases]);
        yield return Number("W", "盒身外宽", 80D, 35D, 200D);
        yield return Number("D", "盒身外深", 60D, 30D, 160D);
        yield return Number("S", "正方形边长", 70D, 35D, 160D);
        yield return Number("Dm", "罐体外径", 64D, 35D, 140D);
        yield return Number("HL", "心形长边", 70D, 50D, 140D);
        // HK is a ratio, so it passes an empty unit instead of the default "mm".
        yield return Number("HK", "心形宽高比", 1D, 0.8D, 1.2D, "", SupportTolerance, 3);
        yield return Number("H", "盒身口高", 40D, 20D, 160D);
        yield return Number("r", "外圆角", 6D, 1D, 40D);
        // The inner-size defaults are literal numbers that match outer minus two default walls (80
        // − 2 × 2.4 = 75.2; likewise Dn, Sn, Dmn and HLn). Hn 37.6 equals H − tf (40 − 2.4).
        // Nothing here keeps them in step, so the presets set both values by hand.
        yield return Number("Wn", "内腔宽", 75.2D, 20D, 195D, step: 1D, decimals: 3);
        yield return Number("Dn", "内腔深", 55.2D, MinimumCavity, 155D, step: 1D, decimals: 3);
        yield return Number("Sn", "内腔边长", 65.2D, 20D, 155D, step: 1D, decimals: 3);
        yield return Number("Dmn", "内腔直径", 59.2D, 20D, 135D, step: 1D, decimals: 3);
        yield return Number("HLn", "内腔长边", 65.2D, 40D, 135D, step: 1D, decimals: 3);
        yield return Number("Hn", "闭盖保守净高", 37.6D, 10D, 155D, step: 1D, decimals: 3);
        yield return Number("tw", "盒壁厚", 2.4D, 1.6D, 6D, step: 0.1D);
        yield return Number("tf", "盒底厚", 2.4D, 1.6D, 6D, step: 0.1D);
        yield return Number("td", "隔板厚", 1.6D, 1.2D, 4D, step: 0.1D);
        yield return Number("tL", "盖壁厚", 2D, 1.6D, 4D, step: 0.1D);
        yield return Number("tT", "盖顶厚", 2.4D, 1.6D, 5D, step: 0.1D);
        yield return Number("c", "单边间隙", 0.3D, 0.1D, 0.6D, step: HeartLobeMinimum);
        yield return Number("Lo", "外套搭接", 8D, 4D, 15D);
        yield return Number("Li", "内塞插入深", 6D, 4D, 15D);
        yield return Number("ts2", "内塞裙边厚", 1.6D, 1.2D, 3D, step: 0.1D);
        yield return Number("ts", "滑片厚", 2D, 1.6D, 3D, step: 0.1D);
        yield return Number("cn", "上下单边间隙", 0.25D, 0.1D, 0.5D, step: HeartLobeMinimum);
        yield return Number("cl", "侧向单边间隙", 0.3D, 0.1D, 0.6D, step: HeartLobeMinimum);
        yield return Number("ca", "末端轴向余量", 0.5D, 0D, 2D, step: 0.1D);
        yield return Number("tro", "导轨外扩", 1.6D, 1.2D, 3D, step: 0.1D);
        yield return Number("tp", "导轨立柱厚", 1.6D, 1.2D, 3D, step: 0.1D);
        yield return Number("tlip", "压边厚", 1.2D, 1D, 2D, step: 0.1D);
        yield return Number("tabL", "拉耳伸出", 8D, 5D, 15D);
        yield return Number("tabW", "拉耳宽", 18D, 10D, 30D);
        yield return Number("slotW", "取片槽宽", 18D, 12D, 30D);
        yield return Number("slotD", "取片槽深", 6D, 4D, 10D);
        yield return Number("P", "螺距", 3D, 2D, 4D, step: 0.1D);
        yield return Number("Le", "有效旋合长度", 6D, 4D, 12D);
        yield return Number("thd", "牙深", 1D, 0.6D, 1.5D, step: HeartLobeMinimum);
        yield return Number("cr", "径向间隙", 0.35D, 0.15D, 0.6D, step: HeartLobeMinimum);
        yield return Number("cf", "牙侧间隙", 0.25D, 0.1D, 0.5D, step: HeartLobeMinimum);
        yield return Number("trw", "牙根剩余壁厚", 1.6D, 1.2D, 3D, step: 0.1D);
        yield return Choice("grip1", "外套盖抓握", "flat", [.. GripsFor("C01")]);
        yield return Choice("grip2", "内塞盖抓握", "flat", [.. GripsFor("C02")]);
        yield return Choice("grip3", "滑盖抓握", "tab", [.. GripsFor("C03")]);
        yield return Choice("grip4", "旋盖抓握", "ribs", [.. GripsFor("C04")]);
        yield return Number("kd", "圆钮直径", 16D, 10D, 24D);
        yield return Number("kh", "圆钮高", 7D, 4D, 12D);
        yield return Number("nW", "取盖缺口宽", 16D, 10D, 24D);
        yield return Number("nH", "取盖缺口高", 4D, 2D, 6D, step: 0.1D);
        yield return Number("gRibW", "握持筋宽", 1.6D, 1.2D, 3D, step: 0.1D);
        yield return Number("gRibE", "握持筋凸起高度", 0.8D, 0.4D, 1.5D, step: 0.1D);
        yield return Number("gRibP", "握持筋节距", 5D, 3D, 10D);
        yield return Choice("surf", "盒身表面", "smooth", ["smooth", "ribs"]);
        yield return Number("ribW", "盒身竖筋宽", 2D, 1.2D, 4D, step: 0.1D);
        yield return Number("ribE", "盒身竖筋凸起高度", 0.6D, 0.4D, 1.2D, step: 0.1D);
        yield return Number("ribP", "盒身竖筋节距", 6D, 4D, 12D);
        yield return Flag("part.on", "固定分隔", false);
        yield return Choice("part.ax", "分隔方向", "x", ["x", "y"]);
        yield return Choice("part.n", "分隔格数", "2", ["2", "3", "4"]);
        // Each cell gets an enable flag and a locked width whose range is 12 to 196.
        foreach (var cell in AllCells)
        {
            yield return Flag(LockOnId(cell), "锁定 " + cell + " 净宽", false);
            yield return Number(LockId(cell), cell + " 锁定净宽", 20D, 12D, 196D, decimals: 3);
        }
        foreach (var target in Targets)
        {
            yield return Flag(TextId(target, "on"), "祝福", false);
            // The text limit is TextMaximum + 3, which is 163.
            yield return Text(TextId(target, "text"), "祝福文字", "", TextMaximum + 3);
            yield return Choice(TextId(target, "wrap"), "换行方式", "manual", ["manual", "auto"]);
            yield return Choice(TextId(target, "align"), "对齐", "C", ["L", "C", "R"]);
            yield return Number(TextId(target, "ls"), "字距", 0D, 0D, 5D, step: 0.1D);
            yield return Number(TextId(target, "lg"), "净行距", 1.5D, 0.8D, 6D);
            yield return Choice(TextId(target, "hm"), "字高", "auto", ["auto", "custom"]);
            yield return Number(TextId(target, "th"), "指定字高", 8D, 3D, 30D);
            yield return Font(TextId(target, "font"), "祝福字体");
            yield return Choice(TextId(target, "relief"), "字面", "raised", ["raised", "engraved"]);
            yield return Number(TextId(target, "rel"), "文字/图案凸起高度", 0.8D, 0.4D, 2D, step: 0.1D);
            yield return Number(TextId(target, "dep"), "凹字深", 0.6D, 0.3D, 1.2D, step: 0.1D);
            yield return Number(TextId(target, "dx"), "水平偏移", 0D, -60D, 60D);
            yield return Number(TextId(target, "dy"), "竖直偏移", 0D, -60D, 60D);
        }
        yield return Choice(DecoId("top", "kind"), "盖顶装饰", "none", ["none", "pattern", "ribbon", "bow"]);
        yield return Choice(DecoId("top", "comp"), "构图", "center",
            ["center", "cornerPat", "patLeft", "patTop", "ribText", "bowTop", "bowLeft"]);
        // The pattern choices are "none" followed by the built-in catalog ids and then the import
        // ids shared with the door-sign template.
        yield return Choice(DecoId("top", "pat"), "盖顶图案", "star",
            ["none", .. TemplatePatternCatalog.Ids, .. ImportPatternIds]);
        yield return Choice(DecoId("top", "psz"), "图案尺寸方式", "auto", ["auto", "custom"]);
        yield return Number(DecoId("top", "ps"), "图案尺寸", 18D, 6D, 60D);
        yield return Choice(DecoId("top", "prelief"), "图案字面", "raised", ["raised", "engraved"]);
        yield return Number(DecoId("top", "bowL"), "蝴蝶结长边", 24D, 12D, 45D);
        yield return Flag(DecoId("top", "bowRib"), "蝴蝶结加缎带", true);
        yield return Choice(DecoId("top", "ribAx"), "缎带方向", "x", ["x", "y", "cross"]);
        yield return Number(DecoId("top", "ribbonW"), "缎带宽", 8D, 4D, 18D);
        yield return Number(DecoId("top", "drel"), "装饰凸起高度", 0.8D, 0.4D, 2D, step: 0.1D);
        yield return Choice(DecoId("front", "kind"), "盒身前侧装饰", "none", ["none", "pattern"]);
        yield return Choice(DecoId("front", "lay"), "图文布局", "row", ["row", "col"]);
        yield return Choice(DecoId("front", "pat"), "盒身前侧图案", "star",
            ["none", .. TemplatePatternCatalog.Ids, .. ImportPatternIds]);
        yield return Choice(DecoId("front", "psz"), "图案尺寸方式", "auto", ["auto", "custom"]);
        yield return Number(DecoId("front", "ps"), "图案尺寸", 12D, 6D, 60D);
        yield return Flag("border.on", "盖顶边框", false);
        yield return Number("border.w", "边框宽", 1.2D, 0.8D, 3D, step: 0.1D);
        yield return Number("border.inset", "边框内缩", 2D, 1D, 6D, step: 0.5D);
        yield return Flag("fitRec.on", "已采用试配档", false);
        yield return Choice("fitRec.field", "采用字段", "c", ["c", "cn", "cr"]);
        yield return Number("fitRec.value", "采用值", 0D, 0D, 1D, step: SupportTolerance, decimals: 3);
        yield return Text("fitRec.coupon", "来源试配片", "", 64);
        yield return Choice("fitRec.mat", "试配材料", "PLA", ["PLA", "PETG", "other"]);
        yield return Text("fitRec.dir", "试配打印方向", "", 32);
        yield return Text("fitRec.baseFp", "去档位配合指纹", "", 80);
        yield return Text("fitRec.date", "采用日期", "", 32);
        yield return Choice("refKind", "参考物", "none", [.. ReferenceKinds]);
    }

    /// <summary>
    /// Builds a new dictionary on each call from the descriptors in Definition, so a caller or
    /// CreatePreset can change entries without affecting other maps. ToDictionary would throw on a
    /// duplicate parameter id.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> CreateDefaults()
        => Definition.Parameters.ToDictionary(p => p.Id, p => p.DefaultValue, StringComparer.Ordinal);

    // 八款代表作：F08-A..D 收纳、F08-GA..GD 礼品盒。
    public static Dictionary<string, TemplateParameterValue> CreatePreset(string presetId)
    {
        // Presets start from the full default map, so each case lists only the values it changes.
        var values = CreateDefaults();
        // These local writers use the indexer, which replaces an existing default. A misspelled id
        // would silently add a new key instead of failing.
        void N(string id, double value) => values[id] = new TemplateNumberValue(value);
        void E(string id, string value) => values[id] = new TemplateEnumValue(value);
        void T(string id, string value) => values[id] = new TemplateTextValue(value);
        void B(string id, bool value) => values[id] = new TemplateBooleanValue(value);
        switch (presetId)
        {
            case "F08-A":
                B(TextId("top", "on"), true); T(TextId("top", "text"), "零件");
                E(TextId("top", "relief"), "engraved");
                E("refKind", "parts");
                break;
            case "F08-B":
                // The inner sizes follow the new outer ones with the default walls: 72 − 4.8 =
                // 67.2, 52 − 4.8 = 47.2 and 30 − 2.4 = 27.6.
                E("shape", "ellipse"); E(LidRole, "C02");
                N("W", 72D); N("D", 52D); N("H", 30D);
                N("Wn", 67.2D); N("Dn", 47.2D); N("Hn", 27.6D);
                E("grip2", "knob"); N("kd", 14D);
                E(DecoId("top", "kind"), "pattern"); E(DecoId("top", "comp"), "cornerPat"); E(DecoId("top", "pat"), "flower");
                E("refKind", "ring");
                break;
            case "F08-C":
                E(LidRole, "C03"); N("W", 70D); N("D", 50D); N("H", 30D); N("r", 5D);
                N("Wn", 65.2D); N("Dn", 45.2D); N("Hn", 27.6D);
                B("part.on", true);
                E("refKind", "parts");
                break;
            case "F08-D":
                // Only the shape and lid change; the diameter, pitch and height defaults stay as
                // they are.
                E("shape", "circle"); E(LidRole, "C04");
                // 旋盖沿用默认尺寸：Dm=64、P3/Le6、Hn 37.6。
                break;
            case "F08-GA":                                    // 礼品盒：节日方盒＋缎带蝴蝶结
                // Hn 29.6 keeps H − tf with the default floor (32 − 2.4). The side length stays at
                // the default S=70 and Sn=65.2.
                E("usage", "gift"); E("shape", "square"); N("H", 32D); N("Hn", 29.6D);
                B(TextId("top", "on"), true);
                T(TextId("top", "text"), "Happy\nBirthday");
                E(DecoId("top", "kind"), "bow"); E(DecoId("top", "comp"), "bowTop");
                E("refKind", "gift");
                break;
            case "F08-GB":                                    // 礼品盒：纪念品心形盒＋心形图案
                E("usage", "gift"); E("shape", "heart"); E(LidRole, "C02");
                // Hn 25.6 equals 28 − 2.4, the same outer-minus-floor relation used by the
                // defaults.
                N("H", 28D); N("Hn", 25.6D);
                B(TextId("top", "on"), true);
                T(TextId("top", "text"), "For You");
                E(DecoId("top", "kind"), "pattern"); E(DecoId("top", "comp"), "patTop"); E(DecoId("top", "pat"), "heart");
                E("refKind", "gift");
                break;
            case "F08-GC":                                    // 礼品罐：圆形旋盖罐＋盖顶边框
                E("usage", "gift"); E("shape", "circle"); E(LidRole, "C04");
                B("border.on", true);
                B(TextId("top", "on"), true);
                T(TextId("top", "text"), "Lily");
                break;
            case "F08-GD":                                    // 礼品盒：滑盖＋蝴蝶结（不加缎带）
                E("usage", "gift"); E(LidRole, "C03"); N("W", 70D); N("D", 50D); N("H", 30D); N("r", 5D);
                N("Wn", 65.2D); N("Dn", 45.2D); N("Hn", 27.6D);
                B(TextId("top", "on"), true);
                T(TextId("top", "text"), "Thank You");
                E(DecoId("top", "kind"), "bow"); E(DecoId("top", "comp"), "bowLeft");
                N(DecoId("top", "bowL"), 20D); B(DecoId("top", "bowRib"), false);
                E("refKind", "gift");
                break;
            // The default map is already built before this branch, but it is discarded because the
            // exception leaves the method.
            default:
                throw new ArgumentException("未登记的 F08 代表款。", nameof(presetId));
        }
        return values;
    }

    /// <summary>
    /// The label fills both text fields of the descriptor; the unit defaults to millimetres with a
    /// step of 1 and two decimals.
    /// </summary>
    private static TemplateParameterDescriptor Number(
        string id,
        string label,
        double value,
        double min,
        double max,
        string unit = "mm",
        double step = 1D,
        int decimals = 2)
        => new(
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
    /// The allowed values are passed by name, so the descriptor gets no numeric range.
    /// </summary>
    private static TemplateParameterDescriptor Choice(string id, string label, string value, string[] choices)
        => new(id, TemplateParameterKind.Enum, label, label, new TemplateEnumValue(value), AllowedValues: choices);

    private static TemplateParameterDescriptor Flag(string id, string label, bool value)
        => new(id, TemplateParameterKind.Boolean, label, label, new TemplateBooleanValue(value));

    private static TemplateParameterDescriptor Text(string id, string label, string value, int max)
        => new(
            id,
            TemplateParameterKind.Text,
            label,
            label,
            new TemplateTextValue(value),
            MaxLength: max);

    /// <summary>
    /// Font values are text with an empty default and a 512-character limit, and they carry a fixed
    /// second description instead of repeating the label.
    /// </summary>
    private static TemplateParameterDescriptor Font(string id, string label)
        => new(
            id,
            TemplateParameterKind.Text,
            label,
            "由宿主解析真实字体字面",
            new TemplateTextValue(string.Empty),
            MaxLength: 512);
}
